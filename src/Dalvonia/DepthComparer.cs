/*
 * Sorts path strings so deeper paths, those with more '/' or '\\' separators, come first, and
 * orders equal depths by culture-sensitive, case-sensitive string comparison.
 */
using System.Collections.Generic;

namespace Dalvonia
{
    internal partial class DepthComparer : IComparer<string>
    {
        public int Compare(string X, string Y)
        {
            int xSlash = SlashCounter(X);
            int ySlash = SlashCounter(Y);
            if (xSlash > ySlash) return -1;
            else if (xSlash < ySlash) return 1;
            else return string.Compare(X, Y, false);
        }

        public static int SlashCounter(string stPath)
        {
            int count = 0;
            // The last character is never checked, so a trailing separator adds no depth: "a/b/"
            // counts 1, like "a/b".
            for (int i = 0; i < stPath.Length - 1; i++)
            {
                if (stPath[i] == '/' || stPath[i] == '\\')
                    count++;
            }

            return count;
        }
    }
}
