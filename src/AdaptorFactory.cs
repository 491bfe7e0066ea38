/*
 * Builds the stepped-spectrum adapter for a receiver, choosing the implementation from a single
 * flag.
 */
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;
using Keysight.M9000.PowerSpectralEngine.Adapters;

namespace Keysight.ObtPhysics.ModuleDriver.TRxModule.PseAdapter
{
    public class AdaptorFactory
    {
        public static ISteppedSpectrumAdapter Create(ReceiverModule receiver, bool simulate)
        {
            // Only the simulate flag decides, and both adapter types receive the same receiver
            // instance.
            if (simulate) return new SimulateDataAdapter(receiver);
            return new CannonDataAdapter(receiver);
        }
    }
}
