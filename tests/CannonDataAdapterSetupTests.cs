/*
 * Checks the hardware adapter against a ReceiverModule whose public figures the tests set
 * directly. The tests cover capability queries, setting limits, the digitizer and trigger-line
 * programming that Validate leaves behind for each source, coercion versus refusal of bad trigger
 * settings, and gate routing. Each test builds its own module and adapter, so no setting carries
 * over between tests.
 */
using System;
using System.Linq;
using System.Threading;
using Agilent.ModularInstruments;
using Agilent.ModularInstruments.Receiver;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;
using Keysight.M9000.PowerSpectralEngine.Adapters;
using Keysight.ObtPhysics.ModuleDriver.TRxModule.PseAdapter;
using Xunit;

namespace Tests
{
    public class CannonDataAdapterSetupTests
    {
        /// <summary>
        /// The factory returns the interface, and false selects the hardware adapter.
        /// </summary>
        static CannonDataAdapter Create(ReceiverModule driver)
        {
            return (CannonDataAdapter)AdaptorFactory.Create(driver, false);
        }

        static ISteppedSpectrumSegmentInfo[] Segments(params double[] centres)
        {
            // Every segment uses 1 MHz and 1000 samples; only the centre varies.
            return centres.Select(centre => new SteppedSpectrumSegmentInfo { CenterFrequency = centre, SampleRate = 1e6, NumberOfSamples = 1000 }).ToArray();
        }

        [Fact]
        public void Capabilities()
        {
            var driver = new ReceiverModule();
            // Giving each conversion mode a distinct range shows which mode each mixing mode
            // reads. By the asserts, LowSide uses Normal, HighSide uses Reject and Normal uses
            // Auto.
            driver.FrequencyRanges[ConversionMode.Normal] = new[] { 1.0, 2.0 };
            driver.FrequencyRanges[ConversionMode.Reject] = new[] { 3.0, 4.0 };
            driver.FrequencyRanges[ConversionMode.Auto] = new[] { 5.0, 6.0 };
            var adapter = Create(driver);

            Assert.Equal(1.0, adapter.MinCenterFrequency(MixingMode.LowSide));
            Assert.Equal(4.0, adapter.MaxCenterFrequency(MixingMode.HighSide));
            Assert.Equal(5.0, adapter.MinCenterFrequency(MixingMode.Normal));
            Assert.Equal(6.0, adapter.MaxCenterFrequency(MixingMode.Normal));

            Assert.Equal(100.0, adapter.MinSampleRate);
            Assert.Equal(50e6, adapter.MaxSampleRate);
            // A module minimum of 0.5 is reported as 1.0. The 25e6 maximum is 1.25 times the 20e6
            // IF bandwidth and lies below the module's 50e6.
            driver.IQAcquisition.MinSampleRate = 0.5;
            driver.IFBandwidth = 20e6;
            Assert.Equal(1.0, adapter.MinSampleRate);
            Assert.Equal(25e6, adapter.MaxSampleRate);

            // Double uses the module's MaxSamples unchanged. A null type throws
            // ArgumentNullException, while int is refused with InvalidOperationException both here
            // and by the DataElementType setter.
            Assert.Equal(67108864L, adapter.MaxSamplesPerSegment(typeof(double)));
            Assert.Throws<ArgumentNullException>(() => adapter.MaxSamplesPerSegment(null));
            Assert.Throws<InvalidOperationException>(() => adapter.MaxSamplesPerSegment(typeof(int)));
            Assert.Throws<InvalidOperationException>(() => adapter.DataElementType = typeof(int));

            // The three mixing modes yield 14, 16 and 24 limit points. HighSide ends at 5.64e9,
            // the module's Reject upper bound.
            Assert.Equal(new[] { 14, 16, 24 }, new[] { MixingMode.Normal, MixingMode.HighSide, MixingMode.LowSide }.Select(mode => adapter.GetCenterFrequencyLimits(mode).Length));
            Assert.Equal(5.64e9, adapter.GetCenterFrequencyLimits(MixingMode.HighSide).Last());

            adapter.GetChannelFilterLimits(FilterShape.Flat, out double flatFactor, out double minBandwidth);
            // This second call overwrites minBandwidth, so the 300 checked below is the Gaussian
            // figure.
            adapter.GetChannelFilterLimits(FilterShape.Gaussian, out double gaussianFactor, out minBandwidth);
            Assert.Equal(new[] { 1.0, 5.3138, 300.0 }, new[] { flatFactor, gaussianFactor, minBandwidth });
            Assert.Throws<InvalidOperationException>(() => adapter.GetChannelFilterLimits((FilterShape)99, out flatFactor, out minBandwidth));

            // External sources are expected to report holdoff, slope and level support but not the
            // External flag.
            var external = TriggerSourceInfo.SupportsHoldoff | TriggerSourceInfo.SupportsSlope | TriggerSourceInfo.SupportsLevel | TriggerSourceInfo.IsSupported;
            Assert.Equal(TriggerSourceInfo.IsSupported, adapter.Trigger.GetInfo(TriggerSource.Immediate));
            Assert.Equal(TriggerSourceInfo.IsSupported, adapter.Trigger.GetInfo(TriggerSource.Periodic));
            Assert.Equal(external, adapter.Gate.GetInfo(TriggerSource.BasebandGeneratorTrigger));
            Assert.Equal(TriggerSourceInfo.None, adapter.Trigger.GetInfo(TriggerSource.Internal));
        }

        [Fact]
        public void Settings_IFOffsetDitherAndChannelFilter()
        {
            var driver = new ReceiverModule();
            var adapter = Create(driver);

            // An offset of 5.1e6 is rejected while -5e6 is accepted.
            Assert.Throws<ArgumentOutOfRangeException>(() => adapter.IFFrequencyOffset = 5.1e6);
            adapter.IFFrequencyOffset = -5e6;
            Assert.Equal(-5e6, adapter.IFFrequencyOffset);

            // With dither on and the default 40e6 IF bandwidth, the maximum sample rate is 37.5e6.
            // At 16e6 the query throws instead of returning a value.
            adapter.IFDither = true;
            Assert.Equal(37.5e6, adapter.MaxSampleRate);
            driver.IFBandwidth = 16e6;
            Assert.Throws<InvalidOperationException>(() => adapter.MaxSampleRate);

            adapter.IFDither = false;
            // The filter settings are checked on the digitizer channel only after the whole
            // Validate, Apply, Start and read sequence.
            adapter.ChannelFilterBandwidth = 1e5;
            adapter.ChannelFilterShape = FilterShape.Gaussian;
            adapter.Validate(Segments(1e9), true);
            adapter.Apply();
            adapter.Start();
            Assert.True(adapter.TryReadSegmentData(new SteppedSpectrumSegmentData(0, 1000, typeof(float)), CancellationToken.None));
            var filter = driver.Digitizer.Channels[0].Filter;
            Assert.Equal(1e5, filter.Bandwidth);
            Assert.Equal(ChannelFilterShapes.Gaussian, filter.Shape);
        }

        /// <summary>
        /// The baseband generator shares the front-panel input, PXI and RF burst both use
        /// SystemTriggerBus2, and Level uses VideoLevel.
        /// </summary>
        [Theory]
        [InlineData(TriggerSource.Immediate, TriggerSources.Immediate)]
        [InlineData(TriggerSource.FrontPanelTriggerIn, TriggerSources.FrontPanelTriggerIn)]
        [InlineData(TriggerSource.BasebandGeneratorTrigger, TriggerSources.FrontPanelTriggerIn)]
        [InlineData(TriggerSource.PxiTrigger, TriggerSources.SystemTriggerBus2)]
        [InlineData(TriggerSource.RfBurst, TriggerSources.SystemTriggerBus2)]
        [InlineData(TriggerSource.Level, TriggerSources.VideoLevel)]
        public void Validate_ProgramsTheDigitizerForEachSource(TriggerSource source, TriggerSources expected)
        {
            var driver = new ReceiverModule();
            var adapter = Create(driver);
            adapter.Trigger.Source = source;
            adapter.Trigger.Delay = 2e-6;
            adapter.Trigger.Holdoff = 1e-6;
            adapter.Trigger.PxiSource = PxiTrigger.PxiSystemTrigger3;

            adapter.Validate(Segments(1e9), false);

            var channel = driver.Digitizer.Channels[0];
            Assert.Equal(expected, channel.TriggerSource);
            // A 2e-6 s delay becomes 200 and a 1e-6 s holdoff becomes 100. This is consistent with
            // counting at the channel's default 100e6 input sample rate.
            Assert.Equal(200, channel.TriggerDelay);
            // Immediate and RfBurst are expected to leave the holdoff at zero.
            bool holdsOff = source != TriggerSource.Immediate && source != TriggerSource.RfBurst;
            Assert.Equal(holdsOff ? 100u : 0u, channel.TriggerHoldoff);
            if (source == TriggerSource.PxiTrigger)
                Assert.Equal(Agilent.ModularInstruments.Trigger.PxiTrigger.PxiSystemTrigger3, driver.Triggers[2].PxiTriggerSelect);
            if (source == TriggerSource.FrontPanelTriggerIn)
                Assert.True(driver.Triggers[1].Enabled);
        }

        [Fact]
        public void Validate_CoercesOrRefusesTriggerSettings()
        {
            // Each fault on its own must make a strict Validate (coerce false) throw.
            Action<ISteppedSpectrumAdapterTrigger>[] faults =
            {
                trigger => trigger.Level = 5.0,
                trigger => trigger.Delay = -1.0,
                trigger => trigger.HoldoffStyle = HoldoffStyle.Samples,
                trigger => trigger.Source = TriggerSource.Internal,
            };
            foreach (var fault in faults)
            {
                var adapter = Create(new ReceiverModule());
                adapter.Trigger.Source = TriggerSource.FrontPanelTriggerIn;
                fault(adapter.Trigger);
                Assert.Throws<InvalidOperationException>(() => adapter.Validate(Segments(1e9), false));
            }

            // With coercion, the first three faults are corrected instead: the level is clamped to
            // 3.5, the delay to 0 and the holdoff style becomes Time.
            var coerced = Create(new ReceiverModule());
            coerced.Trigger.Source = TriggerSource.FrontPanelTriggerIn;
            foreach (var fault in faults.Take(3))
                fault(coerced.Trigger);
            coerced.Validate(Segments(1e9), true);
            Assert.Equal(3.5, coerced.Trigger.Level);
            Assert.Equal(0.0, coerced.Trigger.Delay);
            Assert.Equal(HoldoffStyle.Time, coerced.Trigger.HoldoffStyle);

            // The unsupported Internal source is replaced by Immediate.
            coerced.Trigger.Source = TriggerSource.Internal;
            coerced.Validate(Segments(1e9), true);
            Assert.Equal(TriggerSource.Immediate, coerced.Trigger.Source);
        }

        [Fact]
        public void Validate_RoutesTheGateWithItsOwnSettings()
        {
            var driver = new ReceiverModule();
            var adapter = Create(driver);
            adapter.Gate.Enabled = true;
            adapter.Gate.Source = TriggerSource.BasebandGeneratorTrigger;
            adapter.Gate.Slope = TriggerSlope.Negative;
            adapter.Gate.Level = 1.5;
            adapter.Gate.Delay = -1.0;

            adapter.Validate(Segments(1e9), true);

            Assert.False(driver.Triggers[1].PositiveSlope);
            Assert.Equal(1.5, driver.Triggers[1].Level);
            Assert.True(driver.Triggers[1].Enabled);
            // The gate may start before its trigger, down to the pre-trigger limit.
            Assert.Equal(-4054 / 1e6, adapter.Gate.Delay, 9);

            // Linear averaging moves the coerced gate delay limit from -4054 to -5054
            // microseconds.
            driver.IQAcquisition.Averaging.AveragingType = IQAveragingType.Linear;
            adapter.Gate.Delay = -1.0;
            adapter.Validate(Segments(1e9), true);
            Assert.Equal(-5054 / 1e6, adapter.Gate.Delay, 9);
        }
    }
}
