using System;
using System.Text.RegularExpressions;

namespace LanmeLio.Kit
{
    /// <summary>
    /// What the PC is: processor, memory, maker and model. It reads no serial number, user or
    /// computer name, as the privacy text promises.
    /// </summary>
    internal sealed class MachineInfo
    {
        public string CpuName { get; set; }
        public long TotalRamBytes { get; set; }
        /// <summary>The manufacturer as people say it ("Dell", not "Dell Inc."), or null.</summary>
        public string Maker { get; set; }
        /// <summary>A model name a person would recognise, or null.</summary>
        public string FriendlyModel { get; set; }
        public bool IsVirtualMachine { get; set; }

        /// <summary>Maker and model, without the maker twice when the model already starts with it.</summary>
        public string DisplayName
        {
            get
            {
                if (FriendlyModel == null) return Maker;
                if (Maker == null || FriendlyModel.StartsWith(Maker + " ", StringComparison.OrdinalIgnoreCase)) return FriendlyModel;
                return Maker + " " + FriendlyModel;
            }
        }

        public static MachineInfo Collect()
        {
            var m = new MachineInfo();
            // WMI pads processor names with spaces.
            string cpu = Wmi.Str(Wmi.First("SELECT Name FROM Win32_Processor"), "Name");
            m.CpuName = cpu == null ? null : cpu.Trim();
            var cs = Wmi.First("SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem");
            m.TotalRamBytes = Wmi.Long(cs, "TotalPhysicalMemory") ?? 0;
            string maker = (Wmi.Str(cs, "Manufacturer") ?? "").Trim();
            string model = (Wmi.Str(cs, "Model") ?? "").Trim();
            // Lenovo and a few others put a type code such as "20XW0026US" in Model and the name
            // people know ("ThinkPad X1 Carbon Gen 9") in the product's Version.
            string version = (Wmi.Str(Wmi.First("SELECT Version FROM Win32_ComputerSystemProduct"), "Version") ?? "").Trim();
            m.Maker = TidyMaker(maker);
            m.FriendlyModel = IsName(model) ? model : IsName(version) ? version : null;
            m.IsVirtualMachine = Regex.IsMatch(maker + " " + model + " " + version,
                @"vmware|virtualbox|innotek|qemu|\bkvm\b|virtual machine|\bxen\b|hvm domu|parallels|bochs|bhyve", RegexOptions.IgnoreCase);
            return m;
        }

        // Firmware fields that a board maker left unfilled.
        static bool IsPlaceholder(string s)
        {
            return Regex.IsMatch(s, @"^(system manufacturer|system product name|system version|to be filled.*|default string|o\.?e\.?m\.?|not applicable|not specified|none|unknown|undefined|invalid|n/a|type1productconfigid|all series|(rev|ver|version)\b.*)?$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// A name has letters and is more than one bare code: "XPS 13 9310" is a name, while
        /// "20XW0026US", "MS-7C91" and "1.0" are not.
        /// </summary>
        static bool IsName(string s)
        {
            return !IsPlaceholder(s) && Regex.IsMatch(s, "[A-Za-z]{2}") && (Regex.IsMatch(s, @"\s") || !Regex.IsMatch(s, @"\d"));
        }

        static string TidyMaker(string s)
        {
            if (IsPlaceholder(s)) return null;
            // Makers whose registered names differ from the brand on the lid.
            string[] known =
            {
                @"^hewlett|^hp\b", "HP", @"^asus", "ASUS", @"^micro-star|^msi\b", "MSI", @"^lenovo", "Lenovo",
                @"^dell", "Dell", @"^acer", "Acer", @"^gigabyte", "Gigabyte", @"^samsung", "Samsung",
                @"^toshiba", "Toshiba", @"^microsoft", "Microsoft", @"^apple", "Apple", @"^fujitsu", "Fujitsu"
            };
            for (int i = 0; i < known.Length; i += 2)
                if (Regex.IsMatch(s, known[i], RegexOptions.IgnoreCase)) return known[i + 1];
            // Others lose the company form: "Razer Inc." gives "Razer".
            s = Regex.Replace(s, @"[\s,]+(inc|corp|corporation|co|ltd|limited|gmbh|llc|international)\b\.?.*$", "", RegexOptions.IgnoreCase).Trim();
            return s.Length == 0 ? null : s;
        }
    }
}
