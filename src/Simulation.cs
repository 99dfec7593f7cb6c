/*
 * Stands in for this PC's hardware where Windows can't be asked: WMI and the Windows power status
 * (under Mono on Linux both throw NotImplementedException). With --simulate, PowerReader takes its
 * snapshot and its battery readings from here, so the real measuring path runs end to end: a
 * laptop on battery whose discharge readings are the demo's, in turn, with the charge falling by
 * what each 2-second reading drew.
 */
using System;

namespace LanmeLio.PowerPlanner {
    internal static class Simulation {
        /// <summary>Set by Program from --simulate.</summary>
        public static bool On;

        // ReadSample runs on a background thread while the UI may start a new load, so the
        // sequence is only touched under this lock.
        static readonly object Gate = new object();
        static int next;
        static double remainingWh;
        static double fullWh;

        public static Hardware Hardware() {
            lock (Gate) {
                // The demo laptop is the simulated one; only its first reading is taken live.
                var h = DemoData.Create();
                next = 0;
                fullWh = h.FullWh.Value;
                remainingWh = h.First.RemainingWh.Value;
                h.First = ReadSample();
                return h;
            }
        }

        public static Sample ReadSample() {
            lock (Gate) {
                double w = DemoData.Samples[next];
                // Cycling means "Measure again" gets the same 30 readings and the same average.
                next = (next + 1) % DemoData.Samples.Length;
                // Each reading covers 2 seconds of draw.
                remainingWh -= w * 2 / 3600;
                var s = new Sample();
                s.Time = DateTime.UtcNow;
                s.Found = true;
                s.OnAc = false;
                s.DischargeW = w;
                // Batteries report whole milliwatt-hours.
                s.RemainingWh = Math.Round(remainingWh, 3);
                s.Percent = (int)Math.Round(remainingWh / fullWh * 100);
                s.WindowsSeconds = (int)(remainingWh / w * 3600);
                return s;
            }
        }
    }
}
