using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;

namespace LanmeLio.Kit
{
    /// <summary>
    /// WMI queries as plain rows of property name → value, and readers that turn WMI's many
    /// integer types into one and a missing value into null.
    /// </summary>
    internal static class Wmi
    {
        public static List<Dictionary<string, object>> Query(string wql)
        {
            return Query(@"root\cimv2", wql);
        }

        public static List<Dictionary<string, object>> Query(string scope, string wql)
        {
            var rows = new List<Dictionary<string, object>>();
            try
            {
                using (var searcher = new ManagementObjectSearcher(scope, wql))
                using (ManagementObjectCollection found = searcher.Get())
                {
                    foreach (ManagementBaseObject o in found)
                    {
                        using (o)
                        {
                            // WMI names are case-insensitive, so the lookups are too.
                            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                            foreach (PropertyData p in o.Properties) row[p.Name] = p.Value;
                            rows.Add(row);
                        }
                    }
                }
            }
            // A refused query is a class this PC doesn't have (root\wmi's battery classes answer
            // "Not supported" on a desktop) or may not read: it has no rows, and the rest of the
            // PC is still read. NotImplementedException (Mono, no WMI) is left to the caller.
            catch (Exception ex) when (ex is ManagementException || ex is COMException || ex is UnauthorizedAccessException)
            {
                return new List<Dictionary<string, object>>();
            }
            return rows;
        }

        public static Dictionary<string, object> First(string wql)
        {
            var rows = Query(wql);
            return rows.Count > 0 ? rows[0] : null;
        }

        public static long? Long(Dictionary<string, object> row, string name)
        {
            return ToLong(Get(row, name));
        }

        /// <summary>Array properties such as ChassisTypes (ushort[]); empty when missing.</summary>
        public static long[] Longs(Dictionary<string, object> row, string name)
        {
            var list = new List<long>();
            var items = Get(row, name) as Array;
            if (items != null)
            {
                foreach (object item in items) { long? n = ToLong(item); if (n.HasValue) list.Add(n.Value); }
            }
            return list.ToArray();
        }

        public static string Str(Dictionary<string, object> row, string name)
        {
            object v = Get(row, name);
            return v == null ? null : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static bool? Bool(Dictionary<string, object> row, string name)
        {
            object v = Get(row, name);
            return v is bool ? (bool)v : (bool?)null;
        }

        static object Get(Dictionary<string, object> row, string name)
        {
            object v;
            return row != null && row.TryGetValue(name, out v) ? v : null;
        }

        static long? ToLong(object v)
        {
            // uint64 values above long.MaxValue keep their bits, as the sentinel checks expect.
            if (v is ulong) return unchecked((long)(ulong)v);
            if (v is byte || v is sbyte || v is short || v is ushort || v is int || v is uint || v is long)
                return Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture);
            return null;
        }
    }
}
