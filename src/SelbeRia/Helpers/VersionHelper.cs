using System;
using System.Linq;

namespace SelbeRia.Helpers
{
    public static class VersionHelper
    {
        /// <summary>
        /// True when the dotted version is at least the minimum; a missing version is not OK.
        /// </summary>
        public static bool IsOK(string version, string minimum)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return false;
            }
            long[] v = Parse(version);
            long[] m = Parse(minimum);
            for (int i = 0; i < Math.Max(v.Length, m.Length); i++)
            {
                long a = i < v.Length ? v[i] : 0;
                long b = i < m.Length ? m[i] : 0;
                if (a != b)
                {
                    return a > b;
                }
            }
            return true;
        }

        private static long[] Parse(string version)
        {
            return (version ?? "").Replace(" ", "").Split('.').Select(x => long.TryParse(x, out long n) ? n : 0).ToArray();
        }
    }
}
