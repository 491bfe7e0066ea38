/*
 * Adapts a receiver module driver to the stepped-spectrum adapter interfaces. It reports
 * frequency, bandwidth, sample-rate and sample-count limits, checks and programs sweep-trigger and
 * gate-trigger settings, and reads interleaved IQ data one segment at a time. The expected call
 * order is: Validate stores the segments and checks trigger and gate setup; Apply (MeasInitialize)
 * works out bandwidth per segment and picks the sweep mode actually used; Start configures the
 * sweep trigger; then TryReadSegmentData is called repeatedly per segment. The segment index
 * fields, the sweep-trigger flag and the three registered digitizer wait objects carry state
 * between calls, so a segment is tuned and armed once even when reads are retried. Trigger and
 * gate settings share the SetTrigger* helpers, which either coerce or throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

using Keysight.M9000.PowerSpectralEngine.Adapters;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;

namespace Keysight.ObtPhysics.ModuleDriver.TRxModule.PseAdapter
{
    /// <summary>
    /// Implemetnation of the stepped spectrum adapter interface for different boards.
    /// </summary>
    public sealed partial class CannonDataAdapter : ISteppedSpectrumAdapter2, ISteppedSpectrumAdapter, ISteppedSpectrumAdapterTrigger, ISteppedSpectrumAdapterGate
    {
        /// <summary>
        /// Every hardware call goes through this receiver module. The Receiver property can replace
        /// it, and Abort returns early when it is null.
        /// </summary>
        private ReceiverModule _driver;
        /// <summary>
        /// Counts the samples copied so far for the segment in progress. It is reset to 0 when a
        /// new segment is set up and compared with the segment's NumberOfSamples to decide that the
        /// segment is finished.
        /// </summary>
        int _currentSampleIndexInSegment;
        /// <summary>
        /// Holds the list given to Validate and is indexed by SegmentIndex. MeasInitialize calls
        /// Max on it, which throws on an empty list, so it must hold at least one segment.
        /// </summary>
        IList<ISteppedSpectrumSegmentInfo> _segments;
        /// <summary>
        /// This is the largest number of samples requested per GetDataOnly call. Each sample is two
        /// values, and 1073741820 * 2 = 2147483640 still fits in an int (max 2147483647), so the
        /// value count passed to the driver cannot overflow.
        /// </summary>
        const int MAX_SAMPLES_PER_READ = 1073741820; //0x3FFFFFFC
        /// <summary>
        /// The IQ acquisition is set to this sample count while the sweep trigger is configured or
        /// validated, in place of the segment sample count.
        /// </summary>
        const int SWEEP_TRIGGER_SAMPLES = 2;
        /// <summary>
        /// Floor applied in MinSampleRate: a driver limit below 1.0 is reported as 1.0.
        /// </summary>
        const double _minimumSampleRate = 1.0;
        double[] _dataBufferDouble;
        float[] _dataBufferFloat;

        /// <summary>
        /// Times TryReadSegmentData calls. It is started on every call and reset only after a
        /// segment's data is ready, so time spent in retried calls adds to that segment's total.
        /// </summary>
        readonly Stopwatch _getDataStopWatch = new Stopwatch();
        /// <summary>
        /// Ready segments and their samples since the last trace summary. Both are cleared once the
        /// count reaches the segment count.
        /// </summary>
        long _getDataCount;
        long _getDataPoints;

        /// <summary>
        /// -1 means no segment is tuned and armed. Start sets it to -1, the setup step sets it to
        /// the segment index, and it returns to -1 once all of a segment's samples are read.
        /// </summary>
        long _indexOfSegmentAcquisitionInProgress;
        /// <summary>
        /// -1 until a segment's data transfer begins. From then on, MeasurementState reports
        /// Acquiring for the rest of the sweep.
        /// </summary>
        long _indexOfSegmentBeingRead;
        /// <summary>
        /// Backing field for IFDither. When true, MaxBandwidth is narrowed by the offset margin,
        /// MeasInitialize rules out List mode, and segment info is logged on every pass.
        /// </summary>
        bool _isIFFrequencyDither;
        Random _randomIfFrequency = new Random();
        /// <summary>
        /// Elapsed milliseconds and ticks summed over ready segments for the trace summary. The
        /// tick total gives the per-get average and the millisecond total is printed as-is.
        /// </summary>
        long _elapseTime;
        long _elapseTicks;
        string _listName = "";

        /// <summary>
        /// Both values are computed by MeasInitialize from the segments' highest sample rate and
        /// the hardware bandwidth.
        /// </summary>
        int _maxSegmentsInBandwidth;
        double _maxBandwidthInSegments;

        /// <summary>
        /// Defaults to float. The DataElementType setter only accepts the types listed by
        /// GetSupportedDataElementTypes.
        /// </summary>
        Type _dataElementType = typeof(float);
        /// <summary>
        /// Backing field for IFFrequencyOffset. Apply resets it to 0, so an offset must be set
        /// after Apply and before the segment reads that should use it.
        /// </summary>
        double _ifOffset;

        /// <summary>
        /// Start sets _isSweepStarted, and Abort and Validate clear it. MeasurementState reports
        /// Idle while it is false. _isSweepTriggerDone becomes true at once for an Immediate
        /// source, and otherwise after the triggered event has been seen once per sweep.
        /// </summary>
        bool _isSweepStarted;
        bool _isSweepTriggerDone;

        /// <summary>
        /// Source as it stood at the end of Validate, after any coercion. Start compares the
        /// current source against it.
        /// </summary>
        TriggerSource _triggerTypeAtValidate;
        /// <summary>
        /// Programmed onto digitizer channel 0 at the start of every segment. Bandwidth and shape
        /// set through the ChannelFilter properties take effect at the next segment setup.
        /// </summary>
        Agilent.ModularInstruments.Receiver.IChannelFilter _channelFilter;
        /// <summary>
        /// Registered on the first ArmAcquisition and reset on later ones. WaitForSweepTrigger and
        /// WaitForDone wait on them, so a segment must be armed before either wait is reached.
        /// </summary>
        private Agilent.ModularInstruments.Core.Events.ICoreWaitObject m_doneEvent;
        private Agilent.ModularInstruments.Core.Events.ICoreWaitObject m_armedEvent;
        private Agilent.ModularInstruments.Core.Events.ICoreWaitObject m_triggeredEvent;

        /// <summary>
        /// Returns the same list instance that was passed to Validate.
        /// </summary>
        public IList<ISteppedSpectrumSegmentInfo> Segments { get { return _segments; } }

        /// <summary>
        /// Returned as-is by GetCenterFrequencyLimits for HighSide, LowSide and Normal mixing. Each
        /// array has an even length and its Hz values are written in pairs.
        /// </summary>
        double[] _highSideCenterLimits;
        double[] _lowSideCenterLimits;
        double[] _doubleConversionCenterLimits;

        /// <summary>
        /// Creates a new data adapter object.
        /// </summary>
        /// <param name="driver"></param>
        public CannonDataAdapter(ReceiverModule driver)
        {
            _driver = driver;
            // Requests single sweep by default. MeasInitialize copies any non-List request
            // straight into SweepModeUsed.
            SweepMode = SweepMode.Single;

            // With gating off, ValidateGateTriggerSetup returns at once and the per-segment setup
            // skips gate trigger programming.
            MyGate.Enabled = false;

            _doubleConversionCenterLimits = new double[] { 55000000.0, 230000000.0, 230000000.0, 510000000.0, 510000000.0, 820000000.0, 820000000.0, 1000000000.0, 3200000000.0, 3310000000.0, 3620000000.0, 3900000000.0, 5640000000.0, 6100000000.0 };

            _highSideCenterLimits = new double[] { 55000000.0,  230000000.0,
                                                   230000000.0, 510000000.0,
                                                   510000000.0, 820000000.0, 
                                                   1000000000.0, 2110000000.0,
                                                   2110000000.0, 3200000000.0, 
                                                   3310000000.0, 3620000000.0,
                                                   3900000000.0,  4500000000.0,
                                                   4500000000.0, 5640000000.0};

            _lowSideCenterLimits = new double[] { 55000000.0, 230000000.0, 
                                                    230000000.0, 510000000.0,
                                                    510000000.0, 820000000.0, 
                                                    820000000.0,1000000000.0,
                                                    1000000000.0,2110000000.0, 
                                                    2110000000.0,3200000000.0,
                                                    3200000000.0,3310000000.0, 
                                                    3310000000.0,3620000000.0,
                                                    3620000000.0,3900000000.0, 
                                                    3900000000.0,4500000000.0,
                                                    4500000000.0,5640000000.0,
                                                    5640000000.0,6100000000.0};
            // Created once here and reused for every segment through SetupChannelFilter.
            _channelFilter = new Agilent.ObtPhysics.ModuleDriver.TRxModule.Acquisition.ChannelFilter();
            _channelFilter.Alpha = .8;
        }

        /// <summary>
        /// Returns the type of data elements used for the iq data (i.e. double for IQ64).
        /// </summary>
        public Type DataElementType
        {
            get { return _dataElementType; }
            set
            {
                // Rejects null and any type outside GetSupportedDataElementTypes, so only float
                // and double can be stored.
                if (value == null || !GetSupportedDataElementTypes().Contains(value))
                {
                    throw new InvalidOperationException("The data element type of " + (value == null ? "null" : value.ToString()) + " is not supported by the data adapter.");
                }
                _dataElementType = value;
            }
        }
        /// <summary>
        /// Returns the minimum center frequency in Hertz.
        /// </summary>
        /// <param name="mixingMode"></param>
        /// <returns></returns>
        public double MinCenterFrequency(MixingMode mixingMode)
        {
            // Maps the mixing mode to a driver conversion mode and keeps only the lower limit from
            // the driver. MaxCenterFrequency makes the same call and keeps the upper limit.
            double minFrequency = 0;
            double maxFrequency = 0;
            _driver.FrequencyLimits(ConvertToCannonConversionMode(mixingMode), out minFrequency, out maxFrequency);
            return minFrequency;
        }

        /// <summary>
        /// Returns the maximum center frequency in Hertz.
        /// </summary>
        /// <param name="mixingMode"></param>
        /// <returns></returns>
        public double MaxCenterFrequency(MixingMode mixingMode)
        {
            double minFrequency = 0;
            double maxFrequency = 0;
            _driver.FrequencyLimits(ConvertToCannonConversionMode(mixingMode), out minFrequency, out maxFrequency);
            return maxFrequency;
        }


        /// <summary>
        /// Usable bandwidth is the driver IF bandwidth, narrowed by the dither margin on both
        /// sides, then capped by the maximum sample rate divided by OversampleRatio. Example with
        /// dither on: a 40e6 IF bandwidth becomes 40e6 - 2*5e6 = 30e6; with a 50e6 maximum rate the
        /// cap is 50e6/1.25 = 40e6, so 30e6 is returned.
        /// </summary>
        double MaxBandwidth
        {
            get
            {
                double bandwidth = _driver.IFBandwidth;
                double minSampleRateLimit = 0;
                double maxSampleRateLimit = 0;

                _driver.IQAcquisition.SampleRateLimits(out minSampleRateLimit, out maxSampleRateLimit);


                if (IFDither)
                {
                    // Dithering needs the 5e6 maximum offset to be at most a quarter of the
                    // bandwidth. Any IF bandwidth below 20e6 therefore throws while IFDither is
                    // on.
                    if (MaxIFFrequencyOffset > bandwidth / 4)
                        throw new InvalidOperationException("Maximum bandwidth is too narrow to support IF frequency dithering.");
                    bandwidth = bandwidth - (2 * MaxIFFrequencyOffset);
                }
                return Math.Min(bandwidth, maxSampleRateLimit / OversampleRatio);
            }
        }

        /// <summary>
        /// Gets oversample ratio supported by the driver.
        /// </summary>
        public double OversampleRatio
        {
            // Converts between bandwidth and sample rate in both directions: MaxSampleRate
            // multiplies by it, while MaxBandwidth and MeasInitialize divide by it.
            get { return 1.25; }
        }

        /// <summary>
        /// Returns the maximum sample rate in Hertz supported by the driver based on the
        /// currently applied configuration.  The sample rate reflects the true hardware limit and does not include and margins added
        /// to ensure signal replay performance.  The acquisition algorithm may apply a larger effective sample rate.
        /// </summary>
        public double MaxSampleRate
        {
            get
            {
                // Starts from MaxBandwidth times the oversample ratio and keeps the smaller of
                // that and the driver's maximum. Example: 30e6 * 1.25 = 37.5e6, and with a 50e6
                // driver limit the result is 37.5e6.
                double sampleRate = MaxBandwidth * OversampleRatio;
                double minSampleRateLimit;
                double maxSampleRateLimit;

                _driver.IQAcquisition.SampleRateLimits(out minSampleRateLimit, out maxSampleRateLimit);

                return Math.Min(maxSampleRateLimit, sampleRate);
            }

        }

        /// <summary>
        /// Returns the minimum sample rate in Hertz supported by the driver based on the
        /// currently applied configuration.
        /// </summary>
        public double MinSampleRate
        {
            get
            {
                double minSampleRateLimit;
                double maxSampleRateLimit;

                _driver.IQAcquisition.SampleRateLimits(out minSampleRateLimit, out maxSampleRateLimit);
                // Raises any driver minimum below _minimumSampleRate to 1.0, so 0.5 is reported as
                // 1.0.
                minSampleRateLimit = minSampleRateLimit < _minimumSampleRate ? _minimumSampleRate : minSampleRateLimit;
                return minSampleRateLimit;
            }
        }

        /// <summary>
        /// Returns the maximum number of samples per segment supported by the driver.
        /// </summary>
        /// <param name="dataElementType"></param>
        /// <returns></returns>
        public long MaxSamplesPerSegment(Type dataElementType)
        {
            // The limit comes from the driver for its current sample size, so the result does not
            // depend on the type argument. The driver is queried before the argument checks, and
            // the type is only checked to be float or double.
            int maxSamples = 0;
            _driver.IQAcquisition.SampleLimits(_driver.IQAcquisition.SampleSize, out maxSamples);

            if (dataElementType == null)
                throw new ArgumentNullException("dataElementType", "The data element type must be specified.");

            if (dataElementType != typeof(float) && dataElementType != typeof(double))
                throw new InvalidOperationException("Unsupported data element type of " + dataElementType);

            return maxSamples;
        }

        /// <summary>
        /// True if the driver supports terminated input, false otherwise.  This means users can route a signal 
        /// from receiver to receiver input without cabling into the receiver.
        /// </summary>
        public bool SupportsTerminatedInput
        {
            get { return true; }
        }

        /// <summary>
        /// Gets and sets IF frequency dither capability.
        /// </summary>
        public bool IFDither
        {
            get { return _isIFFrequencyDither; }
            set { _isIFFrequencyDither = value; }
        }
        /// <summary>
        /// Gets maximum IF frequency offset supported by the driver.
        /// </summary>
        public double MaxIFFrequencyOffset
        {
            // The 5e6 limit bounds IFFrequencyOffset on both sides and sets the dither margin
            // subtracted in MaxBandwidth.
            get { return 5e6; }
        }
        /// <summary>
        /// Gets the current measurement state.
        /// </summary>
        public MeasurementState MeasurementState
        {
            get
            {
                // Reports Idle until Start has run and again after Abort or Validate.
                if (_isSweepStarted == false)
                {
                    return MeasurementState.Idle;
                }
                MeasurementState measurementState = MeasurementState.WaitForSweepTrigger;

                // Before the sweep trigger, the state starts at WaitForSweepTrigger and moves to
                // Armed and then Triggered according to the driver flags. The Triggered check
                // comes last, so it wins when both flags are set.
                if (!_isSweepTriggerDone)
                {
                    if (_driver.IsArmed)
                        measurementState = MeasurementState.Armed;
                    if (_driver.IsTriggered)
                        measurementState = MeasurementState.Triggered;
                }
                else
                {
                    // After the sweep trigger, any started segment transfer means Acquiring. In
                    // List mode, the state is WaitForDataRead until then. Otherwise the driver
                    // flags choose between WaitForDataRead (armed) and Acquiring (triggered).
                    measurementState = MeasurementState.Triggered;
                    if (_indexOfSegmentBeingRead >= 0)
                        measurementState = MeasurementState.Acquiring;
                    else if (SweepModeUsed == SweepMode.List)
                    {
                        measurementState = MeasurementState.WaitForDataRead;
                    }
                    else
                    {
                        if (_driver.IsArmed)
                            measurementState = MeasurementState.WaitForDataRead;
                        if (_driver.IsTriggered)
                            measurementState = MeasurementState.Acquiring;
                    }
                }
                return measurementState;
            }
        }

        /// <summary>
        /// Returns the supported mixing modes by the driver.
        /// </summary>
        /// <returns></returns>
        public MixingMode[] GetSupportedMixingModes()
        {
            // Each of these three modes has a case in ConvertToCannonConversionMode; any other
            // mode throws there.
            return new[] { MixingMode.Normal, MixingMode.LowSide, MixingMode.HighSide };
        }

        /// <summary>
        /// Returns the supported data element types by the driver.
        /// </summary>
        /// <returns></returns>
        public Type[] GetSupportedDataElementTypes()
        {
            return new[] { typeof(float), typeof(double) };
        }

        /// <summary>
        /// Applies the spectrum settings to the driver.
        /// </summary>
        public void Apply()
        {
            // MeasInitialize reads _segments, so Validate must have run first. The IF offset is
            // cleared afterwards, so any value set before Apply is lost.
            MeasInitialize();
            _ifOffset = 0.0;
        }

        /// <summary>
        /// Gets or sets the IF frequncy offset in Hertz used during the next call to Start.
        /// </summary>
        public double IFFrequencyOffset
        {
            get { return _ifOffset; }
            set
            {
                // The range is inclusive: ±5e6 is accepted and 5.1e6 or -5.1e6 throws.
                if (value > MaxIFFrequencyOffset || value < -MaxIFFrequencyOffset)
                    throw new ArgumentOutOfRangeException("The IF frequency offset must be less than the MaxIFDither value of " + MaxIFFrequencyOffset + ".");
                _ifOffset = value;
            }
        }

        /// <summary>
        /// Starts acquisition.
        /// </summary>
        public void Start()
        {

            // Resetting both indices makes the next read set up its segment from scratch and keeps
            // MeasurementState away from Acquiring until data moves.
            _indexOfSegmentAcquisitionInProgress = -1;
            _indexOfSegmentBeingRead = -1;

            // Start accepts the source recorded at Validate, or Immediate, which needs no prior
            // validation. Any other change since Validate throws here.
            var source = Trigger.Source;

            // Only immediate is supported
            if (source != _triggerTypeAtValidate && source != TriggerSource.Immediate)
                throw new InvalidOperationException("The trigger source was changed to something other than immediate trigger since the last time validate was called.");

            // Configures the sweep trigger and sets _isSweepTriggerDone before the sweep is marked
            // started.
            StartSweepTriggerAcquisition();
            _isSweepStarted = true;
        }

        /// <summary>
        /// Stops acquisition.
        /// </summary>
        public void Abort()
        {
            // Cleared before the null check, so MeasurementState reports Idle even when no driver
            // is attached.
            _isSweepStarted = false;

            if (_driver == null)
                return;

            // Only the mode chosen by MeasInitialize matters here. Nothing is stopped in Single
            // mode; the digitizer is stopped at the end of each segment read instead.
            if (SweepModeUsed == SweepMode.List)
            {
                _driver.StopList();
            }
        }

        /// <summary>
        /// Configures trigger settings.
        /// </summary>
        public ISteppedSpectrumAdapterTrigger Trigger
        {
            get { return this; }
        }

        /// <summary>
        /// Configures gating.
        /// </summary>
        public ISteppedSpectrumAdapterGate Gate
        {
            get { return this; }
        }

        /// <summary>
        /// Configures and validates that the driver can support measurement.
        /// </summary>
        /// <param name="segments"></param>
        /// <param name="coerce"></param>
        public void Validate(IList<ISteppedSpectrumSegmentInfo> segments, bool coerce)
        {
            // A new validation ends any running sweep, so Start must be called again.
            _isSweepStarted = false;
            _segments = segments;

            // Configures time-domain IQ using the first segment's sample count and rate. This
            // throws for an empty list, and Convert.ToInt32 throws OverflowException for more than
            // int.MaxValue samples.
            _driver.ConfigureIQ(Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.OutputDomains.Time, Convert.ToInt32(_segments[0].NumberOfSamples), _driver.IFBandwidth, _segments[0].SampleRate, true);

            // The gate is checked first, then the sweep trigger. Both write their coerced values
            // back into the gate and trigger properties.
            ValidateGateTriggerSetup(segments, coerce);
            ValidateSweepTriggerSetup(coerce);

            // Records the source after ValidateSweepTriggerSetup may have coerced it to Immediate,
            // so Start checks against the value actually validated.
            _triggerTypeAtValidate = Source;
        }

        /// <summary>
        /// Attempts to read data from the driver for the specified segment.  
        /// If true is returned then data was read otherwise this function should be called repeatedly until data has been obtained or the
        /// user cancel event has been set.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public bool TryReadSegmentData(ISteppedSpectrumSegmentData data, CancellationToken cancellationToken)
        {

            // Started before the argument check, so the time of retried calls adds up until a
            // segment completes.
            _getDataStopWatch.Start();

            if (data == null)
                throw new ArgumentNullException("data", "A segment data object must be provided.");

            // Convert.ToInt32 throws OverflowException for segment sizes above int.MaxValue.
            int numSamples = Convert.ToInt32(data.NumberOfSamples);

            // Buffers hold two values per sample, so a 1000-sample segment needs 2000 values. A
            // buffer is created on first use for the current element type and replaced whenever it
            // is shorter than needed.
            if ((_dataBufferDouble == null && DataElementType == typeof(double) || _dataBufferDouble != null && _dataBufferDouble.Length < numSamples * 2))
                _dataBufferDouble = new double[numSamples * 2];

            if ((_dataBufferFloat == null && DataElementType == typeof(float) || _dataBufferFloat != null && _dataBufferFloat.Length < numSamples * 2))
                _dataBufferFloat = new float[numSamples * 2];

            double[] dataArrayDouble = null;
            float[] dataArrayFloat = null;

            // The caller's data array must be double[] or float[] to match DataElementType. The as
            // cast yields null otherwise, and the later Array.Copy then throws.
            if (DataElementType == typeof(double))
                dataArrayDouble = data.Data as double[];
            if (DataElementType == typeof(float))
                dataArrayFloat = data.Data as float[];

            // Cleared up front, so a caller sees false unless this call finishes the transfer
            // without cancellation.
            data.IsDataReady = false;

            // Only Single mode is read here. If MeasInitialize selected List mode, every read
            // throws. The 1000 ms timeout is passed through to the helper.
            if (SweepModeUsed == SweepMode.Single)
            {
                if (!TryReadSegmentDataSingle(data, cancellationToken, 1000, numSamples, dataArrayDouble, dataArrayFloat))
                    return false;
            }
            else
                throw new InvalidOperationException("Sweep mode of " + SweepModeUsed + " is not supported with power spectrum data.");

            _getDataStopWatch.Stop();
            if (data.IsDataReady)
            {
                // Only ready segments count towards the point total and the timing sums.
                _getDataPoints += numSamples;

                _elapseTime += _getDataStopWatch.ElapsedMilliseconds;
                _elapseTicks += _getDataStopWatch.ElapsedTicks;
                // Timing statistics are written to the trace once per sweep, when the count
                // reaches the number of segments, and then reset.
                _getDataCount += 1;
                if (_getDataCount >= _segments.Count())
                {
                    // Time per get is computed from ticks as milliseconds: 30,000,000 ticks over 3
                    // gets with a 10 MHz Stopwatch.Frequency gives 1000 * 30e6 / 10e6 / 3 = 1000
                    // ms.
                    Trace.WriteLine("GetData=>  Time/Get(ms)=" + 1000.0 * _elapseTicks / Stopwatch.Frequency / _getDataCount
                        + ", Count=" + _getDataCount
                        + ", AvgPointsPerGet=" + (double)_getDataPoints / _getDataCount
                        + ", TotalPoints=" + _getDataPoints);

                    _getDataCount = 0;
                    _getDataPoints = 0;
                    _getDataStopWatch.Reset();
                    Trace.WriteLine("GetData Time: \ntotal: " + _elapseTime + "\n");
                    _elapseTime = 0;
                    _elapseTicks = 0;
                }
                // Reset after every ready segment, so the next segment's time starts from zero.
                _getDataStopWatch.Reset();

                return true;
            }
            // Reached when cancellation stopped the transfer: the helper returned true but left
            // IsDataReady false.
            return false;
        }

        /// <summary>
        /// Runs in three stages: one-time setup of the segment (filter, IQ, gate, tuning, arm), the
        /// waits for the sweep trigger and for acquisition done, and the download. A false return
        /// from a wait leaves the segment marked in progress, so the next call resumes waiting
        /// without tuning or arming again.
        /// </summary>
        private bool TryReadSegmentDataSingle(ISteppedSpectrumSegmentData data, CancellationToken cancellationToken, int timeoutMilliseconds, int numSamples, double[] dataArrayDouble, float[] dataArrayFloat)
        {

            // SegmentIndex must be a valid index into the validated segment list.
            var seg = _segments[data.SegmentIndex];

            //if starting a new segment
            if (_indexOfSegmentAcquisitionInProgress < 0)
            {
                // The filter and IQ configuration are reapplied per segment because sample count
                // and sample rate can differ between segments.
                _driver.SetupChannelFilter(_driver.Digitizer.Channels[0], _channelFilter);
                _driver.ConfigureIQ(Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.OutputDomains.Time, Convert.ToInt32(seg.NumberOfSamples), _driver.IFBandwidth, seg.SampleRate, true);

                // Gate trigger settings are programmed only when gating is enabled and the segment
                // does not terminate its input. Copies are used because SetTriggerSource takes the
                // source by ref.
                if (MyGate.Enabled && !seg.TerminateInput)
                {
                    var tempSource = MyGate.Source;
                    var tempPxiSource = MyGate.PxiSource;
                    SetTriggerSource(false, ref tempSource, ref tempPxiSource, MyGate.Slope, MyGate.Level);
                    SetTriggerLevel(false, tempSource, MyGate.Level);
                    SetTriggerDelay(false, MyGate.Delay);
                    SetTriggerHoldoff(false, tempSource, MyGate.HoldoffStyle, MyGate.Holdoff);
                }


                // The hardware is tuned by the IF offset and the baseband offset removes it again.
                // Example: centre 1e9 Hz with a 2e6 offset tunes to 1.002e9 Hz with a baseband
                // offset of -2e6.
                _driver.Frequency = seg.CenterFrequency + IFFrequencyOffset;
                _driver.ConversionMode = ConvertToCannonConversionMode(seg.MixingMode);
                // Image protection is on only when the down converter's rejection is off and the
                // centre frequency is 5640000000.0 Hz or more.
                _driver.ImageProtectionEnabled = _driver.DownConverter.Rejection == false && seg.CenterFrequency >= 5640000000.0;
                _driver.BasebandFrequencyOffset = -IFFrequencyOffset;
                // A segment that terminates its input disables the input port.
                _driver.RFIO.PortInEnabled = !seg.TerminateInput;
                // Runs after the frequency is set because UpdateRFBurstTrigger reads the
                // fixture-loss offset at the current driver frequency.
                if (Trigger.Source == TriggerSource.RfBurst)
                {
                    UpdateRFBurstTrigger(Trigger.Level);
                }

                // All segment settings are applied before arming, so the acquisition starts with
                // them in effect.
                _driver.Apply();

                // The bool result is not checked; the cancellation check that follows decides
                // whether to continue.
                ArmAcquisition(cancellationToken, timeoutMilliseconds);


                // The in-progress index has not been set yet, so a later call repeats the whole
                // setup.
                if (cancellationToken.IsCancellationRequested)
                {
                    data.IsDataReady = false;
                    return false;
                }

                if (data.SegmentIndex == 0 && EnableLogSegmentInfo)
                    Trace.WriteLine("IFFrequencyOffset: " + _ifOffset / 1.0e6 + " MHz");

                if (EnableLogSegmentInfo)
                {
                    // Segment info is logged on the first pass after MeasInitialize, and on every
                    // pass while IF dither is on.
                    if (FirstCallAfterInitialize || IFDither)
                        LogSegmentInfo(data.SegmentIndex, data.SegmentIndex == 0);
                }

                // The flag is cleared only once the last segment of the first pass has been set
                // up.
                if (data.SegmentIndex == _segments.Count - 1)
                    FirstCallAfterInitialize = false;

                _currentSampleIndexInSegment = 0;
                _indexOfSegmentAcquisitionInProgress = data.SegmentIndex;
            }

            // The sweep trigger is awaited once per sweep. On later segments it returns true at
            // once.
            if (!WaitForSweepTrigger(cancellationToken, timeoutMilliseconds))
            {
                data.IsDataReady = false;
                return false;
            }

            if (!WaitForDone(cancellationToken, timeoutMilliseconds))
            {
                data.IsDataReady = false;
                return false;
            }


            // From here MeasurementState reports Acquiring.
            _indexOfSegmentBeingRead = data.SegmentIndex;


            var i = 0;
            var dataOffset = 0;
            bool iqOverload = false;
            // Reads in chunks of at most MAX_SAMPLES_PER_READ. A 1000-sample segment takes one
            // pass that reads 2000 values into destination offset 0.
            while (i < numSamples) //downloading data per segment
            {

                // Cancellation stops the loop and leaves the data partly filled. IsDataReady is
                // then set to false below.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                var numSamplesToRead = Math.Min(numSamples - i, MAX_SAMPLES_PER_READ);

                if (DataElementType == typeof(double))
                {
                    // The count given to GetDataOnly is in values, two per sample. The copy lands
                    // at dataOffset * 2 in the caller's interleaved array.
                    _driver.GetDataOnly(ref _dataBufferDouble, numSamplesToRead * 2, ref iqOverload);
                    Array.Copy(_dataBufferDouble, 0, dataArrayDouble, dataOffset * 2, numSamplesToRead * 2);
                }
                else if (DataElementType == typeof(float))
                {
                    _driver.GetDataOnly(ref _dataBufferFloat, numSamplesToRead * 2, ref iqOverload);
                    Array.Copy(_dataBufferFloat, 0, dataArrayFloat, dataOffset * 2, numSamplesToRead * 2);
                }

                // Overload is OR-ed into the data object across chunks and is never cleared here,
                // so any overloaded chunk marks the segment.
                data.IsOverload |= iqOverload;
                _currentSampleIndexInSegment += numSamplesToRead;
                dataOffset += numSamplesToRead;
                i += numSamplesToRead;

            }

            // Clearing the index makes the next call set up and arm the next segment.
            if (_currentSampleIndexInSegment >= seg.NumberOfSamples)
            {
                _indexOfSegmentAcquisitionInProgress = -1;
            }

            // The data is marked ready only when not cancelled. The digitizer is stopped either
            // way, and true is returned even after cancellation, so callers rely on IsDataReady.
            data.IsDataReady = !cancellationToken.IsCancellationRequested;
            _driver.Digitizer.Stop();
            return true;
        }

        /// <summary>
        /// Arms the acquisition and waits until the digitizer reports that it is armed.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <param name="timeoutMilliseconds"></param>
        /// <returns></returns>
        public bool ArmAcquisition(CancellationToken cancellationToken, int timeoutMilliseconds)
        {
            // The digitizer is stopped before the events are reset and restarted, so flags left
            // from the previous acquisition cannot satisfy the new waits. An aborted wait resets
            // all three events, stops the digitizer and returns false.
            try
            {
                if (cancellationToken.IsCancellationRequested)
                    return false;
                _driver.Digitizer.Stop();
                // All three wait objects are registered together on first use, so a null armed
                // event means none exist yet.
                if (m_armedEvent == null)
                {
                    m_armedEvent = _driver.CoreEvents.RegisterWaitForEvent(Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.DigitizerEventBits.ArmedMask, false);
                    m_triggeredEvent = _driver.CoreEvents.RegisterWaitForEvent(Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.DigitizerEventBits.TriggeredMask, false);
                    m_doneEvent = _driver.CoreEvents.RegisterWaitForEvent(Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.DigitizerEventBits.DoneMask, false);
                }
                else
                {
                    m_armedEvent.Reset();
                    m_triggeredEvent.Reset();
                    m_doneEvent.Reset();
                }

                _driver.Digitizer.Start(false);
                // Waits with -1 (no time limit) until armed, or until the cancellation handle
                // aborts the wait with WaitForEventAbortException.
                _driver.CoreEvents.WaitForEvent(m_armedEvent, -1, cancellationToken.WaitHandle);

            }
            catch (Agilent.ModularInstruments.Core.Utility.WaitForEventAbortException)
            {
                m_armedEvent.Reset();
                m_triggeredEvent.Reset();
                m_doneEvent.Reset();
                _driver.Digitizer.Stop();
                return false;
            }
            return true;
        }

        private bool WaitForSweepTrigger(CancellationToken cancellationToken, int timeoutMilliseconds)
        {            
            // Only waits while the sweep trigger is outstanding. After the first success it stays
            // true, so the rest of the sweep skips this wait.
            if (!_isSweepTriggerDone)
            {
                try
                {
                    // A false result only ends the call early when cancellation was requested.
                    // Otherwise the cancellation check below decides.
                    if (_driver.CoreEvents.WaitForEvent(m_triggeredEvent, -1, cancellationToken.WaitHandle) == false)
                    {
                        if (cancellationToken.IsCancellationRequested)
                            return false;
                    }
                }
                catch (Agilent.ModularInstruments.Core.Utility.WaitForEventAbortException)
                {
                    // An aborted wait aborts the driver and resets the triggered event before the
                    // cancellation check.
                    _driver.Abort();
                    m_triggeredEvent.Reset();
                }

                if (cancellationToken.IsCancellationRequested)
                    return false;

                _isSweepTriggerDone = true;
            }
            return _isSweepTriggerDone;
        }

        /// <summary>
        /// Wait until done event.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <param name="timeoutMilliseconds"></param>
        /// <returns></returns>
        public bool WaitForDone(CancellationToken cancellationToken, int timeoutMilliseconds)
        {
            // Returns false without waiting once cancellation has been requested.
            if (cancellationToken.IsCancellationRequested)
                return false;

            try
            {
                // Waits with no time limit for the digitizer's done event. An aborted wait resets
                // the event and stops the digitizer.
                if (_driver.CoreEvents.WaitForEvent(m_doneEvent,  -1, cancellationToken.WaitHandle) == false)
                {
                    return false;
                }
            }
            catch (Agilent.ModularInstruments.Core.Utility.WaitForEventAbortException)
            {
                m_doneEvent.Reset();
                _driver.Digitizer.Stop();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Used to set a user-defined bandwidth.  value of default will be used if one is not specified.
        /// </summary>
        public double ChannelFilterBandwidth
        {
            // Stored on the filter object and sent to hardware at the next segment setup through
            // SetupChannelFilter.
            get { return _channelFilter.Bandwidth; }
            set { _channelFilter.Bandwidth = value; }
        }

        /// <summary>
        /// Used to specify filter shape.  Flat and Gaussian are supported.
        /// </summary>
        public FilterShape ChannelFilterShape
        {
            // Only Flat and Gaussian convert in either direction; any other shape throws.
            get { return ConvertFromDriverFilterShape(_channelFilter.Shape); }
            set { _channelFilter.Shape = ConvertToDriverFilterShape(value); }
        }

        /// <summary>
        /// Retrieves the min/max bandwidth settings and shape factor.
        /// </summary>
        /// <param name="shape"></param>
        /// <param name="dynamicRangeShapeFactor"></param>
        /// <param name="minBandwidth"></param>
        public void GetChannelFilterLimits(FilterShape shape, out double dynamicRangeShapeFactor, out double minBandwidth)
        {
            // Both supported shapes report a minimum bandwidth of 300. The shape factor is 1 for
            // Flat and 5.3138 for Gaussian, and any other shape throws.
            minBandwidth = 300;
            dynamicRangeShapeFactor = 1;
            switch (shape)
            {
                case FilterShape.Flat:
                    break;
                case FilterShape.Gaussian:
                    dynamicRangeShapeFactor = 5.3138;
                    break;
                default:
                    throw new InvalidOperationException("Unknown bandwidth limits for the specified filter shape of " + shape);
            }
        }

        /// <summary>
        /// Returns supported channel filter shapes.  This driver only supports flat and gaussian.
        /// </summary>
        /// <returns></returns>
        public FilterShape[] GetSupportedChannelFilterShapes()
        {
            return new[] { FilterShape.Flat, FilterShape.Gaussian };
        }
        /// <summary>
        /// Gets maximum IF frequency offset error.
        /// </summary>
        public double MaxIFFrequencyOffsetError
        {
            get { return 1.25e6; }
        }

        /// <summary>
        /// Retreives the applicable center frequency limits (Hz) for the specified mixing mode.
        /// </summary>
        /// <param name="mixingMode"></param>
        /// <returns></returns>
        public double[] GetCenterFrequencyLimits(MixingMode mixingMode)
        {
            // Returns the stored field array itself, so every call for a mode yields the same
            // instance.
            switch (mixingMode)
            {
                case MixingMode.Normal:
                    return _doubleConversionCenterLimits;
                case MixingMode.HighSide:
                    return _highSideCenterLimits;
                case MixingMode.LowSide:
                    return _lowSideCenterLimits;
                default:
                    // Unknown modes give null rather than an exception.
                    return null;
            }
        }

        /// <summary>
        /// Gets or sets receiver module to be used with this data adapter.
        /// </summary>
        public ReceiverModule Receiver
        {
            get { return _driver; }
            set { _driver = value; }
        }

        /// <summary>
        /// Gets or sets a value that indicates whether driver logs segment information.
        /// </summary>
        public bool EnableLogSegmentInfo { get; set; }

        /// <summary>
        /// Gets or sets driver's sweep mode, List  or Single;
        /// </summary>
        public SweepMode SweepMode { get; set; }

        /// <summary>
        /// The mode actually used, chosen by MeasInitialize. It can be Single even when SweepMode
        /// requests List.
        /// </summary>
        internal SweepMode SweepModeUsed { get; set; }

        /// <summary>
        /// Set by MeasInitialize and cleared once the last segment of the first pass is set up. It
        /// controls per-segment logging.
        /// </summary>
        internal bool FirstCallAfterInitialize { get; set; }

        internal void MeasInitialize()
        {
            // The largest segment rate converted to bandwidth, e.g. 25e6 / 1.25 = 20e6.
            _maxBandwidthInSegments = _segments.Max(seg => seg.SampleRate) / OversampleRatio;
            var anyDiffCenFreq = _segments.Any(seg => seg.CenterFrequency != _segments[0].CenterFrequency);
            double maxBandwidth = MaxBandwidth;
            // Throws when any segment needs more bandwidth than the hardware setup provides.
            if (maxBandwidth < _maxBandwidthInSegments)
                throw new InvalidOperationException("The effective maximum bandwidth used in one of the segments is larger than the maximum bandwidth of the current hardware setup.");
            // Equal centre frequencies give 1. Otherwise the value is the floor of the bandwidth
            // ratio: 40e6 / 10e6 gives 4, and 30e6 / 20e6 gives 1.
            if (anyDiffCenFreq == false)
                _maxSegmentsInBandwidth = 1;
            else
                _maxSegmentsInBandwidth = Convert.ToInt32(Math.Floor(maxBandwidth / _maxBandwidthInSegments));
            // Clamped to at least 1.
            if (_maxSegmentsInBandwidth < 1)
                _maxSegmentsInBandwidth = 1;

            if (SweepMode != SweepMode.List)
            {
                SweepModeUsed = SweepMode;
            }
            else
            {
                // List mode survives only if every check passes: more than one segment, total
                // samples within MaxSamplesPerSegment, only Normal mixing, at most 3199 segments
                // (count + 1 ≤ 3200), real hardware, no IF dither and no gating. Any failed check
                // falls back to Single.
                SweepModeUsed = SweepMode.List;
                if (_segments.Count <= 1)
                    SweepModeUsed = SweepMode.Single;
                if (_segments.Sum(seg => seg.NumberOfSamples) > MaxSamplesPerSegment(DataElementType))
                    SweepModeUsed = SweepMode.Single;
                if (_segments.Any(seg => seg.MixingMode != MixingMode.Normal))
                    SweepModeUsed = SweepMode.Single;
                if (_segments.Count + 1 > 3200)
                    SweepModeUsed = SweepMode.Single;
                if (_driver.IsSimulated)
                    SweepModeUsed = SweepMode.Single;
                if (IFDither)
                    SweepModeUsed = SweepMode.Single;
                if (MyGate.Enabled)
                    SweepModeUsed = SweepMode.Single;
            }
            if (SweepModeUsed == SweepMode.List && MyGate.Enabled)
                throw new InvalidOperationException("Gating is not supported when using List mode with the driver.");

            // Marks the next pass as the first after initialization for logging.
            FirstCallAfterInitialize = true;
        }

        internal string ListName
        {
            get { return _listName; }
            private set { _listName = value; }
        }

        /// <summary>
        /// Maps the adapter's filter shape to the driver's. Only Flat and Gaussian are mapped;
        /// anything else throws.
        /// </summary>
        static Agilent.ModularInstruments.Receiver.ChannelFilterShapes ConvertToDriverFilterShape(FilterShape filterShape)
        {
            switch (filterShape)
            {
                case FilterShape.Flat:
                    return Agilent.ModularInstruments.Receiver.ChannelFilterShapes.Flat;
                case FilterShape.Gaussian:
                    return Agilent.ModularInstruments.Receiver.ChannelFilterShapes.Gaussian;
                default:
                    throw new InvalidOperationException("Cannot convert filter shape of " + filterShape + " to a driver filter shape.  Not supported.");
            }
        }

        static FilterShape ConvertFromDriverFilterShape(Agilent.ModularInstruments.Receiver.ChannelFilterShapes filterShape)
        {
            switch (filterShape)
            {
                case Agilent.ModularInstruments.Receiver.ChannelFilterShapes.Flat:
                    return FilterShape.Flat;
                case Agilent.ModularInstruments.Receiver.ChannelFilterShapes.Gaussian:
                    return FilterShape.Gaussian;
                default:
                    throw new InvalidOperationException("Cannot convert driver channel filter shape of " + filterShape + ".  Not currently supported.");
            }
        }

        /// <summary>
        /// Writes one fixed-width row per segment from the driver's current state, read after Apply
        /// so the tuned values appear. The header is printed only when printHeader is true, which
        /// callers pass for segment 0.
        /// </summary>
        void LogSegmentInfo(int segIndex, bool printHeader)
        {
            if (EnableLogSegmentInfo)
            {
                if (printHeader)
                {
                    Trace.WriteLine("Segment  AcqCenter      BBFreq         AcqSampleRate  AcqSamples  InputLo        freqError      DigitOffset    Mixing         Band           Rejection");
                }
                Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, "{0,-9}{1,-15:E}{2,-15:E}{3,-15:E}{4,-12}{5,-15:E}{6,-15:E}{7,-15:E}{8,-15}{9,-6}{10,-6}",
                    segIndex, _driver.Frequency, _driver.BasebandFrequencyOffset, _driver.IQAcquisition.SampleRate, _driver.IQAcquisition.Samples, _driver.DownConverter.LoInputFrequency, _driver.DownConverter.FrequencyError, _driver.Digitizer.Channels[0].OffsetFrequency, _driver.ConversionMode == Agilent.ModularInstruments.ConversionMode.Normal ? "Normal" : (_driver.ConversionMode == Agilent.ModularInstruments.ConversionMode.Reject ? "Reject" : "Auto"), _driver.DownConverter.RfFreqBandIndex, _driver.DownConverter.Rejection ? "True" : "False"));
            }
        }

        /// <summary>
        /// LowSide maps to driver Normal, HighSide to Reject, and Normal to Auto; any other mode
        /// throws.
        /// </summary>
        Agilent.ModularInstruments.ConversionMode ConvertToCannonConversionMode(MixingMode mixerMode)
        {
            switch (mixerMode)
            {
                case MixingMode.LowSide:
                    return Agilent.ModularInstruments.ConversionMode.Normal;
                case MixingMode.HighSide:
                    return Agilent.ModularInstruments.ConversionMode.Reject;
                case MixingMode.Normal:
                    return Agilent.ModularInstruments.ConversionMode.Auto;
                default:
                    throw new InvalidOperationException(mixerMode + " is not supported.");
            }
        }

        void SetTriggerSource(bool coerce, ref TriggerSource source, ref PxiTrigger pxiSource, TriggerSlope slope, double triggerLevel)
        {
            // Routes the chosen source to digitizer channel 0. Source is passed by ref so an
            // unsupported source can be coerced to Immediate. The PXI line is only read.
            switch (source)
            {
                case TriggerSource.Immediate:
                    _driver.Digitizer.Channels[0].TriggerSource = Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.TriggerSources.Immediate;
                    break;
                case TriggerSource.FrontPanelTriggerIn:
                    // The front-panel input uses trigger 1, enabled as an input and applied before
                    // the digitizer is pointed at it.
                    var t1 = _driver.Triggers[1]; //ext triger
                    t1.Enabled = true;
                    t1.Direction = Agilent.ModularInstruments.Trigger.TriggerDirection.Input;
                    t1.Apply();
                    _driver.Digitizer.Channels[0].TriggerSource = Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.TriggerSources.FrontPanelTriggerIn;
                    break;
                case TriggerSource.BasebandGeneratorTrigger:
                    // The slope is passed as a positive-edge flag together with the level.
                    RouteTrigInSignalFromBBG(slope == TriggerSlope.Positive, triggerLevel);
                    break;
                case TriggerSource.PxiTrigger:
                    // The PXI source uses trigger 2 as an input on the selected PXI line. The
                    // digitizer listens on SystemTriggerBus2.
                    var t2 = _driver.Triggers[2];
                    t2.Enabled = true;
                    t2.Direction = Agilent.ModularInstruments.Trigger.TriggerDirection.Input;
                    t2.OutputDriveEnabled = true;
                    t2.PxiTriggerSelect = CastPxiTriggerSource(pxiSource);
                    t2.Apply();
                    _driver.Digitizer.Channels[0].TriggerSource = Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.TriggerSources.SystemTriggerBus2;
                    break;
                case TriggerSource.RfBurst:
                    // The RF burst source also uses trigger 2 and SystemTriggerBus2, but drives
                    // trigger 2 as an edge-mode output from the internal RF burst event.
                    _driver.Digitizer.Channels[0].TriggerSource = Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.TriggerSources.SystemTriggerBus2;
                    _driver.DownConverter.UseRfTrigger = true;
                    _driver.DownConverter.RfTriggerEnable = true;
                    var rfTrigger = _driver.Triggers[2];
                    rfTrigger.Direction = Agilent.ModularInstruments.Trigger.TriggerDirection.Output;
                    rfTrigger.OutputPortSource = Agilent.ModularInstruments.Trigger.TriggerSource.InternalRfBurstEvent;
                    rfTrigger.Mode = Agilent.ModularInstruments.Trigger.TriggerMode.Edge;
                    rfTrigger.Enabled = true;

                    break;
                case TriggerSource.Level:
                    _driver.Digitizer.Channels[0].TriggerSource = Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.TriggerSources.VideoLevel;
                    break;
                default:
                    // Without coercion an unknown source throws. With coercion the acquisition
                    // trigger mode is set to Normal and the caller's source becomes Immediate.
                    if (coerce == false)
                        throw new InvalidOperationException("Unsupported trigger type of " + source);
                    _driver.AcquisitionTrigger.Mode = Agilent.ModularInstruments.Trigger.AcquisitionTriggeringModes.Normal;
                    source = TriggerSource.Immediate;
                    break;
                // Periodic makes no hardware change here. The order of cases in the switch has no
                // effect.
                case TriggerSource.Periodic:
                    break;
            }
        }

        internal Agilent.ModularInstruments.Trigger.PxiTrigger CastPxiTriggerSource(PxiTrigger src)
        {
            // PXI system triggers 0 through 7 map one-to-one; any other value throws.
            switch (src)
            {
                case PxiTrigger.PxiSystemTrigger0:
                    return Agilent.ModularInstruments.Trigger.PxiTrigger.PxiSystemTrigger0;
                case PxiTrigger.PxiSystemTrigger1:
                    return Agilent.ModularInstruments.Trigger.PxiTrigger.PxiSystemTrigger1;
                case PxiTrigger.PxiSystemTrigger2:
                    return Agilent.ModularInstruments.Trigger.PxiTrigger.PxiSystemTrigger2;
                case PxiTrigger.PxiSystemTrigger3:
                    return Agilent.ModularInstruments.Trigger.PxiTrigger.PxiSystemTrigger3;
                case PxiTrigger.PxiSystemTrigger4:
                    return Agilent.ModularInstruments.Trigger.PxiTrigger.PxiSystemTrigger4;
                case PxiTrigger.PxiSystemTrigger5:
                    return Agilent.ModularInstruments.Trigger.PxiTrigger.PxiSystemTrigger5;
                case PxiTrigger.PxiSystemTrigger6:
                    return Agilent.ModularInstruments.Trigger.PxiTrigger.PxiSystemTrigger6;
                case PxiTrigger.PxiSystemTrigger7:
                    return Agilent.ModularInstruments.Trigger.PxiTrigger.PxiSystemTrigger7;
                default:
                    throw new InvalidOperationException("Unsupported PXI trigger source of " + src);
            }
        }

        void StartSweepTriggerAcquisition()
        {
            // An Immediate source needs no sweep trigger wait, so it is marked done straight away
            // and the driver is not reapplied.
            if (Trigger.Source == TriggerSource.Immediate)
            {
                _driver.Digitizer.Channels[0].TriggerSource = Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.TriggerSources.Immediate;
                _isSweepTriggerDone = true;
                return;
            }

            // The sweep trigger is set up with a 2-sample acquisition at MaxSampleRate. The
            // trigger helpers read these IQ settings to compute delay and holdoff.
            _driver.IQAcquisition.Samples = SWEEP_TRIGGER_SAMPLES;
            _driver.IQAcquisition.SampleRate = MaxSampleRate;

            var tempSource = Trigger.Source;
            var tempPxiSource = Trigger.PxiSource;

            SetTriggerSource(false, ref tempSource, ref tempPxiSource, Trigger.Slope, Trigger.Level);

            SetTriggerLevel(false, Trigger.Source, Trigger.Level);
            SetTriggerDelay(false, Trigger.Delay);
            SetTriggerHoldoff(false, Trigger.Source, Trigger.HoldoffStyle, Trigger.Holdoff);
            // Cleared so the first segment read waits for the triggered event. Apply pushes the
            // trigger setup to hardware.
            _isSweepTriggerDone = false;
            _driver.Apply();
        }

        void ValidateSweepTriggerSetup(bool coerce)
        {
            var src = Trigger.Source;
            var pxiSrc = Trigger.PxiSource;
            // The current IQ rate and sample count are saved and set to the sweep-trigger values
            // while limits are checked, then restored at the end.
            var sampleRate = _driver.IQAcquisition.SampleRate;
            var samples = _driver.IQAcquisition.Samples;

            _driver.IQAcquisition.SampleRate = MaxSampleRate;
            _driver.IQAcquisition.Samples = SWEEP_TRIGGER_SAMPLES;

            SetTriggerSource(coerce, ref src, ref pxiSrc, Trigger.Slope, Trigger.Level);

            // Coerced values are written back so later calls and Start see them.
            Trigger.Source = src;
            Trigger.PxiSource = pxiSrc;

            Trigger.Level = SetTriggerLevel(coerce, Trigger.Source, Trigger.Level);

            // A negative sweep-trigger delay is zeroed or rejected before the general pre-trigger
            // check, so sweep triggers never get a pre-trigger delay.
            if (Trigger.Delay < 0.0)
            {
                if (coerce)
                {
                    Trigger.Delay = 0;
                }
                else
                {
                    throw new InvalidOperationException("A negative trigger delay is not supported for sweep trigger.");
                }
            }
            Trigger.Delay = SetTriggerDelay(coerce, Trigger.Delay);
            // The style is set before the holdoff because SetTriggerHoldoff checks the style.
            Trigger.HoldoffStyle = SetHoldoffStyle(coerce, Trigger.Source, Trigger.HoldoffStyle);
            Trigger.Holdoff = SetTriggerHoldoff(coerce, Trigger.Source, Trigger.HoldoffStyle, Trigger.Holdoff);

            _driver.IQAcquisition.Samples = samples;
            _driver.IQAcquisition.SampleRate = sampleRate;
        }

        void ValidateGateTriggerSetup(IList<ISteppedSpectrumSegmentInfo> segments, bool coerce)
        {
            if (!MyGate.Enabled)
                return;
            // Limits are checked at the largest segment rate and the largest sample count, then
            // the saved IQ settings are restored.
            double theSampleRate = _driver.IQAcquisition.SampleRate;
            int numSamples = _driver.IQAcquisition.Samples;
            var maxSampleRate = segments.Max(seg => seg.SampleRate);
            _driver.IQAcquisition.SampleRate = maxSampleRate;
            long maxSegmentSamples = segments.Max(seg => seg.NumberOfSamples);
            _driver.IQAcquisition.Samples = Convert.ToInt32(maxSegmentSamples);

            var src = MyGate.Source;
            var pxiSrc = MyGate.PxiSource;

            SetTriggerSource(coerce, ref src, ref pxiSrc, MyGate.Slope, MyGate.Level);

            MyGate.Source = src;
            MyGate.PxiSource = pxiSrc;
            MyGate.Level = SetTriggerLevel(coerce, MyGate.Source, MyGate.Level);

            MyGate.Delay = SetTriggerDelay(coerce, MyGate.Delay);
            MyGate.HoldoffStyle = SetHoldoffStyle(coerce, MyGate.Source, MyGate.HoldoffStyle);
            MyGate.Holdoff = SetTriggerHoldoff(coerce, MyGate.Source, MyGate.HoldoffStyle, MyGate.Holdoff);


            _driver.IQAcquisition.Samples = numSamples;
            _driver.IQAcquisition.SampleRate = theSampleRate;
        }
        /// <summary>
        /// Range for the front-panel and baseband-generator trigger levels: -3.5 to 3.5.
        /// </summary>
        const double maxTriggerLevel = 3.5;
        const double minTriggerLevel = -maxTriggerLevel;
        double SetTriggerLevel(bool coerce, TriggerSource source, double level)
        {
            switch (source)
            {
                case TriggerSource.FrontPanelTriggerIn:
                case TriggerSource.BasebandGeneratorTrigger:
                    // An out-of-range level is clamped to the nearer bound when coercing, e.g. 4.0
                    // becomes 3.5; without coercion it throws.
                    if (level < minTriggerLevel || level > maxTriggerLevel)
                    {
                        if (coerce)
                        {
                            if (level < minTriggerLevel)
                                level = minTriggerLevel;
                            else if (level > maxTriggerLevel)
                                level = maxTriggerLevel;

                        }
                        else
                            throw new InvalidOperationException("The external trigger level is outside of the allowed range of [" + minTriggerLevel + "," + maxTriggerLevel + "].");
                    }
                    break;
                case TriggerSource.PxiTrigger:
                    // The PXI source has no level, so 0 is returned.
                    level = 0;
                    break;
                case TriggerSource.Level:
                    // The level is converted to a fraction of full scale. Example: level -10 with
                    // ActualRfInputLevel 0 gives 10^(-1) = 0.1 over 10^(-0.6505) * 1.4142 ≈ 0.316,
                    // so about 0.316 is programmed. The caller's level is returned unchanged.
                    double levelVoltage = Math.Pow(10.0, (level - 10.0) / 20.0);
                    double fullScaleVoltage = Math.Pow(10.0, (_driver.ActualRfInputLevel - 13.01) / 20.0) * Math.Sqrt(2.0);
                    _driver.Digitizer.Channels[0].TriggerLevel = levelVoltage / fullScaleVoltage;
                    double hysteresis = 0.000625;
                    _driver.Digitizer.Channels[0].TriggerHysteresis = hysteresis;
                    break;
                case TriggerSource.Immediate:
                case TriggerSource.Periodic:
                    break;
                case TriggerSource.RfBurst:
                    // RF burst levels go straight to UpdateRFBurstTrigger. Other unlisted sources
                    // throw whether or not coercing.
                    UpdateRFBurstTrigger(level);
                    break;
                default:
                    throw new InvalidOperationException("Trigger level is not currently supported for the trigger source type of " + source);
            }
            return level;
        }

        void UpdateRFBurstTrigger(double level)
        {
            // The trigger power is the level minus the fixture-loss offset at the current
            // frequency, when external correction is enabled. Example: -20 with an offset of 3
            // gives -23.
            double extOffset = 0;
            if (_driver.DownConverter.UseExtRfCorrection)
            {
                _driver.ExternalFixtureLoss.GetOffset(_driver.Frequency, out extOffset);
            }
            _driver.DownConverter.RfTriggerPower = level - extOffset;
        }

        double SetTriggerDelay(bool coerce, double delay)
        {
            // The pre-trigger limit is -4054 samples, lowered by the sample count under linear
            // averaging, then divided by the IQ sample rate. Example: without linear averaging at
            // 100e6, the limit is -4054 / 1e8 = -40.54e-6 s.
            var minTriggerDelaySeconds = -4054.0;
            if (_driver.IQAcquisition.Averaging.AveragingType == Agilent.ModularInstruments.Receiver.IQAveragingType.Linear)
            {
                minTriggerDelaySeconds -= _driver.IQAcquisition.Samples;
            }
            minTriggerDelaySeconds /= _driver.IQAcquisition.SampleRate;
            if (delay < minTriggerDelaySeconds)
            {
                if (coerce == false)
                {
                    throw new InvalidOperationException("The specified trigger delay of " + delay + " sec is less than the pre-trigger limit of " + minTriggerDelaySeconds + " supported by the hardware. ");
                }
                delay = minTriggerDelaySeconds;
            }

            //driver only accepts int type, so it is all samples, not time
            _driver.Digitizer.Channels[0].TriggerDelay = (int)(delay * _driver.Digitizer.Channels[0].InputSampleRate);

            return delay;
        }

        double SetTriggerHoldoff(bool coerce, TriggerSource source, HoldoffStyle holdoffStyle, double holdoff)
        {
            switch (source)
            {
                case TriggerSource.Immediate:
                case TriggerSource.RfBurst:
                    // A nonzero holdoff is zeroed only when coercing. Otherwise it is returned
                    // unchanged, without error, and nothing is programmed.
                    if (holdoff != 0)
                    {
                        if (coerce)
                        {
                            holdoff = 0;
                        }
                    }
                    break;
                case TriggerSource.FrontPanelTriggerIn:
                case TriggerSource.BasebandGeneratorTrigger:
                case TriggerSource.PxiTrigger:
                    // Raised to at least 4e-9 s regardless of coerce. It is then programmed in
                    // samples, e.g. 1e-6 s at 100e6 gives 100, and only Time style is accepted.
                    if (holdoff < 4e-9)
                    {
                        holdoff = 4e-9;
                    }
                    if (holdoffStyle == HoldoffStyle.Time)
                    {
                        _driver.Digitizer.Channels[0].TriggerHoldoff = (uint) (holdoff * _driver.Digitizer.Channels[0].InputSampleRate);
                    }
                    else
                        throw new InvalidOperationException("The " + holdoffStyle + " holdoff style is not supported.");
                    break;
                case TriggerSource.Periodic:
                    if (holdoff != 0)
                    {
                        if (coerce)
                        {
                            holdoff = 0;
                        }
                    }
                    break;
                case TriggerSource.Level:
                    // A negative holdoff is zeroed or rejected. The maximum is 32768 divided by
                    // the IQ sample rate, e.g. 327.68e-6 s at 100e6, clamped or rejected, then
                    // programmed in samples.
                    if (holdoff < 0)
                    {
                        if (coerce)
                            holdoff = 0;
                        else
                            throw new InvalidOperationException("The holdoff cannot be set less than 0.");
                    }
                    var sampleRate = _driver.IQAcquisition.SampleRate;
                    var maxHoldoff = 32768.0 / sampleRate;
                    if (holdoff > maxHoldoff)
                    {
                        if (coerce)
                            holdoff = maxHoldoff;
                        else
                            throw new InvalidOperationException("The maximum holdoff supported by the hardware is " + maxHoldoff + ".");
                    }
                    _driver.Digitizer.Channels[0].TriggerHoldoff = (uint) (holdoff * _driver.Digitizer.Channels[0].InputSampleRate);
                    break;
                default:
                    throw new InvalidOperationException("Holdoff cannot be set.  Unsupported acquisition trigger mode of " + source);
            }
            return holdoff;
        }
        static HoldoffStyle SetHoldoffStyle(bool coerce, TriggerSource source, HoldoffStyle holdoffStyle)
        {
            // Immediate, RfBurst and Periodic keep any style. External and PXI sources become Time
            // only when coercing; without coercion the style is left unchanged and
            // SetTriggerHoldoff throws. Level coerces or throws, and unknown sources throw.
            switch (source)
            {
                case TriggerSource.Immediate:
                    return holdoffStyle;
                case TriggerSource.FrontPanelTriggerIn:
                case TriggerSource.BasebandGeneratorTrigger:
                case TriggerSource.PxiTrigger:
                    if (holdoffStyle != HoldoffStyle.Time)
                    {
                        if (coerce)
                        {
                            // When coercing, a non-Time style becomes Time, the only style that
                            // SetTriggerHoldoff accepts on these sources.
                            holdoffStyle = HoldoffStyle.Time;
                        }
                    }
                    break;
                case TriggerSource.RfBurst:
                case TriggerSource.Periodic:
                    return holdoffStyle;
                case TriggerSource.Level:
                    if (holdoffStyle != HoldoffStyle.Time)
                    {
                        if (coerce)
                            holdoffStyle = HoldoffStyle.Time;
                        else
                            throw new InvalidOperationException("Holdoff style of " + holdoffStyle + " is not supported for trigger mode of " + source);
                    }
                    break;
                default:
                    throw new InvalidOperationException("Holdoff style of " + holdoffStyle + " is not supported for trigger mode of " + source);
            }
            return holdoffStyle;
        }

        /// <summary>
        /// Gets or sets the gate delay in seconds which defaults to zero.
        /// </summary>
        public double Delay { get; set; }

        /// <summary>
        /// Returns trigger source information.
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public TriggerSourceInfo GetInfo(TriggerSource source)
        {
            // Immediate and Periodic report only IsSupported. The other five listed sources also
            // report holdoff, slope and level support, and unknown sources report None.
            switch (source)
            {
                case TriggerSource.Immediate:
                    return TriggerSourceInfo.IsSupported;
                case TriggerSource.FrontPanelTriggerIn:
                    return TriggerSourceInfo.SupportsHoldoff | TriggerSourceInfo.SupportsSlope | TriggerSourceInfo.SupportsLevel | TriggerSourceInfo.IsSupported;
                case TriggerSource.BasebandGeneratorTrigger:
                    return TriggerSourceInfo.SupportsHoldoff | TriggerSourceInfo.SupportsSlope | TriggerSourceInfo.SupportsLevel | TriggerSourceInfo.IsSupported;
                case TriggerSource.PxiTrigger:
                    return TriggerSourceInfo.SupportsHoldoff | TriggerSourceInfo.SupportsSlope | TriggerSourceInfo.SupportsLevel | TriggerSourceInfo.IsSupported;
                case TriggerSource.Periodic:
                    return TriggerSourceInfo.IsSupported;
                case TriggerSource.Level:
                    return TriggerSourceInfo.SupportsHoldoff | TriggerSourceInfo.SupportsSlope | TriggerSourceInfo.SupportsLevel | TriggerSourceInfo.IsSupported;
                case TriggerSource.RfBurst:
                    return TriggerSourceInfo.SupportsHoldoff | TriggerSourceInfo.SupportsSlope | TriggerSourceInfo.SupportsLevel | TriggerSourceInfo.IsSupported;
                default:
                    return TriggerSourceInfo.None;
            }
        }

        /// <summary>
        /// Gets or sets the trigger holdoff in seconds or samples depending on the holdoff style.
        /// </summary>
        public double Holdoff { get; set; }

        /// <summary>
        /// Gets or sets the trigger holdoff style.
        /// </summary>
        public HoldoffStyle HoldoffStyle { get; set; }

        /// <summary>
        /// Gets or sets the trigger level.
        /// </summary>
        public double Level { get; set; }

        /// <summary>
        /// Gets or sets the PXI trigger source.
        /// </summary>
        public PxiTrigger PxiSource { get; set; }

        /// <summary>
        /// Gets or sets the trigger slope.
        /// </summary>
        public TriggerSlope Slope { get; set; }

        /// <summary>
        /// Gets or sets the trigger source.
        /// </summary>
        public TriggerSource Source { get; set; }

        /// <summary>
        /// Casts this object to the gate interface so its explicit members are reachable. The
        /// gate's Source, Level, Delay and so on are stored separately from the same-named public
        /// trigger properties.
        /// </summary>
        ISteppedSpectrumAdapterGate MyGate { get { return this; } }

        /// <summary>
        /// Gets or sets the gate delay in seconds which defaults to zero.
        /// </summary>
        double ISteppedSpectrumAdapterGate.Delay { get; set; }

        /// <summary>
        /// Gets or sets true to enable gating otherwise false to disable gating.
        /// </summary>
        bool ISteppedSpectrumAdapterGate.Enabled { get; set; }


        TriggerSourceInfo ISteppedSpectrumAdapterGate.GetInfo(TriggerSource source)
        {
            // The gate uses the same capability table as the trigger.
            return GetInfo(source);
        }

        /// <summary>
        /// Gets or sets the gate holdoff in seconds or samples depending on the holdoff style.
        /// </summary>
        double ISteppedSpectrumAdapterGate.Holdoff { get; set; }

        /// <summary>
        /// Gets or sets the gate holdoff style.
        /// </summary>
        HoldoffStyle ISteppedSpectrumAdapterGate.HoldoffStyle { get; set; }

        /// <summary>
        /// Returns true since gating is supported.
        /// </summary>
        bool ISteppedSpectrumAdapterGate.IsSupported { get { return true; } }

        /// <summary>
        /// Gets or sets the gate level.
        /// </summary>
        double ISteppedSpectrumAdapterGate.Level { get; set; }

        /// <summary>
        /// Gets or sets the PXI trigger source.
        /// </summary>
        PxiTrigger ISteppedSpectrumAdapterGate.PxiSource { get; set; }

        /// <summary>
        /// Gets or sets the gate trigger slope.
        /// </summary>
        TriggerSlope ISteppedSpectrumAdapterGate.Slope { get; set; }

        /// <summary>
        /// Gets or sets the gate trigger source used to trigger data acquisition.
        /// </summary>
        TriggerSource ISteppedSpectrumAdapterGate.Source { get; set; }


    }
}
