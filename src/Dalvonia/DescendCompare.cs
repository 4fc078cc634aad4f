/*
 * Orders ulong values from largest to smallest by reversing the natural comparison, so 5 sorts
 * before 3.
 */
using System.Collections.Generic;

namespace Dalvonia
{
    class DescendCompare : IComparer<ulong>
    {
        public int Compare(ulong X, ulong Y)
        {
            if (X > Y)
                return -1;
            else if (X < Y)
                return 1;
            else
                return 0;
        }
    }
}
