using System;
using System.Globalization;

namespace LanmeLio.Kit
{
    internal static class Fmt
    {
        /// <summary>
        /// Whole gigabytes, rounded: Windows reports a little less than the installed memory
        /// (15.8 GB of a 16 GB PC), and people know their PC by the installed figure.
        /// </summary>
        public static string Memory(long bytes)
        {
            const double Gb = 1024.0 * 1024 * 1024;
            if (bytes < Gb) return Math.Round(bytes / 1024.0 / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " MB";
            return Math.Round(bytes / Gb).ToString("0", CultureInfo.InvariantCulture) + " GB";
        }

        /// <summary>At most max characters; a cut text ends in "…" so it shows it was cut.</summary>
        public static string Short(string text, int max)
        {
            if (text == null || text.Length <= max) return text;
            return text.Substring(0, max - 1).TrimEnd() + "…";
        }

        public static string Plural(int count, string one, string many)
        {
            return count.ToString(CultureInfo.InvariantCulture) + " " + (count == 1 ? one : many);
        }
    }
}
