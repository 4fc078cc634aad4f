using System.Collections.Generic;
using Dalvonia.WatcherFilter.DataXMLTypes;

namespace Dalvonia
{
    internal partial class DepthComparer : IComparer<GsFilter>
    {
        /// <summary>
        /// Orders filters by the depth of sItemPath, deepest first, as the string comparer does.
        /// </summary>
        public int Compare(GsFilter X, GsFilter Y)
        {
            return Compare(X.sItemPath, Y.sItemPath);
        }
    }
}
