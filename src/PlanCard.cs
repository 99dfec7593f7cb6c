/*
 * Lets the user set how many hours the power must last, lists devices with editable average watts,
 * peak watts and hours, adds and removes custom devices, and paints each device's energy, its
 * share of the total and a totals row. SetDevices rebuilds every row from a device list, and
 * UpdatePc refreshes the PC row from a new reading. User edits are written straight into the
 * shared Device objects, then Raise repaints and fires Changed. The suppress flag mutes all change
 * handlers while the card sets values itself. Arrange runs in measure mode to return a height, or
 * in apply mode to place controls and store the coordinates PaintContent draws at.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.PowerPlanner
{
    /// <summary>
    /// The plan: how long the power must last, then the device table. Each
    /// row sets its own hours. Changing a watts cell of the PC row marks the
    /// PC as edited and recalculates everything.
    /// </summary>
    internal sealed class PlanCard : CardBase
    {
        /// <summary>
        /// Icon glyph handed to the add button.
        /// </summary>
        public const string AddGlyph = "\uE710";
        /// <summary>
        /// Cap on user-added rows. AddDevice checks it, and the add button is disabled whenever the
        /// count reaches it.
        /// </summary>
        private const int MaxCustom = 12;

        /// <summary>
        /// Drawn wrapped at the bottom of the card. Arrange and PaintContent both wrap it at the
        /// same width, so the reserved height matches the painted text.
        /// </summary>
        private const string Note =
            "Only list what needs wall (AC) power while the power is out. "
          + "Things with their own battery, like phones, count only while "
          + "they charge. Watts are typical averages: the label on the plug "
          + "or a plug-in power meter gives exact numbers. Set Peak W for "
          + "start-up surges (fridges, pumps).";

        /// <summary>
        /// Holds the controls for one device. Remove exists only for custom devices. Top is set by
        /// PlaceRow and read by PaintContent to draw the badge, energy and bar level with the row.
        /// </summary>
        private sealed class Row
        {
            public Device Device;
            public CheckBox Check;
            public NumBox Watts;
            public NumBox Peak;
            public NumBox Hours;
            public FlatButton Remove;
            public int Top;
        }

        /// <summary>
        /// One button per Planner.HourPresets entry, in the same order. UpdatePresetLook relies on
        /// matching indexes.
        /// </summary>
        private readonly List<FlatButton> presets = new List<FlatButton>();
        /// <summary>
        /// Display order. It is also the tab order and the index that picks each bar's colour.
        /// </summary>
        private readonly List<Row> rows = new List<Row>();
        private readonly NumBox custom;
        private readonly CheckBox usb;
        private readonly TextBox newName;
        private readonly NumBox newWatts;
        private readonly FlatButton add;
        /// <summary>
        /// Plan-wide hours. The starting 8 matches the value the constructor puts in the custom
        /// box.
        /// </summary>
        private double hours = 8;
        /// <summary>
        /// Theme whose fonts were last pushed to the child controls. Setting it to null forces
        /// ApplyFonts to run again after new controls are created.
        /// </summary>
        private Theme fontTheme;
        /// <summary>
        /// True while the card writes values itself, so the box and checkbox handlers neither write
        /// back into devices nor raise Changed.
        /// </summary>
        private bool suppress;
        private bool showUsb;
        /// <summary>
        /// When null or empty, UsbNoteText falls back to a default sentence.
        /// </summary>
        private string usbNote;
        /// <summary>
        /// Only ever increments, so generated ids such as custom-1 and custom-2 are not reused
        /// after a row is removed.
        /// </summary>
        private int customSeq;

        /// <summary>
        /// The layout positions below are written only by Arrange in apply mode. PlaceRow and
        /// PaintContent read them, so painting shows stale positions until a layout pass has run.
        /// </summary>
        private int yLabel;
        private int orX;
        private int hoursX;
        private int customY;
        private int usbNoteX;
        private int usbNoteY;
        private int yHeader;
        private int yTotal;
        private int yNote;
        private int boxW;
        private int nameW;
        private int colAvg;
        private int colPeak;
        private int colHours;
        private int colEnergy;
        private int energyW;
        private int barX;

        /// <summary>
        /// Raised by Raise after user edits, adds, removes and hour changes. SetDevices and
        /// UpdatePc do not raise it.
        /// </summary>
        public event Action Changed;

        public PlanCard(Theme t) : base(t)
        {
            Title = "Your plan";
            TitleNote = "Tab, arrow keys and typing work in every box";

            // Each preset click applies its own hour value with fromPreset true, which also copies
            // that value into the custom box.
            foreach (double h in Planner.HourPresets)
            {
                double captured = h;
                FlatButton b = new FlatButton(t, Txt.H(h), ButtonKind.Secondary, null);
                b.AccessibleName = Txt.H(h) + " without power";
                b.Click += delegate { SetHours(captured, true); };
                AddButton(b);
                presets.Add(b);
            }

            // Accepts 0.5 to 168 hours with one decimal. It passes no device, so it never marks
            // the PC as edited, and it uses fromPreset false so the box is not rewritten while the
            // user types.
            custom = NewBox(0.5, 168, 1, 1);
            custom.SetNumber(8);
            custom.AccessibleName = "Hours without power";
            Hook(custom, null, delegate(double v) { ApplyHours(v, false); });
            Controls.Add(custom);

            usb = new CheckBox();
            usb.Text = "This laptop charges over USB-C";
            StyleCheck(usb);
            // Ignored during SetDevices. Otherwise it copies the combined flag onto the PC device
            // and notifies listeners.
            usb.CheckedChanged += delegate
            {
                if (suppress) return;
                UpdateUsbFlags();
                Raise();
            };
            Controls.Add(usb);

            // Pressing Enter in this box or in the watts box adds the device, through OnAddKey.
            newName = new TextBox();
            newName.BorderStyle = BorderStyle.FixedSingle;
            newName.MaxLength = 40;
            newName.AccessibleName = "Name of a device to add";
            newName.KeyDown += OnAddKey;
            CueBanner.Set(newName, "Add a device, e.g. TV or fridge");
            Controls.Add(newName);

            // Falls back to 50 W, and AddDevice reads whatever is typed here when the device is
            // added.
            newWatts = NewBox(0.1, 5000, 1, 1);
            newWatts.SetNumber(50);
            newWatts.AccessibleName = "Average watts of the device to add";
            newWatts.KeyDown += OnAddKey;
            Controls.Add(newWatts);

            add = new FlatButton(t, "Add device", ButtonKind.Secondary, AddGlyph);
            add.Click += delegate { AddDevice(); };
            AddButton(add);

            // Highlights whichever preset equals the starting 8 hours.
            UpdatePresetLook();
        }

        public double Hours { get { return hours; } }
        /// <summary>
        /// Stays false while the toggle is hidden, whatever the checkbox holds.
        /// </summary>
        public bool UsbC { get { return showUsb && usb.Checked; } }
        /// <summary>
        /// Builds a new list on each call but returns the same Device objects, so edits made in the
        /// table show through it.
        /// </summary>
        public IList<Device> Devices
        {
            get { return rows.Select(delegate(Row r) { return r.Device; }).ToList(); }
        }

        /// <summary>
        /// First device flagged IsPc, or null when there is none.
        /// </summary>
        public Device Pc
        {
            get
            {
                Row r = rows.FirstOrDefault(delegate(Row x) { return x.Device.IsPc; });
                return r == null ? null : r.Device;
            }
        }

        /// <summary>
        /// Rebuilds the table from scratch. suppress is on while the old rows are disposed and
        /// usb.Checked and the box values are set, so no handler writes back or raises Changed. The
        /// finally block clears the flag even if building a row throws. hours is taken as given and
        /// each device keeps its own Hours. The add button is re-enabled only if the incoming list
        /// holds fewer than MaxCustom custom devices.
        /// </summary>
        public void SetDevices(IList<Device> devices, double planHours, bool showUsbToggle,
                               bool usbChecked, string note)
        {
            suppress = true;
            try
            {
                foreach (Row r in rows) DisposeRow(r);
                rows.Clear();
                hours = planHours;
                custom.SetNumber(planHours);
                showUsb = showUsbToggle;
                usbNote = note;
                usb.Checked = usbChecked;
                foreach (Device d in devices) rows.Add(CreateRow(d));
                UpdateUsbFlags();
            }
            finally { suppress = false; }
            // New controls need the body font, so the next layout pass must rerun ApplyFonts.
            fontTheme = null;
            add.Enabled = rows.Count(delegate(Row r) { return r.Device.Custom; }) < MaxCustom;
            UpdatePresetLook();
            UpdateTabOrder();
            LayoutChildren();
            Invalidate();
        }

        /// <summary>Keep the PC row in step with a new reading.</summary>
        public void UpdatePc(double watts, double peak, string badge, Tone tone)
        {
            // Does nothing when there is no PC row. This path does not raise Changed.
            Row r = rows.FirstOrDefault(delegate(Row x) { return x.Device.IsPc; });
            if (r == null) return;
            suppress = true;
            try
            {
                r.Device.Watts = watts;
                r.Device.PeakWatts = peak;
                r.Device.Badge = badge;
                r.Device.BadgeTone = tone;
                r.Watts.SetNumber(watts);
                // The peak box has no decimals and rounds up. The small offset keeps floating
                // noise from adding a watt: 120.0000000001 shows 120, while 120.3 shows 121.
                r.Peak.SetNumber(Math.Ceiling(peak - 1e-9));
            }
            finally { suppress = false; }
            // A new badge can change how much width the name checkbox gets, so the row is placed
            // again.
            LayoutChildren();
            Invalidate();
        }

        // ------------------------------------------------------------ rows

        private Row CreateRow(Device d)
        {
            // Creates the controls for one device. The handlers capture the row and the device, so
            // later edits change that Device object directly.
            Row r = new Row();
            r.Device = d;

            r.Check = new CheckBox();
            r.Check.Text = d.Name;
            r.Check.Checked = d.On;
            StyleCheck(r.Check);
            // Auto size is off so PlaceRow can cap the width, and long names end in an ellipsis.
            r.Check.AutoSize = false;
            r.Check.AutoEllipsis = true;
            r.Check.CheckedChanged += delegate
            {
                if (suppress) return;
                d.On = r.Check.Checked;
                ApplyRowLook(r);
                Raise();
            };
            Controls.Add(r.Check);

            // Passing the device to Hook lets edits to the watts and peak of the PC row mark it as
            // edited.
            r.Watts = NewBox(0, 5000, 1, 1);
            r.Watts.SetNumber(d.Watts);
            r.Watts.AccessibleName = d.Name + ", average watts";
            Hook(r.Watts, d, delegate(double v) { d.Watts = v; });
            Controls.Add(r.Watts);

            // Peak watts accepts 0 to 20000, with no decimals, in steps of 5.
            r.Peak = NewBox(0, 20000, 0, 5);
            r.Peak.SetNumber(Math.Ceiling(d.Peak - 1e-9));
            r.Peak.AccessibleName = d.Name + ", peak watts";
            Hook(r.Peak, d, delegate(double v) { d.PeakWatts = v; });
            Controls.Add(r.Peak);

            r.Hours = NewBox(0, 168, 1, 0.5);
            r.Hours.SetNumber(d.Hours);
            r.Hours.AccessibleName = d.Name + ", hours";
            // Hours edits pass no device, so changing the PC row's hours never sets the edited
            // badge.
            Hook(r.Hours, null, delegate(double v) { d.Hours = v; });
            Controls.Add(r.Hours);

            if (d.Custom)
            {
                // With no icon font the button shows the word Remove instead of only the glyph.
                r.Remove = new FlatButton(T, T.Icons == null ? "Remove" : "", ButtonKind.Link,
                    "\uE711");
                r.Remove.Compact = true;
                r.Remove.AccessibleName = "Remove " + d.Name;
                r.Remove.Click += delegate { RemoveRow(r); };
                AddButton(r.Remove);
            }

            ApplyRowLook(r);
            return r;
        }

        /// <summary>
        /// Remove is null on built-in rows and is skipped. Each control is taken off the card
        /// before it is disposed.
        /// </summary>
        private void DisposeRow(Row r)
        {
            Control[] all = { r.Check, r.Watts, r.Peak, r.Hours, r.Remove };
            foreach (Control c in all)
            {
                if (c == null) continue;
                Controls.Remove(c);
                c.Dispose();
            }
        }

        /// <summary>
        /// After the row goes, the add button may be enabled again because the custom count
        /// dropped. Focus moves to the name box because the clicked button has just been disposed.
        /// </summary>
        private void RemoveRow(Row r)
        {
            DisposeRow(r);
            rows.Remove(r);
            add.Enabled = rows.Count(delegate(Row x) { return x.Device.Custom; }) < MaxCustom;
            UpdateTabOrder();
            Raise();
            RelayoutWindow();
            newName.Focus();
        }

        /// <summary>
        /// Rows that are switched off are greyed: the name uses Muted and the number boxes use
        /// Faint.
        /// </summary>
        private void ApplyRowLook(Row r)
        {
            var tone = r.Device.On ? Palette.Text : Palette.Faint;
            r.Check.ForeColor = r.Device.On ? Palette.Text : Palette.Muted;
            r.Watts.ForeColor = tone;
            r.Peak.ForeColor = tone;
            r.Hours.ForeColor = tone;
        }

        /// <summary>
        /// Only Enter counts. SuppressKeyPress stops the key from also reaching the box as a
        /// character.
        /// </summary>
        private void OnAddKey(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return) return;
            e.Handled = true;
            e.SuppressKeyPress = true;
            AddDevice();
        }

        /// <summary>
        /// Reads the name and watts boxes, creates a custom Device and appends its row.
        /// </summary>
        private void AddDevice()
        {
            string name = (newName.Text ?? "").Trim();
            // An empty or blank name only puts focus back in the name box.
            if (name.Length == 0) { newName.Focus(); return; }
            // At most MaxCustom custom rows. The add button is disabled to match here, in
            // RemoveRow and in SetDevices.
            if (rows.Count(delegate(Row r) { return r.Device.Custom; }) >= MaxCustom) return;

            double watts;
            // The typed text is tried first because it may not have reached Value yet. If parsing
            // fails, the box's Value is used.
            if (!newWatts.TryParseText(out watts)) watts = newWatts.Value;
            // Zero or negative input becomes 1 W.
            if (watts <= 0) watts = 1;

            customSeq++;
            Device d = new Device("custom-" + customSeq, Fmt.Short(name, 40), watts, watts, true);
            d.Custom = true;
            // A new device starts at the plan hours as they stand, not at DefaultHours.
            d.Hours = hours;
            rows.Add(CreateRow(d));
            fontTheme = null;
            newName.Text = "";
            add.Enabled = rows.Count(delegate(Row r) { return r.Device.Custom; }) < MaxCustom;
            UpdateTabOrder();
            Raise();
            RelayoutWindow();
            newName.Focus();
        }

        /// <summary>
        /// Wraps a box's value change: it ignores changes while suppress is set, applies the value,
        /// marks an edited PC row once and then notifies listeners.
        /// </summary>
        private void Hook(NumBox box, Device editedPc, Action<double> apply)
        {
            Action<double> run = delegate(double v)
            {
                if (suppress) return;
                apply(v);
                // The Badge check means the badge is set and the layout run once, not on every
                // keystroke. The tone changes to Info along with the text.
                if (editedPc != null && editedPc.IsPc && editedPc.Badge != "Edited")
                {
                    editedPc.Badge = "Edited";
                    editedPc.BadgeTone = Tone.Info;
                    LayoutChildren();
                }
                Raise();
            };
            box.ValueChanged += delegate { run(box.Value); };
        }

        // ------------------------------------------------------- hours

        private void SetHours(double h, bool fromPreset)
        {
            ApplyHours(h, fromPreset);
            Raise();
        }

        /// <summary>
        /// Ignores zero or negative hours. Every row's hours are reset to Device.DefaultHours of
        /// the new value, which discards hours the user typed into single rows.
        /// </summary>
        private void ApplyHours(double h, bool fromPreset)
        {
            if (h <= 0) return;
            hours = h;
            suppress = true;
            try
            {
                // The custom box is rewritten only for presets. When the change came from the box
                // itself, its text is left alone.
                if (fromPreset) custom.SetNumber(h);
                foreach (Row r in rows)
                {
                    r.Device.Hours = r.Device.DefaultHours(h);
                    r.Hours.SetNumber(r.Device.Hours);
                }
            }
            finally { suppress = false; }
            UpdatePresetLook();
        }

        private void UpdateUsbFlags()
        {
            Row r = rows.FirstOrDefault(delegate(Row x) { return x.Device.IsPc; });
            if (r != null) r.Device.Usb = showUsb && usb.Checked;
        }

        /// <summary>
        /// A preset is drawn as Primary when it is within 0.01 of the current hours. For example,
        /// 8.004 still lights the 8 h button.
        /// </summary>
        private void UpdatePresetLook()
        {
            for (int i = 0; i < presets.Count; i++)
            {
                double v = Planner.HourPresets[i];
                presets[i].Kind = Math.Abs(v - hours) < 0.01 ? ButtonKind.Primary : ButtonKind.Secondary;
            }
        }

        private void Raise()
        {
            Invalidate();
            if (Changed != null) Changed();
        }

        /// <summary>
        /// Adding or removing a row changes the card's height, so the host window lays out again
        /// before the card places its own children.
        /// </summary>
        private void RelayoutWindow()
        {
            AppWindow w = FindForm() as AppWindow;
            if (w != null) w.Relayout();
            LayoutChildren();
            Invalidate();
        }

        // ------------------------------------------------------- tab order

        private void UpdateTabOrder()
        {
            int t = 0;
            foreach (FlatButton b in presets) b.TabIndex = t++;
            custom.TabIndex = t++;
            usb.TabIndex = t++;
            foreach (Row r in rows)
            {
                r.Check.TabIndex = t++;
                r.Watts.TabIndex = t++;
                r.Peak.TabIndex = t++;
                r.Hours.TabIndex = t++;
                if (r.Remove != null) r.Remove.TabIndex = t++;
            }
            newName.TabIndex = t++;
            newWatts.TabIndex = t++;
            add.TabIndex = t;
        }

        private NumBox NewBox(double min, double max, int decimals, double step)
        {
            return new NumBox(min, max, decimals, step) { Font = T.Body };
        }

        private void StyleCheck(CheckBox c)
        {
            c.BackColor = Palette.Card;
            c.ForeColor = Palette.Text;
            // With mnemonics off, an ampersand in a device name shows as typed instead of
            // underlining the next letter.
            c.UseMnemonic = false;
            c.TextAlign = ContentAlignment.MiddleLeft;
            c.Font = T.Body;
        }

        // ------------------------------------------------------ layout

        private int RowHeight { get { return T.S(44); } }

        /// <summary>
        /// Text width plus room for the check glyph and padding.
        /// </summary>
        private int CheckWidth(string text)
        {
            return Ui.Measure(text, T.Body).Width + T.S(26);
        }

        private string UsbNoteText
        {
            get { return string.IsNullOrEmpty(usbNote) ? "Needed for the power bank advice" : usbNote; }
        }

        /// <summary>
        /// Skips the work while the theme object is unchanged. Flat buttons are skipped because
        /// Arrange gives them the theme through SetTheme.
        /// </summary>
        private void ApplyFonts()
        {
            if (object.ReferenceEquals(fontTheme, T)) return;
            fontTheme = T;
            foreach (Control c in Controls)
            {
                if (c is FlatButton) continue;
                c.Font = T.Body;
            }
            foreach (Row r in rows) r.Check.Height = T.S(28);
        }

        /// <summary>
        /// Uses the same Arrange pass as layout, so the measured height always equals the laid-out
        /// height.
        /// </summary>
        public override int MeasureHeight(int width)
        {
            return Arrange(width, false);
        }

        protected override void LayoutChildren()
        {
            // Returns early while the card has no width or before the constructor has created the
            // custom box.
            if (Width <= 0 || custom == null) return;
            ApplyFonts();
            Arrange(Width, true);
        }

        /// <summary>
        /// Walks down the card adding up heights. When apply is true it also places controls and
        /// stores the positions paint needs. The return value is the total height including bottom
        /// padding.
        /// </summary>
        private int Arrange(int width, bool apply)
        {
            // Content width never drops below 260 scaled pixels, even on a narrower card.
            int cw = Math.Max(T.S(260), width - Pad * 2);
            int y = Pad + TitleHeight;

            if (apply) yLabel = y;
            y += Ui.Measure("Ag", T.BodyBold).Height + T.S(10);

            // Falls back to 36 scaled pixels when there are no preset buttons.
            int ph = presets.Count > 0 ? presets[0].Height : T.S(36);
            int px = Pad;
            foreach (FlatButton b in presets)
            {
                if (apply) { b.SetTheme(T); b.Location = new Point(px, y); }
                px += b.Width + T.S(8);
            }

            int or = Ui.Measure("or", T.Body).Width;
            int hoursW = Ui.Measure("hours", T.Body).Width;
            int hbox = T.S(86);
            // The custom-hours group wraps below the presets when it would overflow. For example,
            // with presets ending at 400, "or" 14 wide and "hours" 40 wide: 400+10+14+10+86+8+40 =
            // 568, so it wraps when Pad+cw is under 568.
            bool wrap = px + T.S(10) + or + T.S(10) + hbox + T.S(8) + hoursW > Pad + cw;
            int cy = wrap ? y + ph + T.S(10) : y;
            int cx = wrap ? Pad : px + T.S(10);
            int cx2 = cx + or + T.S(10);
            if (apply)
            {
                custom.Width = hbox;
                custom.Location = new Point(cx2, cy + (ph - custom.Height) / 2);
                orX = cx2 - T.S(10) - or;
                hoursX = cx2 + hbox + T.S(8);
                customY = cy + (ph - Ui.Measure("Ag", T.Body).Height) / 2;
            }
            y = cy + ph + T.S(18);

            if (showUsb)
            {
                int rh = T.S(30);
                int cb = CheckWidth(usb.Text);
                int note = Ui.Measure(UsbNoteText, T.Small).Width;
                // When the checkbox, gap and note don't fit in one line, the note moves under the
                // checkbox, indented 20, and its line height is added below.
                bool wrapNote = cb + T.S(12) + note > cw;
                if (apply)
                {
                    usb.Visible = true;
                    usb.AutoSize = false;
                    usb.Size = new Size(cb, T.S(28));
                    usb.Location = new Point(Pad, y + (rh - usb.Height) / 2);
                    usbNoteX = wrapNote ? Pad + T.S(20) : Pad + cb + T.S(12);
                    usbNoteY = wrapNote ? y + rh : y + (rh - Ui.Measure("Ag", T.Small).Height) / 2;
                }
                y += rh + (wrapNote ? Ui.Measure("Ag", T.Small).Height + T.S(4) : 0) + T.S(12);
            }
            else if (apply)
                usb.Visible = false;

            // The local widths shadow the fields of the same names, hence the this. assignments.
            // Example at scale 1 with cw 600: boxW 78, nameW = 600 − 3×92 − 78 − 10 = 236. With cw
            // 900, boxW is 92 and nameW is clamped to 400.
            int boxW = cw < T.S(700) ? T.S(78) : T.S(92);
            int gap = T.S(14);
            int energyW = T.S(78);
            int nameW = Math.Max(T.S(150),
                Math.Min(T.S(400), cw - 3 * (boxW + gap) - energyW - T.S(10)));
            if (apply)
            {
                this.boxW = boxW;
                this.nameW = nameW;
                this.energyW = energyW;
                colAvg = Pad + nameW + gap;
                colPeak = colAvg + boxW + gap;
                colHours = colPeak + boxW + gap;
                colEnergy = colHours + boxW + gap;
                // The share bars start 18 scaled pixels past the energy column.
                barX = colEnergy + energyW + T.S(18);
                yHeader = y;
            }
            y += Ui.Measure("A", T.Label).Height + T.S(10);

            foreach (Row r in rows)
            {
                if (apply) PlaceRow(r, y);
                y += RowHeight;
            }
            if (apply) yTotal = y;
            // Reserves the 40 scaled pixels that PaintContent uses for the totals row.
            y += T.S(40);

            y += T.S(8);
            // The add row is at least 30 scaled pixels high, and the name box, watts box and
            // button are centred in it.
            int bh = Math.Max(add.Height, T.S(30));
            if (apply)
            {
                add.SetTheme(T);
                newName.Width = nameW;
                newName.Location = new Point(Pad, y + (bh - newName.Height) / 2);
                newWatts.Width = boxW;
                newWatts.Location = new Point(Pad + nameW + gap, y + (bh - newWatts.Height) / 2);
                add.Location = new Point(Pad + nameW + gap + boxW + gap, y + (bh - add.Height) / 2);
            }
            y += bh + T.S(16);

            if (apply) yNote = y;
            y += Ui.WrappedHeight(Note, T.Small, cw);

            return y + Pad;
        }

        /// <summary>
        /// Puts the checkbox and the three number boxes in their columns and right-aligns the
        /// remove button at the end of the name column.
        /// </summary>
        private void PlaceRow(Row r, int top)
        {
            r.Top = top;
            int rh = RowHeight;
            int chipW = 0;

            if (r.Remove != null)
            {
                r.Remove.SetTheme(T);
                r.Remove.Compact = true;
                r.Remove.Location = new Point(Pad + nameW - r.Remove.Width,
                    top + (rh - r.Remove.Height) / 2);
                // chipW reserves room for the remove button and the badge so the checkbox stops
                // before them.
                chipW += r.Remove.Width + T.S(6);
            }
            if (!string.IsNullOrEmpty(r.Device.Badge))
                chipW += Ui.ChipWidth(T, r.Device.Badge) + T.S(8);

            // Example: nameW 236, remove 28 wide plus 6, badge chip 50 plus 8, gives chipW 92, so
            // the checkbox is at most 144 wide. It never gets narrower than 60, even if that
            // overlaps the chips.
            r.Check.Size = new Size(Math.Max(T.S(60), Math.Min(CheckWidth(r.Check.Text),
                nameW - chipW)), T.S(28));
            r.Check.Location = new Point(Pad, top + (rh - r.Check.Height) / 2);

            NumBox[] boxes = { r.Watts, r.Peak, r.Hours };
            int[] xs = { colAvg, colPeak, colHours };
            for (int i = 0; i < boxes.Length; i++)
            {
                boxes[i].Width = boxW;
                boxes[i].Location = new Point(xs[i], top + (rh - boxes[i].Height) / 2);
            }
        }

        /// <summary>
        /// Draws the labels, column headers, per-row badge, energy and share bar, the totals row
        /// and the note, all at positions stored by the last apply pass of Arrange.
        /// </summary>
        protected override void PaintContent(Graphics g)
        {
            if (rows == null) return;
            int cw = Width - Pad * 2;

            Ui.TextFit(g, "How long must the power last?", T.BodyBold, Palette.Text, Pad, yLabel, cw);
            Ui.TextAt(g, "or", T.Body, Palette.Muted, orX, customY);
            Ui.TextAt(g, "hours", T.Body, Palette.Muted, hoursX, customY);
            if (showUsb)
                Ui.TextFit(g, UsbNoteText, T.Small, Palette.Muted, usbNoteX, usbNoteY,
                    Width - Pad - usbNoteX);

            // The box's right inset lines up header and total numbers with the digits inside the
            // boxes. The custom box stands in when there are no rows.
            int edge = rows.Count > 0 ? rows[0].Watts.RightInset : custom.RightInset;

            int lh = Ui.Measure("A", T.Label).Height;
            Ui.TextAt(g, "DEVICE", T.Label, Palette.Muted, Pad, yHeader);
            RightText(g, "AVG W", T.Label, Palette.Muted, colAvg + boxW - edge, yHeader);
            RightText(g, "PEAK W", T.Label, Palette.Muted, colPeak + boxW - edge, yHeader);
            RightText(g, "HOURS", T.Label, Palette.Muted, colHours + boxW - edge, yHeader);
            RightText(g, "ENERGY", T.Label, Palette.Muted, colEnergy + energyW, yHeader);
            int pw = Ui.Measure("100%", T.Small).Width;
            int barW = Width - Pad - pw - T.S(10) - barX;
            // Bars appear only if at least 50 scaled pixels remain after room for a "100%" label.
            bool showBars = barW >= T.S(50);
            if (showBars)
                Ui.TextAt(g, "SHARE OF ENERGY", T.Label, Palette.Muted, barX, yHeader);
            using (Pen line = new Pen(Palette.Border, 1))
                g.DrawLine(line, Pad, yHeader + lh + T.S(5), Width - Pad, yHeader + lh + T.S(5));

            // The energy total sums Wh over every row. It is used both for each row's share and
            // for the totals row.
            double total = rows.Sum(delegate(Row r) { return r.Device.Wh; });
            int textH = Ui.Measure("Ag", T.Body).Height;

            for (int i = 0; i < rows.Count; i++)
            {
                Row r = rows[i];
                Device d = r.Device;
                int rowTop = r.Top;
                int rowH = RowHeight;

                if (!string.IsNullOrEmpty(d.Badge))
                {
                    int chip = Ui.ChipWidth(T, d.Badge);
                    int badgeRight = r.Remove != null ? r.Remove.Left - T.S(6) : Pad + nameW;
                    // The badge sits just after the name text but no further right than the space
                    // before the remove button or the end of the name column.
                    int chipX = Math.Min(badgeRight - chip, r.Check.Right + T.S(4));
                    Ui.Chip(g, T, d.Badge, d.BadgeTone, chipX, rowTop + (rowH - Ui.ChipHeight(T)) / 2);
                }

                string energy = d.Active ? Txt.Wh(d.Wh) : "—";
                RightText(g, energy, d.Active ? T.BodyBold : T.Body,
                    d.Active ? Palette.Text : Palette.Faint,
                    colEnergy + energyW, rowTop + (rowH - textH) / 2);

                if (showBars)
                {
                    // With a zero total every share is 0, so the division is never by zero. Bar
                    // colours cycle through Palette.Series by row index.
                    double share = total > 0 ? d.Wh / total : 0;
                    float bh = T.F(8);
                    RectangleF br = new RectangleF(barX, rowTop + (rowH - bh) / 2f, barW, bh);
                    Ui.Bar(g, br, share, Palette.Series[i % Palette.Series.Length], Palette.Track);
                    if (d.Active)
                        RightText(g, Txt.Percent(share), T.Small, Palette.Muted,
                            Width - Pad, rowTop + (rowH - Ui.Measure("Ag", T.Small).Height) / 2);
                }

                using (Pen sep = new Pen(Palette.Track, 1))
                    g.DrawLine(sep, Pad, rowTop + rowH - 1, Width - Pad, rowTop + rowH - 1);
            }

            // Totals row.
            List<Device> active = rows.Select(delegate(Row r) { return r.Device; })
                .Where(delegate(Device d) { return d.Active; }).ToList();
            int ty = yTotal + (T.S(40) - textH) / 2;
            using (Pen line = new Pen(Palette.Border, 1))
                g.DrawLine(line, Pad, yTotal, Width - Pad, yTotal);

            string label = active.Count == 0 ? "Nothing switched on yet"
                : "Total of " + Fmt.Plural(active.Count, "device", "devices") + " switched on";
            Ui.TextFit(g, label, T.BodyBold, Palette.Text, Pad, ty, nameW);
            if (active.Count > 0)
            {
                // Watts and peak are summed over active devices. The hours column shows the
                // longest active runtime, not a sum.
                RightText(g, Txt.Num(active.Sum(delegate(Device d) { return d.Watts; })),
                    T.BodyBold, Palette.Text, colAvg + boxW - edge, ty);
                RightText(g, Txt.Num(active.Sum(delegate(Device d) { return d.Peak; })),
                    T.BodyBold, Palette.Text, colPeak + boxW - edge, ty);
                RightText(g, Txt.Num(active.Max(delegate(Device d) { return d.Hours; })),
                    T.BodyBold, Palette.Text, colHours + boxW - edge, ty);
                RightText(g, Txt.Wh(total), T.BodyBold, Palette.Text,
                    colEnergy + energyW, ty);
                if (showBars)
                    Ui.TextFit(g, "÷ 0.85 conversion loss = " + Txt.Wh(total / Planner.Efficiency) + " needed", T.Small,
                        Palette.Muted, barX, ty + T.S(2), Width - Pad - barX);
            }

            int nh = Ui.WrappedHeight(Note, T.Small, cw);
            Ui.Wrapped(g, Note, T.Small, Palette.Muted, new Rectangle(Pad, yNote, cw, nh));
        }

        /// <summary>
        /// Right-aligns by measuring the ink width and starting that far left of the right edge.
        /// </summary>
        private static void RightText(Graphics g, string text, Font font, Color color,
                                      int right, int y)
        {
            Ui.TextAt(g, text, font, color, right - Ink.Width(g, text, font), y);
        }
    }
}
