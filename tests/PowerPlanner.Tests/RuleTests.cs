/*
 * Unit tests for the estimator, the planner, the text formatters, the battery part-number reader
 * and NumBox. Each test feeds fixed names or device lists and checks the exact numbers or strings
 * that come back. CPU and GPU classification are checked first, then the desktop and laptop
 * estimates built on them. After that come the planner's station, UPS and power-bank choices and
 * the formatting helpers. The NumBox test drives a real control, including its protected key
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LanmeLio.Kit;
using LanmeLio.PowerPlanner;
using Xunit;

namespace PowerPlanner.Tests
{
    public class EstimatorTests
    {
        [Theory]
        [InlineData("Intel(R) Core(TM) i7-12700K", 125, 2.0, false)]
        [InlineData("Intel(R) Core(TM) i7-8700K CPU @ 3.70GHz", 95, 1.2, false)]
        [InlineData("11th Gen Intel(R) Core(TM) i5-1135G7 @ 2.40GHz", 15, 2.5, true)]
        [InlineData("Intel(R) Core(TM) i7-7500U", 15, 2.5, true)]
        [InlineData("Intel(R) Core(TM) i7-10750H", 45, 2.0, true)]
        [InlineData("Intel(R) Core(TM) i9-7980XE", 140, 1.3, false)]
        [InlineData("Intel(R) Core(TM) i5-9400", 65, 1.2, false)]
        [InlineData("Intel(R) Core(TM) Ultra 7 155H", 28, 2.0, true)]
        [InlineData("Intel(R) Core(TM) Ultra 7 258V", 17, 2.0, true)]
        [InlineData("AMD Ryzen 9 7950X 16-Core Processor", 170, 1.35, false)]
        [InlineData("AMD Ryzen 7 7700X 8-Core Processor", 105, 1.35, false)]
        [InlineData("AMD Ryzen 9 7940HS w/ Radeon 780M Graphics", 35, 1.4, true)]
        [InlineData("AMD Ryzen 5 5600GT", 65, 1.35, false)]
        [InlineData("AMD Ryzen AI 9 HX 370 w/ Radeon 890M", 55, 1.4, true)]
        [InlineData("Snapdragon(R) X Elite - X1E78100", 23, 1.5, true)]
        [InlineData("Intel(R) Celeron(R) N4020", 6, 2.0, true)]
        [InlineData("Intel(R) Xeon(R) W-2295", 125, 1.3, false)]
        [InlineData("Mystery CPU", 0, 1.3, false)]
        public void ClassifiesProcessorsBySuffixAndGeneration(string name, double tdp, double boost, bool mobile)
        {
            // Each row checks the TDP, boost factor and mobile flag together, so one wrong field
            // fails the whole row. The last row shows that an unmatched name gives a TDP of zero,
            // not an exception.
            CpuClass c = Estimator.ClassifyCpu(name);
            Assert.Equal(new object[] { tdp, boost, mobile }, new object[] { c.Tdp, c.Boost, c.Mobile });
        }

        [Theory]
        [InlineData("Microsoft Basic Display Adapter", 0, false, true, false)]
        [InlineData("Unknown Adapter", 0, false, true, false)]
        [InlineData("Intel(R) Iris(R) Xe Graphics", 0, true, false, false)]
        [InlineData("Intel(R) Arc(TM) A770 Graphics", 225, false, false, false)]
        [InlineData("AMD Radeon(TM) Graphics", 0, true, false, false)]
        [InlineData("AMD Radeon 780M Graphics", 0, true, false, false)]
        [InlineData("NVIDIA GeForce RTX 4070 Ti", 285, false, false, false)]
        [InlineData("NVIDIA GeForce RTX 4070 SUPER", 220, false, false, false)]
        [InlineData("NVIDIA GeForce RTX  4070", 200, false, false, false)]
        [InlineData("AMD Radeon RX 7900 XTX", 355, false, false, false)]
        [InlineData("NVIDIA GeForce GTX 9999", 150, false, false, false)]
        [InlineData("NVIDIA GeForce RTX 4060 Laptop GPU", 100, false, false, true)]
        [InlineData("NVIDIA GeForce RTX 3080 Laptop GPU", 150, false, false, true)]
        [InlineData("NVIDIA GeForce GTX 1650 with Max-Q Design", 60, false, false, true)]
        [InlineData("NVIDIA GeForce MX450", 25, false, false, true)]
        [InlineData("AMD Radeon RX 6800M", 100, false, false, true)]
        public void ClassifiesGraphicsAdapters(string name, double tgp, bool integrated, bool ignore, bool mobile)
        {
            // Basic and unknown adapters are flagged Ignore with no power, and integrated parts
            // get a TGP of zero. Laptop, Max-Q, MX and M-suffix names are flagged mobile.
            GpuClass g = Estimator.ClassifyGpu(name);
            Assert.Equal(new object[] { tgp, integrated, ignore, mobile }, new object[] { g.Tgp, g.Integrated, g.Ignore, g.Mobile });
        }

        [Fact]
        public void DesktopAddsPartsAndPowerSupplyLoss()
        {
            MachineInfo m = new MachineInfo { CpuName = "Intel(R) Core(TM) i7-12700K", TotalRamBytes = 32L << 30 };
            // Three adapters go in but only one Graphics part comes out, so the integrated and
            // ignored adapters add no part of their own.
            PcEstimate pc = Estimator.Desktop(m, new[] { "Intel(R) UHD Graphics 770", "NVIDIA GeForce RTX 3080", "Microsoft Basic Display Adapter" });
            // CPU 27.5 / 250, graphics 38.4 / 320, board 28.4 / 45.44; ÷ 0.88 at the wall.
            Assert.Equal(new[] { "Processor", "Graphics", "Board" }, pc.Parts.Select(p => p.Part));
            Assert.Equal(new[] { 27.5, 38.4, 28.4 }, pc.Parts.Select(p => Math.Round(p.Typical, 2)));
            // Parts sum to 94.3 W typical and 615.44 W peak, and the wall totals are 107 and 700.
            Assert.Equal(new[] { 107.0, 700.0 }, new[] { pc.Typical, pc.Peak });
            // Loss is the wall total minus the part sum: 107 − 94.3 = 12.7 and 700 − 615.44 =
            // 84.56.
            Assert.Equal(new[] { 12.7, 84.56 }, new[] { Math.Round(pc.LossTypical, 2), Math.Round(pc.LossPeak, 2) });
            Assert.Equal("Motherboard, 32 GB RAM, drives, fans", pc.Parts[2].Name);
        }

        [Fact]
        public void DesktopWithUnknownProcessorAndOnlyIntegratedGraphics()
        {
            // MachineInfo has no RAM size here, which the board name check below depends on.
            PcEstimate pc = Estimator.Desktop(new MachineInfo { CpuName = "Mystery CPU" }, new[] { "Intel(R) UHD Graphics 770" });
            Assert.Equal("unknown model, assuming 65 W", pc.Parts[0].ClassText);
            Assert.Equal(new[] { 14.3, 97.5 }, new[] { Math.Round(pc.Parts[0].Typical, 2), pc.Parts[0].Peak });
            // The integrated adapter becomes the graphics part with "(R)" and "(TM)" stripped from
            // its name and a zero peak.
            Assert.Equal(new object[] { "Intel UHD Graphics 770", 0.0 }, new object[] { pc.Parts[1].Name, pc.Parts[1].Peak });
            // With TotalRamBytes unset the board line says "memory" instead of a GB figure.
            Assert.Equal("Motherboard, memory, drives, fans", pc.Parts[2].Name);
        }

        [Fact]
        public void LaptopAddsGraphicsWithoutPowerSupplyLoss()
        {
            MachineInfo m = new MachineInfo { CpuName = "Intel(R) Core(TM) Ultra 7 155H" };
            // These rows have no power-supply loss, so graphics power shows up directly in the
            // totals.
            Assert.Equal(new[] { 13.8, 64.0 }, Totals(Estimator.Laptop(m, new[] { "Intel(R) Arc(TM) Graphics" })));
            // The laptop GPU adds 2 W typical and exactly its 100 W TGP to the peak: 64 + 100 =
            // 164.
            Assert.Equal(new[] { 15.8, 164.0 }, Totals(Estimator.Laptop(m, new[] { "NVIDIA GeForce RTX 4060 Laptop GPU" })));
            // A desktop card in a laptop is held to 150 W.
            Assert.Equal(new[] { 15.8, 214.0 }, Totals(Estimator.Laptop(m, new[] { "NVIDIA GeForce RTX 4090" })));
            // An empty MachineInfo with no adapters still gives a nonzero baseline.
            Assert.Equal(new[] { 12.8, 58.0 }, Totals(Estimator.Laptop(new MachineInfo(), new string[0])));
        }

        private static double[] Totals(PcEstimate pc) { return new[] { pc.Typical, pc.Peak }; }
    }

    public class PlannerTests
    {
        private static Device D(string key, double watts, double peak, double hours, bool usb = false)
        {
            // Key doubles as both identifier arguments, and the fifth argument is always true, so
            // tests only vary power, hours and the USB flag.
            return new Device(key, key, watts, peak, true) { Hours = hours, Usb = usb };
        }

        [Fact]
        public void StationTierOutputAndSpare()
        {
            // The 0-hour device adds nothing to load or average, yet its 50 W still counts toward
            // the station's output: 100 + 50 = 150.
            PlanResult r = Planner.Compute(new[] { D("a", 100, 100, 4), D("off", 50, 50, 0) }, 4);
            // Average is load over plan hours: 400 Wh ÷ 4 h = 100 W.
            Assert.Equal(new object[] { 400.0, 500, 150, 100.0 }, new object[] { r.LoadWh, r.StationWh, r.StationOutputW, r.AvgW });
            Assert.Equal(0.0588, Math.Round(r.StationSpare, 4));
        }

        [Fact]
        public void NothingFitsAHugePlan()
        {
            // 2000 W for 2 h exceeds every tier, so each station and UPS field comes back as zero
            // instead of a best effort.
            PlanResult r = Planner.Compute(new[] { D("a", 2000, 2000, 2) }, 2);
            Assert.Equal(new object[] { 0, 0.0, 0, 0.0, 0.0 }, new object[] { r.StationWh, r.StationSpare, r.UpsVa, r.UpsMinTypical, r.UpsMinPeak });
        }

        [Fact]
        public void UpsTierAndRuntimes()
        {
            PlanResult r = Planner.Compute(new[] { D("pc", 200, 400, 1) }, 1);
            // 400 W ÷ 0.6 needs 667 VA: the 850 VA class with 108 Wh.
            Assert.Equal(850, r.UpsVa);
            // The peak runtime is exactly half the typical one because the peak load is double.
            Assert.Equal(new[] { 16.2, 8.1 }, new[] { Math.Round(r.UpsMinTypical, 2), Math.Round(r.UpsMinPeak, 2) });
        }

        [Theory]
        [InlineData(40, 60, 1, 1, 74, 100)]
        [InlineData(20, 60, 7.5, 2, 99, 100)]
        [InlineData(20, 60, 8.415, 2, 99, 100)]
        [InlineData(20, 20, 9, 3, 99, 30)]
        [InlineData(20, 130, 1, 1, 74, 0)]
        public void PowerBankCountAndPdTier(double watts, double peak, double hours, int count, int eachWh, int pd)
        {
            // 8.415 h at 20 W needs exactly 198 Wh, which stays at two packs.
            PlanResult r = Planner.Compute(new[] { D("pc", watts, peak, hours, true), D("router", 10, 10, hours) }, hours);
            // 7.5 h at 20 W is 150 Wh, which fits in two 99 Wh packs. The 9 h row asks for 180 Wh,
            // more than the 168.3 Wh two packs cover, so it takes three. A 130 W peak exceeds
            // every PD tier, giving 0, while the non-USB router never changes the pack count.
            Assert.Equal(new[] { count, eachWh, pd }, new[] { r.BankCount, r.BankEachWh, r.BankPd });
        }

        [Fact]
        public void BankWithoutALaptopAssumes20W()
        {
            // Only a 10 W phone is on USB, yet the PD tier is 20, the floor the test name
            // describes.
            PlanResult r = Planner.Compute(new[] { D("phone", 10, 10, 2, true) }, 8);
            Assert.Equal(new[] { 20, 1, 74 }, new[] { r.BankPd, r.BankCount, r.BankEachWh });
        }

        [Fact]
        public void LongerDeviceStretchesTheAverage()
        {
            PlanResult r = Planner.Compute(new[] { D("a", 10, 10, 12), D("b", 20, 20, 2) }, 4);
            // The 160 Wh load (120 + 40) is divided by the 12 h of the longest device, not by the
            // 4 h plan.
            Assert.Equal(160.0 / 12, r.AvgW, 9);
        }

        [Theory]
        [InlineData(1, 1)]
        [InlineData(8, 2)]
        [InlineData(12, 2)]
        [InlineData(12.5, 4)]
        [InlineData(24, 4)]
        public void PhoneChargesTwoHoursPerStartedTwelve(double plan, double expected)
        {
            // Charging runs two hours per started twelve-hour block, so 12 gives 2 and 12.5 gives
            // 4. A 1 h plan is capped at the plan length itself.
            Assert.Equal(expected, Planner.PhoneHours(plan));
        }

        [Theory]
        [InlineData(double.NaN, "—")]
        [InlineData(0, "—")]
        [InlineData(0.01, "< 1 min")]
        [InlineData(0.5, "30 min")]
        [InlineData(1.99, "1 h 59 min")]
        [InlineData(2, "2 h")]
        [InlineData(60, "2.5 days")]
        public void DurationText(double hours, string expected)
        {
            // NaN and zero both read as a dash, and the formatter's no-break spaces are turned
            // into plain ones before comparing.
            Assert.Equal(expected, Txt.Duration(hours).Replace('\u00A0', ' '));
        }

        [Theory]
        [InlineData(5, "5")]
        [InlineData(14.56, "14.6")]
        [InlineData(150.4, "150")]
        public void NumberText(double v, string expected)
        {
            // Small values keep one decimal and large ones drop it, while whole numbers show no
            // ".0".
            Assert.Equal(expected, Txt.Num(v));
        }
    }

    public class ReaderAndBoxTests
    {
        [Theory]
        [InlineData("ACER ab12c-3", "AB12C-3")]
        [InlineData("  LGC L20M3P71 ", "L20M3P71")]
        [InlineData("5B10W13975", "5B10W13975")]
        [InlineData("Primary", null)]
        [InlineData("123456", null)]
        [InlineData("AB1", null)]
        [InlineData("DELL", null)]
        [InlineData(" ", null)]
        public void BatteryPartNumber(string deviceName, string expected)
        {
            // The result is the upper-cased, trimmed token holding letters and digits. Words
            // without digits, all-digit strings, very short tokens and blanks give null.
            Assert.Equal(expected, PowerReader.PartNumber(deviceName));
        }

        private static void Key(NumBox box, Keys keys)
        {
            // OnKeyDown is protected, so reflection calls it directly to simulate a key press
            // without focus or a message loop.
            typeof(NumBox).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(box, new object[] { new KeyEventArgs(keys) });
        }

        [Fact]
        public void NumBoxReadsCommaClampsRoundsAndSteps()
        {
            using (NumBox box = new NumBox(0, 100, 1, 0.5))
            {
                // This counts ValueChanged events, so the final check shows which assignments
                // raised one.
                int changes = 0;
                box.ValueChanged += delegate { changes++; };
                // A comma is accepted as the decimal separator, and the value is rounded to one
                // decimal.
                box.Text = "12,34";
                Assert.Equal(12.3, box.Value);
                // Unparsable text leaves the value as it was and raises no event.
                box.Text = "abc";
                Assert.Equal(12.3, box.Value);
                box.Text = "500";
                Assert.Equal(100, box.Value);
                // Shift multiplies the 0.5 step by ten, taking 100 down to 95, and the text is
                // rewritten with one decimal.
                Key(box, Keys.Down | Keys.Shift);
                Assert.Equal(new object[] { 95.0, "95.0" }, new object[] { box.Value, box.Text });
                Key(box, Keys.Up);
                Assert.Equal(95.5, box.Value);
                box.SetNumber(-3);
                // Five changes: 12.3, the clamp to 100, 95, 95.5 and the clamp of −3 to 0. The
                // rejected "abc" is not among them.
                Assert.Equal(new object[] { 0.0, "0.0", 5 }, new object[] { box.Value, box.Text, changes });
            }
        }
    }
}
