/*
 * Runs the hardware-backed CannonDataAdapter against a ReceiverModule driver, and then checks the
 * driver state and the returned IQ data. The Start and Read helpers fix the call order (configure,
 * Validate, Apply, Start, then reads) and make any failed read fail the test, so each fact only
 * changes settings and inspects results. ListInUse detects the list sweep path indirectly: it
 * forces SweepMode.List and takes an InvalidOperationException on the first read as a sign that
 * the list path ran. The facts cover bandwidth rejection, measurement states, per-segment tuning
 * and tone phase, terminated input, overload, cancellation and trace output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Agilent.ModularInstruments;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;
using Keysight.M9000.PowerSpectralEngine.Adapters;
using Keysight.ObtPhysics.ModuleDriver.TRxModule.PseAdapter;
using Xunit;

namespace Tests
{
    public class CannonDataAdapterSweepTests
    {
        /// <summary>
        /// Shared by every Segment and by the phase check, where a tone 1 MHz from centre gives 1e6
        /// / 10e6 = 0.1 cycle per sample.
        /// </summary>
        const double SampleRate = 10e6;

        static SteppedSpectrumSegmentInfo Segment(double centre, MixingMode mixingMode = MixingMode.Normal, bool terminate = false)
        {
            return new SteppedSpectrumSegmentInfo { CenterFrequency = centre, SampleRate = SampleRate, NumberOfSamples = 100, MixingMode = mixingMode, TerminateInput = terminate };
        }

        static CannonDataAdapter Start(ReceiverModule driver, params SteppedSpectrumSegmentInfo[] segments)
        {
            return Start(driver, adapter => { }, segments);
        }

        /// <summary>
        /// Passing false to the factory is expected to yield the hardware adapter, as the cast
        /// shows. The configure callback runs before Validate and Apply so that settings such as
        /// SweepMode, Gate and Trigger are in place when the sweep is applied.
        /// </summary>
        static CannonDataAdapter Start(ReceiverModule driver, Action<CannonDataAdapter> configure, params SteppedSpectrumSegmentInfo[] segments)
        {
            var adapter = (CannonDataAdapter)AdaptorFactory.Create(driver, false);
            configure(adapter);
            adapter.Validate(segments, true);
            adapter.Apply();
            adapter.Start();
            return adapter;
        }

        /// <summary>
        /// Asserts both the return value and IsDataReady, so a read that returns false stops the
        /// test here instead of handing back an empty buffer.
        /// </summary>
        static SteppedSpectrumSegmentData Read(CannonDataAdapter adapter, int index, Type elementType = null)
        {
            var data = new SteppedSpectrumSegmentData(index, 100, elementType ?? typeof(float));
            Assert.True(adapter.TryReadSegmentData(data, CancellationToken.None));
            Assert.True(data.IsDataReady);
            return data;
        }

        /// <summary>
        /// The driver is created before the adapter so that configure can change it as well, for
        /// example IsSimulated. Only an InvalidOperationException counts as list use; any other
        /// exception propagates, and a read that completes returns false.
        /// </summary>
        static bool ListInUse(Action<CannonDataAdapter, ReceiverModule> configure, params SteppedSpectrumSegmentInfo[] segments)
        {
            var driver = new ReceiverModule();
            var adapter = Start(driver, list =>
            {
                list.SweepMode = SweepMode.List;
                configure(list, driver);
            }, segments);
            try
            {
                Read(adapter, 0);
                return false;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
        }

        [Fact]
        public void Apply_ChecksBandwidthAndChoosesSweepMode()
        {
            // 60 MHz sampling at 1 GHz must be rejected; the throw may come from any step that
            // Start wraps.
            Assert.Throws<InvalidOperationException>(() => Start(new ReceiverModule(), new SteppedSpectrumSegmentInfo { CenterFrequency = 1e9, SampleRate = 60e6, NumberOfSamples = 100 }));

            // Two plain segments take the list path. IF dither, gating, a non-normal mixing mode
            // on one segment, a simulated driver or a single segment each keep it off.
            Assert.True(ListInUse((adapter, driver) => { }, Segment(1e9), Segment(1.02e9)));
            Assert.False(ListInUse((adapter, driver) => { }, Segment(1e9)));
            Assert.False(ListInUse((adapter, driver) => adapter.IFDither = true, Segment(1e9), Segment(1.02e9)));
            Assert.False(ListInUse((adapter, driver) => adapter.Gate.Enabled = true, Segment(1e9), Segment(1.02e9)));
            Assert.False(ListInUse((adapter, driver) => { }, Segment(1e9), Segment(1.02e9, MixingMode.LowSide)));
            Assert.False(ListInUse((adapter, driver) => driver.IsSimulated = true, Segment(1e9), Segment(1.02e9)));
        }

        [Fact]
        public void StartAbortAndMeasurementState()
        {
            var driver = new ReceiverModule();
            // Built by hand instead of through Start so that the trigger source can be set and the
            // state checked between Apply and Start.
            var adapter = (CannonDataAdapter)AdaptorFactory.Create(driver, false);
            adapter.Trigger.Source = TriggerSource.FrontPanelTriggerIn;
            adapter.Validate(new[] { Segment(1e9) }, true);
            adapter.Apply();
            Assert.Equal(MeasurementState.Idle, adapter.MeasurementState);

            adapter.Start();
            // With a front-panel trigger, Start waits for the sweep trigger, and the first read
            // moves the state to Acquiring.
            Assert.Equal(MeasurementState.WaitForSweepTrigger, adapter.MeasurementState);
            Read(adapter, 0);
            Assert.Equal(MeasurementState.Acquiring, adapter.MeasurementState);
            adapter.Abort();
            Assert.Equal(MeasurementState.Idle, adapter.MeasurementState);

            adapter.Trigger.Source = TriggerSource.PxiTrigger;
            // A PXI trigger is refused at Start, while Immediate is accepted.
            Assert.Throws<InvalidOperationException>(() => adapter.Start());
            adapter.Trigger.Source = TriggerSource.Immediate;
            adapter.Start();
            // Validating again while running returns the state to Idle.
            adapter.Validate(new[] { Segment(1e9) }, true);
            Assert.Equal(MeasurementState.Idle, adapter.MeasurementState);
        }

        [Theory]
        [InlineData(typeof(float))]
        [InlineData(typeof(double))]
        public void Read_TunesEachSegmentAndHoldsTheInputTone(Type elementType)
        {
            var driver = new ReceiverModule();
            // Expected conversion modes by index: 1 GHz Normal expects Auto, 1.0015 GHz LowSide
            // expects Normal, and 5.64 GHz HighSide expects Reject with image protection on.
            var segments = new[] { Segment(1e9), Segment(1.0015e9, MixingMode.LowSide), Segment(5.64e9, MixingMode.HighSide) };
            var adapter = Start(driver, segments);
            // Both settings are changed after Start, and the driver assertions below show that
            // they still take effect on each read.
            adapter.DataElementType = elementType;
            adapter.IFFrequencyOffset = 2e6;

            for (int i = 0; i < segments.Length; i++)
            {
                // Boxing each element to object lets float and double data share one conversion
                // path.
                var iq = Read(adapter, i, elementType).Data.Cast<object>().Select(Convert.ToDouble).ToArray();
                Assert.Equal(200, iq.Length);
                // The LO sits at the centre plus the 2 MHz IF offset, and the baseband offset of
                // -2 MHz cancels it: 1e9 tunes the driver to 1.002e9.
                Assert.Equal(segments[i].CenterFrequency + 2e6, driver.Frequency);
                Assert.Equal(-2e6, driver.BasebandFrequencyOffset);
                Assert.Equal(new[] { ConversionMode.Auto, ConversionMode.Normal, ConversionMode.Reject }[i], driver.ConversionMode);
                Assert.Equal(i == 2, driver.ImageProtectionEnabled);
                Assert.True(driver.RFIO.PortInEnabled);

                // Expected phase advance per sample, in cycles: the input tone's distance from the
                // segment centre divided by the sample rate.
                double cycles = (driver.InputFrequency - segments[i].CenterFrequency) / SampleRate;
                // Angle of the second sample times the conjugate of the first, with iq[0], iq[1]
                // as I0, Q0 and iq[2], iq[3] as I1, Q1. The result is the measured phase step.
                double turn = Math.Atan2(iq[3] * iq[0] - iq[2] * iq[1], iq[2] * iq[0] + iq[3] * iq[1]);
                // Removing the nearest whole cycle compares modulo one turn: 1.1 cycles becomes
                // 0.1, so the expected step is 0.2π ≈ 0.628 rad, checked to 4 places.
                Assert.Equal(2 * Math.PI * (cycles - Math.Round(cycles)), turn, 4);
            }
        }

        [Fact]
        public void Read_TerminatedInputOverloadAndCancel()
        {
            // An input amplitude of 2.0 makes the unterminated segment report overload.
            var driver = new ReceiverModule { InputAmplitude = 2.0 };
            var adapter = Start(driver, gated =>
            {
                gated.Gate.Enabled = true;
                gated.Gate.Source = TriggerSource.FrontPanelTriggerIn;
            }, Segment(1e9, terminate: true), Segment(1.01e9));

            // The terminated segment disables the input port and triggers the digitizer
            // immediately, and the next segment restores the front-panel gate source.
            Read(adapter, 0);
            Assert.False(driver.RFIO.PortInEnabled);
            Assert.Equal(TriggerSources.Immediate, driver.Digitizer.Channels[0].TriggerSource);
            Assert.True(Read(adapter, 1).IsOverload);
            Assert.Equal(TriggerSources.FrontPanelTriggerIn, driver.Digitizer.Channels[0].TriggerSource);

            var cancelled = new SteppedSpectrumSegmentData(0, 100, typeof(float));
            // A token that is already cancelled makes the read return false without throwing and
            // leaves the buffer not ready.
            Assert.False(adapter.TryReadSegmentData(cancelled, new CancellationToken(true)));
            Assert.False(cancelled.IsDataReady);
        }

        [Fact]
        public void Read_TracesSegmentTableAndTiming()
        {
            var trace = new StringWriter();
            var listener = new TextWriterTraceListener(trace);
            // Trace.Listeners is global, so the listener is removed in the finally block to keep
            // it from collecting output from other tests.
            Trace.Listeners.Add(listener);
            try
            {
                Read(Start(new ReceiverModule(), logged => logged.EnableLogSegmentInfo = true, Segment(1e9)), 0);
                // Flushed before removal so that any buffered trace text reaches the StringWriter.
                listener.Flush();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            // Splitting on '\n' may leave a trailing '\r' on each line, which the StartsWith and
            // DoesNotContain checks tolerate.
            var lines = trace.ToString().Split('\n');
            Assert.Contains(lines, line => line.StartsWith("Segment  AcqCenter"));
            Assert.Contains(lines, line => line.StartsWith("0        "));
            // The timing lines must exist and must not show Infinity or NaN, which is how a double
            // divided by zero would be printed.
            var timing = lines.Where(line => line.StartsWith("GetData=>")).ToArray();
            Assert.NotEmpty(timing);
            Assert.All(timing, line => Assert.DoesNotContain("Infinity", line));
            Assert.All(timing, line => Assert.DoesNotContain("NaN", line));
        }
    }
}
