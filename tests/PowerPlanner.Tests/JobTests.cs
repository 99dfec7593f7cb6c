/*
 * Tests that drive the planner window through its visible labels and check the plan text it
 * produces. Each test builds a Window with two flags: the first picks demo data and the second the
 * desktop sample, while false and false reads this PC. Reads run off the UI thread, so those tests
 * pump messages until the expected card appears. Simulation.On is static state shared with every
 * later test, which is why the test that sets it resets it in a finally block.
 */
using System;
using System.Linq;
using LanmeLio.Kit;
using LanmeLio.PowerPlanner;
using Xunit;

namespace PowerPlanner.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Returns the line after the "What keeps it running:" heading, i.e. the top
        /// recommendation; if the heading is missing, IndexOf gives -1 and the plan's first line
        /// comes back instead.
        /// </summary>
        private static string FirstRec(string plan)
        {
            string[] lines = plan.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            return lines[Array.IndexOf(lines, "What keeps it running:") + 1];
        }

        [Fact]
        public void LaptopDemoPlansFromTheMeasuredAverage()
        {
            using (Window w = new Window(true, false))
            {
                string plan = w.PlanText();
                Assert.Contains("(demo data)", plan);
                Assert.Contains(" · 14.6 W average, 22 W peak (measured on battery)", plan);
                // 14.6 W × 8 h + router 80 Wh + phone 20 Wh = 216.8 Wh, ÷ 0.85.
                Assert.Contains("Energy needed: 255 Wh", plan);
                Assert.Contains("- Portable power station · 300 Wh class.", plan);
                Assert.Contains("- USB-C power bank · 2 × 99 Wh, 30 W PD.", plan);
            }
        }

        [Fact]
        public void DesktopDemoIsEstimatedFromItsPartsWithAUps()
        {
            Hardware hw = DemoData.CreateDesktop();
            PcEstimate pc = Estimator.Desktop(hw.Machine, hw.Gpus);
            using (Window w = new Window(true, true))
            {
                string plan = w.PlanText();
                // The expected watts come from Estimator itself, so this test keeps passing when
                // the estimator's figures change.
                Assert.Contains("PC: This desktop · AMD Ryzen 7 7700X · " + pc.Typical + " W average, " + pc.Peak + " W peak (estimate)", plan);
                Assert.Contains("  2 monitors", plan);
                // Peak 440 + 10 + 10 + 50 = 510 W, ÷ 0.6 = 850 VA.
                Assert.Contains("- UPS for safe shutdown · 850 VA class.", plan);
            }
        }

        [Fact]
        public void SimulatedLaptopIsReadAndMeasuredToTheEnd()
        {
            // Simulation.ReadSample cycles DemoData.Samples, so measuring gives the demo's 14.6 W
            // average without real hardware.
            Simulation.On = true;
            try
            {
                using (Window w = new Window(false, false))
                {
                    // Waits until the background measurement has finished and the PC card shows
                    // the "Measured" badge; before that, the plan would not yet hold the measured
                    // average.
                    Window.Pump(() => w.All().OfType<PlanCard>().Any(p => p.Pc != null && p.Pc.Badge == "Measured"));
                    string plan = w.PlanText();
                    Assert.DoesNotContain("demo", plan);
                    Assert.Contains(" · 14.6 W average, 22 W peak (measured on battery)", plan);
                }
            }
            finally { Simulation.On = false; }
        }

        [Fact]
        public void PlanHoursDevicesAndTypedWattsChangeThePlan()
        {
            using (Window w = new Window(true, false))
            {
                w.Click("24\u00A0h without power");
                Assert.All(w.Plan.Devices.Where(d => d.Key != "phone"), d => Assert.Equal(24, d.Hours));
                Assert.Equal(4, w.Plan.Devices.Single(d => d.Key == "phone").Hours);
                // 14.6 × 24 + router 10 × 24 + phone 10 × 4 = 630.4 Wh, ÷ 0.85 = 742 Wh.
                Assert.Contains("Energy needed: 742 Wh", w.PlanText());

                w.Tick("Wi-Fi router", false);
                // 14.6 × 24 + 10 × 4 = 390.4 Wh, ÷ 0.85.
                Assert.Contains("Energy needed: 459 Wh", w.PlanText());

                w.Type("This laptop, average watts", "20");
                Assert.Equal("Edited", w.Plan.Pc.Badge);
                Assert.Contains(" · 20 W average, 22 W peak (entered by hand)", w.PlanText());
            }
        }

        [Fact]
        public void CustomDeviceIsAddedByNameAndRemoved()
        {
            using (Window w = new Window(true, false))
            {
                int rows = w.Plan.Devices.Count;
                // A name of only spaces adds no row.
                w.Type("Name of a device to add", "  ");
                w.Click("Add device");
                Assert.Equal(rows, w.Plan.Devices.Count);

                w.Type("Name of a device to add", "TV");
                w.Type("Average watts of the device to add", "60");
                w.Click("Add device");
                Device tv = w.Plan.Devices.Last();
                // A new device defaults to 8 hours and starts ticked.
                Assert.Equal(new object[] { "TV", 60.0, 8.0, true }, new object[] { tv.Name, tv.Watts, tv.Hours, tv.Active });
                Assert.Contains("  TV  ", w.PlanText());

                w.Click("Remove TV");
                Assert.Equal(rows, w.Plan.Devices.Count);
                Assert.DoesNotContain("  TV  ", w.PlanText());
            }
        }

        [Fact]
        public void UsbCTickMakesThePowerBankTheBestFit()
        {
            using (Window w = new Window(true, false))
            {
                // Only the laptop and the phone are left on: both charge over USB-C.
                w.Tick("Wi-Fi router", false);
                Assert.StartsWith("  - USB-C power bank · 2 × 99 Wh, 30 W PD.", FirstRec(w.PlanText()));
                // Once the laptop no longer charges over USB-C, the power bank stops being the
                // best fit.
                w.Tick("This laptop charges over USB-C", false);
                Assert.StartsWith("  - Portable power station · 300 Wh class.", FirstRec(w.PlanText()));
            }
        }

        [Fact]
        public void FailedReadOffersTryAgainAndTheDemo()
        {
            using (Window w = new Window(false, false))
            {
                // With Simulation off, this test expects the live read to fail where it runs.
                Window.Pump(() => w.All().OfType<MessageCard>().Any(m => m.Title == "Could not read this PC"));
                Assert.NotNull(w.Find<FlatButton>("Try again"));
                w.Click("Show demo");
                Assert.Contains("(demo data)", w.PlanText());
            }
        }
    }
}
