/*
 * Turns hardware name strings into rough power-draw estimates in watts. ClassifyCpu and
 * ClassifyGpu run a name through ordered regex and substring rules and return a class record,
 * where the first matching rule wins. Desktop and Laptop pass a MachineInfo's CPU name and a list
 * of adapter names through those classifiers and build typical and peak entries for each part.
 * Desktop then scales the part sum by PsuEfficiency to get wall power, while Laptop adds its
 * figures directly. ShortCpu and ShortGpu make display labels, and MonitorWatts is a separate
 * size-to-watts step table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using LanmeLio.Kit;

namespace LanmeLio.PowerPlanner
{
    static class Estimator
    {
        /// <summary>
        /// Used by the CPU patterns and ShortCpu; ClassifyGpu lowercases its input instead and
        /// passes no options.
        /// </summary>
        const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        // --------------------- CPU ---------------------
        public static CpuClass ClassifyCpu(string name)
        {
            // A null name becomes empty, matches nothing and falls through to the default record.
            // Only these exact casings of the markers are removed, so "Intel(R) Core(TM) i7"
            // becomes "Intel Core i7".
            string n = (name ?? "").Replace("(R)", "").Replace("(TM)", "").Replace("(tm)", "");
            // Tdp 0 means unrecognised; Desktop then substitutes 65 W and Laptop substitutes 25 W.
            CpuClass d = new CpuClass { Tdp = 0, Boost = 1.3, Mobile = false };

            if (Regex.IsMatch(n, @"Snapdragon|Qualcomm|Microsoft SQ", I)) { d.Tdp = 23; d.Boost = 1.5; d.Mobile = true; return d; }

            // "Ultra 7 258V" / "Core Ultra 7 155H"
            var m = Regex.Match(n, @"Ultra\s*[3579]\s+(\d{3})([A-Z]{0,2})\b", I);
            if (m.Success)
            {
                // The suffix is at most two letters. For example, "Core Ultra 7 155H" gives "H",
                // which is 28 W and mobile, "285K" gives 125 W, and no suffix gives 65 W desktop.
                string suf = m.Groups[2].Value.ToUpperInvariant();
                d.Boost = 2.0;
                if (suf.StartsWith("K")) d.Tdp = 125;
                else if (suf == "T")  d.Tdp = 35;
                else if (suf == "HX") { d.Tdp = 55; d.Mobile = true; }
                else if (suf == "H")  { d.Tdp = 28; d.Mobile = true; }
                else if (suf == "U")  { d.Tdp = 15; d.Mobile = true; d.Boost = 2.5; }
                else if (suf == "V")  { d.Tdp = 17; d.Mobile = true; }
                else d.Tdp = 65;
                return d;
            }
            // "i7-12700K" / "Core i5 1135G7"
            m = Regex.Match(n, @"\bi[3579][\s-]+(\d{4,5})([A-Z]{0,2}\d?)\b", I);
            if (m.Success)
            {
                string model = m.Groups[1].Value;
                string suf = m.Groups[2].Value.ToUpperInvariant();
                // Five-digit models take two digits, so "12700" is generation 12. Four-digit
                // models starting with 1 and followed by U, P, G or Y also take two, so "1135G7"
                // is 11. Otherwise the first digit is used, so "8700K" is 8.
                int gen = model.Length == 5 ? int.Parse(model.Substring(0, 2))
                        : (model[0] == '1' && suf.Length > 0 && "UPGY".IndexOf(suf[0]) >= 0) ? int.Parse(model.Substring(0, 2))
                        : model[0] - '0';
                bool hiGen = gen >= 10;
                // Order matters: HX is tested before the general StartsWith("H"). A suffix like
                // "G7" reaches the 15 W mobile branch.
                if (suf.StartsWith("K")) { d.Tdp = hiGen ? 125 : 95; d.Boost = hiGen ? 2.0 : 1.2; }
                else if (suf == "X" || suf == "XE") { d.Tdp = 140; d.Boost = 1.3; }
                else if (suf == "T")  { d.Tdp = 35; d.Boost = hiGen ? 2.0 : 1.2; }
                else if (suf == "HX") { d.Tdp = 55; d.Boost = 2.5; d.Mobile = true; }
                else if (suf.StartsWith("H") || suf == "MQ" || suf == "QM") { d.Tdp = 45; d.Boost = 2.0; d.Mobile = true; }
                else if (suf == "P")  { d.Tdp = 28; d.Boost = 2.3; d.Mobile = true; }
                else if (suf == "U" || (suf.Length == 2 && suf[0] == 'G' && char.IsDigit(suf[1]))) { d.Tdp = 15; d.Boost = 2.5; d.Mobile = true; }
                else if (suf == "Y")  { d.Tdp = 7; d.Boost = 2.5; d.Mobile = true; }
                else if (suf == "M")  { d.Tdp = 35; d.Boost = 1.3; d.Mobile = true; }
                else { d.Tdp = 65; d.Boost = hiGen ? 2.0 : 1.2; }
                return d;
            }
            // These fallbacks run only when no Intel model pattern matched, and the first hit
            // returns.
            if (Regex.IsMatch(n, @"\bN\d{3,4}\b", I)) { d.Tdp = 6; d.Boost = 2.0; d.Mobile = true; return d; }
            if (Regex.IsMatch(n, @"\bJ\d{4}\b", I)) { d.Tdp = 10; d.Boost = 1.5; return d; }
            if (Regex.IsMatch(n, @"\bZ\d{4}\b", I)) { d.Tdp = 4; d.Boost = 1.5; d.Mobile = true; return d; }
            if (Regex.IsMatch(n, @"\bG\d{4}[A-Z]?\b", I)) { d.Tdp = 58; d.Boost = 1.2; return d; }
            // Catches any bare four- or five-digit number ending in U that the earlier patterns
            // missed.
            if (Regex.IsMatch(n, @"\b\d{4,5}U\b", I)) { d.Tdp = 15; d.Boost = 2.0; d.Mobile = true; return d; }
            if (Regex.IsMatch(n, @"Xeon", I)) { d.Tdp = Regex.IsMatch(n, @"Xeon\s+W", I) ? 125 : 105; d.Boost = 1.3; return d; }
            if (Regex.IsMatch(n, @"Threadripper", I)) { d.Tdp = 280; d.Boost = 1.35; return d; }
            // Tested before the generic Ryzen pattern. A captured "HX" group gives 55 W, otherwise
            // 28 W.
            if ((m = Regex.Match(n, @"Ryzen\s+AI\s+(?:MAX\+?\s+)?(?:\d+\s+)?(?:PRO\s+)?(HX\s+)?\d{3}", I)).Success)
            { d.Mobile = true; d.Tdp = m.Groups[1].Length > 0 ? 55 : 28; d.Boost = 1.4; return d; }
            // Ryzen "7 7700X", "5 5600GT", "9 7940HS"
            if ((m = Regex.Match(n, @"Ryzen\s+\d\s+(?:PRO\s+)?(\d{4})([A-Z0-9]{0,4})\b", I)).Success)
            {
                int model = int.Parse(m.Groups[1].Value);
                string suf = m.Groups[2].Value.ToUpperInvariant();
                d.Boost = 1.35;
                // HX and HS are tested before plain H so they aren't absorbed by it.
                if (suf.StartsWith("HX")) { d.Tdp = 55; d.Mobile = true; d.Boost = 1.4; }
                else if (suf.StartsWith("HS")) { d.Tdp = 35; d.Mobile = true; d.Boost = 1.4; }
                else if (suf.StartsWith("H")) { d.Tdp = 45; d.Mobile = true; d.Boost = 1.4; }
                else if (suf.StartsWith("U")) { d.Tdp = 15; d.Mobile = true; d.Boost = 2.0; }
                else if (suf == "GE" || suf == "E") { d.Tdp = 35; }
                else if (suf.StartsWith("X")) d.Tdp = (model / 1000 >= 7 && (model / 100 % 10) >= 9) ? 170 : 105;
                else d.Tdp = 65;
                return d;
            }
            if (Regex.IsMatch(n, @"\bFX-", I)) { d.Tdp = 125; d.Boost = 1.1; return d; }
            if (Regex.IsMatch(n, @"Athlon", I)) { d.Tdp = 35; d.Boost = 1.2; return d; }
            // Unmatched names keep Tdp 0 and the default boost of 1.3.
            return d;
        }

        // --------------------- GPU ---------------------
        // "short key" -> TGP watts. Ordered so "rtx 4070 ti" matches before "rtx 4070".
        static readonly KeyValuePair<string, int>[] GpuTable = BuildGpuTable(

          "rtx 5090",575,"rtx 5080",360,"rtx 5070 ti",300,"rtx 5070",250,"rtx 5060 ti",180,"rtx 5060",145,"rtx 5050",130,
          "rtx 4090",450,"rtx 4080",320,"rtx 4070 ti",285,"rtx 4070 super",220,"rtx 4070",200,"rtx 4060 ti",160,"rtx 4060",115,
          "rtx 3090 ti",450,"rtx 3090",350,"rtx 3080 ti",350,"rtx 3080",320,"rtx 3070 ti",290,"rtx 3070",220,"rtx 3060 ti",200,"rtx 3060",170,"rtx 3050",130,
          "rtx 2080 ti",250,"rtx 2080 super",250,"rtx 2080",215,"rtx 2070 super",215,"rtx 2070",175,"rtx 2060 super",175,"rtx 2060",160,
          "gtx 1660 ti",120,"gtx 1660 super",125,"gtx 1660",120,"gtx 1650 super",100,"gtx 1650",75,"gtx 1630",75,
          "gtx 1080 ti",250,"gtx 1080",180,"gtx 1070 ti",180,"gtx 1070",150,"gtx 1060",120,"gtx 1050",75,
          "gtx 980 ti",250,"gtx 980",165,"gtx 970",145,"gtx 960",120,"gtx 950",90,"gtx 750",60,
          "gt 1030",30,"gt 730",38,"gt 710",19,"titan",250,"rtx a6000",300,"rtx a5000",230,"rtx a4000",140,"rtx a2000",70,"quadro",100,
          "rx 9070 xt",304,"rx 9070",220,"rx 9060 xt",160,"rx 7900 xtx",355,"rx 7900 xt",315,"rx 7900 gre",260,"rx 7800 xt",263,"rx 7700 xt",245,"rx 7600 xt",190,"rx 7600",165,
          "rx 6950 xt",335,"rx 6900 xt",300,"rx 6800 xt",300,"rx 6800",250,"rx 6750 xt",250,"rx 6700 xt",230,"rx 6700",175,"rx 6650 xt",180,"rx 6600 xt",160,"rx 6600",132,"rx 6500 xt",107,"rx 6400",53,
          "rx 5700 xt",225,"rx 5700",180,"rx 5600 xt",150,"rx 5500 xt",130,"rx 590",225,"rx 580",185,"rx 570",150,"rx 560",75,"rx 550",50,"vega 64",295,"vega 56",210,"radeon vii",300,
          "arc a770",225,"arc a750",225,"arc a580",185,"arc a380",75,"arc b580",190,"arc b570",150);

        /// <summary>
        /// Rules run in order: ignore virtual or remote adapters, then detect integrated parts,
        /// then mobile tiers, then the GpuTable lookup. GpuTable is scanned linearly and the first
        /// key contained in the name wins, so "rtx 4070 super" hits its own entry before "rtx
        /// 4070".
        /// </summary>
        public static GpuClass ClassifyGpu(string raw)
        {
            GpuClass d = new GpuClass();
            // Trademark markers become spaces and runs of whitespace collapse to one, so "RTX
            // 4070(TM) Ti" still contains the key "rtx 4070 ti".
            string n = (raw ?? "").ToLowerInvariant().Replace("(r)", " ").Replace("(tm)", " ");
            n = Regex.Replace(n, @"\s+", " ").Trim();
            // Ignored adapters are skipped by both Desktop and Laptop.
            if (n.Length == 0 || Regex.IsMatch(n, @"basic display|basic render|vmware|virtualbox|hyper-v|parsec|citrix|remote|virtual|indirect|idd|spacedesk|displaylink|mirror|standard vga|qxl|red hat|cirrus|matrox"))
            { d.Ignore = true; return d; }

            // Intel iGPUs: "Intel(R) Iris(R) Xe Graphics" is the integrated class
            if (n.Contains("intel") && !Regex.IsMatch(n, @"arc (a|b)\d{3}")) { d.Integrated = true; return d; }
            // Qualcomm Adreno
            if (n.Contains("adreno") || n.Contains("qualcomm")) { d.Integrated = true; return d; }
            // AMD iGPU: "Radeon Graphics", "Radeon 780M", "Radeon 610M", "Radeon R7 Graphics", "Vega 8"
            if (Regex.IsMatch(n, @"radeon( \(tm\))? graphics|vega \d+ graphics|radeon \d{3}m\b|radeon r\d graphics|radeon (hd|r\d) ?\d{4}g\b"))
            { d.Integrated = true; return d; }
            // Radeon names left over without a discrete marker such as rx, pro, vega 56/64 or an
            // R5/R7/R9 model are treated as integrated.
            if (n.Contains("radeon") && !Regex.IsMatch(n, @"\brx\b|\bpro\b|vega (56|64)|radeon vii|\bhd \d{4}\b|\br[579] \d{3}"))
            { d.Integrated = true; return d; }

            // A mobile card skips the table and gets a tier-based TGP.
            d.Mobile = Regex.IsMatch(n, @"laptop|max-q|mobile|\bmx ?\d{3}\b|geforce mx|rx \d{4}m\b|rx \d{4}s\b|arc a\d{3}m\b");

            if (d.Mobile)
            {
                // Mobile TGP from the tier digit of the model number
                Match lm = Regex.Match(n, @"(rtx|gtx) ?(\d{2})(\d)0");
                // "mx" is tested first, then any GTX. An RTX tier digit comes from the third model
                // digit: "rtx 4070 laptop" captures 7 and gives 115 W, 8 or 9 gives 150 W, 6 gives
                // 100 W, and lower tiers give 80 W.
                if (n.Contains("mx")) d.Tgp = 25;
                else if (lm.Success && lm.Groups[1].Value == "gtx") d.Tgp = 60;
                else if (lm.Success) { int tier = int.Parse(lm.Groups[3].Value); d.Tgp = tier >= 8 ? 150 : tier == 7 ? 115 : tier == 6 ? 100 : 80; }
                else if (n.Contains("radeon")) d.Tgp = 100;
                else if (n.Contains("arc")) d.Tgp = 60;
                else d.Tgp = 80;
                return d;
            }
            foreach (var kv in GpuTable)
                if (n.Contains(kv.Key)) { d.Tgp = kv.Value; return d; }

            // Unknown discrete card: pick a safe middle value
            if (n.Contains("nvidia") || n.Contains("geforce") || n.Contains("quadro") || n.Contains("radeon") || n.Contains("arc"))
                d.Tgp = 150;
            else d.Ignore = true;
            return d;
        }

        static KeyValuePair<string, int>[] BuildGpuTable(params object[] pairs)
        {
            var list = new List<KeyValuePair<string, int>>();
            // Reads the arguments in twos, and an odd trailing element is dropped. The casts throw
            // if a key isn't a string or a value isn't a boxed int.
            for (int i = 0; i + 1 < pairs.Length; i += 2)
                list.Add(new KeyValuePair<string, int>((string)pairs[i], (int)pairs[i + 1]));
            return list.ToArray();
        }

        // --------------------- Monitor ---------------------
        public static double MonitorWatts(double inches)
        {
            // These are step thresholds with the upper bound exclusive: 24.5 inches gives 25 W and
            // 27 inches also gives 25 W.
            if (inches < 20.0) return 15;
            if (inches < 24.5) return 20;
            if (inches < 28.5) return 25;
            if (inches < 33.0) return 35;
            if (inches < 40.0) return 45;
            return 60;
        }

        // --------------------- Descriptions ---------------------
        public static string ShortCpu(string name)
        {
            // Returns null rather than empty so callers can supply a label with ??.
            if (string.IsNullOrEmpty(name)) return null;
            // Example: "Intel(R) Core(TM) i7-8700 CPU @ 3.20GHz" loses the clock tail, then the
            // markers and " CPU", ending as "Intel Core i7-8700".
            string s = Regex.Replace(name, @"\s*@.*$", "");
            // Drops trailing "8-Core" or "with Radeon …" text together with an optional
            // "Processor".
            s = Regex.Replace(s, @"\s+(\d+-Core|with Radeon.*|w/ Radeon.*)\s*(Processor)?\s*$", "", I);
            s = Regex.Replace(s, @"\s+Processor\s*$", "", I);
            s = s.Replace("(R)", "").Replace("(TM)", "").Replace("(tm)", "").Replace(" CPU", "");
            return Regex.Replace(s, @"\s+", " ").Trim();
        }

        public static string ShortGpu(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string s = name.Replace("(R)", "").Replace("(TM)", "").Replace("(tm)", "");
            return Regex.Replace(s, @"\s+", " ").Trim();
        }

        // --------------------- PC estimate ---------------------
        public const double PsuEfficiency = 0.88;

        public static PcEstimate Desktop(MachineInfo m, IList<string> gpus)
        {
            PcEstimate pc = new PcEstimate();
            CpuClass c = ClassifyCpu(m.CpuName);
            // An unrecognised CPU assumes 65 W and, just below, a 1.5 boost instead of the
            // record's default.
            double tdp = c.Tdp > 0 ? c.Tdp : 65;

            PartEstimate ce = new PartEstimate();
            ce.Part = "Processor";
            ce.Name = ShortCpu(m.CpuName) ?? "Unknown processor";
            ce.ClassText = c.Tdp > 0 ? Txt.Num(tdp) + " W TDP class" : "unknown model, assuming 65 W";
            // Example: an i7-12700K gives tdp 125 and boost 2.0, which makes typical max(6, 27.5)
            // = 27.5 and peak 250.
            if (c.Mobile) { ce.Typical = Math.Max(4, tdp * 0.35); ce.Peak = tdp * c.Boost; }
            else { ce.Typical = Math.Max(6, tdp * 0.22); ce.Peak = tdp * (c.Tdp > 0 ? c.Boost : 1.5); }
            pc.Parts.Add(ce);

            string igpu = null;
            foreach (string g in gpus)
            {
                GpuClass gc = ClassifyGpu(g);
                if (gc.Ignore) continue;
                // Only the first integrated adapter's label is kept; integrated graphics add no
                // watts of their own.
                if (gc.Integrated) { if (igpu == null) igpu = ShortGpu(g); continue; }
                PartEstimate gp = new PartEstimate();
                gp.Part = "Graphics";
                gp.Name = ShortGpu(g);
                gp.ClassText = Txt.Num(gc.Tgp) + " W board power";
                // Typical draw is 12% of board power with an 8 W floor, so a 200 W card gives 24.
                gp.Typical = Math.Max(8, gc.Tgp * 0.12);
                gp.Peak = gc.Tgp;
                pc.Parts.Add(gp);
            }
            // Without a discrete card, a labelled graphics entry is added and no wattage is set on
            // it.
            if (!pc.Parts.Any(p => p.Part == "Graphics"))
            {
                PartEstimate gp = new PartEstimate();
                gp.Part = "Graphics";
                gp.Name = igpu ?? "Integrated graphics";
                gp.ClassText = "built into the processor";
                pc.Parts.Add(gp);
            }

            // Board draw scales with installed RAM. A 32 GB desktop gives 22 + 6.4 = 28.4 typical
            // and 45.44 peak; a RAM size of 0 leaves just the base.
            double ramGb = m.TotalRamBytes / 1024.0 / 1024.0 / 1024.0;
            PartEstimate board = new PartEstimate();
            board.Part = "Board";
            board.Name = "Motherboard, " + (m.TotalRamBytes > 0 ? Fmt.Memory(m.TotalRamBytes) + " RAM, " : "memory, ") + "drives, fans";
            board.Typical = c.Mobile ? 6 + 0.1 * ramGb : 22 + 0.2 * ramGb;
            board.Peak = board.Typical * 1.6;
            board.ClassText = "typical for a " + (c.Mobile ? "mini PC" : "desktop");
            pc.Parts.Add(board);

            double sumT = pc.Parts.Sum(p => p.Typical), sumP = pc.Parts.Sum(p => p.Peak);
            // Part sums are divided by PSU efficiency to get wall draw. For example, a 440 W part
            // sum gives 500 W at the wall.
            double wallT = sumT / PsuEfficiency, wallP = sumP / PsuEfficiency;
            pc.Typical = Math.Round(wallT);
            // Peak rounds up to the next 10 W. The epsilon keeps an exact multiple such as
            // 500.0000001 from jumping to 510.
            pc.Peak = Math.Ceiling(wallP / 10.0 - 1e-9) * 10;
            // Losses are measured against the rounded wall figures, so they also absorb the
            // rounding.
            pc.LossTypical = pc.Typical - sumT;
            pc.LossPeak = pc.Peak - sumP;
            return pc;
        }

        public static PcEstimate Laptop(MachineInfo m, IList<string> gpus)
        {
            PcEstimate pc = new PcEstimate();
            CpuClass c = ClassifyCpu(m.CpuName);
            // An unknown CPU assumes 25 W with boost 2.0, and a known boost is capped at 2.5.
            double tdp = c.Tdp > 0 ? c.Tdp : 25;
            double boost = c.Tdp > 0 ? Math.Min(c.Boost, 2.5) : 2.0;
            // Example: a 1135G7 gives tdp 15 and boost 2.5, so typical 4 + 5.25 = 9.25 and peak 8
            // + 37.5 = 45.5.
            double typ = 4 + tdp * 0.35, peak = 8 + tdp * boost;
            PartEstimate ce = new PartEstimate();
            ce.Part = "Processor";
            ce.Name = ShortCpu(m.CpuName) ?? "Unknown processor";
            ce.ClassText = c.Tdp > 0 ? Txt.Num(tdp) + " W class" : "unknown model";
            ce.Typical = typ; ce.Peak = peak;
            pc.Parts.Add(ce);
            foreach (string g in gpus)
            {
                GpuClass gc = ClassifyGpu(g);
                // Integrated adapters are skipped entirely here, with no placeholder entry.
                if (gc.Ignore || gc.Integrated) continue;
                // A card not flagged mobile is capped at 150 W.
                double limit = gc.Mobile ? gc.Tgp : Math.Min(gc.Tgp, 150);
                PartEstimate gp = new PartEstimate();
                gp.Part = "Graphics";
                gp.Name = ShortGpu(g);
                gp.ClassText = Txt.Num(limit) + " W class";
                gp.Typical = 2; gp.Peak = limit;
                pc.Parts.Add(gp);
                // The totals are accumulated directly, with no PSU efficiency step, and the Loss
                // fields stay unset.
                typ += 2; peak += limit;
            }
            pc.Typical = Math.Round(typ, 1);
            // Peak rounds up to a whole watt, and the epsilon again protects exact values from
            // float error.
            pc.Peak = Math.Ceiling(peak - 1e-9);
            return pc;
        }
    }
}
