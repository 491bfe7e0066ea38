/*
 * Runs the simulated adapter, which the factory returns when passed true, through the same
 * Validate, Apply, Start and read cycle with no hardware. Signal content is judged by RMS: a
 * segment at 1.001 GHz reads a tone of about 0.1, and other segments read low noise. The remaining
 * facts cover signal options, measurement state, refused reads, fixed capability values and an
 * injected failure after a set number of acquisitions.
 */
using System;
using System.Linq;
using System.Threading;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;
using Keysight.M9000.PowerSpectralEngine.Adapters;
using Keysight.ObtPhysics.ModuleDriver.TRxModule.PseAdapter;
using Xunit;

namespace Tests
{
    public class SimulateDataAdapterTests
    {
        /// <summary>
        /// Shared by the segments, the read buffers and the divisor in Rms.
        /// </summary>
        const long Samples = 1000;

        static SimulateDataAdapter Create()
        {
            var adapter = (SimulateDataAdapter)AdaptorFactory.Create(new ReceiverModule(), true);
            // Float is the only element type this adapter reports as supported; Capabilities shows
            // that setting double throws.
            adapter.DataElementType = typeof(float);
            return adapter;
        }

        static SteppedSpectrumSegmentInfo Segment(double centre, bool terminate = false)
        {
            return new SteppedSpectrumSegmentInfo { CenterFrequency = centre, SampleRate = 1e6, NumberOfSamples = Samples, TerminateInput = terminate };
        }

        /// <summary>
        /// The upcast to the interface array matches the element type that Validate takes. Buffers
        /// come back in segment order, and each read is asserted to succeed.
        /// </summary>
        static SteppedSpectrumSegmentData[] Sweep(SimulateDataAdapter adapter, params SteppedSpectrumSegmentInfo[] segments)
        {
            adapter.Validate(segments.ToArray<ISteppedSpectrumSegmentInfo>(), true);
            adapter.Apply();
            adapter.Start();
            var read = segments.Select((segment, i) => new SteppedSpectrumSegmentData(i, Samples, typeof(float))).ToArray();
            foreach (var data in read)
                Assert.True(adapter.TryReadSegmentData(data, CancellationToken.None));
            return read;
        }

        static double Rms(SteppedSpectrumSegmentData data)
        {
            var iq = (float[])data.Data;
            return Math.Sqrt(iq.Sum(v => (double)v * v) / Samples);
        }

        [Fact]
        public void Sweep_ReadsTableToneWhereItFallsAndNoiseElsewhere()
        {
            var adapter = Create();

            var read = Sweep(adapter, Segment(1.001e9), Segment(1.5e9));

            // Once every segment has been read, the state is Step, not Idle.
            Assert.Equal(MeasurementState.Step, adapter.MeasurementState);
            Assert.All(read, data => Assert.True(data.IsDataReady && data.Data.Length == 2 * Samples));
            Assert.InRange(Rms(read[0]), 0.095, 0.105);
            Assert.InRange(Rms(read[1]), 1e-6, 1e-3);
            // The noise is centred on zero: its mean is small beside its RMS.
            Assert.InRange(Math.Abs(((float[])read[1].Data).Average(v => (double)v)), 0, Rms(read[1]) / 5);
        }

        [Fact]
        public void Sweep_SignalOptions()
        {
            // Terminating the input removes the tone, leaving only noise even at the tone's
            // frequency.
            var terminated = Sweep(Create(), Segment(1.001e9, terminate: true))[0];
            Assert.InRange(Rms(terminated), 1e-6, 1e-3);

            var quiet = Create();
            // With noise off and no tone at 1.5 GHz, every value is exactly zero.
            quiet.DisableNoiseInSimSignal = true;
            Assert.All((float[])Sweep(quiet, Segment(1.5e9))[0].Data, v => Assert.Equal(0f, v));

            // The one tone sits on the centre: every sample holds it at the same phase.
            var peak = Create();
            peak.DisableNoiseInSimSignal = true;
            peak.SimPeakSignalFrequency = 1.5e9;
            var tone = Sweep(peak, Segment(1.5e9))[0];
            var iq = (float[])tone.Data;
            // With noise off, the tolerance tightens to 0.099 to 0.101.
            Assert.InRange(Rms(tone), 0.099, 0.101);
            Assert.Equal(iq[0], iq[2 * Samples - 2], 4);
            Assert.Equal(iq[1], iq[2 * Samples - 1], 4);

            var fast = Create();
            // With fast data, Apply is skipped and the read still succeeds. The fill of 7s shows
            // that the buffer is not written.
            fast.UseFastData = true;
            fast.Validate(new ISteppedSpectrumSegmentInfo[] { Segment(1.001e9) }, true);
            fast.Start();
            var untouched = new SteppedSpectrumSegmentData(0, Samples, typeof(float));
            Array.Fill((float[])untouched.Data, 7f);
            Assert.True(fast.TryReadSegmentData(untouched, CancellationToken.None));
            Assert.All((float[])untouched.Data, v => Assert.Equal(7f, v));
        }

        [Fact]
        public void Read_RefusesCancelAndWrongElementType_StateFollowsCalls()
        {
            var adapter = Create();
            adapter.Validate(new ISteppedSpectrumSegmentInfo[] { Segment(1.001e9) }, true);
            Assert.Equal(MeasurementState.Idle, adapter.MeasurementState);
            adapter.Start();
            adapter.Apply();
            // Start before Apply, then Apply, still leaves the state Idle, so the second Start is
            // the one the reads follow.
            Assert.Equal(MeasurementState.Idle, adapter.MeasurementState);
            adapter.Start();

            var data = new SteppedSpectrumSegmentData(0, Samples, typeof(float));
            Assert.False(adapter.TryReadSegmentData(data, new CancellationToken(true)));
            Assert.False(data.IsDataReady);

            // A double buffer is refused with ArgumentOutOfRangeException, not a false return.
            Assert.Throws<ArgumentOutOfRangeException>(() =>
                adapter.TryReadSegmentData(new SteppedSpectrumSegmentData(0, Samples, typeof(double)), CancellationToken.None));

            adapter.Abort();
            Assert.Equal(MeasurementState.Idle, adapter.MeasurementState);
        }

        [Fact]
        public void Capabilities()
        {
            var adapter = Create();

            Assert.Equal(6.0e7, adapter.MinCenterFrequency(MixingMode.Normal));
            Assert.Equal(6.1e9, adapter.MaxCenterFrequency(MixingMode.HighSide));
            Assert.Equal(10.0, adapter.MinSampleRate);
            Assert.Equal(2.0e8, adapter.MaxSampleRate);
            Assert.Equal(1024L * 1024 * 1024, adapter.MaxSamplesPerSegment(typeof(float)));
            Assert.Equal(new[] { typeof(float) }, adapter.GetSupportedDataElementTypes());
            // The setter enforces the supported element type list.
            Assert.Throws<InvalidOperationException>(() => adapter.DataElementType = typeof(double));
            Assert.Equal(new[] { MixingMode.Normal, MixingMode.LowSide, MixingMode.HighSide }, adapter.GetSupportedMixingModes());

            Assert.Equal(new[] { FilterShape.Gaussian }, adapter.GetSupportedChannelFilterShapes());
            // Gaussian gives a shape factor of 1.0 and a minimum bandwidth of 8.0. Flat is refused
            // both by the query and by the setter.
            adapter.GetChannelFilterLimits(FilterShape.Gaussian, out double shapeFactor, out double minBandwidth);
            Assert.Equal(1.0, shapeFactor);
            Assert.Equal(8.0, minBandwidth);
            Assert.Throws<InvalidOperationException>(() => adapter.GetChannelFilterLimits(FilterShape.Flat, out shapeFactor, out minBandwidth));
            Assert.Throws<InvalidOperationException>(() => adapter.ChannelFilterShape = FilterShape.Flat);
        }

        [Fact]
        public void ThrowExceptionAfterNAcquisitions_FailsTheReadAfterN()
        {
            var adapter = Create();
            // With N = 2, the two-segment sweep completes, and the next sweep throws
            // InvalidOperationException.
            adapter.ThrowExceptionAfterNAcquisitions(2);
            Sweep(adapter, Segment(1.001e9), Segment(1.5e9));
            Assert.Throws<InvalidOperationException>(() => Sweep(adapter, Segment(1.001e9)));

            // After calls with 0 and then -1, a two-segment sweep completes again; the test does
            // not show which of the two calls clears the limit.
            adapter.ThrowExceptionAfterNAcquisitions(0);
            adapter.ThrowExceptionAfterNAcquisitions(-1);
            Sweep(adapter, Segment(1.001e9), Segment(1.5e9));
        }
    }
}
