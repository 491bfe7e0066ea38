/*
 * Checks that AdaptorFactory.Create returns a SimulateDataAdapter when its flag is true and a
 * CannonDataAdapter when it is false.
 */
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;
using Keysight.ObtPhysics.ModuleDriver.TRxModule.PseAdapter;
using Xunit;

namespace Tests
{
    public class AdaptorFactoryTests
    {
        [Fact]
        public void Create_ChoosesSimulatedOrHardwareAdapter()
        {
            Assert.IsType<SimulateDataAdapter>(AdaptorFactory.Create(new ReceiverModule(), true));
            Assert.IsType<CannonDataAdapter>(AdaptorFactory.Create(new ReceiverModule(), false));
        }
    }
}
