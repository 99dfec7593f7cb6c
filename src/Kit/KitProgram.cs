using System;
using System.Globalization;
using System.IO;

namespace LanmeLio.Kit
{
    internal static class KitProgram
    {
        /// <summary>The value after a switch such as "--plan-out", or null when it isn't given.</summary>
        public static string Option(string[] args, string name)
        {
            for (int i = 0; i + 1 < args.Length; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        /// <summary>
        /// Appends the error to a log under the user's local application data, where a user can
        /// find it to send in.
        /// </summary>
        public static void LogError(Exception ex)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanmeLio", AppInfo.ProductName);
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "errors.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + ex + Environment.NewLine);
            }
            // Failing to log must not become a second error on top of the first.
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
