using System.Text.RegularExpressions;

namespace SelbeRia
{
    public static class StringEx
    {
        /// <summary>
        /// Match the whole value against a pattern with * and ? wildcards, ignoring case.
        /// </summary>
        public static bool WildCardMatch(this string value, string pattern)
        {
            if (value == null || pattern == null)
            {
                return false;
            }
            string regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return Regex.IsMatch(value, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
