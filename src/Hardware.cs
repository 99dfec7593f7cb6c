using System.Collections.Generic;
using LanmeLio.Kit;

namespace LanmeLio.PowerPlanner {
    /// <summary>
    /// The one-off snapshot of this PC that the page is built from. Values the PC did not report
    /// stay null.
    /// </summary>
    internal sealed class Hardware {
        public Hardware() {
            Gpus = new List<string>();
            // A desktop's monitor row is Monitors × MonitorWatts and PowerReader only overwrites
            // this when it can size every panel, so it starts at a typical screen, not 0.
            MonitorWatts = 25;
        }
        public MachineInfo Machine { get; set; }
        public bool IsVm { get; set; }
        public Sample First { get; set; }
        public bool HasBatteryStatus { get; set; }
        public double? FullWh { get; set; }
        public double? DesignWh { get; set; }
        /// <summary>Share of the design capacity still held; null unless both capacities are known.</summary>
        public double? Health { get { return FullWh.HasValue && DesignWh.HasValue ? FullWh / DesignWh : null; } }
        public string BatteryPartNumber { get; set; }
        public bool IsLaptop { get; set; }
        public string UpsName { get; set; }
        public int? UpsPercent { get; set; }
        public int? UpsMinutes { get; set; }
        /// <summary>Callers add to the list, so it is never null.</summary>
        public List<string> Gpus { get; private set; }
        public int Monitors { get; set; }
        public double MonitorWatts { get; set; }
        /// <summary>A USB-C Power Delivery port was found, so a power bank may charge it.</summary>
        public bool UsbCPower { get; set; }
    }
}
