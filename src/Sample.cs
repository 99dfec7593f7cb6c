using System;

namespace LanmeLio.PowerPlanner {
    /// <summary>
    /// One battery reading. Every figure the battery may leave unreported is nullable, so an
    /// unknown value is never mistaken for zero.
    /// </summary>
    internal sealed class Sample {
        public DateTime Time { get; set; }
        /// <summary>False when Windows lists no battery at all.</summary>
        public bool Found { get; set; }
        public bool OnAc { get; set; }
        public bool Charging { get; set; }
        public double? DischargeW { get; set; }
        public double? ChargeW { get; set; }
        public double? RemainingWh { get; set; }
        public int? Percent { get; set; }
        /// <summary>Windows' own projection of the time left on battery.</summary>
        public int? WindowsSeconds { get; set; }
    }
}
