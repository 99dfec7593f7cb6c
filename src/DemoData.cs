using System;
using LanmeLio.Kit;

namespace LanmeLio.PowerPlanner {
    /// <summary>
    /// Sample machines shown in demo mode. Each call builds fresh objects, because the page keeps
    /// and changes the one it renders.
    /// </summary>
    internal static class DemoData {
        /// <summary>
        /// 30 discharge readings in watts, one every 2 seconds, from a laptop in light use with a
        /// few busy moments. They add up to 438 W, so the average is exactly the 14.6 W the demo
        /// notice quotes.
        /// </summary>
        public static readonly double[] Samples = {
            12.8, 13.4, 15.9, 21.7, 18.2, 14.1, 12.6, 13.7, 13.0, 16.8,
            19.4, 15.2, 13.3, 12.5, 12.8, 12.4, 14.8, 17.6, 15.0, 13.2,
            12.7, 13.9, 16.1, 14.4, 13.1, 13.2, 12.9, 15.5, 14.6, 13.2
        };

        public static Hardware Create() {
            var h = new Hardware();
            h.Machine = new MachineInfo {
                CpuName = "11th Gen Intel(R) Core(TM) i5-1135G7 @ 2.40GHz",
                TotalRamBytes = 16L * 1024 * 1024 * 1024,
                Maker = "Lenovo",
                FriendlyModel = "ThinkPad T14 Gen 2"
            };
            h.IsLaptop = true;
            h.HasBatteryStatus = true;
            // 45.2 of 50 Wh: a healthy battery of about 90%, so the demo shows no battery advice.
            h.FullWh = 45.2;
            h.DesignWh = 50.0;
            h.BatteryPartNumber = "L20M3P71";
            h.Gpus.Add("Intel(R) Iris(R) Xe Graphics");
            h.Monitors = 1;
            // The plan card says this model charges from a 65 W USB-C charger.
            h.UsbCPower = true;
            // The last reading of the measurement: on battery, 80% charged.
            h.First = new Sample {
                Time = DateTime.UtcNow, Found = true, OnAc = false, Charging = false,
                DischargeW = Samples[Samples.Length - 1], RemainingWh = 36.2, Percent = 80, WindowsSeconds = 8700
            };
            return h;
        }

        public static Hardware CreateDesktop() {
            var h = new Hardware();
            // A self-built PC: the board reports placeholders, so there is no maker or model and
            // the page names it "This desktop".
            h.Machine = new MachineInfo {
                CpuName = "AMD Ryzen 7 7700X 8-Core Processor",
                TotalRamBytes = 32L * 1024 * 1024 * 1024
            };
            h.IsLaptop = false;
            h.HasBatteryStatus = false;
            h.Gpus.Add("NVIDIA GeForce RTX 4070");
            h.Gpus.Add("AMD Radeon(TM) Graphics");
            h.Monitors = 2;
            h.MonitorWatts = 25;
            // No battery: the reading finds none and the PC runs from the wall.
            h.First = new Sample { Time = DateTime.UtcNow, Found = false, OnAc = true };
            return h;
        }
    }
}
