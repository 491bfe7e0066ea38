// A plain stand-in for the contracts of the spectrum engine that hosts these adapters: the
// interfaces, enums and segment objects that the adapters in src/ use, and no more.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Keysight.M9000.PowerSpectralEngine.Adapters
{
    /// <summary>
    /// How the receiver mixes a segment down.
    /// </summary>
    public enum MixingMode
    {
        Normal,
        LowSide,
        HighSide,
    }

    /// <summary>
    /// The state of a measurement as an adapter reports it.
    /// </summary>
    public enum MeasurementState
    {
        Idle,
        Step,
        WaitForSweepTrigger,
        Armed,
        Triggered,
        Acquiring,
        WaitForDataRead,
    }

    /// <summary>
    /// The shape of a channel filter.
    /// </summary>
    public enum FilterShape
    {
        Gaussian,
        Flat,
    }

    /// <summary>
    /// The source of a sweep trigger or gate.
    /// </summary>
    public enum TriggerSource
    {
        Immediate,
        FrontPanelTriggerIn,
        BasebandGeneratorTrigger,
        PxiTrigger,
        RfBurst,
        Level,
        Periodic,
        Internal,
    }

    /// <summary>
    /// What an adapter supports for one trigger source.
    /// </summary>
    [Flags]
    public enum TriggerSourceInfo
    {
        None = 0,
        IsSupported = 1,
        SupportsHoldoff = 2,
        SupportsSlope = 4,
        SupportsLevel = 8,
        External = 16,
    }

    /// <summary>
    /// Whether a holdoff is given in time or in samples.
    /// </summary>
    public enum HoldoffStyle
    {
        Time,
        Samples,
    }

    /// <summary>
    /// The edge that a trigger fires on.
    /// </summary>
    public enum TriggerSlope
    {
        Positive,
        Negative,
    }

    /// <summary>
    /// The PXI system trigger lines.
    /// </summary>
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

    /// <summary>
    /// One segment of a stepped sweep, as the host asks for it.
    /// </summary>
    public interface ISteppedSpectrumSegmentInfo
    {
        double CenterFrequency { get; }
        double SampleRate { get; }
        long NumberOfSamples { get; }
        MixingMode MixingMode { get; }
        bool TerminateInput { get; }
    }

    /// <summary>
    /// The place that an adapter reads one segment's interleaved I/Q data into.
    /// </summary>
    public interface ISteppedSpectrumSegmentData
    {
        int SegmentIndex { get; }
        long NumberOfSamples { get; }
        Array Data { get; }
        bool IsDataReady { get; set; }
        bool IsOverload { get; set; }
    }

    /// <summary>
    /// The sweep-trigger settings of an adapter.
    /// </summary>
    public interface ISteppedSpectrumAdapterTrigger
    {
        TriggerSource Source { get; set; }
        PxiTrigger PxiSource { get; set; }
        TriggerSlope Slope { get; set; }
        double Level { get; set; }
        double Delay { get; set; }
        HoldoffStyle HoldoffStyle { get; set; }
        double Holdoff { get; set; }
        TriggerSourceInfo GetInfo(TriggerSource source);
    }

    /// <summary>
    /// The gate settings of an adapter.
    /// </summary>
    public interface ISteppedSpectrumAdapterGate
    {
        bool Enabled { get; set; }
        bool IsSupported { get; }
        TriggerSource Source { get; set; }
        PxiTrigger PxiSource { get; set; }
        TriggerSlope Slope { get; set; }
        double Level { get; set; }
        double Delay { get; set; }
        HoldoffStyle HoldoffStyle { get; set; }
        double Holdoff { get; set; }
        TriggerSourceInfo GetInfo(TriggerSource source);
    }

    /// <summary>
    /// A source of stepped-spectrum data that the host drives.
    /// </summary>
    public interface ISteppedSpectrumAdapter
    {
        Type DataElementType { get; set; }
        MeasurementState MeasurementState { get; }
        void Abort();
        void Apply();
        void Start();
        void Validate(IList<ISteppedSpectrumSegmentInfo> segments, bool coerce);
        bool TryReadSegmentData(ISteppedSpectrumSegmentData data, CancellationToken cancellationToken);
        Type[] GetSupportedDataElementTypes();
        MixingMode[] GetSupportedMixingModes();
        double MinCenterFrequency(MixingMode mixingMode);
        double MaxCenterFrequency(MixingMode mixingMode);
        double MinSampleRate { get; }
        double MaxSampleRate { get; }
        double OversampleRatio { get; }
        long MaxSamplesPerSegment(Type dataElementType);
        bool SupportsTerminatedInput { get; }
        bool IFDither { get; set; }
        double MaxIFFrequencyOffset { get; }
        double IFFrequencyOffset { get; set; }
        ISteppedSpectrumAdapterTrigger Trigger { get; }
        ISteppedSpectrumAdapterGate Gate { get; }
        FilterShape[] GetSupportedChannelFilterShapes();
        void GetChannelFilterLimits(FilterShape shape, out double dynamicRangeShapeFactor, out double minBandwidth);
        FilterShape ChannelFilterShape { get; set; }
        double ChannelFilterBandwidth { get; set; }
    }

    /// <summary>
    /// What a hardware adapter offers a host beyond <see cref="ISteppedSpectrumAdapter"/>.
    /// </summary>
    public interface ISteppedSpectrumAdapter2 : ISteppedSpectrumAdapter
    {
        double MaxIFFrequencyOffsetError { get; }
        double[] GetCenterFrequencyLimits(MixingMode mixingMode);
    }

    /// <summary>
    /// A segment as the host hands it in.
    /// </summary>
    public class SteppedSpectrumSegmentInfo : ISteppedSpectrumSegmentInfo
    {
        public double CenterFrequency { get; set; }
        public double SampleRate { get; set; }
        public long NumberOfSamples { get; set; }
        public MixingMode MixingMode { get; set; }
        public bool TerminateInput { get; set; }
    }

    /// <summary>
    /// A segment's data as the host hands it in: 2 x samples values of the element type.
    /// </summary>
    public class SteppedSpectrumSegmentData : ISteppedSpectrumSegmentData
    {
        public SteppedSpectrumSegmentData(int segmentIndex, long numberOfSamples, Type dataElementType)
        {
            SegmentIndex = segmentIndex;
            NumberOfSamples = numberOfSamples;
            Data = Array.CreateInstance(dataElementType, 2 * numberOfSamples);
        }

        public int SegmentIndex { get; private set; }
        public long NumberOfSamples { get; private set; }
        public Array Data { get; private set; }
        public bool IsDataReady { get; set; }
        public bool IsOverload { get; set; }
    }
}
