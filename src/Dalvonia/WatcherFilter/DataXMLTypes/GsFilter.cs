using System.Collections.Generic;
using DordeLix.TormeVel;

namespace Dalvonia.WatcherFilter.DataXMLTypes
{
    /// <summary>
    /// One include or exclude request read from Queue.xml (DataQueueHandler.LoadFilters).
    /// </summary>
    public class GsFilter
    {
        /// <summary>
        /// These are plain fields with no initialisers, so unset ones are null, false or zero.
        /// </summary>
        public string sItemPath;
        public bool bIncludeSub;
        public FilterMode enumFilterMode;
        public bool bManualExclude;
        public ItemType enumItemType;
        public int nMaskType;
        public List<string> sMasks;
        public long lSizeMask;
        public long lMDateMask;
        public bool bSkipWatch;
        public bool bIsColdStorage;
    }
}
