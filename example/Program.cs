/*
 * Turns the command line into one segment per comma-separated centre frequency, all sharing one
 * sample rate and sample count. It then asks AdaptorFactory for an adapter over a new
 * ReceiverModule, simulated when the first argument is "sim". The adapter is validated with
 * coercion, applied and started before each segment is read in order into a float buffer. For
 * every segment it prints readiness, overload, the RMS magnitude and the offset of the strongest
 * DFT bin. Exit codes are 2 for bad usage, 1 for any exception and 0 on success.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;
using Keysight.M9000.PowerSpectralEngine.Adapters;
using Keysight.ObtPhysics.ModuleDriver.TRxModule.PseAdapter;

namespace Example
{
    /// <summary>
    /// Plays the host's part: gets an adapter from AdaptorFactory, sweeps one segment per centre
    /// frequency through it and prints what each segment holds.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly four arguments are needed, and the mode must be spelled "sim" or "hw";
            // anything else exits with 2 before any parsing.
            if (args.Length != 4 || (args[0] != "sim" && args[0] != "hw"))
            {
                Console.Error.WriteLine("usage: sim|hw <centre Hz>[,<centre Hz>...] <sample rate Hz> <samples>");
                return 2;
            }

            try
            {
                // Invariant culture makes "1e6" and "0.5" parse the same on every locale; a
                // malformed number throws into the catch below and exits with 1.
                double sampleRate = double.Parse(args[2], CultureInfo.InvariantCulture);
                long samples = long.Parse(args[3], CultureInfo.InvariantCulture);
                // The cast makes the list a List<ISteppedSpectrumSegmentInfo>, which Validate
                // accepts as IList<ISteppedSpectrumSegmentInfo>; a
                // List<SteppedSpectrumSegmentInfo> would not convert. An empty entry, as in
                // "1e9,", fails to parse.
                var segments = args[1].Split(',').Select(centre => (ISteppedSpectrumSegmentInfo)new SteppedSpectrumSegmentInfo
                {
                    CenterFrequency = double.Parse(centre, CultureInfo.InvariantCulture),
                    SampleRate = sampleRate,
                    NumberOfSamples = samples,
                }).ToList();

                var adapter = AdaptorFactory.Create(new ReceiverModule(), args[0] == "sim");
                // The float element type matches the float buffers created below and the float[]
                // cast on their Data.
                adapter.DataElementType = typeof(float);
                adapter.Validate(segments, true);
                adapter.Apply();
                adapter.Start();

                for (int i = 0; i < segments.Count; i++)
                {
                    // The buffer holds 2 x samples floats of interleaved I/Q, and index i ties it
                    // to segments[i].
                    var data = new SteppedSpectrumSegmentData(i, samples, typeof(float));
                    // The boolean result is not checked; readiness is printed from IsDataReady
                    // instead.
                    adapter.TryReadSegmentData(data, CancellationToken.None);
                    var iq = (float[])data.Data;
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                        "segment {0}  centre {1} Hz  ready {2}  overload {3}  rms {4:F4}  peak offset {5:+0;-0} Hz",
                        i, segments[i].CenterFrequency, data.IsDataReady, data.IsOverload, Rms(iq), PeakOffset(iq, sampleRate)));
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// The RMS magnitude of interleaved I/Q samples.
        /// </summary>
        static double Rms(float[] iq)
        {
            double sum = 0.0;
            for (int n = 0; n < iq.Length; n++)
                sum += iq[n] * iq[n];
            // Sums I² + Q² over all values and divides by the complex sample count. For a tone of
            // amplitude 0.5, each pair adds 0.25, so the result is 0.5. An empty array gives
            // 0.0/0, which is NaN.
            return Math.Sqrt(sum / (iq.Length / 2));
        }

        /// <summary>
        /// The offset from the centre, in Hertz, of the strongest line of a plain DFT.
        /// </summary>
        static double PeakOffset(float[] iq, double sampleRate)
        {
            int count = iq.Length / 2;
            int peakBin = 0;
            // Starting below zero lets bin 0 become the first peak even for all-zero input.
            double peakPower = -1.0;
            for (int k = 0; k < count; k++)
            {
                double re = 0.0, im = 0.0;
                // A direct DFT of count² steps, so its cost grows quickly with the sample count.
                for (int n = 0; n < count; n++)
                {
                    // The long product avoids int overflow of k*n. Reducing it modulo count keeps
                    // the angle within one turn, so cos and sin lose no precision on large
                    // products.
                    double angle = -2.0 * Math.PI * ((long)k * n % count) / count;
                    // Complex product of (I + jQ) with (cos + j sin).
                    re += iq[2 * n] * Math.Cos(angle) - iq[2 * n + 1] * Math.Sin(angle);
                    im += iq[2 * n] * Math.Sin(angle) + iq[2 * n + 1] * Math.Cos(angle);
                }
                // The strict comparison keeps the lowest bin when two bins tie.
                if (re * re + im * im > peakPower)
                {
                    peakPower = re * re + im * im;
                    peakBin = k;
                }
            }
            // Bins from count/2 upward are negative frequencies. With count 1000 at 1e6 Hz, bin 1
            // gives +1000 Hz, bin 999 gives -1000 Hz and bin 500 gives -500000 Hz.
            return (peakBin < count / 2 ? peakBin : peakBin - count) * sampleRate / count;
        }
    }
}
