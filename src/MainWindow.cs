/*
 * Runs the main window of a power planner. It reads this PC's hardware in the background. On a
 * laptop it measures the real power draw from battery discharge readings. On a PC without a
 * battery it estimates the draw from its parts. The PC's wattage goes into a plan card together
 * with other household devices, and each plan change reruns Planner.Compute and refills the stat,
 * recommendation, math and runtime cards from that one result. A generation counter, the meter
 * state, the sample list and the last result are shared by the async callbacks, the timer and the
 * card builders. Render must run before any plan update, because the update methods return early
 * or read hw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.PowerPlanner
{
    /// <summary>
    /// Main window. It owns every card, the sampling timer and the measurement state machine, and
    /// it rebuilds the whole page each time real or demo hardware is rendered.
    /// </summary>
    internal sealed class MainWindow : AppWindow
    {
        /// <summary>
        /// States of the laptop meter. Waiting means on the charger before any readings; Paused
        /// means the charger was plugged in mid-measurement; Replay steps through the demo samples;
        /// Unsupported means the battery gives no usable readings; None is used for PCs without a
        /// battery.
        /// </summary>
        private enum Meter { None, Idle, Waiting, Measuring, Paused, Done, Unsupported, Replay }

        /// <summary>
        /// SampleMs is only used when simulation is off. Durations shown to the user are always
        /// counted as samples × SampleSeconds, not from the wall clock.
        /// </summary>
        private const int SampleMs = 2000;
        private const int SampleSeconds = 2;
        /// <summary>
        /// A full measurement is 30 readings, so 30 × 2 s = 60 s on battery before the plan
        /// switches to the measured value.
        /// </summary>
        private const int SamplesWanted = 30;
        private const double DefaultHours = 8;
        /// <summary>
        /// In simulation the timer ticks every 250 ms instead of 2000 ms, but each reading still
        /// counts as 2 s in the displayed durations.
        /// </summary>
        private static int SampleInterval { get { return Simulation.On ? 250 : SampleMs; } }

        private readonly NoticeCard notice;
        private readonly StatCard useStat;
        private readonly StatCard peakStat;
        private readonly StatCard needStat;
        private readonly StatCard fitStat;

        private readonly MeterCard meter;
        private readonly ChartCard liveChart;
        private readonly KeyValueCard estimateCard;
        private readonly ChartCard partsChart;
        private readonly PlanCard plan;
        private readonly ItemsCard recs;
        private readonly KeyValueCard math;
        private readonly ChartCard runtimeChart;
        private readonly KeyValueCard runtimeTable;
        private readonly ToolsCard tools;

        private readonly FlatButton copyButton;
        private readonly FlatButton demoButton;
        private readonly System.Windows.Forms.Timer timer;
        /// <summary>
        /// Accepted discharge readings in watts, in arrival order. They feed the live chart, the
        /// running average and the final average and peak.
        /// </summary>
        private readonly List<double> samples = new List<double>();
        /// <summary>
        /// Recommendations from the last plan update, kept so the copied plan text lists the same
        /// items as the screen.
        /// </summary>
        private List<Rec> lastRecs = new List<Rec>();

        private bool demo;
        private bool demoDesktop;
        /// <summary>
        /// Bumped by every load of real or demo data. Async callbacks capture it and drop their
        /// result when it no longer matches, so a slow read from an earlier load cannot overwrite
        /// the current page.
        /// </summary>
        private int generation;
        private Hardware hw;
        private PcEstimate estimate;
        private PlanResult result;
        private Sample last;
        private Meter state = Meter.None;
        /// <summary>
        /// True while a battery read is running in the background. It stops the timer from stacking
        /// reads when one takes longer than the interval.
        /// </summary>
        private bool sampleBusy;
        /// <summary>
        /// Counts timer ticks spent in the Measuring state, including ticks whose reading was
        /// rejected. Record uses it for its time limits.
        /// </summary>
        private int batteryTicks;
        /// <summary>
        /// Consecutive readings that found no battery. Three in a row turn the meter to
        /// Unsupported.
        /// </summary>
        private int misses;
        /// <summary>
        /// Next position in DemoData.Samples during a demo replay.
        /// </summary>
        private int replayIndex;

        // Drained-capacity fallback, used when the battery driver reports no power rate:
        // measure the drop in remaining charge and read the wall clock.
        private double? capStartWh;
        /// <summary>
        /// Latest remaining charge, with capLastTime, during measuring. Together with the start
        /// values it gives the drained energy and the elapsed hours.
        /// </summary>
        private double? capLastWh;
        private DateTime capStartTime;
        private DateTime capLastTime;
        /// <summary>
        /// Set only when Record falls back to the capacity drop. Finish, the meter text, the
        /// chart's empty text and the peak label all depend on it.
        /// </summary>
        private bool capacityMode;

        /// <summary>
        /// Results of the last finished measurement. Render resets them for the laptop demo, and
        /// Finish sets them for real measurements.
        /// </summary>
        private double measuredAvg;
        private double measuredPeak;
        private double measuredSeconds;

        public MainWindow(bool demoMode, bool desktopDemo)
            : base(MarkStyle.Power)
        {
            // demoMode picks demo or real data at first show; desktopDemo picks which demo sample
            // LoadDemo uses.
            demo = demoMode;
            demoDesktop = desktopDemo;
            InitialSize = new Size(1240, 860);
            MinimumWindowSize = new Size(820, 600);
            PrivacyText = "Power Planner reads battery and hardware information from Windows on this PC: battery charge, capacity "
                + "and discharge rate, processor and graphics names, and the number of screens. It does not read serial numbers, "
                + "user or computer names and sends nothing anywhere. The only network use is opening lanmelio.com in your browser "
                + "when you click a link.";

            // The demo switch flips between the laptop and desktop samples and reloads. It only
            // appears in demo mode; see UpdateDemoButton.
            demoButton = AddHeaderButton("Desktop demo", "\uE7F8", ButtonKind.Secondary,
                "Switch between the laptop and the desktop sample", delegate
                {
                    demoDesktop = !demoDesktop;
                    LoadDemo();
                });
            demoButton.Visible = false;
            copyButton = AddHeaderButton("Copy plan", "\uE8C8", ButtonKind.Secondary,
                "Copy the plan as plain text", CopyPlan);
            AddStandardButtons("/apps/power-planner");

            notice = new NoticeCard(T);
            useStat = new StatCard(T, "This laptop uses");
            peakStat = new StatCard(T, "Peak");
            needStat = new StatCard(T, "Energy needed");
            fitStat = new StatCard(T, "Best fit");

            meter = new MeterCard(T);
            liveChart = new ChartCard(T, "Power draw");
            liveChart.TitleNote = "watts, read every 2 s";
            liveChart.YUnit = " W";
            liveChart.YMin = 0;
            liveChart.Span = 6;
            estimateCard = new KeyValueCard(T, "How this PC's power is estimated");
            estimateCard.TitleNote = "no battery to measure";
            estimateCard.Span = 6;
            partsChart = new ChartCard(T, "Where the power goes");
            partsChart.TitleNote = "estimate, at the wall";
            partsChart.Kind = ChartKind.Bars;
            partsChart.YUnit = " W";
            partsChart.YFormat = "0";
            partsChart.Span = 6;
            plan = new PlanCard(T);
            // Any edit in the plan card recomputes the plan and relayouts the page.
            plan.Changed += delegate { UpdatePlan(true); };
            recs = new ItemsCard(T, "What keeps it running");
            math = new KeyValueCard(T, "How the numbers add up");
            math.TitleNote = "energy = watts × hours ÷ 0.85";
            runtimeChart = new ChartCard(T, "Runtime by battery size");
            runtimeChart.Kind = ChartKind.Bars;
            runtimeChart.YUnit = " h";
            runtimeChart.YFormat = "0";
            runtimeChart.Span = 6;
            runtimeTable = new KeyValueCard(T, "Runtime table");
            runtimeTable.AllowTwoColumns = false;
            runtimeTable.Span = 6;
            tools = new ToolsCard(T, this);

            // The timer is only started by Render for a real laptop, or by StartMeasuring. Its
            // Tick drives both real sampling and the demo replay.
            timer = new System.Windows.Forms.Timer();
            timer.Interval = SampleInterval;
            timer.Tick += delegate { Tick(); };
        }

        // ----- Lifecycle ------------------------------------------------------

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Loading waits until the window is shown, so the busy screen and any error card
            // appear in a visible window.
            if (demo) LoadDemo(); else LoadReal();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The timer stops first, so no sample callback runs while the window is closing.
            timer.Stop();
            // The export runs before base closing, while the cards still exist and have their
            // sizes.
            WritePlanOut();
            base.OnFormClosing(e);
        }

        /// <summary>If asked (--plan-out), write the plan text and a PNG of each card to the
        /// given paths.</summary>
        private void WritePlanOut()
        {
            // The option is read from the process command line. Nothing is written without a path,
            // or before a plan has been computed.
            string path = KitProgram.Option(Environment.GetCommandLineArgs(), "--plan-out");
            if (string.IsNullOrEmpty(path) || result == null) return;
            try
            {
                File.WriteAllText(path, BuildPlanText(), Encoding.UTF8);
                SaveCard(plan, path + ".plan.png");
                SaveCard(recs, path + ".recs.png");
                SaveCard(useStat, path + ".use.png");
                // The meter's own card, not the generic estimate: on a laptop the estimate is
                // hidden, so a screenshot of the estimate card was blank.
                CardBase meterCard = hw != null && hw.IsLaptop ? (CardBase)meter : estimateCard;
                SaveCard(meterCard, path + ".meter.png");
            }
            catch (IOException ex) { KitProgram.LogError(ex); }
            catch (UnauthorizedAccessException ex) { KitProgram.LogError(ex); }
        }

        private static void SaveCard(CardBase card, string path)
        {
            // Hidden or zero-sized cards are skipped, because DrawToBitmap would have nothing to
            // draw and a zero-sized Bitmap cannot be created.
            if (card == null || !card.Visible || card.Width <= 0 || card.Height <= 0) return;
            using (Bitmap bmp = new Bitmap(card.Width, card.Height))
            {
                // The card is drawn at its current on-screen size, so the PNG matches what the
                // window shows.
                card.DrawToBitmap(bmp, new Rectangle(Point.Empty, card.Size));
                bmp.Save(path, ImageFormat.Png);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Only the sampling timer is owned here. The one-shot timers from CopyPlan dispose
            // themselves.
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }

        // ----- Loading --------------------------------------------------------

        private void LoadReal()
        {
            // A new generation and a stopped timer make any pending read or sample from the
            // previous load get ignored.
            generation++;
            timer.Stop();
            demo = false;
            UpdateDemoButton();
            // gen is captured here so the callbacks below can check that no newer load started
            // while PowerReader.Collect was running.
            int gen = generation;
            SetSubtitle("Reading this PC…");
            ShowBusy("Checking this PC", "Reading the battery, processor, graphics and screens. This takes a few seconds.");
            // PowerReader.Collect runs off the UI thread. Render and the error card only run if
            // this load is still the current one.
            this.RunAsync(() => PowerReader.Collect(), delegate(Hardware h)
            {
                if (gen == generation) Render(h, false);
            }, delegate(Exception ex)
            {
                // A failure from an outdated load is dropped silently. A current one is logged and
                // replaced by a message card that can retry or switch to the demo.
                if (gen != generation) return;
                KitProgram.LogError(ex);
                MessageCard card = ShowMessage(Tone.Bad, "Could not read this PC", ex.Message);
                card.AddAction("Try again", ButtonKind.Primary, "\uE72C", LoadReal);
                card.AddAction("Show demo", ButtonKind.Secondary, null, LoadDemo);
            });
        }

        private void LoadDemo()
        {
            // Same invalidation as LoadReal. Render sets demo to true, so no flag is set here.
            generation++;
            timer.Stop();
            // desktopDemo chooses between the two demo machines.
            Render(demoDesktop ? DemoData.CreateDesktop() : DemoData.Create(), true);
        }

        private void UpdateDemoButton()
        {
            // The button only exists for demo data. Its label and glyph name the other sample,
            // which a click switches to.
            demoButton.Visible = demo;
            Header.Relabel(demoButton, demoDesktop ? "Laptop demo" : "Desktop demo");
            demoButton.Glyph = demoDesktop ? "\uE850" : "\uE7F8";
            Header.LayoutButtons();
        }

        /// <summary>
        /// Rebuilds the whole page for one machine. It picks a measured or estimated PC wattage,
        /// fills the plan, picks the cards, and for a real laptop on battery or on the charger
        /// starts the sampling timer.
        /// </summary>
        private void Render(Hardware h, bool isDemo)
        {
            hw = h;
            demo = isDemo;
            // last seeds the meter's battery facts and StartMeasuring's charger check before any
            // timer reading arrives.
            last = h.First;
            // Clears any readings left from the previous machine before the demo samples or new
            // readings are added.
            ResetMeasurement();

            bool laptop = h.IsLaptop;
            double pcW;
            double pcPeak;
            string badge = "Estimate";
            Tone badgeTone = Tone.Neutral;
            estimate = null;

            if (isDemo && laptop)
            {
                // The laptop demo starts with a sample measurement already taken, so every
                // number on the page is there to look at without waiting for a timer.
                samples.AddRange(DemoData.Samples);
                // Example: an average of 14.63 W is shown as 14.6 W, and measuredSeconds is 30 × 2
                // = 60 s for a full demo set.
                measuredAvg = Math.Round(samples.Average(), 1);
                measuredPeak = samples.Max();
                measuredSeconds = samples.Count * SampleSeconds;
                pcW = measuredAvg;
                // The tiny offset keeps a peak that is already whole from being raised by float
                // noise. 21.0 stays 21, while 18.3 becomes 19.
                pcPeak = Math.Ceiling(measuredPeak - 1e-9);
                badge = "Measured";
                badgeTone = Tone.Good;
                state = Meter.Done;
            }
            else if (laptop)
            {
                estimate = Estimator.Laptop(h.Machine, h.Gpus);
                pcW = estimate.Typical;
                pcPeak = estimate.Peak;
                // Without battery status the meter can never measure. Otherwise the charger state
                // picks Waiting or Measuring.
                state = !h.HasBatteryStatus ? Meter.Unsupported
                    : h.First.OnAc ? Meter.Waiting : Meter.Measuring;
            }
            else
            {
                estimate = Estimator.Desktop(h.Machine, h.Gpus);
                pcW = estimate.Typical;
                pcPeak = estimate.Peak;
                state = Meter.None;
            }

            // USB-C note for the plan card.
            string usbc = null;
            // The plan only gets a USB-C note for laptops. The note's wording depends on whether
            // USB-C power ports were found and on demo mode.
            if (laptop) usbc = h.UsbCPower
                ? (isDemo ? "This model charges from a 65 W USB-C charger" : "USB-C power ports found: check that the charger plugs into USB-C")
                : "Tick it if the charger plugs into a USB-C port";

            // The USB-C box starts ticked only for a laptop with USB-C power ports.
            plan.SetDevices(BuildDevices(laptop, pcW, pcPeak, badge, badgeTone), DefaultHours, laptop,
                laptop && h.UsbCPower, usbc);
            // With no friendly model, MachineName already ends in " laptop" or " desktop", so only
            // a desktop gets the extra " · no battery".
            string name = h.Machine.FriendlyModel == null
                ? (laptop ? "" : " · no battery")
                : (laptop ? " · laptop" : " · desktop");
            SetSubtitle(MachineName() + (isDemo ? " · demo data" : name));
            UpdateDemoButton();

            FillNotice();
            // Laptops fill the meter and live chart; PCs without a battery fill the parts
            // estimate. UpdatePlan comes after, so the stats read the PC device just set.
            if (laptop) { UpdateMeter(); UpdateLiveChart(); } else FillEstimate();
            UpdatePlan(false);

            List<CardBase> cards = new List<CardBase>();
            // The notice card is shown only when it has text and the page is in one of the cases
            // FillNotice writes text for.
            if (notice.HasContent && (isDemo || h.IsVm || !laptop || !h.HasBatteryStatus))
                cards.Add(notice);
            cards.Add(useStat); cards.Add(peakStat); cards.Add(needStat); cards.Add(fitStat);
            if (laptop) { cards.Add(meter); cards.Add(liveChart); }
            else { cards.Add(estimateCard); cards.Add(partsChart); }
            cards.Add(plan); cards.Add(recs); cards.Add(math);
            cards.Add(runtimeChart); cards.Add(runtimeTable); cards.Add(tools);
            ShowCards(cards.ToArray());

            // The demo never samples from the timer. A real laptop starts ticking at once, and
            // when already on battery its first reading is recorded immediately, without waiting 2
            // s.
            if (laptop && !isDemo)
            {
                if (state == Meter.Measuring || state == Meter.Waiting)
                {
                    timer.Interval = SampleInterval;
                    timer.Start();
                    if (state == Meter.Measuring) Record(h.First);
                    UpdateMeter();
                    UpdateLiveChart();
                }
            }
            // Focus goes to the copy button only on the first render, so later reloads don't move
            // the user's focus.
            if (!focusSet)
            {
                focusSet = true;
                ActiveControl = copyButton;
            }
            ContentReady();
        }
        /// <summary>
        /// Set once by Render after the initial focus is placed.
        /// </summary>
        private bool focusSet;

        /// <summary>
        /// Builds the machine label for the subtitle and plan text. Without a friendly model it
        /// uses the maker, or "This", plus the form factor. The short CPU name is appended for PCs
        /// without a battery and for demos.
        /// </summary>
        private string MachineName()
        {
            MachineInfo m = hw.Machine;
            string who = m.FriendlyModel != null ? m.DisplayName : ((m.Maker ?? "This") + (hw.IsLaptop ? " laptop" : " desktop"));
            if (!hw.IsLaptop || demo)
            {
                string cpu = Estimator.ShortCpu(m.CpuName);
                if (!string.IsNullOrEmpty(cpu)) who = who + " · " + cpu;
            }
            return who;
        }

        private void FillNotice()
        {
            // Notice text is chosen in priority order: laptop demo, desktop demo, virtual machine,
            // no battery, laptop without battery status. Otherwise empty, which keeps the card
            // hidden.
            if (demo && hw.IsLaptop)
                notice.Set(Tone.Info,
                    "Demo data: a sample laptop measured on battery at 14.6 W. Nothing here comes from your PC.",
                    "Use this PC", LoadReal);
            else if (demo)
                notice.Set(Tone.Info,
                    "Demo data: a sample desktop PC without a battery, estimated from its parts. Nothing here comes from your PC.",
                    "Use this PC", LoadReal);
            else if (hw.IsVm)
                notice.Set(Tone.Warn,
                    "This looks like a virtual machine: there is no real battery or hardware to measure, so the numbers are a generic estimate. Show demo opens a measured laptop.",
                    "Show demo", LoadDemo);
            else if (!hw.IsLaptop)
                notice.Set(Tone.Info,
                    "This PC has no battery, so its power use is estimated from its processor and graphics card. "
                    + "A plug-in power meter shows the real number: type it into the plan below.",
                    "Show demo", LoadDemo);
            else if (!hw.HasBatteryStatus)
                notice.Set(Tone.Warn,
                    "Windows doesn't report a battery on this laptop (removed, or the battery driver is missing), "
                    + "so its power use is estimated from the processor.",
                    "Show demo", LoadDemo);
            else
                notice.Set(Tone.Info, "", null, null);   // nothing to say: the card stays hidden
        }

        // ----- Plan -----------------------------------------------------------

        private List<Device> BuildDevices(bool laptop, double pcW, double pcPeak, string badge, Tone badgeTone)
        {
            // Builds the default plan rows. The PC row comes first and is switched on. Router and
            // phone start on; modem, lamp and fan start off.
            List<Device> ds = new List<Device>();
            Device pc = new Device("pc", laptop ? "This laptop" : "This PC", pcW, pcPeak, true);
            pc.Badge = badge;
            pc.BadgeTone = badgeTone;
            ds.Add(pc);
            ds.Add(new Device("router", "Wi-Fi router", 10, 10, true));
            ds.Add(new Device("modem", "Fibre / cable modem", 8, 8, false));
            Device phone = new Device("phone", "Phone charging", 10, 10, true);
            phone.Usb = true;
            // The phone's hours come from its own rule, through DefaultHours below, rather than
            // the plan's 8 hours.
            phone.HoursRule = Planner.PhoneHours;
            ds.Add(phone);
            if (laptop) ds.Add(new Device("monitor", "External monitor", 25, 25, false));
            else
            {
                // At least one screen is sized even when none were found, but that row starts
                // switched off. Example: 2 monitors at 20 W each give a "2 monitors" row of 40 W.
                int screens = Math.Max(1, hw.Monitors);
                double draw = screens * hw.MonitorWatts;
                ds.Add(new Device("monitor", screens == 1 ? "Monitor" : screens + " monitors", draw, draw,
                    hw.Monitors > 0));
            }
            ds.Add(new Device("lamp", "LED lamp", 8, 8, false));
            ds.Add(new Device("fan", "Fan", 30, 30, false));
            // Each device turns the 8-hour default into its own starting hours.
            foreach (Device d in ds) d.Hours = d.DefaultHours(DefaultHours);
            return ds;
        }

        /// <summary>
        /// Lists the desktop estimate part by part and sums typical and peak watts for the parts
        /// chart.
        /// </summary>
        private void FillEstimate()
        {
            estimateCard.Clear();
            if (estimate == null) return;
            double cpuT = 0, gpuT = 0, sysT = 0, cpuP = 0, gpuP = 0, sysP = 0;
            foreach (PartEstimate p in estimate.Parts)
            {
                // Parts are grouped by their Part text. Anything that is not "Processor" or
                // "Graphics" counts as board and drives.
                if (p.Part == "Processor")
                {
                    estimateCard.Add("Processor", p.Name + " · " + p.ClassText + " · "
                        + Txt.Approx(p.Typical) + " light use, up to " + Txt.Approx(p.Peak));
                    cpuT += p.Typical; cpuP += p.Peak;
                }
                else if (p.Part == "Graphics")
                {
                    estimateCard.Add("Graphics", p.Name + " · " + p.ClassText
                        + (p.Peak > 0 ? " · " + Txt.Approx(p.Typical) + " light use, up to " + Txt.Approx(p.Peak) : ""));
                    gpuT += p.Typical; gpuP += p.Peak;
                }
                else
                {
                    // Board and drives rows are always shown with both values. Graphics rows omit
                    // the wattage when their peak is 0.
                    estimateCard.Add("Board and drives", p.Name + " · " + Txt.Approx(p.Typical) + ", up to " + Txt.Approx(p.Peak));
                    sysT += p.Typical; sysP += p.Peak;
                }
            }
            // The 12% is shown as fixed text; the loss values themselves come from the estimate.
            estimateCard.Add("Power supply loss", "~" + Txt.Percent(0.12) + " · "
                + Txt.Approx(estimate.LossTypical) + " light use, " + Txt.Approx(estimate.LossPeak) + " at peak");
            estimateCard.Add("Total at the wall", Txt.Approx(estimate.Typical) + " light use · " + Txt.Approx(estimate.Peak) + " peak", Tone.Info);
            estimateCard.Add("Monitors", hw.Monitors == 0 ? "None found"
                : Fmt.Plural(hw.Monitors, "screen", "screens") + " · " + Txt.Approx(hw.MonitorWatts) + " each (own row in the plan)");
            if (hw.UpsName != null)
                estimateCard.Add("UPS connected", hw.UpsName
                    + (hw.UpsPercent == null ? "" : " · " + hw.UpsPercent + "% charged")
                    + (hw.UpsMinutes == null ? "" : " · about " + hw.UpsMinutes + " min"), Tone.Good);
            estimateCard.Add("Exact numbers", "A plug-in power meter shows the real draw; type it into the plan below.");
            // Monitors get the same value in both series, because the estimate has no separate
            // peak for them.
            double monTypical = hw.Monitors > 0 ? hw.Monitors * hw.MonitorWatts : 0;
            partsChart.SetData(new[]
            {
                new ChartSeries("Light use", Palette.Indigo, new List<double> { cpuT, gpuT, sysT, estimate.LossTypical, monTypical }),
                new ChartSeries("Peak", Palette.Amber, new List<double> { cpuP, gpuP, sysP, estimate.LossPeak, monTypical })
            },
                new[] { "Processor", "Graphics", "Board, drives", "PSU loss", "Monitors" }.ToList());
        }

        /// <summary>
        /// Clears every per-measurement counter and the capacity fallback baseline. It leaves the
        /// state and the last measured results alone.
        /// </summary>
        private void ResetMeasurement()
        {
            samples.Clear();
            batteryTicks = 0;
            misses = 0;
            replayIndex = 0;
            capStartWh = null;
            capLastWh = null;
            capacityMode = false;
            // Clearing sampleBusy lets a new Tick start a read even if an older read is still
            // pending. That older read's result is still accepted when its generation matches.
            sampleBusy = false;
        }

        /// <summary>
        /// Starts a new measurement from the meter buttons: a quick replay in demo mode, or real
        /// sampling that begins with an immediate reading.
        /// </summary>
        private void StartMeasuring()
        {
            timer.Stop();
            ResetMeasurement();
            // The replay takes 30 ticks × 160 ms, about 5 s, to fill the chart.
            if (demo)
            {
                state = Meter.Replay;
                timer.Interval = 160;     // quick enough to watch, slow enough to follow
                timer.Start();
            }
            else
            {
                // Uses the most recent reading to decide whether to wait for the charger to be
                // unplugged.
                state = last != null && last.OnAc ? Meter.Waiting : Meter.Measuring;
                timer.Interval = SampleInterval;
                timer.Start();
                // Tick right away so the first reading doesn't wait a full interval.
                Tick();
            }
            UpdateMeter();
            UpdateLiveChart();
        }

        /// <summary>
        /// Stop keeps a partial measurement if at least 5 readings exist, which is 10 s on battery.
        /// Fewer readings are dropped and the meter goes back to Idle.
        /// </summary>
        private void StopMeasuring()
        {
            timer.Stop();
            if ((state == Meter.Measuring || state == Meter.Paused || state == Meter.Replay) && samples.Count >= 5)
                Finish();
            else
            {
                state = Meter.Idle;
                UpdateMeter();
                UpdateLiveChart();
            }
        }

        /// <summary>
        /// Each timer tick either adds the next demo sample or starts one background battery read,
        /// whose result goes to OnSample.
        /// </summary>
        private void Tick()
        {
            if (state == Meter.Replay)
            {
                if (replayIndex < DemoData.Samples.Length) samples.Add(DemoData.Samples[replayIndex++]);
                // After the last demo sample, Finish takes over the meter and chart updates, so
                // the method returns straight away.
                if (replayIndex >= DemoData.Samples.Length) { Finish(); return; }
                UpdateMeter();
                UpdateLiveChart();
                return;
            }
            // One read at a time. Demo mode outside Replay never reads the real battery.
            if (sampleBusy || demo) return;
            sampleBusy = true;
            // A reading that arrives after a reload belongs to another generation and is
            // discarded, but sampleBusy is still cleared.
            int gen = generation;
            this.RunAsync(() => PowerReader.ReadSample(), delegate(Sample s)
            {
                sampleBusy = false;
                if (gen == generation) OnSample(s);
            }, delegate(Exception ex)
            {
                sampleBusy = false;
                KitProgram.LogError(ex);
            }, true);
        }

        /// <summary>
        /// Moves the meter between states on each battery reading. Readings from the battery are
        /// recorded only in Measuring, or on the tick that leaves Waiting or Paused.
        /// </summary>
        private void OnSample(Sample s)
        {
            if (!s.Found)
            {
                // Three failed reads in a row stop sampling for good until the user tries again. A
                // single miss only refreshes the meter.
                if (++misses >= 3) { timer.Stop(); state = Meter.Unsupported; }
                UpdateMeter();
                return;
            }
            misses = 0;
            last = s;
            switch (state)
            {
                case Meter.Waiting:
                case Meter.Paused:
                    // Unplugging resumes or starts measuring, and the reading that showed the
                    // unplug is recorded at once.
                    if (!s.OnAc) { state = Meter.Measuring; Record(s); }
                    break;
                case Meter.Measuring:
                    if (s.OnAc)
                    {
                        state = Meter.Paused;       // can't tell how much power the laptop itself uses while charging
                        capStartWh = null;          // restart the capacity baseline once it's unplugged again
                    }
                    else Record(s);
                    break;
                // In any other state, such as Idle or Done, a late reading just stops the timer.
                default:
                    timer.Stop();
                    break;
            }
            // Finish, which Record may have called, already refreshed the meter and chart, so they
            // are skipped after Done.
            if (state != Meter.Done)
            {
                UpdateMeter();
                UpdateLiveChart();
            }
        }

        /// <summary>
        /// Adds one battery reading during measuring and decides when to finish. It finishes at 30
        /// good readings (60 s), or at 60 ticks with at least 5 readings. With almost no rate
        /// readings it falls back to the capacity drop after 30 ticks, and gives up after 90 ticks.
        /// </summary>
        private void Record(Sample s)
        {
            // Only Measuring records. Callers in other states, or with no sample, change nothing.
            if (s == null || state != Meter.Measuring) return;
            batteryTicks++;
            // Rates under 0.3 W are not stored as readings but still count as a tick. Kept values
            // are rounded to 0.01 W.
            if (s.DischargeW.HasValue && s.DischargeW.Value >= 0.3) samples.Add(Math.Round(s.DischargeW.Value, 2));
            if (s.RemainingWh.HasValue)
            {
                // The capacity baseline is taken at the first reading with a remaining charge, and
                // again after each pause, since OnSample clears it on the charger.
                if (capStartWh == null) { capStartWh = s.RemainingWh; capStartTime = s.Time; }
                capLastWh = s.RemainingWh; capLastTime = s.Time;
            }
            if (samples.Count >= SamplesWanted) { Finish(); return; }
            // After 30 ticks with fewer than 3 rate readings, the drop in charge is used if both
            // time and charge moved. If neither moved, sampling continues until 90 ticks and then
            // reports Unsupported.
            if (batteryTicks >= SamplesWanted && samples.Count < 3)
            {
                // Both values stay 0 without a baseline, so the fallback is not chosen then.
                double hours = capStartWh != null ? (capLastTime - capStartTime).TotalHours : 0;
                double drop = capStartWh != null && capLastWh != null ? capStartWh.Value - capLastWh.Value : 0;
                if (hours > 0 && drop > 0) { capacityMode = true; Finish(); }
                else if (batteryTicks >= 90) { timer.Stop(); state = Meter.Unsupported; }
            }
            else if (batteryTicks >= 60 && samples.Count >= 5)
                Finish();
        }

        /// <summary>
        /// Turns the readings into the measured average and peak, marks the meter Done and pushes
        /// the result into the plan's PC row as "Measured".
        /// </summary>
        private void Finish()
        {
            timer.Stop();
            // The capacity path is taken only when Record set capacityMode, which it does only
            // when the elapsed hours were above 0.
            if (capacityMode && capStartWh != null && capLastWh != null)
            {
                double hours = (capLastTime - capStartTime).TotalHours;
                // Example: 50.0 Wh falling to 49.8 Wh over 60 s (0.0167 h) gives 0.2 ÷ 0.0167 = 12
                // W average and a 12 × 1.6 = 19.2 W estimated peak.
                measuredAvg = (capStartWh.Value - capLastWh.Value) / hours;
                measuredPeak = measuredAvg * 1.6;
                measuredSeconds = hours * 3600;
            }
            else if (samples.Count > 0)
            {
                measuredAvg = samples.Average();
                measuredPeak = samples.Max();
                measuredSeconds = samples.Count * SampleSeconds;
            }
            else { state = Meter.Idle; UpdateMeter(); return; }

            state = Meter.Done;
            // The plan gets the average rounded to 0.1 W and the peak rounded up to a whole watt,
            // as in the demo path of Render.
            plan.UpdatePc(Math.Round(measuredAvg, 1), Math.Ceiling(measuredPeak - 1e-9), "Measured", Tone.Good);
            UpdateMeter();
            UpdateLiveChart();
            UpdatePlan(true);
        }

        /// <summary>
        /// The wattage used for battery runtimes: the live average while a measurement is running
        /// and has readings, otherwise the plan's PC wattage.
        /// </summary>
        private double CurrentLaptopWatts()
        {
            if ((state == Meter.Measuring || state == Meter.Paused || state == Meter.Replay) && samples.Count > 0)
                return samples.Average();
            Device pc = plan.Pc;
            return pc == null ? 0 : pc.Watts;
        }

        /// <summary>
        /// Builds the meter's battery rows: capacity and health, current charge, then either the
        /// charger state or the runtime left.
        /// </summary>
        private List<KeyValuePair<string, string>> BatteryFacts()
        {
            List<KeyValuePair<string, string>> rows = new List<KeyValuePair<string, string>>();
            double watts = CurrentLaptopWatts();
            if (hw.FullWh != null)
            {
                // Health is read whenever a design capacity exists.
                string health = hw.DesignWh != null ? " · " + Txt.Percent(hw.Health.Value) + " of its " + Txt.Wh(hw.DesignWh.Value) + " design" : "";
                rows.Add(Kv("Battery", Txt.Wh(hw.FullWh.Value) + " when full" + health));
            }
            Sample s = last;
            if (s != null && s.RemainingWh != null)
                rows.Add(Kv("Charge now", (s.Percent != null ? s.Percent.Value + "% · " : "") + Txt.Wh(s.RemainingWh.Value)));
            // On the charger there is no runtime row, because there is no discharge to divide by.
            // Example off the charger: 40 Wh left at 10 W shows 4 h.
            if (s != null && s.OnAc)
            {
                rows.Add(Kv("Power", "On the charger" + (s.Charging && s.ChargeW != null && s.ChargeW.Value > 0
                    ? " · charging at " + Txt.W(s.ChargeW.Value) : "")));
            }
            else if (s != null && s.RemainingWh != null && watts > 0)
                rows.Add(Kv("Runtime now", Txt.Duration(s.RemainingWh.Value / watts) + " at " + Txt.W(watts)
                    + (s.WindowsSeconds != null ? " · Windows says " + Txt.Duration(s.WindowsSeconds.Value / 3600.0) : "")));
            // The full-charge runtime uses the same wattage. Example: 50 Wh at 12.5 W is 4 h.
            if (hw.FullWh != null && watts > 0)
                rows.Add(Kv("From full", Txt.Duration(hw.FullWh.Value / watts) + " on its own battery"));
            return rows;
        }

        private static KeyValuePair<string, string> Kv(string k, string v)
        {
            return new KeyValuePair<string, string>(k, v);
        }

        /// <summary>
        /// Redraws the meter card for the current state: headline value, detail lines, progress and
        /// action buttons. It does nothing on a PC without a battery.
        /// </summary>
        private void UpdateMeter()
        {
            if (hw == null || !hw.IsLaptop) return;
            Device pc = plan.Pc;
            // The plan's PC wattage is the figure shown as "~ W estimate" in the states without
            // live readings.
            double shown = pc != null ? pc.Watts : 0;
            double avg = samples.Count > 0 ? samples.Average() : 0;
            meter.SetFacts(BatteryFacts());
            switch (state)
            {
                case Meter.Measuring:
                case Meter.Replay:
                    // Remaining time counts the readings still missing. Example: 12 readings leave
                    // (30 − 12) × 2 = 36 s. The progress bar is 12/30 = 0.4. The other states pass
                    // -1 instead of a fraction.
                    int left = Math.Max(0, (SamplesWanted - samples.Count) * SampleSeconds);
                    meter.Set(Tone.Info, "Live", Tone.Info,
                        samples.Count > 0 ? Txt.Num(samples[samples.Count - 1]) : "…", "W now",
                        samples.Count > 0 ? "Average so far " + Txt.W(avg) + " · peak " + Txt.W(samples.Max()) : "Waiting for the first reading from the battery…",
                        (state == Meter.Replay ? "Replaying the demo measurement" : "Measuring on battery") + " · about " + left + " s left",
                        "Use the laptop the way you would during an outage: browser, video calls, music. Keep the charger unplugged.",
                        samples.Count / (double)SamplesWanted, true);
                    meter.SetActions(new[] { new MeterAction("Stop", ButtonKind.Secondary, "\uE71A", StopMeasuring) });
                    break;
                case Meter.Waiting:
                    meter.Set(Tone.Warn, "On charger", Tone.Warn, "~" + Txt.Num(shown), "W estimate",
                        "Estimated from the processor until you measure", "Unplug the charger to measure",
                        "On the charger, Windows can't see how much power the laptop itself uses. Unplug it for about a minute: "
                        + "measuring starts by itself and the plan updates when it's done.", -1, false);
                    meter.SetActions(new[] { new MeterAction("Cancel", ButtonKind.Secondary, null, StopMeasuring) });
                    break;
                case Meter.Paused:
                    meter.Set(Tone.Warn, "Paused", Tone.Warn, samples.Count > 0 ? Txt.Num(avg) : "…", "W average so far",
                        Fmt.Plural(samples.Count, "reading", "readings") + " kept", "Charger connected: measurement paused",
                        "Unplug the charger again to continue, or stop to use the readings so far.", samples.Count / (double)SamplesWanted, false);
                    meter.SetActions(new[] { new MeterAction("Stop", ButtonKind.Secondary, "\uE71A", StopMeasuring) });
                    break;
                case Meter.Done:
                    // Capacity results have no measured peak, so the detail only gives the
                    // duration and says the peak is estimated.
                    string detail = capacityMode
                        ? "From the drop in battery charge over " + Math.Round(measuredSeconds) + " s · peak estimated"
                        : "Peak " + Txt.W(measuredPeak) + " · " + Math.Round(measuredSeconds) + " s on battery";
                    string source = capacityMode
                        ? "This laptop doesn't report a discharge rate, so the average comes from how fast the battery charge dropped."
                        : (demo ? "Demo readings: 30 values, one every 2 seconds, from a laptop running on battery."
                           : "Windows reported the battery's discharge rate every 2 seconds while the laptop ran on battery.");
                    meter.Set(Tone.Good, demo ? "Demo" : "Measured", Tone.Good,
                        Txt.Num(measuredAvg), "W average", detail,
                        "Done: the plan uses this measurement", source, -1, false);
                    meter.SetActions(new[] { new MeterAction(demo ? "Replay measurement" : "Measure again",
                        ButtonKind.Secondary, "\uE72C", StartMeasuring) });
                    break;
                case Meter.Unsupported:
                    meter.Set(Tone.Warn, "Estimate", Tone.Neutral, "~" + Txt.Num(shown), "W estimate",
                        "Estimated from the processor class", "Windows doesn't report this laptop's power draw",
                        "The battery driver gives no discharge rate, so the plan uses an estimate. If you know the real number, type it into the plan.", -1, false);
                    meter.SetActions(new[] { new MeterAction("Try again", ButtonKind.Secondary, "\uE72C", StartMeasuring),
                        new MeterAction("Show demo", ButtonKind.Secondary, null, LoadDemo) });
                    break;
                default:
                    // Default covers None and Idle: the meter offers to measure and shows the
                    // current badge of the PC row.
                    meter.Set(Tone.Neutral, pc != null ? pc.Badge : "Estimate", Tone.Neutral, "~" + Txt.Num(shown), "W estimate",
                        "Estimated from the processor class", "Ready to measure",
                        "Unplug the charger and click Measure: it takes about a minute and the plan updates by itself.", -1, false);
                    meter.SetActions(new[] { new MeterAction("Measure on battery", ButtonKind.Primary, "\uE768", StartMeasuring) });
                    break;
            }
            // The meter's text length changes between states, so the page relayouts after each
            // update.
            Relayout();
        }

        /// <summary>
        /// Fills the live chart with 30 fixed slots, so its x-axis stays the same while readings
        /// arrive. Unfilled slots are NaN.
        /// </summary>
        private void UpdateLiveChart()
        {
            if (hw == null || !hw.IsLaptop) return;
            double[] data = new double[SamplesWanted];
            for (int i = 0; i < SamplesWanted; i++)
                data[i] = i < samples.Count ? samples[i] : double.NaN;
            // Labels only every fifth slot. Slot i is at (i + 1) × 2 s, so slot 4 reads "10 s" and
            // slot 29 reads "60 s".
            List<string> labels = Enumerable.Range(0, SamplesWanted)
                .Select(i => { int t = (i + 1) * SampleSeconds; return t % 10 == 0 ? t + " s" : ""; }).ToList();
            if (state == Meter.Waiting) liveChart.EmptyText = "Unplug the charger: the chart fills in while the laptop runs on battery.";
            else if (state == Meter.Unsupported) liveChart.EmptyText = "Windows gives no discharge readings on this laptop.";
            else if (capacityMode) liveChart.EmptyText = "Measured from the drop in battery charge (no live readings).";
            else liveChart.EmptyText = "Waiting for the first reading…";
            // With no readings the chart gets no series, so the empty text chosen above is what it
            // has to show.
            if (samples.Count > 0)
                liveChart.SetData(new[] { new ChartSeries("This laptop", Palette.Indigo, data) }, labels);
            else
                liveChart.SetData(new ChartSeries[0], labels);
            // The average line needs at least 3 readings, so a single reading doesn't draw a
            // misleading average.
            if (samples.Count >= 3)
            {
                double avg = samples.Average();
                liveChart.SetLines(new[] { new ChartLine(avg, "average " + Txt.W(avg), Palette.Green) });
            }
            else liveChart.SetLines(null);
        }

        // ----- Results --------------------------------------------------------

        private void UpdatePlan(bool relayout)
        {
            // Recomputes the plan from the plan card and refreshes every result card. It returns
            // before the first Render, when there is no hardware yet.
            if (hw == null) return;
            bool laptop = hw.IsLaptop;
            // result is shared state. The recommendations, math, runtime and copy text all read
            // this one computation.
            result = Planner.Compute(plan.Devices, plan.Hours);
            Device pc = plan.Pc;
            double pcW = pc != null ? pc.Watts : 0;
            double pcPeak = pc != null ? pc.Peak : 0;
            string badge = pc != null ? pc.Badge : null;
            // The badge text decides the wording: "Measured", "Estimate", or anything else, which
            // is treated as a value typed in by the user. Only estimates get the "~" prefix.
            bool measured = badge == "Measured";
            bool estimated = badge == "Estimate";
            string tilde = estimated ? "~" : "";

            useStat.Label = laptop ? "This laptop uses" : "This PC uses";
            useStat.ChipText = badge;
            string detail = measured ? "Average over " + Math.Round(measuredSeconds) + " s on battery"
                : estimated ? (laptop ? "Estimated from the processor: unplug to measure" : "Light use (office, web), estimated from the parts")
                : "Your number from the plan";
            useStat.Set(tilde + Txt.Num(pcW), "W", detail, measured ? Tone.Good : estimated ? Tone.Neutral : Tone.Info);
            string peakDetail = measured ? (capacityMode ? "Estimated: 1.6 × the average" : "Highest 2-second reading")
                : estimated ? (laptop ? "Full load, estimated" : "Full processor + graphics load, estimated") : "Your number from the plan";
            peakStat.Set(tilde + Txt.Num(pcPeak), "W", peakDetail, Tone.Neutral);

            // The hours shown are the plan's hours or the longest device's hours, whichever is
            // larger, so a phone row with longer hours is not understated.
            int active = result.Active.Count;
            if (active == 0)
                needStat.Set("0", "Wh", "Switch on a device in the plan", Tone.Neutral);
            else
                needStat.Set(Txt.Int(result.NeededWh), "Wh",
                    Fmt.Plural(active, "device", "devices") + " for up to " + Txt.H(Math.Max(plan.Hours, result.Active.Max(d => d.Hours)))
                    + ", incl. 15% conversion loss", Tone.Neutral);

            // The best-fit stat prefers a power bank when one covers everything, then a power
            // station, then a warning past station sizes.
            bool bankFits = BankCoversAll();
            if (active == 0)
                fitStat.Set("—", null, "Nothing to power yet", Tone.Neutral);
            else if (bankFits)
                fitStat.Set((result.BankCount > 1 ? result.BankCount + " × " : "") + result.BankEachWh, "Wh",
                    "USB-C power bank with " + result.BankPd + " W PD or more", Tone.Good);
            else if (result.StationWh > 0)
                fitStat.Set(Txt.Int(result.StationWh), "Wh",
                    "Portable power station · " + Txt.Percent(result.StationSpare) + " to spare", Tone.Good);
            else
                fitStat.Set("2,000+", "Wh", "More than one large power station: see below", Tone.Warn);

            // Recommendations are rebuilt and kept for the copy text before the math and runtime
            // cards are refilled.
            lastRecs = BuildRecs();
            recs.TitleNote = "for " + Txt.H(plan.Hours) + " without power";
            recs.SetItems(lastRecs.Select(ToItem).ToList());
            FillMath();
            FillRuntime();
            // After a finished measurement, plan edits can change the PC wattage used for
            // runtimes, so the battery facts are refreshed.
            if (hw.IsLaptop && state == Meter.Done) meter.SetFacts(BatteryFacts());
            if (relayout) Relayout();
        }

        /// <summary>True when the switched-on devices and their hours fit a USB-C power bank
        /// (the pack itself only covers a laptop that charges over USB-C).</summary>
        private bool BankCoversAll()
        {
            // A bank is the best fit only when every switched-on device is covered by it and one
            // or two packs are enough. Three packs still get a bank recommendation but never the
            // top spot.
            return hw.IsLaptop && plan.UsbC && result.Active.Count > 0
                && result.BankDevices.Count == result.Active.Count
                && result.BankCount >= 1 && result.BankCount <= 2 && result.BankPd > 0;
        }


        /// <summary>
        /// Turns a recommendation into a card item. The link becomes an action button, and the
        /// opening button is the primary kind when the recommendation is marked primary.
        /// </summary>
        private Item ToItem(Rec r)
        {
            Item item = new Item(r.Tone, r.Title, r.Detail);
            item.Glyph = r.Glyph;
            foreach (KeyValuePair<string, Tone> c in r.Chips) item.Chip(c.Key, c.Value);
            if (!string.IsNullOrEmpty(r.Url))
            {
                string url = r.Url;
                // url is copied into a local so the click handler opens this item's link.
                item.WithAction(r.ActionText, r.ActionGlyph, delegate { Links.Open(this, url); });
                if (r.Primary) item.ActionKind = ButtonKind.Primary;
            }
            return item;
        }

        /// <summary>
        /// Builds the recommendations in display order: power bank and power station (the best fit
        /// first), a UPS for PCs without a battery, battery health for laptops, and the outage
        /// guide last.
        /// </summary>
        private List<Rec> BuildRecs()
        {
            List<Rec> recs = new List<Rec>();
            bool laptop = hw.IsLaptop;
            Device pc = plan.Pc;
            double hours = plan.Hours;
            Rec guide = new Rec(Tone.Info, "\uE897", "Power outage checklist",
                "What to charge before the power goes out, how to stretch battery life, and how to use a power station or generator safely.")
                .Link("Read the guide", "\uE8E5", SiteLinks.Go("guide", SiteLinks.P("topic", "power-outage")));

            // With nothing switched on there is nothing to size, so only a prompt and the guide
            // are shown.
            if (result.Active.Count == 0)
            {
                recs.Add(new Rec(Tone.Neutral, "\uE946", "Switch on at least one device",
                    "Tick the devices you want to keep running in the plan above."));
                recs.Add(guide);
                return recs;
            }

            // StationWh of 0 means no station size in the planner's range covers the need. Both
            // branches get a shopping link sized by the needed energy and output.
            Rec station;
            if (result.StationWh > 0)
            {
                station = new Rec(Tone.Good, "\uE945", "Portable power station · " + Txt.Int(result.StationWh) + " Wh class",
                    "Runs " + (result.Active.Count == 1 ? "it" : "all " + result.Active.Count + " devices") + " for " + Txt.H(hours)
                    + " with about " + Txt.Percent(result.StationSpare) + " to spare. Look for at least " + Txt.W(result.StationOutputW)
                    + " continuous AC output (your peak is " + Txt.W(result.PeakW) + ")"
                    + (laptop ? "." : " and a pure sine wave inverter, which PC power supplies need."));
                station.Chip(Txt.Wh(result.NeededWh) + " needed", Tone.Neutral);
                station.Chip(Txt.W(result.PeakW) + " peak", Tone.Neutral);
                station.Chip(Txt.Percent(result.StationSpare) + " spare", result.StationSpare >= 0.10 ? Tone.Good : Tone.Warn);
            }
            else
            {
                station = new Rec(Tone.Warn, "\uE945", "Portable power station · 2,000 Wh or more",
                    "Your plan needs " + Txt.Wh(result.NeededWh) + (result.StationOutputW > 2000 ? " and peaks at " + Txt.W(result.PeakW) : "")
                    + ": more than a typical 2,000 Wh station. Look for an expandable station with extra batteries, or shorten the hours and "
                    + "switch off what you can do without.");
                station.Chip(Txt.Wh(result.NeededWh) + " needed", Tone.Warn);
                station.Chip(Txt.W(result.PeakW) + " peak", Tone.Neutral);
            }
            station.Link("See power stations", "\uE7BF", SiteLinks.Go("power-station", SiteLinks.P("wh", Txt.Ceil(result.NeededWh), "watts", result.StationOutputW.ToString(CultureInfo.InvariantCulture))));

            // The bank card is only built for a laptop with a PC row. Its branches cover: no
            // USB-C, laptop switched off, laptop peak too high for USB-C power, and a sized bank.
            Rec bank = null;
            if (laptop && pc != null)
            {
                if (!plan.UsbC)
                    bank = new Rec(Tone.Neutral, "\uE88E", "USB-C power bank · only for USB-C laptops",
                        "Tick “This laptop charges over USB-C” in the plan if its charger plugs into a USB-C port. Laptops with a "
                        + "round barrel plug need a power station or a power bank with an AC socket.");
                else if (!pc.Active)
                    bank = new Rec(Tone.Neutral, "\uE88E", "USB-C power bank", "Switch on “This laptop” in the plan to size a power bank for it.");
                else if (result.BankPd == 0)
                    bank = new Rec(Tone.Warn, "\uE88E", "USB-C power bank · too weak for this laptop",
                        "This laptop peaks at " + Txt.W(result.LaptopPeak) + ", more than USB-C power banks deliver (up to 140 W). A power station is the better fit.");
                else
                {
                    // Example: the laptop, the phone and a router give "this laptop, your phone
                    // and Wi-Fi router".
                    List<string> named = result.BankDevices.Select(d => d.IsPc ? "this laptop" : d.Key == "phone" ? "your phone" : d.Name).ToList();
                    string covers = named.Count == 1 ? named[0] : string.Join(", ", named.Take(named.Count - 1)) + " and " + named[named.Count - 1];
                    // Active devices without the Usb flag are named as not covered, since they
                    // need an AC socket.
                    List<string> nonUsb = result.Active.Where(d => !d.Usb).Select(d => d.Name).ToList();
                    string alsoSome = nonUsb.Count > 0 ? " Not covered: " + string.Join(", ", nonUsb) + " (needs an AC socket)." : "";
                    // More than three packs is steered toward a station. The single-pack runtime
                    // uses 99 Wh and the PC's wattage.
                    if (result.BankCount > 3)
                    {
                        bank = new Rec(Tone.Warn, "\uE88E", "USB-C power bank · " + result.BankCount + " × 99 Wh would be needed",
                            "That's a lot of power banks for " + Txt.H(hours) + ": a power station is simpler. "
                            + "For travel, one 99 Wh pack runs this laptop for about " + Txt.Duration(Planner.RuntimeHours(99, pc.Watts)) + ".");
                        bank.Chip(Txt.Wh(result.BankNeededWh) + " needed", Tone.Warn);
                        bank.Chip(result.BankPd + " W USB-C PD", Tone.Neutral);
                    }
                    else
                    {
                        string capacity = (result.BankCount > 1 ? result.BankCount + " × " : "") + result.BankEachWh + " Wh";
                        bank = new Rec(Tone.Good, "\uE88E", "USB-C power bank · " + capacity + ", " + result.BankPd + " W PD",
                            "Keeps " + covers + " going for " + Txt.H(hours) + ". "
                            + (result.BankEachWh == 74 ? "A 20,000 mAh (74 Wh) pack" : "Packs up to 100 Wh (about 26,800 mAh)")
                            + " can go in airline carry-on; 100–160 Wh needs airline approval and bigger packs are not allowed." + alsoSome);
                        bank.Chip(Txt.Wh(result.BankNeededWh) + " needed", Tone.Neutral);
                        bank.Chip(result.BankPd + " W USB-C PD", Tone.Neutral);
                        bank.Chip("Carry-on OK", Tone.Good);
                    }
                    bank.Link("See power banks", "\uE7BF", SiteLinks.Go("power-bank", SiteLinks.P("watts", result.BankPd.ToString(CultureInfo.InvariantCulture), "wh", result.BankEachWh.ToString(CultureInfo.InvariantCulture))));
                }
            }

            // When the bank covers everything it is listed first and made primary. Otherwise the
            // station comes first, and is primary only if a station size fits.
            if (BankCoversAll() && bank != null)
            {
                bank.Primary = true;
                recs.Add(bank);
                recs.Add(station);
            }
            else
            {
                // A warning station card is never primary.
                station.Primary = result.StationWh > 0;
                recs.Add(station);
                if (bank != null) recs.Add(bank);
            }

            // Only PCs without a battery get a UPS card. Its text and chips come from the
            // planner's UPS sizing, and a detected UPS is mentioned in front.
            Rec ups;
            if (!laptop)
            {
                if (result.UpsVa > 0)
                {
                    ups = new Rec(Tone.Info, "\uEA18", "UPS for safe shutdown · " + Txt.Int(result.UpsVa) + " VA class",
                        "Bridges short cuts and gives roughly " + Txt.Duration(result.UpsMinTypical / 60.0) + " at your typical " + Txt.W(result.SumW)
                        + " (about " + Txt.Duration(result.UpsMinPeak / 60.0) + " at the " + Txt.W(result.PeakW)
                        + " peak): time to save your work and shut down. Sized as peak ÷ 0.6 = " + Txt.Int(result.UpsVaExact)
                        + " VA. Choose pure sine wave output for gaming PCs.");
                    ups.Chip(Txt.Int(result.UpsVaExact) + " VA needed", Tone.Neutral);
                    ups.Chip("~" + Txt.Duration(result.UpsMinTypical / 60.0) + " runtime", Tone.Neutral);
                }
                else
                    ups = new Rec(Tone.Warn, "\uEA18", "UPS · beyond desktop sizes",
                        "Your peak load of " + Txt.W(result.PeakW) + " needs about " + Txt.Int(result.UpsVaExact)
                        + " VA, more than a desktop UPS. Switch off what you can do without, or use a power station.");
                if (hw.UpsName != null)
                {
                    ups.Detail = "Windows sees a UPS (" + hw.UpsName
                        + (hw.UpsPercent == null ? "" : ", " + hw.UpsPercent + "% charged")
                        + "). " + ups.Detail;
                    ups.Chip("UPS connected", Tone.Good);
                }
                // The link passes the rounded VA class, or the exact VA when no class fits, plus
                // the peak watts.
                ups.Link("See UPS models", "\uE7BF", SiteLinks.Go("ups",
                    SiteLinks.P("va", Txt.Ceil(result.UpsVa > 0 ? result.UpsVa : result.UpsVaExact), "watts", Txt.Ceil(result.PeakW))));
                recs.Add(ups);
            }

            // The battery card needs health, full and design capacity. Health below 0.80 is a
            // warning and below 0.60 is bad. Example: 38 of 50 Wh is 76%, and at 10 W a new
            // battery adds 12 ÷ 10 = 1.2 h.
            if (laptop && hw.Health != null && hw.FullWh != null && hw.DesignWh != null)
            {
                double health = hw.Health.Value;
                double wattsNow = pc != null && pc.Watts > 0 ? pc.Watts : 0;
                if (health < 0.80)
                {
                    Rec battery = new Rec(health < 0.60 ? Tone.Bad : Tone.Warn, "\uE850",
                        "Laptop battery is worn · " + Txt.Percent(health) + " of its design capacity",
                        "It holds " + Txt.Wh(hw.FullWh.Value) + " of the original " + Txt.Wh(hw.DesignWh.Value) + "."
                        + (wattsNow > 0 ? " A new battery would add about " + Txt.Duration((hw.DesignWh.Value - hw.FullWh.Value) / wattsNow) + " of runtime at " + Txt.W(wattsNow) + "." : ""));
                    battery.Link("Find a battery", "\uE7BF", SiteLinks.Go("battery", SiteLinks.With(SiteLinks.Machine(hw.Machine), "pn", hw.BatteryPartNumber, "wh", Txt.Ceil(hw.DesignWh.Value))));
                    recs.Add(battery);
                }
                else
                    recs.Add(new Rec(Tone.Good, "\uE850", "Laptop battery is healthy · " + Txt.Percent(health) + " of its design capacity",
                        "Holds " + Txt.Wh(hw.FullWh.Value) + (wattsNow > 0 ? ": about " + Txt.Duration(hw.FullWh.Value / wattsNow) + " on its own at " + Txt.W(wattsNow) + "." : ".")));
            }

            recs.Add(guide);
            return recs;
        }

        /// <summary>
        /// Lists the energy sum for the math card: watts × hours for each active device, then the
        /// load, the loss and the peak from result.
        /// </summary>
        private void FillMath()
        {
            math.Clear();
            if (result.Active.Count == 0)
            {
                math.Add("Nothing switched on", "Tick at least one device in the plan.");
                return;
            }
            foreach (Device d in result.Active)
                math.Add(d.Name, Txt.Num(d.Watts) + " W × " + Txt.H(d.Hours) + " = " + Txt.Wh(d.Wh));
            math.Add("Load energy", Txt.Wh(result.LoadWh) + " (sum of watts × hours)");
            math.Add("Conversion loss", "÷ 0.85 = " + Txt.Wh(result.NeededWh) + ": inverters and USB-C converters lose about 15%", Tone.Info);
            math.Add("Peak load", Txt.W(result.PeakW) + " if everything peaks at once (sizes the output)");
            Device pc = plan.Pc;
            // For a switched-on laptop, the runtime on its own battery is shown as a bonus not
            // included in the plan's energy.
            if (hw.IsLaptop && hw.FullWh != null && pc != null && pc.Active)
                math.Add("Not counted",
                    "The laptop's own " + Txt.Wh(hw.FullWh.Value) + " battery: a bonus of about " + Txt.Duration(hw.FullWh.Value / pc.Watts) + " if it's full when the power goes out");
            else if (!hw.IsLaptop)
                math.Add("At the wall", "PC numbers include its power supply losses");
        }

        /// <summary>
        /// Gives a label for each listed capacity size. Any other size is just "battery".
        /// </summary>
        private static string CapacityName(int wh)
        {
            switch (wh)
            {
                case 74: return "20,000 mAh power bank";
                case 100: return "airline carry-on limit";
                case 160: return "limit with airline approval";
                case 256: return "small power station";
                case 512: return "mid-size power station";
                case 1024: return "1 kWh power station";
                case 1536: return "1.5 kWh power station";
                case 2048: return "2 kWh power station";
                case 3072: return "3 kWh, expandable station";
                case 4096: return "4 kWh, with extra battery";
                default: return "battery";
            }
        }

        /// <summary>
        /// Fills the runtime chart and table with two runtimes for each capacity size: the PC alone
        /// and the whole plan at its average draw. A dashed line marks the plan's hours.
        /// </summary>
        private void FillRuntime()
        {
            Device pc = plan.Pc;
            double pcW = pc != null ? pc.Watts : 0;
            string who = hw.IsLaptop ? "This laptop" : "This PC";
            int[] sizes = hw.IsLaptop ? Planner.LaptopCapacities : Planner.DesktopCapacities;
            // Both runtimes come from Planner.RuntimeHours.
            List<double> pcHours = sizes.Select(c => Planner.RuntimeHours(c, pcW)).ToList();
            List<double> planHours = sizes.Select(c => Planner.RuntimeHours(c, result.AvgW)).ToList();
            runtimeChart.TitleNote = "hours · dashed line = your " + Txt.H(plan.Hours);
            runtimeChart.SetData(new[]
            {
                new ChartSeries(who, Palette.Indigo, pcHours),
                new ChartSeries("Whole plan", Palette.Green, planHours)
            }, sizes.Select(c => c + " Wh").ToList());
            runtimeChart.SetLines(new[] { new ChartLine(plan.Hours, null, Palette.Amber) });

            runtimeTable.Clear();
            runtimeTable.TitleNote = "green = lasts your " + Txt.H(plan.Hours);
            if (hw.IsLaptop && hw.FullWh != null && pcW > 0)
                runtimeTable.Add("Own battery · " + Txt.Wh(hw.FullWh.Value), Txt.Duration(hw.FullWh.Value / pcW) + " (laptop only, no conversion loss)");
            for (int i = 0; i < sizes.Length; i++)
            {
                // A row turns green only if the plan has a draw and its runtime reaches the
                // planned hours. The 1e-6 tolerance keeps exact matches green despite rounding.
                bool ok = result.AvgW > 0 && planHours[i] >= plan.Hours - 1e-6;
                runtimeTable.Add(sizes[i] + " Wh · " + CapacityName(sizes[i]),
                    (hw.IsLaptop ? "Laptop " : "PC ") + Txt.Duration(pcHours[i]) + " · plan " + Txt.Duration(planHours[i]),
                    ok ? Tone.Good : Tone.Neutral);
            }
        }

        // ----- Copy -----------------------------------------------------------

        private void CopyPlan()
        {
            // Nothing to copy before the first plan exists.
            if (result == null || hw == null) return;
            // Clipboard access can fail when another process holds the clipboard. That shows a
            // warning and leaves the button label unchanged.
            try { System.Windows.Forms.Clipboard.SetText(BuildPlanText()); }
            catch (ExternalException ex)
            {
                MessageBox.Show(this, "Could not copy to the clipboard: " + ex.Message,
                    AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The button reads "Copied" for 1.8 s. A separate one-shot timer restores it and
            // disposes itself on its first tick.
            Header.Relabel(copyButton, "Copied");
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 1800;
            t.Tick += delegate
            {
                t.Stop();
                t.Dispose();
                // The window may have closed during those 1.8 s, so the header is only touched if
                // it still exists.
                if (!IsDisposed) Header.Relabel(copyButton, "Copy plan");
            };
            t.Start();
        }

        /// <summary>
        /// Builds the plain-text plan used by Copy and by the --plan-out export, from the current
        /// result, the plan card and the last recommendations.
        /// </summary>
        private string BuildPlanText()
        {
            StringBuilder sb = new StringBuilder();
            bool laptop = hw.IsLaptop;
            Device pc = plan.Pc;
            sb.AppendLine("Power plan · LanmeLio Power Planner" + (demo ? " (demo data)" : ""));
            // The date uses the invariant culture, so month names don't follow the user's
            // language.
            sb.AppendLine(DateTime.Now.ToString("d MMMM yyyy", CultureInfo.InvariantCulture));
            sb.AppendLine();
            if (pc != null)
            {
                string how = pc.Badge == "Measured" ? "measured on battery" : pc.Badge == "Estimate" ? "estimate" : "entered by hand";
                sb.AppendLine((laptop ? "Laptop: " : "PC: ") + MachineName() + " · " + Txt.W(pc.Watts) + " average, " + Txt.W(pc.Peak) + " peak (" + how + ")");
            }
            sb.AppendLine("Hours without power: " + Txt.H(plan.Hours));
            sb.AppendLine();
            sb.AppendLine("Devices:");
            if (result.Active.Count == 0) sb.AppendLine("  (none switched on)");
            // The device name is padded to 22 characters, the watts to 8 and the hours to 6, so
            // the columns line up in a monospace font.
            foreach (Device d in result.Active)
                sb.AppendLine("  " + d.Name.PadRight(22) + (Txt.Num(d.Watts) + " W").PadLeft(8) + " × " + Txt.H(d.Hours).PadLeft(6) + " = " + Txt.Wh(d.Wh));
            sb.AppendLine("Load energy:   " + Txt.Wh(result.LoadWh));
            sb.AppendLine("Energy needed: " + Txt.Wh(result.NeededWh) + " (load ÷ 0.85 for inverter / USB-C conversion loss)");
            sb.AppendLine("Peak load:     " + Txt.W(result.PeakW));
            sb.AppendLine();
            sb.AppendLine("What keeps it running:");
            // The outage guide is skipped in the text. It is recognised by its glyph, which only
            // the guide recommendation uses.
            foreach (Rec r in lastRecs)
                if (r.Glyph != "\uE897") sb.AppendLine("  - " + r.Title + ". " + r.Detail);
            sb.AppendLine();
            sb.AppendLine("Runtime on common battery sizes (" + (laptop ? "laptop" : "PC") + " / whole plan):");
            double pcW = pc != null ? pc.Watts : 0;
            // Same sizes and runtimes as the runtime card: the PC alone, then the whole plan at
            // its average draw.
            foreach (int c in (laptop ? Planner.LaptopCapacities : Planner.DesktopCapacities))
                sb.AppendLine("  " + (c + " Wh").PadRight(9) + Txt.Duration(Planner.RuntimeHours(c, pcW)).PadRight(16) + Txt.Duration(Planner.RuntimeHours(c, result.AvgW)));
            sb.AppendLine();
            sb.AppendLine("Made with LanmeLio Power Planner · lanmelio.com/apps/power-planner");
            // Plain text only: convert non-breaking spaces to plain spaces.
            return sb.ToString().Replace('\u00A0', ' ');
        }

        /// <summary>
        /// One recommendation as built by BuildRecs, before ToItem turns it into a card item. Chip
        /// and Link return the same instance so calls can be chained.
        /// </summary>
        private sealed class Rec
        {
            public Rec(Tone tone, string glyph, string title, string detail) { Tone = tone; Glyph = glyph; Title = title; Detail = detail; Chips = new List<KeyValuePair<string, Tone>>(); }
            public Tone Tone { get; set; }
            public string Glyph { get; set; }
            public string Title { get; set; }
            public string Detail { get; set; }
            public List<KeyValuePair<string, Tone>> Chips { get; private set; }
            public string ActionText { get; set; }
            public string ActionGlyph { get; set; }
            public string Url { get; set; }
            public bool Primary { get; set; }
            public bool Shopping { get; set; }
            /// <summary>
            /// Chips keep the order they were added, which is the order they appear on the card.
            /// </summary>
            public Rec Chip(string text, Tone tone) { Chips.Add(new KeyValuePair<string, Tone>(text, tone)); return this; }
            public Rec Link(string text, string glyph, string url) { ActionText = text; ActionGlyph = glyph; Url = url; return this; }
        }
    }
}
