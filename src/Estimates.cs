/*
 * Plain data holders for power estimates: per-class CPU and GPU figures with flags, one part's
 * typical and peak draw, and a machine total that collects parts along with losses and summary
 * text.
 */
using System.Collections.Generic;
using LanmeLio.Kit;

namespace LanmeLio.PowerPlanner {
    internal sealed class CpuClass { public double Tdp { get; set; } public double Boost { get; set; } public bool Mobile { get; set; } }
    internal sealed class GpuClass { public double Tgp { get; set; } public bool Integrated { get; set; } public bool Ignore { get; set; } public bool Mobile { get; set; } }

    internal sealed class PartEstimate { public string Part { get; set; } public string Name { get; set; } public string ClassText { get; set; } public double Typical { get; set; } public double Peak { get; set; } }

    internal sealed class PcEstimate {
        /// <summary>
        /// The list is created here and its setter is private, so Parts is never null and callers
        /// add to it rather than replace it.
        /// </summary>
        public PcEstimate() { Parts = new List<PartEstimate>(); }
        public List<PartEstimate> Parts { get; private set; }
        public double Typical { get; set; }
        public double Peak { get; set; }
        public double LossTypical { get; set; }
        public double LossPeak { get; set; }
        public string Summary { get; set; }
    }
}
