/*
 * Plans battery backup for a set of devices. Device holds each load's running watts, peak watts
 * and hours, and Planner.Compute keeps only the active devices, totals their energy and draw, and
 * picks the smallest listed power station, USB-C battery bank and UPS tier that fits, returning
 * everything in a PlanResult. Txt turns those numbers into display strings in invariant culture,
 * with non-breaking spaces before units. NumBox is a TextBox for clamped numeric entry, and
 * CueBanner puts placeholder text on a TextBox.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Globalization;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.PowerPlanner {
// ---- Line items and results --------------------------------------------

internal sealed class Device
{
    /// <summary>
    /// Hours is not set here and starts at 0, so a new device is not Active until Hours is
    /// assigned.
    /// </summary>
    public Device(string key, string name, double watts, double peak, bool on) { Key = key; Name = name; Watts = watts; PeakWatts = peak; On = on; }
    public string Key { get; private set; }
    public string Name { get; set; }
    public bool On { get; set; }
    public double Watts { get; set; }
    public double PeakWatts { get; set; }
    public double Hours { get; set; }
    public bool Usb { get; set; }
    public bool Custom { get; set; }
    public string Badge { get; set; }
    public Tone BadgeTone { get; set; }
    public Func<double, double> HoursRule { get; set; }
    public bool IsPc { get { return Key == "pc"; } }
    /// <summary>
    /// All three must hold; otherwise Wh is 0 and Compute leaves the device out entirely.
    /// </summary>
    public bool Active { get { return On && Hours > 0 && Watts > 0; } }
    public double Wh { get { return Active ? Watts * Hours : 0; } }
    /// <summary>
    /// A PeakWatts below the running draw, such as 0, falls back to Watts.
    /// </summary>
    public double Peak { get { return Math.Max(PeakWatts, Watts); } }
    /// <summary>
    /// HoursRule maps the plan length to this device's hours, for example Planner.PhoneHours; with
    /// no rule the device runs for the whole plan.
    /// </summary>
    public double DefaultHours(double planHours) { return HoursRule == null ? planHours : HoursRule(planHours); }
}

/// <summary>
/// Tier fields such as StationWh, BankPd and UpsVa stay 0 when no listed tier is large enough.
/// </summary>
internal sealed class PlanResult
{
    public double PlanHours { get; set; }
    public List<Device> Active { get; set; }
    public double LoadWh { get; set; }
    public double NeededWh { get; set; }
    public double PeakW { get; set; }
    public double SumW { get; set; }
    public double AvgW { get; set; }
    public int StationWh { get; set; }
    public double StationSpare { get; set; }
    public int StationOutputW { get; set; }
    public List<Device> BankDevices { get; set; }
    public double BankNeededWh { get; set; }
    public int BankPd { get; set; }
    public int BankCount { get; set; }
    public int BankEachWh { get; set; }
    public double LaptopPeak { get; set; }
    public double UpsVaExact { get; set; }
    public int UpsVa { get; set; }
    public double UpsMinTypical { get; set; }
    public double UpsMinPeak { get; set; }
}

// ---- The arithmetic ------------------------------------------------------

internal static class Planner
{
    // Component sizes, smallest class first. Power stations by capacity tier;
    // external batteries by USB-PD rating tier; UPS by VA rating tier (with
    // the battery energy beside each).
    public static readonly int[] StationTiers = { 300, 500, 1000, 2000 };
    public static readonly int[] PdTiers      = { 30, 45, 65, 100, 140 };
    public static readonly int[] UpsTiers     = { 600, 850, 1000, 1500, 2200, 3000 };
    public static readonly double[] UpsBatteryWh = { 84, 108, 168, 216, 432, 648 };
    public static readonly int[] LaptopCapacities  = { 74, 100, 160, 256, 512, 1024, 2048 };
    public static readonly int[] DesktopCapacities = { 256, 512, 1024, 1536, 2048, 3072, 4096 };
    public static readonly double[] HourPresets    = { 2, 4, 8, 12, 24 };

    public const double Efficiency = 0.85;
    public const double UpsPowerFactor = 0.6;
    public const double UpsUsable = 0.5;
    public const double InverterHeadroom = 1.2;
    public const double PdHeadroom = 1.15;

    public static PlanResult Compute(IList<Device> devices, double planHours)
    {
        var r = new PlanResult();
        r.PlanHours = planHours;
        r.Active = devices.Where(d => d.Active).ToList();
        // What the devices take in, and what has to go in for that to arrive.
        r.LoadWh = r.Active.Sum(d => d.Wh);
        // Energy drawn from storage after conversion losses: a 170 Wh load needs 170 / 0.85 = 200
        // Wh.
        r.NeededWh = r.LoadWh / Efficiency;
        // The inverter is sized to everything that can run at once.
        r.PeakW = r.Active.Sum(d => d.Peak);
        // Sustained draw, and the average over the plan length.
        r.SumW = r.Active.Sum(d => d.Watts);
        double basis = planHours;
        // The average spreads the load over the longest of the plan and any device's hours: an 8 h
        // plan with a 12 h device and 240 Wh load gives 20 W.
        if (r.Active.Count > 0) basis = Math.Max(basis, r.Active.Max(d => d.Hours));
        r.AvgW = basis > 0 ? r.LoadWh / basis : 0;
        // Power stations.
        r.StationOutputW = (int)Math.Max(100, Math.Ceiling(r.PeakW * InverterHeadroom / 50 - 1e-9) * 50);
        r.StationWh = 0;
        // Tiers are ascending, so this takes the first one at least as large as both NeededWh and
        // StationOutputW: needed 200 and output 550 give 1000. If none qualifies, StationWh stays
        // 0.
        foreach (int t in StationTiers)
            if (t >= r.NeededWh && t >= r.StationOutputW) { r.StationWh = t; break; }
        // Unused share of the chosen station: 200 Wh needed from 1000 leaves 0.8.
        r.StationSpare = r.StationWh > 0 ? 1 - r.NeededWh / r.StationWh : 0;
        // External battery — whatever runs off USB-C.
        r.BankDevices = r.Active.Where(d => d.Usb).ToList();
        r.BankNeededWh = r.BankDevices.Sum(d => d.Wh) / Efficiency;
        // The laptop is the USB device keyed "pc"; its peak alone sets the PD rating.
        Device pc = r.BankDevices.FirstOrDefault(d => d.IsPc);
        r.LaptopPeak = pc != null ? pc.Peak : 0;
        r.BankPd = 0;
        // Without a laptop the bank is rated 20 W; with one, the first tier at least 1.15 × peak
        // is taken: 60 W needs 69, so 100 W. Above 140 / 1.15 BankPd stays 0.
        if (pc == null) r.BankPd = 20;
        else foreach (int t in PdTiers) if (t >= r.LaptopPeak * PdHeadroom) { r.BankPd = t; break; }
        // Up to 74 Wh fits one 74 Wh bank; beyond that, 99 Wh banks are counted up: 150 Wh needs
        // 2.
        if (r.BankNeededWh <= 0) { r.BankCount = 0; r.BankEachWh = 0; }
        else if (r.BankNeededWh <= 74) { r.BankCount = 1; r.BankEachWh = 74; }
        else { r.BankEachWh = 99; r.BankCount = (int)Math.Ceiling(r.BankNeededWh / 99 - 1e-9); }
        // Uninterruptible battery — against the whole load. Typical runtime
        // uses the sustained draw, peak runtime the draw with everything at
        // peak; both count only the usable share of the battery.
        r.UpsVaExact = r.PeakW / UpsPowerFactor;
        r.UpsVa = 0;
        // UpsBatteryWh is read with the same index, so the two arrays must stay the same length
        // and order.
        for (int i = 0; i < UpsTiers.Length; i++)
            if (UpsTiers[i] >= r.UpsVaExact)
            {
                r.UpsVa = UpsTiers[i];
                // Runtimes are only set once a tier is found and the draw is positive; otherwise
                // they keep 0.
                if (r.SumW > 0) r.UpsMinTypical = UpsBatteryWh[i] * UpsUsable / r.SumW * 60;
                if (r.PeakW > 0) r.UpsMinPeak = UpsBatteryWh[i] * UpsUsable / r.PeakW * 60;
                break;
            }
        return r;
    }

    public static double RuntimeHours(double capWh, double watts)
    {
        // Usable energy after losses over the draw: 100 Wh at 85 W gives 1 h; zero or negative
        // draw gives 0.
        return watts <= 0 ? 0 : capWh * Efficiency / watts;
    }

    public static double PhoneHours(double planHours)
    {
        // Two hours for every started twelve, never more than the plan.
        return Math.Min(planHours, Math.Ceiling(planHours / 12 - 1e-9) * 2);
    }
}

// ---- Formatting ----------------------------------------------------------

internal static class Txt
{
    static readonly System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;
    public const string Nb = "\u00A0";   // units never break off their number

    public static string Num(double v)
    {
        // Values from 100 up show as whole numbers, smaller ones with at most one decimal: 250.6
        // gives "251", 12.34 gives "12.3".
        return v >= 100 ? Math.Round(v).ToString("0", C) : v.ToString("0.#", C);
    }
    public static string Int(double v) { return Math.Round(v).ToString("N0", C); }
    public static string W(double w) { return Num(w) + Nb + "W"; }
    public static string Approx(double w) { return "~" + Math.Round(w).ToString("0", C) + Nb + "W"; }
    /// <summary>
    /// From 100 Wh up the invariant group separator is added: 1234.5 gives "1,235 Wh".
    /// </summary>
    public static string Wh(double wh) { return (wh >= 100 ? Math.Round(wh).ToString("N0", C) : wh.ToString("0.#", C)) + Nb + "Wh"; }
    public static string H(double h) { return h.ToString("0.#", C) + Nb + "h"; }

    /// <summary>
    /// Picks the unit by size: non-finite or non-positive gives a dash, under a minute "&lt;1 min",
    /// under an hour rounded minutes, under 48 h hours and minutes, otherwise days to one decimal.
    /// </summary>
    public static string Duration(double hours)
    {
        if (double.IsNaN(hours) || double.IsInfinity(hours) || hours <= 0) return "—";
        double mins = hours * 60;
        if (mins < 1) return "<" + Nb + "1" + Nb + "min";
        if (mins < 60) return Math.Round(mins).ToString("0", C) + Nb + "min";
        if (hours < 48)
        {
            // Rounded to whole minutes first so 1.5 h gives "1 h 30 min" and exactly 2 h gives "2
            // h".
            int total = (int)Math.Round(mins);
            int h = total / 60, m = total % 60;
            return m == 0 ? h + Nb + "h" : h + Nb + "h " + m + Nb + "min";
        }
        // 60 h gives "2.5 days".
        return (hours / 24).ToString("0.#", C) + Nb + "days";
    }

    /// <summary>
    /// Rounds up, ignoring float noise just above a whole number: 2.1 gives "3", 2 gives "2".
    /// </summary>
    public static string Ceil(double v) { return Math.Ceiling(v - 1e-9).ToString("0", C); }
    /// <summary>
    /// A fraction of 0.8 gives "80%".
    /// </summary>
    public static string Percent(double fraction) { return Math.Round(fraction * 100).ToString("0", C) + "%"; }
}

// ---- A box for a number --------------------------------------------------

// A TextBox that accepts a clamped, rounded number, steps with the arrow
// keys and reads both '.' and ',' as the decimal point.
internal sealed class NumBox : TextBox
{
    /// <summary>
    /// The allowed range, the rounding precision and the amount one arrow press adds.
    /// </summary>
    readonly double min, max, step;
    readonly int decimals;
    /// <summary>
    /// The last accepted number; Text can differ while typing until Commit rewrites it.
    /// </summary>
    double value;
    public event EventHandler ValueChanged;
    public double Value { get { return value; } }

    /// <summary>
    /// The text margin set by SetMargins plus two pixels.
    /// </summary>
    public int RightInset { get { return TextMargin() + 2; } }

    const int EM_SETMARGINS = 0x00D3;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

    public NumBox(double min, double max, int decimals, double step)
    {
        this.min = min; this.max = max; this.decimals = decimals; this.step = step;
        TextAlign = HorizontalAlignment.Right;
        BorderStyle = BorderStyle.FixedSingle;
        BackColor = Color.White;
        ForeColor = Palette.Text;
        MaxLength = 9;
        // Starts at min when that is positive, otherwise 0.
        value = Math.Max(min, 0);
        Text = Format(value);
    }

    /// <summary>
    /// Setting Text already runs OnTextChanged, which parses and applies; the second Apply finds no
    /// change, so ValueChanged is raised at most once.
    /// </summary>
    public void SetNumber(double v) { Text = Format(Clamp(v)); Apply(Clamp(v)); }

    public bool TryParseText(out double v)
    {
        v = 0;
        // Pasted text with a comma decimal separator is read the same as a typed one.
        string t = (Text ?? string.Empty).Trim().Replace(',', '.');
        double d;
        if (t.Length == 0 || !double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d))
            return false;
        v = Clamp(d);
        return true;
    }

    double Clamp(double v)
    {
        // Non-finite input is treated as 0, then kept in range and rounded to the set decimals.
        if (double.IsNaN(v) || double.IsInfinity(v)) v = 0;
        return Math.Round(Math.Max(min, Math.Min(max, v)), decimals);
    }

    string Format(double v)
    {
        // With two decimals 3.5 shows as "3.50"; with none, as a rounded whole number.
        return v.ToString(decimals == 0 ? "0" : "0." + new string('0', decimals),
            System.Globalization.CultureInfo.InvariantCulture);
    }

    void Apply(double v)
    {
        // Changes under 1e-9 are ignored, so re-entering the same number raises no event.
        if (Math.Abs(v - value) < 1e-9) return;
        value = v;
        if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
    }

    void Commit()
    {
        // Rewrites the box in canonical form, which also restores the last valid value over
        // unparsable text.
        string t = Format(value);
        if (Text != t) Text = t;
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        double d;
        // Text that does not parse leaves Value as it was.
        if (TryParseText(out d)) Apply(d);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
        {
            // Shift steps ten times as far; setting Text then applies the value through
            // OnTextChanged, and the caret moves to the end.
            double s = step * (e.Shift ? 10 : 1);
            double v = Clamp(value + (e.KeyCode == Keys.Up ? s : -s));
            Text = Format(v);
            SelectionStart = Text.Length;
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
        else if (e.KeyCode == Keys.Return)
        {
            // Enter tidies the text and selects it, and the suppressed key never reaches KeyPress.
            Commit();
            SelectAll();
            e.SuppressKeyPress = true;
        }
        base.OnKeyDown(e);
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        char ch = e.KeyChar;
        // Comma becomes a point, and any other printable non-digit is dropped, so a minus sign
        // cannot be typed.
        if (ch == ',') e.KeyChar = '.';
        else if (!char.IsControl(ch) && !char.IsDigit(ch) && ch != '.') e.Handled = true;
        base.OnKeyPress(e);
    }

    // Select everything only when focus arrives with no mouse button held.
    protected override void OnEnter(EventArgs e)
    {
        base.OnEnter(e);
        if (Control.MouseButtons == MouseButtons.None) SelectAll();
    }

    protected override void OnLeave(EventArgs e)
    {
        // Committed before the base handler so the text is canonical by the time focus leaves.
        Commit();
        base.OnLeave(e);
    }

    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); SetMargins(); }
    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        // The margin depends on font height, so it is resent when the font changes, but only once
        // a window exists.
        if (IsHandleCreated) SetMargins();
    }

    /// <summary>
    /// A quarter of the font height, at least 3 px: a 16 px font gives 4.
    /// </summary>
    int TextMargin() { return Math.Max(3, Font.Height / 4); }

    void SetMargins()
    {
        int m = TextMargin();
        // wParam 3 sets both left and right margins; lParam carries the right margin in its high
        // word and the left in its low word.
        SendMessage(Handle, EM_SETMARGINS, (IntPtr)3, (IntPtr)((m << 16) | m));
    }
}

// A field label that disappears as soon as there is something to type.
internal static class CueBanner
{
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, string lParam);

    public static void Set(TextBox box, string text)
    {
        const int EM_SETCUEBANNER = 0x1501;
        // wParam 1 keeps the cue shown while the box has focus, until text is entered.
        EventHandler apply = delegate { SendMessage(box.Handle, EM_SETCUEBANNER, (IntPtr)1, text); };
        if (box.IsHandleCreated) apply(box, EventArgs.Empty);
        // Applied now if the window exists and again whenever the handle is created, since a
        // recreated handle loses the cue.
        box.HandleCreated += apply;
    }
}

}
