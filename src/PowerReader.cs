/*
 * Gathers a one-off hardware snapshot and repeatable battery samples from WMI and the Windows
 * Forms power status, returning canned values instead whenever Simulation is on. Collect decides
 * laptop versus desktop from chassis data first and battery evidence second. It then reads a UPS
 * only for non-laptops, and either panel sizes for desktops or a USB-C power hint for laptops.
 * ReadSample sums every battery row and scales milli-units to whole watts and watt-hours, and
 * Collect calls it for the first sample. The helpers turn sentinel or implausible readings into
 * null so that unknown values are never mistaken for zero.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.PowerPlanner {
    internal static class PowerReader {
        const string RootWmi = @"root\wmi";
        /// <summary>
        /// Readings equal to these sentinels are dropped as unknown rather than used as numbers.
        /// </summary>
        const long UnknownRate = 0x80000000L;
        const long UnknownCapacity = 0xFFFFFFFFL;
        const long UnknownRunTime = 71582788L;

        public static Hardware Collect() {
            if (Simulation.On) { return Simulation.Hardware(); }
            var h = new Hardware();
            h.Machine = MachineInfo.Collect(); h.IsVm = h.Machine.IsVirtualMachine;

            // Chassis type outranks the presence of a battery: a laptop with a dead pack is still a laptop, and a
            // desktop whose UPS driver came along for the ride is still a desktop.
            var computer = Wmi.First("SELECT PCSystemType FROM Win32_ComputerSystem");
            long type = Wmi.Long(computer, "PCSystemType") ?? 0;
            var chassis = Wmi.First("SELECT ChassisTypes FROM Win32_SystemEnclosure");
            long[] types = Wmi.Longs(chassis, "ChassisTypes");
            long[] portable = { 8, 9, 10, 11, 12, 14, 18, 21, 30, 31, 32 };
            // True when any enclosure chassis type is in the portable list, or when PCSystemType
            // is 2.
            bool chassisSaysPortable = Array.Exists(types, c => Array.Exists(portable, p => p == c)) || type == 2;

            h.First = ReadSample();
            // The first sample doubles as battery detection: any BatteryStatus row counts, even
            // one whose readings were all unknown.
            h.HasBatteryStatus = h.First.Found;
            if (h.HasBatteryStatus) {
                // Capacities are summed over all packs; FullWh stays null when no pack reports a
                // valid figure, and then a battery alone cannot make the machine a laptop.
                h.FullWh = SumCapacity(Wmi.Query(RootWmi, "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity"), "FullChargedCapacity");
                var statics = Wmi.Query(RootWmi, "SELECT DesignedCapacity, DeviceName FROM BatteryStaticData");
                h.DesignWh = SumCapacity(statics, "DesignedCapacity");
                // Only the first pack's device name is used for the part number.
                if (statics.Count > 0) { h.BatteryPartNumber = PartNumber(Wmi.Str(statics[0], "DeviceName")); }
            }
            // Precedence: the chassis says what this machine is. Without a telling chassis, a battery with a known
            // full-charge capacity is taken as evidence of a portable.
            h.IsLaptop = chassisSaysPortable
                      || ((type == 0 || type == 2) && h.HasBatteryStatus && h.FullWh.HasValue);

            // A desktop with a battery is a UPS.
            var ups = Wmi.Query(@"root\cimv2", "SELECT Name, EstimatedChargeRemaining, EstimatedRunTime FROM Win32_Battery");
            // A non-laptop with any Win32_Battery row is treated as having a UPS; laptops skip
            // this so their own battery is not reported as one.
            if (!h.IsLaptop && ups.Count > 0) {
                var u = ups[0];
                h.UpsName = Fmt.Short(Wmi.Str(u, "Name") ?? "UPS", 40);
                long? pct = Wmi.Long(u, "EstimatedChargeRemaining");
                // An out-of-range percentage leaves UpsPercent unset.
                if (pct.HasValue && pct.Value >= 0 && pct.Value <= 100) { h.UpsPercent = (int)pct.Value; }
                // Runtime must also be below the unknown sentinel and under 10000 minutes,
                // otherwise UpsMinutes stays unset.
                long? run = Wmi.Long(u, "EstimatedRunTime");
                // 0 means not known, not empty.
                if (run.HasValue && run.Value > 0 && run.Value < UnknownRunTime && run.Value < 10000) { h.UpsMinutes = (int)run.Value; }
            }

            foreach (var g in Wmi.Query("SELECT Name FROM Win32_VideoController")) {
                string n = Wmi.Str(g, "Name"); if (!string.IsNullOrEmpty(n)) { h.Gpus.Add(n); }
            }
            h.Monitors = Screen.AllScreens.Length;
            // Panel power scales with area, so when the platform will say how big each panel is physically the display
            // draw follows the displays actually attached rather than a guess at how many are there.
            if (!h.IsLaptop) {
                var inches = new List<double>();
                foreach (var m in Wmi.Query(RootWmi, "SELECT Active, MaxHorizontalImageSize, MaxVerticalImageSize FROM WmiMonitorBasicDisplayParams")) {
                    bool? on = Wmi.Bool(m, "Active");
                    long wcm = Wmi.Long(m, "MaxHorizontalImageSize") ?? 0;
                    long hcm = Wmi.Long(m, "MaxVerticalImageSize") ?? 0;
                    // Sizes are in centimetres: a 60 by 34 panel has a diagonal of about 68.96 cm,
                    // or 27.15 inches. Inactive panels are skipped, but a missing Active flag
                    // counts as active.
                    if ((on ?? true) && wcm > 0 && hcm > 0) { inches.Add(Math.Sqrt(wcm * wcm + hcm * hcm) / 2.54); }
                }
                // Watts are set only when every screen has a measured panel, otherwise
                // MonitorWatts stays unset. Each panel's figure comes from Estimator.MonitorWatts,
                // and the average is rounded to whole watts.
                if (inches.Count > 0 && inches.Count == h.Monitors) {
                    h.MonitorWatts = Math.Round(inches.Average(s => Estimator.MonitorWatts(s)));
                }
            } else {
                // A UCSI device on a laptop means its USB-C port is a Power Delivery port.
                h.UsbCPower = Wmi.Query("SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%UCSI%'").Count > 0;
            }
            return h;
        }

        public static Sample ReadSample() {
            if (Simulation.On) { return Simulation.ReadSample(); }
            var s = new Sample(); s.Time = DateTime.UtcNow;
            var rows = Wmi.Query(RootWmi, "SELECT PowerOnline, Charging, DischargeRate, ChargeRate, RemainingCapacity FROM BatteryStatus");
            s.Found = rows.Count > 0;
            bool? online = null; long discharge = 0, charge = 0, remaining = 0; bool haveD = false, haveC = false, haveR = false;
            foreach (var x in rows) {
                bool? on = Wmi.Bool(x, "PowerOnline");
                // Power counts as online if any battery row says so; rows without the flag do not
                // vote.
                if (on.HasValue) { online = (online ?? false) || on.Value; }
                if (Wmi.Bool(x, "Charging") == true) { s.Charging = true; }
                // Rates and capacity are summed across packs; the have flags keep an all-unknown
                // reading null rather than zero.
                long? d = ValidRate(Wmi.Long(x, "DischargeRate")); if (d.HasValue) { discharge += d.Value; haveD = true; }
                long? c = ValidRate(Wmi.Long(x, "ChargeRate")); if (c.HasValue) { charge += c.Value; haveC = true; }
                long? r = ValidCapacity(Wmi.Long(x, "RemainingCapacity")); if (r.HasValue) { remaining += r.Value; haveR = true; }
            }
            // Milli-units become whole units: a discharge of 12500 gives 12.5 W.
            if (haveD) { s.DischargeW = discharge / 1000.0; }
            if (haveC) { s.ChargeW = charge / 1000.0; }
            if (haveR) { s.RemainingWh = remaining / 1000.0; }
            // Failures reading the power status are swallowed, leaving Percent and WindowsSeconds
            // unset and the WMI values as they were.
            try {
                var ps = SystemInformation.PowerStatus;
                // The Windows line status is used only when no battery row gave one.
                if (!online.HasValue && ps.PowerLineStatus != PowerLineStatus.Unknown) { online = ps.PowerLineStatus == PowerLineStatus.Online; }
                float pct = ps.BatteryLifePercent;                       // 0..1 or >1 if unknown
                // Percent is recorded only when a battery was found; for example 0.87 becomes 87.
                if (s.Found && pct >= 0 && pct <= 1) { s.Percent = (int)Math.Round(pct * 100); }
                // BatteryLifeRemaining is what Windows itself projects.
                if (ps.BatteryLifeRemaining > 0) { s.WindowsSeconds = ps.BatteryLifeRemaining; }
            } catch (InvalidOperationException) {
            } catch (Win32Exception) { }
            // With no answer from either source, the machine is reported as not on AC.
            s.OnAc = online ?? false;
            return s;
        }

        public static string PartNumber(string deviceName) {
            if (string.IsNullOrWhiteSpace(deviceName)) { return null; }
            // Strips one leading vendor word from a fixed list, case-insensitively, before testing
            // the rest.
            string s = Regex.Replace(deviceName.Trim(), @"^(DELL|LENOVO|HP|HEWLETT-PACKARD|ASUS|ACER|SAMSUNG|TOSHIBA|SONY|LGC|SMP|SANYO|SIMPLO|PANASONIC)\s+", "", RegexOptions.IgnoreCase);
            // The rest must be 5 to 16 letters, digits or hyphens, start with a letter or digit,
            // and contain at least one digit and one letter. For example, "ACER ab12c-3" yields
            // "AB12C-3", and anything that fails gives null.
            if (!Regex.IsMatch(s, @"^[A-Z0-9][A-Z0-9-]{4,15}$", RegexOptions.IgnoreCase)) { return null; }
            if (!Regex.IsMatch(s, @"\d") || !Regex.IsMatch(s, @"[A-Z]", RegexOptions.IgnoreCase)) { return null; }
            return s.ToUpperInvariant();
        }

        static double? SumCapacity(List<Dictionary<string, object>> rows, string key) {
            long total = 0; bool any = false;
            foreach (var r in rows) { long? v = ValidCapacity(Wmi.Long(r, key)); if (v.HasValue) { total += v.Value; any = true; } }
            // Null rather than 0 when no row was valid, so callers can tell missing from empty;
            // rows of 45000 and 22000 give 67.0.
            return any ? total / 1000.0 : (double?)null;
        }
        /// <summary>
        /// Accepts only positive values up to 10000000 that are not the unknown sentinel.
        /// </summary>
        static long? ValidCapacity(long? v) { return (v.HasValue && v.Value > 0 && v.Value != UnknownCapacity && v.Value <= 10000000) ? v : (long?)null; }
        /// <summary>
        /// Both the unsigned and the signed form of the unknown sentinel are rejected. The sign is
        /// dropped so rates come out positive, with -12000 giving 12000, and anything above 500000
        /// is discarded.
        /// </summary>
        static long? ValidRate(long? v) { if (!v.HasValue || v.Value == UnknownRate || v.Value == int.MinValue) { return null; } long a = Math.Abs(v.Value); return a > 500000 ? (long?)null : a; }
    }
}
