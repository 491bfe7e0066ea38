// A plain stand-in for the receiver module's driver and its hardware: the types and members that
// the adapters in src/ call, with settable device figures, events that fire as soon as the
// digitizer starts, and one tone on the input that the module tunes to and reads back as I/Q.
using System;
using System.Collections.Generic;
using System.Threading;
using Agilent.ModularInstruments;
using Agilent.ModularInstruments.Core.Events;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer;
using ReceiverTypes = Agilent.ModularInstruments.Receiver;
using TriggerTypes = Agilent.ModularInstruments.Trigger;

namespace Agilent.ModularInstruments
{
    /// <summary>
    /// How the down-converter converts the input.
    /// </summary>
    public enum ConversionMode
    {
        Normal,
        Reject,
        Auto,
    }
}

namespace Agilent.ModularInstruments.Receiver
{
    /// <summary>
    /// The shapes of the digitizer's channel filter.
    /// </summary>
    public enum ChannelFilterShapes
    {
        Flat,
        Gaussian,
    }

    /// <summary>
    /// The I/Q averaging that an acquisition uses.
    /// </summary>
    public enum IQAveragingType
    {
        None,
        Linear,
    }

    /// <summary>
    /// A channel filter that the digitizer applies.
    /// </summary>
    public interface IChannelFilter
    {
        double Alpha { get; set; }
        double Bandwidth { get; set; }
        ChannelFilterShapes Shape { get; set; }
    }
}

namespace Agilent.ModularInstruments.Trigger
{
    public enum TriggerDirection
    {
        Input,
        Output,
    }

    public enum TriggerSource
    {
        InternalRfBurstEvent,
    }

    public enum TriggerMode
    {
        Edge,
    }

    public enum AcquisitionTriggeringModes
    {
        Normal,
    }

    public enum PxiTrigger
    {
        PxiSystemTrigger0,
        PxiSystemTrigger1,
        PxiSystemTrigger2,
        PxiSystemTrigger3,
        PxiSystemTrigger4,
        PxiSystemTrigger5,
        PxiSystemTrigger6,
        PxiSystemTrigger7,
    }
}

namespace Agilent.ModularInstruments.Core.Events
{
    /// <summary>
    /// An event that a caller can wait for.
    /// </summary>
    public interface ICoreWaitObject
    {
        void Reset();
    }
}

namespace Agilent.ModularInstruments.Core.Utility
{
    /// <summary>
    /// Thrown when a wait is abandoned because its abort handle was signalled.
    /// </summary>
    public class WaitForEventAbortException : Exception
    {
        public WaitForEventAbortException() : base("The wait for the event was aborted.")
        {
        }
    }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer
{
    public enum OutputDomains
    {
        Time,
    }

    [Flags]
    public enum DigitizerEventBits
    {
        ArmedMask = 1,
        TriggeredMask = 2,
        DoneMask = 4,
    }

    public enum TriggerSources
    {
        Immediate,
        FrontPanelTriggerIn,
        SystemTriggerBus2,
        VideoLevel,
    }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Acquisition
{
    /// <summary>
    /// The settings of a channel filter.
    /// </summary>
    public class ChannelFilter : ReceiverTypes.IChannelFilter
    {
        public double Alpha { get; set; }
        public double Bandwidth { get; set; }
        public ReceiverTypes.ChannelFilterShapes Shape { get; set; }
    }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver
{
    /// <summary>
    /// The receiver module: its parts, its tuning and its I/Q data.
    /// </summary>
    public class ReceiverModule
    {
        private long _sampleIndex;

        public ReceiverModule()
        {
            IQAcquisition = new IQAcquisition();
            CoreEvents = new CoreEvents();
            Digitizer = new Digitizer(this);
            DownConverter = new DownConverter();
            RFIO = new RFIO();
            Triggers = new[] { new TriggerLine(), new TriggerLine(), new TriggerLine() };
            AcquisitionTrigger = new AcquisitionTrigger();
            ExternalFixtureLoss = new ExternalFixtureLoss();
            IFBandwidth = 40e6;
            FrequencyRanges = new Dictionary<ConversionMode, double[]>
            {
                { ConversionMode.Normal, new[] { 55e6, 6.1e9 } },
                { ConversionMode.Reject, new[] { 55e6, 5.64e9 } },
                { ConversionMode.Auto, new[] { 55e6, 6.1e9 } },
            };
            InputFrequency = 1.001e9;
            InputAmplitude = 0.5;
        }

        public IQAcquisition IQAcquisition { get; private set; }
        public Digitizer Digitizer { get; private set; }
        public DownConverter DownConverter { get; private set; }
        public RFIO RFIO { get; private set; }
        public CoreEvents CoreEvents { get; private set; }
        public TriggerLine[] Triggers { get; private set; }
        public AcquisitionTrigger AcquisitionTrigger { get; private set; }
        public ExternalFixtureLoss ExternalFixtureLoss { get; private set; }

        /// <summary>
        /// Gets or sets the IF bandwidth in Hertz.
        /// </summary>
        public double IFBandwidth { get; set; }

        /// <summary>
        /// Gets the lowest and highest tunable frequency, in Hertz, for each conversion mode.
        /// </summary>
        public Dictionary<ConversionMode, double[]> FrequencyRanges { get; private set; }

        public bool IsSimulated { get; set; }
        public double Frequency { get; set; }
        public double BasebandFrequencyOffset { get; set; }
        public ConversionMode ConversionMode { get; set; }
        public bool ImageProtectionEnabled { get; set; }
        public double ActualRfInputLevel { get; set; }

        /// <summary>
        /// Gets or sets the frequency, in Hertz, of the one tone on the input.
        /// </summary>
        public double InputFrequency { get; set; }

        /// <summary>
        /// Gets or sets the amplitude of the input tone, where 1.0 is full scale.
        /// </summary>
        public double InputAmplitude { get; set; }

        public bool IsArmed { get { return Digitizer.IsRunning; } }
        public bool IsTriggered { get { return Digitizer.IsRunning; } }

        public void FrequencyLimits(ConversionMode mode, out double minFrequency, out double maxFrequency)
        {
            minFrequency = FrequencyRanges[mode][0];
            maxFrequency = FrequencyRanges[mode][1];
        }

        public void ConfigureIQ(OutputDomains domain, int samples, double ifBandwidth, double sampleRate, bool apply)
        {
            IQAcquisition.Samples = samples;
            IQAcquisition.SampleRate = sampleRate;
        }

        public void SetupChannelFilter(DigitizerChannel channel, ReceiverTypes.IChannelFilter filter)
        {
            channel.Filter = filter;
        }

        /// <summary>
        /// Settings take effect as they are set, so there is nothing left to apply.
        /// </summary>
        public void Apply()
        {
        }

        public void Abort()
        {
            Digitizer.Stop();
        }

        /// <summary>
        /// The stand-in runs no list, so there is nothing to stop.
        /// </summary>
        public void StopList()
        {
        }

        /// <summary>
        /// Reads count interleaved I/Q values of the input tone as the tuned receiver sees it,
        /// continuing from the previous read since the digitizer started.
        /// </summary>
        public void GetDataOnly(ref double[] data, int count, ref bool overload)
        {
            if (data == null || data.Length < count)
                data = new double[count];
            double step = 2.0 * Math.PI * (InputFrequency - (Frequency + BasebandFrequencyOffset)) / IQAcquisition.SampleRate;
            for (int i = 0; i + 1 < count; i += 2, _sampleIndex++)
            {
                data[i] = InputAmplitude * Math.Cos(step * _sampleIndex);
                data[i + 1] = InputAmplitude * Math.Sin(step * _sampleIndex);
            }
            overload = InputAmplitude > 1.0;
        }

        public void GetDataOnly(ref float[] data, int count, ref bool overload)
        {
            double[] values = null;
            GetDataOnly(ref values, count, ref overload);
            if (data == null || data.Length < count)
                data = new float[count];
            for (int i = 0; i < count; i++)
                data[i] = (float)values[i];
        }

        internal void RestartSamples()
        {
            _sampleIndex = 0;
        }
    }

    public class IQAcquisition
    {
        public IQAcquisition()
        {
            Averaging = new IQAveraging();
            MinSampleRate = 100.0;
            MaxSampleRate = 50e6;
            MaxSamples = 67108864;
        }

        public IQAveraging Averaging { get; private set; }
        public double SampleRate { get; set; }
        public int Samples { get; set; }
        public int SampleSize { get; set; }
        public double MinSampleRate { get; set; }
        public double MaxSampleRate { get; set; }
        public int MaxSamples { get; set; }

        public void SampleRateLimits(out double minSampleRate, out double maxSampleRate)
        {
            minSampleRate = MinSampleRate;
            maxSampleRate = MaxSampleRate;
        }

        public void SampleLimits(int sampleSize, out int maxSamples)
        {
            maxSamples = MaxSamples;
        }
    }

    public class IQAveraging
    {
        public ReceiverTypes.IQAveragingType AveragingType { get; set; }
    }

    public class Digitizer
    {
        private readonly ReceiverModule _module;

        internal Digitizer(ReceiverModule module)
        {
            _module = module;
            Channels = new[] { new DigitizerChannel() };
        }

        public DigitizerChannel[] Channels { get; private set; }

        internal bool IsRunning { get; private set; }

        /// <summary>
        /// Starts an acquisition. With nothing to wait for, it is armed, triggered and done at once.
        /// </summary>
        public void Start(bool waitForArm)
        {
            IsRunning = true;
            _module.RestartSamples();
            _module.CoreEvents.Signal(DigitizerEventBits.ArmedMask | DigitizerEventBits.TriggeredMask | DigitizerEventBits.DoneMask);
        }

        public void Stop()
        {
            IsRunning = false;
        }
    }

    public class DigitizerChannel
    {
        public DigitizerChannel()
        {
            InputSampleRate = 100e6;
        }

        public double InputSampleRate { get; set; }
        public TriggerSources TriggerSource { get; set; }
        public double TriggerLevel { get; set; }
        public double TriggerHysteresis { get; set; }
        public int TriggerDelay { get; set; }
        public uint TriggerHoldoff { get; set; }
        public double OffsetFrequency { get; set; }
        public ReceiverTypes.IChannelFilter Filter { get; set; }
    }

    public class DownConverter
    {
        public bool Rejection { get; set; }
        public double LoInputFrequency { get; set; }
        public double FrequencyError { get; set; }
        public int RfFreqBandIndex { get; set; }
        public bool UseRfTrigger { get; set; }
        public bool RfTriggerEnable { get; set; }
        public double RfTriggerPower { get; set; }
        public bool UseExtRfCorrection { get; set; }
    }

    public class RFIO
    {
        public bool PortInEnabled { get; set; }
    }

    public class TriggerLine
    {
        public bool Enabled { get; set; }
        public TriggerTypes.TriggerDirection Direction { get; set; }
        public bool OutputDriveEnabled { get; set; }
        public TriggerTypes.PxiTrigger PxiTriggerSelect { get; set; }
        public TriggerTypes.TriggerSource OutputPortSource { get; set; }
        public TriggerTypes.TriggerMode Mode { get; set; }
        public bool PositiveSlope { get; set; }
        public double Level { get; set; }

        /// <summary>
        /// Settings take effect as they are set, so there is nothing left to apply.
        /// </summary>
        public void Apply()
        {
        }
    }

    public class AcquisitionTrigger
    {
        public TriggerTypes.AcquisitionTriggeringModes Mode { get; set; }
    }

    public class ExternalFixtureLoss
    {
        /// <summary>
        /// Gets or sets the flat loss of the external fixture, in dB.
        /// </summary>
        public double Loss { get; set; }

        public void GetOffset(double frequency, out double offset)
        {
            offset = Loss;
        }
    }

    /// <summary>
    /// Hands out wait objects for digitizer events and waits on them.
    /// </summary>
    public class CoreEvents
    {
        private readonly List<WaitObject> _registered = new List<WaitObject>();

        public ICoreWaitObject RegisterWaitForEvent(DigitizerEventBits eventBit, bool initialState)
        {
            var waitObject = new WaitObject(eventBit, initialState);
            _registered.Add(waitObject);
            return waitObject;
        }

        /// <summary>
        /// Returns true once the object is set and false on a timeout; throws
        /// <see cref="WaitForEventAbortException"/> when the abort handle is signalled first.
        /// </summary>
        public bool WaitForEvent(ICoreWaitObject waitObject, int timeoutMilliseconds, WaitHandle abortHandle)
        {
            int signalled = WaitHandle.WaitAny(new[] { ((WaitObject)waitObject).Handle, abortHandle }, timeoutMilliseconds);
            if (signalled == WaitHandle.WaitTimeout)
                return false;
            if (signalled == 1)
                throw new WaitForEventAbortException();
            return true;
        }

        internal void Signal(DigitizerEventBits eventBits)
        {
            foreach (var waitObject in _registered)
            {
                if ((waitObject.EventBit & eventBits) != 0)
                    waitObject.Handle.Set();
            }
        }

        private class WaitObject : ICoreWaitObject
        {
            public WaitObject(DigitizerEventBits eventBit, bool initialState)
            {
                EventBit = eventBit;
                Handle = new ManualResetEvent(initialState);
            }

            public DigitizerEventBits EventBit { get; private set; }
            public ManualResetEvent Handle { get; private set; }

            public void Reset()
            {
                Handle.Reset();
            }
        }
    }
}
