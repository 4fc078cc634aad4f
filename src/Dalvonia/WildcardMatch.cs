using System.Text.RegularExpressions;

namespace Dalvonia
{
    /// <summary>
    /// Matches text against a wildcard pattern ('*' any run of characters, '?' one character),
    /// the whole text, case-insensitive unless bCaseSensitive.
    /// </summary>
    public static class WildcardMatch
    {
        public static bool IsLike(string sPattern, string sText, bool bCaseSensitive)
        {
            string sRegex = "^" + Regex.Escape(sPattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return Regex.IsMatch(sText, sRegex, bCaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
        }
    }
}
