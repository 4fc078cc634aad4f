using System;
using System.Text.RegularExpressions;

namespace Dalvonia
{
    /// <summary>
    /// Turns semicolon-separated wildcard lists into one case-insensitive regex, e.g.
    /// "*.txt;a?.log" gives "(?i:.*\.txt$)|(?i:.*a.\.log$)".
    /// </summary>
    public class RegexMaker
    {
        public static bool IsValidRegEx(string pattern)
        {
            if (string.IsNullOrEmpty(pattern))
                return false; // pattern not provided, not a Valid RegEx pattern

            try
            {
                // Matching against an empty input is only a way to make the pattern parse; a parse
                // failure throws and is reported as invalid.
                Regex.IsMatch("", pattern);
            }
            catch (Exception)
            {
                return false; // Malformed RegEx pattern
            }

            return true;
        }

        /// <summary>
        /// this method covert inputWildCardPattern with RegEx expression
        /// </summary>
        /// <param name="inputPattern"></param>
        /// <param name="RegexResult"></param>
        /// <returns></returns>
        public static bool MakeRegEx(String inputPattern, out string RegexResult)
        {
            if (string.IsNullOrEmpty(inputPattern))
            {
                RegexResult = string.Empty;
                return false; // RegEx pattern not provided to method
            }

            string regExPattern = ConvertWildCardsToRegEx(inputPattern);

            // An input of only ';' or spaces yields "", which fails this check.
            if (IsValidRegEx(regExPattern)) // after the RegEx pattern is made, validation is needed
            {
                RegexResult = regExPattern;
                return true;
            }

            RegexResult = string.Empty;
            return false;
        }

        public static string ConvertWildCardsToRegEx(string wildcards)
        {
            string regex = string.Empty;
            // Without this, "*.txt;" would split into a trailing empty pattern, giving "(?i:.*$)"
            // which matches every name.
            wildcards = TrimTrailingSemiColon(wildcards); // this step is very important in order to avoid future exceptions..

            string[] patterns = wildcards.ToLower().Split(';'); // wildcard patterns are spliting by ;

            foreach (string p in patterns)
            {
                string pattern = p.Trim();// p must protect from modify

                // An empty item, as in "*.txt;;*.log", would match every name, so it is skipped.
                if (pattern.Length == 0)
                    continue;

                if (pattern == "*.*") // also this patch changes *.* pattern to *
                    pattern = "*";
                string tempPattern = Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                // Each alternative is left-unanchored, so "a?.log" also matches "data1.log"; only
                // the end is anchored by "$".
                if (tempPattern.Substring(0, 2) != ".*")
                {
                    tempPattern = ".*" + tempPattern;
                }

                if (regex.Length > 0)
                {
                    regex += "|";
                }

                // (?i: makes .net case insensitive on this scope..
                regex = regex + "(?i:" + tempPattern + ")";
            }
            return regex;
        }

        private static string TrimTrailingSemiColon(string value)
        {
            int trimmed = 0;

            // Walks back from the end over any mix of ';' and ' ', so "*.txt; ;" becomes "*.txt".
            for (int i = value.Length - 1; i >= 0; --i)
            {
                Char tempChar = value[i];
                if (tempChar == ';' || tempChar == ' ')
                {
                    trimmed++;
                }
                else
                {
                    break;
                }
            }

            return trimmed > 0 ? value.Substring(0, value.Length - trimmed) : value;
        }

    }
}
