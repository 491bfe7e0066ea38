using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Keysight.M9000.PowerSpectralEngine.Adapters;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;

namespace Keysight.ObtPhysics.ModuleDriver.TRxModule.PseAdapter
{
    /// <summary>
    /// Specifies the mode of operation for an acquisition.
    /// </summary>
    public enum SweepMode
    {
        /// <summary>
        /// Sweeping is controlled by internal time-based trigger.
        /// </summary>
        Auto = 0,
        /// <summary>
        /// Acquisition occurs once after the external trigger is ready.
        /// </summary>
        Single = 1,
        /// <summary>
        /// Uses a list to sweep among frequencies.
        /// </summary>
        List = 2,
    }

    /// <summary>
    /// A class that provides some limits that are used by the simulated data adapter.
    /// </summary>
    /// <example><code>
    ///    var limits = new SimulatorLimits();
    ///    limits.MaxCenterFrequency = 6.1e9; // Sets the maximum center frequency
    /// </code></example>
    public class SimulatorLimits
    {
        /// <summary>
        /// Gets or sets the maximum center frequency for segments.
        /// </summary>
        public double MaxCenterFrequency { get; set; }

        /// <summary>
        /// Gets or sets the minimum center frequency for segments.
        /// </summary>
        public double MinCenterFrequency { get; set; }

        /// <summary>
        /// Gets or sets the maximum sample rate for segments.
        /// </summary>
        public double MaxSampleRate { get; set; }

        /// <summary>
        /// Gets or sets the maximum samples per segment.
        /// </summary>
        public int MaxSamplesPerSegment { get; set; }

        /// <summary>
        /// Gets or sets the minimum sample rate for segments.
        /// </summary>
        public double MinSampleRate { get; set; }
    }
    /// <summary>
    /// A class that provides an adapter for simulated digitized data.
    /// </summary>
    public class SimulateDataAdapter : ISteppedSpectrumAdapter, ISteppedSpectrumAdapterGate
    {
        private const int MAX_SAMPLES_PER_READ = 1073741820;

        // Internal variables
        readonly SimulatorLimits _limits;
        double _simulateScaleFactor = 1.0;
        double _simulateCurrentPeakSignal = -1.0;

        int _numAcquisitions = -1;

        // The data buffer is double[] or float[] based on the size of T.
        private double[] _dataBufferDouble;
        private float[] _dataBufferFloat;

        // Internal cached segments for access by TryReadSegmentData
        private IList<ISteppedSpectrumSegmentInfo> _segments;

        // Internal variables for simulated data
        private Random _simulateRand;
        List<double> _signalPhases = new List<double>();

        // Internal variables for simulate adapter
        private bool _isIFDitherEnabled;
        private MeasurementState _sweepState;
        private int _segmentIndexInProgress;

        /// <summary>
        /// Initializes a new instance of the <see cref="SimulateDataAdapter" /> class.
        /// </summary>
        public SimulateDataAdapter(ReceiverModule receiver)
        {
            this.SimPeakSignalFrequency = double.NaN;
            _limits = new SimulatorLimits
            {
                MaxCenterFrequency = 6.1e9,
                MinCenterFrequency = 6.0e7,
                MaxSampleRate = 2.0e8,
                MaxSamplesPerSegment = 1024 * 1024 * 1024,
                MinSampleRate = 10.0
            };
        }

        /// <summary>
        /// Gets or sets the type of data element that the adapter returns.
        /// </summary>
        /// <value>The type representing the data element.</value>
        /// <exception cref="System.InvalidOperationException">The data element type of  + value.ToString() is not supported by the data adapter.</exception>
        private Type _dataElementType;
        /// <summary>
        /// Only float is accepted, as GetSupportedDataElementTypes returns only typeof(float). A
        /// null value throws NullReferenceException from value.ToString().
        /// </summary>
        public Type DataElementType
        {
            get
            {
                return _dataElementType;
            }

            set
            {
                if (!this.GetSupportedDataElementTypes().Contains(value))
                {
                    throw new InvalidOperationException(
                        "The data element type of " + value.ToString() +
                        " is not supported by the data adapter.");
                }

                _dataElementType = value;
            }
        }

        /// <summary>
        /// Gets the state of the measurement.
        /// </summary>
        /// <value>The state.</value>
        public MeasurementState MeasurementState
        {
            get { return _sweepState; }
        }

        /// <summary>
        /// Aborts the acquisition.
        /// </summary>
        public void Abort()
        {
            _sweepState = MeasurementState.Idle;
        }

        /// <summary>
        /// Gets the supported data element types.
        /// </summary>
        /// <returns>Types</returns>
        public Type[] GetSupportedDataElementTypes()
        {
            return new[] { typeof(float) };
        }

        /// <summary>
        /// Gets the supported mixing modes.
        /// </summary>
        /// <returns>MixingModes</returns>
        public MixingMode[] GetSupportedMixingModes()
        {
            return new[] { MixingMode.Normal, MixingMode.LowSide, MixingMode.HighSide };
        }

        /// <summary>
        /// Applies any pending changes in the settings.
        /// </summary>
        public void Apply()
        {
            _sweepState = MeasurementState.Idle;
        }

        /// <summary>
        /// Gets the maximum allowed center frequency, in Hertz. Use AdapterMixingMode to adjust this
        /// for different acquisition modes.
        /// </summary>
        /// <param name="mixingMode">Determines the return value.</param>
        /// <returns>The maximum center frequency</returns>
        public double MaxCenterFrequency(MixingMode mixingMode)
        {
            return _limits.MaxCenterFrequency;
        }

        /// <summary>
        /// Gets the maximum sample rate.
        /// </summary>
        /// <value>The maximum sample rate.</value>
        public double MaxSampleRate
        {
            get { return _limits.MaxSampleRate; }
        }

        /// <summary>
        /// Gets the maximum samples per segment, given the data element type.
        /// </summary>
        /// <param name="dataElementType">The type of data element to acquire.</param>
        /// <returns>The maximum samples per segment as a long.</returns>
        public long MaxSamplesPerSegment(Type dataElementType)
        {
            return _limits.MaxSamplesPerSegment;
        }

        /// <summary>
        /// Gets the minimum allowed center frequency, in Hertz. Use AdapterMixingMode to adjust this
        /// for different acquisition modes.
        /// </summary>
        /// <param name="mixingMode">Determines the return value.</param>
        /// <returns>The minimum center frequency</returns>
        public double MinCenterFrequency(MixingMode mixingMode)
        {
            return _limits.MinCenterFrequency;
        }

        /// <summary>
        /// Gets the minimum sample rate.
        /// </summary>
        /// <value>The minimum sample rate.</value>
        public double MinSampleRate
        {
            get { return _limits.MinSampleRate; }
        }

        /// <summary>
        /// Gets the oversample ratio to account for post-processing of data.
        /// </summary>
        public double OversampleRatio { get { return 1.25; } }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            _sweepState = MeasurementState.Step;
            // -1 means no segment has been read since Start.
            _segmentIndexInProgress = -1;
        }

        /// <summary>
        /// Returns true if the digitizer hardware supports
        /// terminating the input in a manner other than 50 Ohms (such as 1 MOhm termination).
        /// </summary>
        public bool SupportsTerminatedInput
        {
            get { return true; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether IF dither should be enabled. IF Dither
        /// adds a small amount of random frequency offset to alleviate LO-related spurs.
        /// </summary>
        public bool IFDither
        {
            get { return _isIFDitherEnabled; }
            set { _isIFDitherEnabled = value; }
        }

        /// <summary>
        /// Gets the maximum allowed value for IF frequency offset.
        /// </summary>
        public double MaxIFFrequencyOffset
        {
            get { return 1e7; }
        }

        /// <summary>
        /// Gets or sets the IF frequency offset added to the manual LO.
        /// The manual LO frequency = CenterFrequency + IFFrequencyOffset
        /// </summary>
        public double IFFrequencyOffset
        {
            get;
            set;
        }

        /// <summary>
        /// Acquires data and places it into the provided segment data object. The
        /// data object might be reused between calls, so the data should be copied
        /// if it is needed after the function returns.
        /// Upper layer initiates segment acq and adapter is expected to run synchronously.
        /// returns true when acquisition completes and data is in 'data' and available for pickup.
        /// </summary>
        /// <param name="data">Data object with metadata and a place to store result data</param>
        /// <param name="cancellationToken">Reports stopping of acquistion</param>
        /// <returns>True if acquisition completed, otherwise aborted.</returns>
        public bool TryReadSegmentData(ISteppedSpectrumSegmentData data, CancellationToken cancellationToken)
        {
            // Runs synchronously, filling data.Data with interleaved I/Q floats. It returns false
            // and leaves IsDataReady false when cancelled part-way. Validate must have been called
            // first so that _segments covers data.SegmentIndex.
            if (data == null)
            {
                throw new ArgumentNullException("data",
                    "A segment data object must be provided.");
            }

            // simulate exception
            if (_numAcquisitions >= 0)
            {
                if (--_numAcquisitions < 0)
                    throw new InvalidOperationException("Testing adapter exception");
            }

            _segmentIndexInProgress = data.SegmentIndex;

            // Convert.ToInt32 throws OverflowException if NumberOfSamples exceeds int range.
            int nPoints = Convert.ToInt32(data.NumberOfSamples);

            if ((this._dataBufferDouble == null && this.DataElementType == typeof(double)) ||
                (this._dataBufferDouble != null && this._dataBufferDouble.Length < nPoints * 2))
            {
                this._dataBufferDouble = new double[nPoints * 2];
            }

            if ((this._dataBufferFloat == null && this.DataElementType == typeof(float)) ||
                (this._dataBufferFloat != null && this._dataBufferFloat.Length < nPoints * 2))
            {
                this._dataBufferFloat = new float[nPoints * 2];
            }
            
            float[] dataBufferFloat = null;
            if (this.DataElementType == typeof(float))
            {
                dataBufferFloat = data.Data as float[];
                if (dataBufferFloat == null)
                {
                    throw new ArgumentOutOfRangeException("data", "The Data property of the data element must not be null and the type must match the DataElementType.");
                }
            }

            data.IsDataReady = false;

            var segment = _segments[data.SegmentIndex];
            int iPoints = 0;
            int iOffsetPoints = 0;
            bool isOverload = false;

            double minCenterFrequency = this._limits.MinCenterFrequency;
            double maxCenterFrequency = this._limits.MaxCenterFrequency;

            // Segment frequencies are expressed relative to 1 GHz when that lies within limits (it
            // does with the default limits), otherwise relative to the midpoint of the limits.
            // This keeps the 1 GHz table tone in line with the reference.
            double offset = 1.0e9 >= minCenterFrequency && 1.0e9 <= maxCenterFrequency
                ? (segment.CenterFrequency - 1.0e9)
                : (segment.CenterFrequency - (minCenterFrequency + 0.5 * (maxCenterFrequency - minCenterFrequency)));

            // Read data
            while (iPoints < nPoints)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                int actualPoints = Math.Min(nPoints - iPoints, MAX_SAMPLES_PER_READ);
                // Phases are reset only at the start of segment 0, so tones run continuously
                // through the later segments of a sweep.
                bool resetPhase = data.SegmentIndex == 0 && iPoints == 0;

                if (this.DataElementType == typeof(float))
                {
                    int offset2 = iOffsetPoints * 2; // I and Q

                    if (dataBufferFloat == null)
                    {
                        throw new ArgumentOutOfRangeException("data", "The Data property of the data element must not be null and the type must match the DataElementType.");
                    }

                    if (offset2 >= dataBufferFloat.Length)
                    {
                        throw new InvalidOperationException("The data array is not long enough for the requested number of points.");
                    }

                    double dcOffsetFactor = 1.0e-1;
                    // With terminated input the DC factor is 0. It reaches GenerateSimulatedData
                    // as peakSignal, so it scales the table tones rather than adding DC.
                    if (segment.TerminateInput)
                    {
                        dcOffsetFactor = 0.0;
                    }

                    unsafe
                    {
                        fixed (float* pFloat = &dataBufferFloat[iOffsetPoints * 2])
                        {
                            if (!this.UseFastData)
                            {
                                // The arguments set range 0.316, zoom mode and RF inputs, and the
                                // bandwidth is the sample rate divided by the 1.25 oversample
                                // ratio. With UseFastData set, the buffer is left untouched.
                                this.GenerateSimulatedData(pFloat, actualPoints, 0.316, this.DisableNoiseInSimSignal ? 0 : 7.074358676e-8, 0.0, true, segment.SampleRate / this.OversampleRatio, offset, false, false, true, out isOverload, dcOffsetFactor, 0, resetPhase);
                            }
                        }
                    }
                }

                // The flag is OR-ed in so an overload in any chunk persists. The flag on data is
                // not cleared here.
                data.IsOverload |= isOverload;

                iOffsetPoints += actualPoints;
                iPoints += actualPoints;
            }

            // Readiness is decided only after the loop, so a cancel that arrives after the last
            // chunk still reports failure.
            data.IsDataReady = !cancellationToken.IsCancellationRequested;
            return data.IsDataReady;
        }

        /// <summary>
        /// Validates the specified segments and optionally coerces them.
        /// </summary>
        /// <param name="segments">The segments.</param>
        /// <param name="coerce">if set to <c>true</c> [coerce].</param>
        public void Validate(IList<ISteppedSpectrumSegmentInfo> segments, bool coerce)
        {
            // Segments are stored as given; no limit checks or coercion are done, whatever the
            // value of coerce.
            _sweepState = MeasurementState.Idle;
            _segments = segments;
        }

        /// <summary>
        /// Gets the trigger portion of the adapter from which to retrieve or set trigger properties and
        /// which implements the interface ISteppedSpectrumAdapterTrigger.
        /// </summary>
        public ISteppedSpectrumAdapterTrigger Trigger { get { return null; } }

        /// <summary>
        /// Gets the gate portion of the adapter from which to retrieve or set gate properties and
        /// which implements the interface ISteppedSpectrumAdapterGate.
        /// </summary>
        public ISteppedSpectrumAdapterGate Gate { get { return this; } }

        /// <summary>
        /// Gets guaranteed supported filter shape(s) for this adapter.
        /// </summary>
        /// <returns>Supported shape(s).</returns>
        public FilterShape[] GetSupportedChannelFilterShapes()
        {
            // Returns one element holding the enum's default value.
            return new FilterShape[1];
        }

        /// <summary>
        /// Query limit requirements for a particular filter shape.
        /// </summary>
        /// <param name="shape">Shape of interest.</param>
        /// <param name="dynamicRangeShapeFactor">Dynamic range shape factor.</param>
        /// <param name="minBandwidth">Minimum bandwidth required for stability.</param>
        /// <exception cref="System.InvalidOperationException">The specified filter shape of  + shape.ToString() +  is not supported by the current hardware.</exception>
        public void GetChannelFilterLimits(FilterShape shape, out double dynamicRangeShapeFactor, out double minBandwidth)
        {
            dynamicRangeShapeFactor = 1.0;
            // The minimum bandwidth is the smallest usable bandwidth after oversampling: 10 / 1.25
            // = 8 Hz with the default limits.
            minBandwidth = MinSampleRate / OversampleRatio;

            if (shape == FilterShape.Gaussian)
            {
                dynamicRangeShapeFactor = 1.0;
                return;
            }

            throw new InvalidOperationException("The specified filter shape of " + shape + " is not supported by the current hardware.");
        }

        /// <summary>
        /// Gets or sets channel FFT filter shape.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">The particular value is not supported.</exception>
        public FilterShape ChannelFilterShape
        {
            get
            {
                return FilterShape.Gaussian;
            }

            set
            {
                if (value != FilterShape.Gaussian)
                {
                    throw new InvalidOperationException("The particular value is not supported.");
                }
            }
        }

        /// <summary>
        /// Gets or sets IF filter bandwdith.
        /// </summary>
        public double ChannelFilterBandwidth
        {
            get
            {
                return 1.0;
            }

            set
            {
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to use fast mode (limited functionality but
        /// fast computation) for simulation.
        /// </summary>
        public bool UseFastData { get; set; }

        /// <summary>
        /// Arms the TryReadSegmentData failure hook. A value of 0 throws on the next read, and a
        /// negative value disables it.
        /// </summary>
        public void ThrowExceptionAfterNAcquisitions(Int32 numAcquisitions)
        {
            _numAcquisitions = numAcquisitions;
        }

        /// <summary>
        /// Gets or sets a value indicating the simulated signal's relative frequency.
        /// If this is NaN, the device will use its built-in table of signals and
        /// amplitudes.
        /// </summary>
        public double SimPeakSignalFrequency
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the device should turn the noise
        /// off in the simulated data or not.
        /// </summary>
        public bool DisableNoiseInSimSignal
        {
            get;
            set;
        }

        public IList<ISteppedSpectrumSegmentInfo> SegmentInfos { get { return _segments; } }

        /// <summary>
        /// Fills pData in place: noise first, then any feedthrough or DC level, then each table
        /// tone inside the passband, then clipping to [-range, range]. Clipping has to run last so
        /// it sees the summed signal. In zoom (complex) mode pData must hold 2*points floats;
        /// otherwise it must hold points floats.
        /// </summary>
        unsafe internal void GenerateSimulatedData(float* pData, Int64 points, double range, double noiseDensity, double dcOffset, bool isZoom, double bandwidth, double centerFrequency, bool isTriggered, bool isACCoupled, bool isRFInputs, out bool isOverloaded, double peakSignal, double signalOffset, bool resetPhase = true)
        {
            float* pf;
            float vd;
            float am;

            double dStart = 0.0;
            double dStop = 0.0;

            Int64 i;
            int t;

            bool tableFound = false;

            if (this._simulateRand == null)
            {
                this._simulateRand = new Random();
            }

            // With SimPeakSignalFrequency set, the table holds one tone placed relative to 1 GHz,
            // matching the 1 GHz reference that TryReadSegmentData uses for its offset.
            SimulateTable[] table;
            if (double.IsNaN(this.SimPeakSignalFrequency))
            {
                // The default table ends with a zero entry (frequency 0, amplitude 0). It takes a
                // phase slot but adds nothing beyond a zero-amplitude tone at DC.
                table = new SimulateTable[]
                {
                    new SimulateTable { Frequency = 1.0e6, Amplitude = 0.1 },
                    new SimulateTable { Frequency = 2.0e6, Amplitude = 0.000005 },
                    new SimulateTable { Frequency = 3.0e6, Amplitude = 0.00001 },
                    new SimulateTable { Frequency = 4998.8e3, Amplitude = 0.000008 },
                    new SimulateTable { Frequency = 4999.2e3, Amplitude = 0.00025 },
                    new SimulateTable { Frequency = 4999.6e3, Amplitude = 0.005 },
                    new SimulateTable { Frequency = 5.00e6, Amplitude = 0.05 },
                    new SimulateTable { Frequency = 5000.4e3, Amplitude = 0.005 },
                    new SimulateTable { Frequency = 5000.8e3, Amplitude = 0.00025 },
                    new SimulateTable { Frequency = 5001.2e3, Amplitude = 0.000008 },
                    new SimulateTable { Frequency = 1.0e9, Amplitude = 0.1 },
                    new SimulateTable(),
                };
            }
            else
            {
                table = new SimulateTable[]
                {
                    new SimulateTable { Frequency = this.SimPeakSignalFrequency - 1.0e9, Amplitude = 0.1 },
                };
            }

            // Signal explorer simulate
            while (this._signalPhases.Count < table.Length)
            {
                this._signalPhases.Add(0.0);
            }

            float fSignalOffset = (float)signalOffset;

            // The scale factor is only recomputed when peakSignal changes. It maps the largest
            // table amplitude onto peakSignal, so for the default table (max 0.1) a peakSignal of
            // 0.5 gives a factor of 5. A peakSignal of 0 makes every table tone zero except the
            // negative-half zoom tones, which do not use the factor.
            if (this._simulateCurrentPeakSignal != peakSignal)
            {
                double maxAmplitude = 0.0;
                for (int i1 = 0; i1 < table.Length; ++i1)
                {
                    if (table[i1].Amplitude > maxAmplitude)
                        maxAmplitude = table[i1].Amplitude;
                }

                this._simulateScaleFactor = peakSignal / maxAmplitude;
                this._simulateCurrentPeakSignal = peakSignal;
            }

            // A zero bandwidth would make sigma infinite, so a fixed fallback is substituted
            // first.
            if (bandwidth == 0)
            {
                bandwidth = 0.390625;
            }

            // sigma acts as the sample period passed to AddCos. In zoom mode the sample rate is
            // 1.28 times the bandwidth; for a 1 MHz bandwidth, sigma is 1/1.28e6 seconds.
            double sigma = 1.0 / (bandwidth * (isZoom ? 1.28 : 2.56));

            // Tones are only added inside 1.14 times the bandwidth around the center; anything
            // outside this window is left out entirely and never aliased in.
            double bwGauss = bandwidth * 1.14;
            double minSpan;
            if (isZoom)
            {
                minSpan = bandwidth * 1.28;

                dStart = centerFrequency - (bwGauss / 2);
                dStop = centerFrequency + (bwGauss / 2);

                // create noise first (I and Q)
                float fNoiseAmplitude = (float)(noiseDensity * Math.Sqrt(minSpan) * 1.7320508075688772 * 0.7071067811865476 / 2.0);

                pf = pData;
                for (i = 0; i < 2 * points; i++)
                {
                    *pf++ = fNoiseAmplitude * (Int32.MaxValue - 2 * (Int64)this._simulateRand.Next(0, Int32.MaxValue)) / 2147483648.0f;
                }

                // Feedthru for a zooming IF
                if ((!isRFInputs) && (dStart <= 0.0) && (dStop >= 0))
                {
                    if (isACCoupled)
                    {
                        vd = (float)dcOffset;
                    }
                    else
                    {
                        vd = fSignalOffset * 2;
                    }

                    AddCos(pData, points, isZoom, true, sigma, -centerFrequency, vd, 0.0);
                }

                for (t = 0; t < table.Length; t++)
                {
                    double freq = table[t].Frequency;

                    // Positive Half
                    tableFound = false;
                    // The positive-frequency image is mixed down by subtracting the center
                    // frequency. The phase is only randomised (or zeroed when triggered) on a
                    // reset, which keeps tones continuous across chunks.
                    if ((freq >= dStart) && (freq <= dStop))
                    {
                        if (resetPhase)
                        {
                            if (isTriggered)
                            {
                                this._signalPhases[t] = 0;
                            }
                            else
                            {
                                this._signalPhases[t] = (2.0 * Math.PI * this._simulateRand.Next()) / Int32.MaxValue;
                            }
                        }

                        this._signalPhases[t] = AddCos(pData, points, isZoom, true, sigma, freq - centerFrequency, this._simulateScaleFactor * table[t].Amplitude, this._signalPhases[t]);
                        tableFound = true;
                    }

                    // Negative Half
                    if ((!isRFInputs) && (-freq >= dStart) && (-freq <= dStop))
                    {
                        // When both images of the same tone are in the window, the negative image
                        // reuses the negated phase of the positive one so the pair stays
                        // conjugate.
                        if (tableFound)
                        {
                            this._signalPhases[t] = -this._signalPhases[t];
                        }
                        else if (resetPhase)
                        {
                            if (isTriggered)
                            {
                                this._signalPhases[t] = 0;
                            }
                            else
                            {
                                this._signalPhases[t] = (2.0 * Math.PI * this._simulateRand.Next()) / Int32.MaxValue;
                            }
                        }

                        // The negative image uses the raw table amplitude, without
                        // _simulateScaleFactor.
                        this._signalPhases[t] = AddCos(pData, points, isZoom, true, sigma, -freq - centerFrequency, table[t].Amplitude, this._signalPhases[t]);
                    }
                }
            }
            else
            {
                // In non-zoom (real) mode only one float per point is written, so the noise, DC
                // and tone loops all stop at points rather than 2*points.
                minSpan = bandwidth * 2.56;

                // Not Zoom 
                // create noise first (I only for real modes)
                float fNoiseAmplitude = (float)(noiseDensity * Math.Sqrt(minSpan) * 1.7320508075688772 / 2.0);

                pf = pData;
                for (i = 0; i < points; i++)
                {
                    *pf++ = fNoiseAmplitude * (Int32.MaxValue - 2 * (Int64)this._simulateRand.Next()) / 2147483648.0f;
                }

                // DC-coupled apply dc offset
                if (!isRFInputs)
                {
                    if (isACCoupled)
                    {
                        vd = (float)dcOffset;
                    }
                    else
                    {
                        vd = fSignalOffset;
                    }

                    pf = pData;
                    for (i = 0; i < points; i++)
                    {
                        *pf++ += vd;
                    }
                }

                for (t = 0; t < table.Length; t++)
                {
                    double freq = table[t].Frequency;

                    // Real mode keeps only non-negative tone frequencies up to bwGauss, passed to
                    // AddCos unshifted.
                    if ((freq >= 0.0) && (freq <= bwGauss))
                    {
                        if (resetPhase)
                        {
                            if (isTriggered)
                            {
                                this._signalPhases[t] = 0;
                            }
                            else
                            {
                                this._signalPhases[t] = (2.0 * Math.PI * this._simulateRand.Next()) / Int32.MaxValue;
                            }
                        }

                        this._signalPhases[t] = AddCos(pData, points, isZoom, false, sigma, freq, this._simulateScaleFactor * table[t].Amplitude, this._signalPhases[t]);
                    }
                }
            }

            // Any sample clipped in either direction marks the whole buffer as overloaded.
            isOverloaded = false;
            pf = pData;
            i = points * (isZoom ? 2 : 1);
            for (; i > 0; i--)
            {
                am = *pf;

                if (am < -range)
                {
                    am = (float)-range;
                    isOverloaded = true;
                }

                if (am > range)
                {
                    am = (float)range;
                    isOverloaded = true;
                }

                *pf++ = am;
            }
        }

        private static unsafe double AddCos(
            float* pData,
            Int64 points,
            bool complex,
            bool addComplexExp,
            double delta,
            double freq,
            double amp,
            double phase)
        {
            double d, start = 0;
            Int64 ni, nj, i;
            float* p = pData;

            d = delta * 2.0 * Math.PI * freq;

            // for speed, use 256 long blocks for calcs
            // do not use mem copy as its too slow
            nj = 0;
            // Points are handled in blocks of at most 256. Each block's start phase is recomputed
            // as phase + nj*d rather than carried over, which keeps float rounding drift bounded
            // across very long buffers. For example, 600 points run as blocks of 256, 256 and 88.
            while (points > 0)
            {
                start = phase + (nj * d);
                ni = (points > 256L) ? 256 : points;

                points -= ni;
                nj += ni;

                if (!complex)
                {
                    for (i = 0; i < ni; i++)
                    {
                        *p++ += (float)(amp * Math.Cos(start));
                        start += d;
                    }
                }
                else if (addComplexExp)
                {
                    for (i = 0; i < ni; i++)
                    {
                        *p++ += (float)(amp * Math.Cos(start));
                        *p++ += (float)(amp * Math.Sin(start));
                        start += d;
                    }
                }
                else
                {
                    for (i = 0; i < ni; i++)
                    {
                        *p += (float)(amp * Math.Cos(start));
                        p++;
                        p++;
                        start += d;
                    }
                }
            }

            // The returned value is one step past the last sample written. If points is 0 on
            // entry, start is still 0 and the caller's phase is reset to zero instead of being
            // preserved.
            return start;
        }

        ISteppedSpectrumAdapterGate MyGate { get { return this; } }
        bool ISteppedSpectrumAdapterGate.Enabled { get; set; }
        TriggerSource ISteppedSpectrumAdapterGate.Source { get; set; }
        double ISteppedSpectrumAdapterGate.Delay { get; set; }
        double ISteppedSpectrumAdapterGate.Level { get; set; }
        double ISteppedSpectrumAdapterGate.Holdoff { get; set; }
        HoldoffStyle ISteppedSpectrumAdapterGate.HoldoffStyle { get; set; }
        TriggerSlope ISteppedSpectrumAdapterGate.Slope { get; set; }
        PxiTrigger ISteppedSpectrumAdapterGate.PxiSource { get; set; }
        TriggerSourceInfo ISteppedSpectrumAdapterGate.GetInfo(TriggerSource source)
        {
            // Assume gate logic not supported for these trigger-sources
            return ((source == TriggerSource.Internal) ? TriggerSourceInfo.External : TriggerSourceInfo.None);
        }
        bool ISteppedSpectrumAdapterGate.IsSupported
        {
            get
            {
                return true;
            }
        }

        private struct SimulateTable
        {
            public double Frequency;
            public double Amplitude;
        }
    }
}
