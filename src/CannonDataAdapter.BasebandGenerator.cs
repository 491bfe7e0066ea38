using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer;

namespace Keysight.ObtPhysics.ModuleDriver.TRxModule.PseAdapter
{
    public sealed partial class CannonDataAdapter
    {
        /// <summary>
        /// Routes the baseband generator's trigger in as the trigger-in signal: trigger line 1 is
        /// enabled as an input with the given slope and level, and the digitizer triggers on it.
        /// </summary>
        /// <param name="isPositiveSlope">True to trigger on the rising edge.</param>
        /// <param name="level">The trigger level in volts.</param>
        void RouteTrigInSignalFromBBG(bool isPositiveSlope, double level)
        {
            var t1 = _driver.Triggers[1];
            t1.Enabled = true;
            t1.Direction = Agilent.ModularInstruments.Trigger.TriggerDirection.Input;
            t1.PositiveSlope = isPositiveSlope;
            t1.Level = level;
            t1.Apply();
            _driver.Digitizer.Channels[0].TriggerSource = TriggerSources.FrontPanelTriggerIn;
        }
    }
}
