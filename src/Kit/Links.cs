using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    internal static class Links
    {
        /// <summary>Opens the address in the default browser.</summary>
        public static void Open(IWin32Window owner, string url)
        {
            try
            {
                // Mono's shell execute finds no browser on Linux, so there the desktop's opener is run.
                ProcessStartInfo start = Environment.OSVersion.Platform == PlatformID.Unix
                    ? new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false }
                    : new ProcessStartInfo(url) { UseShellExecute = true };
                using (Process.Start(start)) { }
            }
            // With no browser registered, the user can still copy the address by hand.
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException || ex is FileNotFoundException)
            {
                MessageBox.Show(owner, "Could not open your web browser. To see the page, open this address yourself:"
                    + Environment.NewLine + Environment.NewLine + url,
                    AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    /// <summary>
    /// Addresses under lanmelio.com/go/: a target page, with what the program knows about the
    /// plan or the PC as its query.
    /// </summary>
    internal static class SiteLinks
    {
        public static string Go(string target, IEnumerable<KeyValuePair<string, string>> pairs)
        {
            string query = string.Join("&", pairs.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
            return "https://lanmelio.com/go/" + target + (query.Length > 0 ? "?" + query : "");
        }

        /// <summary>Pairs from alternating keys and values. A value the PC didn't report (null or
        /// empty) is left out rather than sent as an empty parameter.</summary>
        public static List<KeyValuePair<string, string>> P(params string[] keyValues)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            for (int i = 0; i + 1 < keyValues.Length; i += 2)
                if (!string.IsNullOrEmpty(keyValues[i + 1])) pairs.Add(new KeyValuePair<string, string>(keyValues[i], keyValues[i + 1]));
            return pairs;
        }

        public static List<KeyValuePair<string, string>> With(IEnumerable<KeyValuePair<string, string>> pairs, params string[] keyValues)
        {
            var all = new List<KeyValuePair<string, string>>(pairs);
            all.AddRange(P(keyValues));
            return all;
        }

        public static List<KeyValuePair<string, string>> Machine(MachineInfo m)
        {
            return P("maker", m.Maker, "model", m.FriendlyModel);
        }
    }
}
