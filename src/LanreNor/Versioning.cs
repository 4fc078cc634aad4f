namespace LanreNor
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// holds info about all the versions of the files on the server in the current directory
    /// </summary>
    public class VersioningInfo
    {
        /// <summary>
        /// the modification date of this version
        /// </summary>
        public DateTime m_ModDate;

        /// <summary>
        /// the size of this version
        /// </summary>
        public Int64 m_llSize;

        /// <summary>
        /// the flags of this version
        /// </summary>
        public ulong m_flags;

        #region IComparer Implementations

        /// <summary>
        /// compares two VersioningInfo by modification date in descending order
        /// </summary>
        public class CompareFilesByModDateDescending : IComparer<VersioningInfo>
        {
            /// <summary>
            /// compares two VersioningInfo by modification date in descending order
            /// </summary>
            /// <param name="x">the first version to compare</param>
            /// <param name="y">the second version to compare</param>
            /// <returns>a value that describes the comparison</returns>
            public int Compare(VersioningInfo x, VersioningInfo y)
            {
                // Negating CompareTo puts the newest date first; equal dates give 0 and keep no
                // set order.
                return (x.m_ModDate.CompareTo(y.m_ModDate) * -1);
            }
        }

        #endregion
    }

    /// <summary>
    /// the extended version info, holds also the full path
    /// </summary>
    public class VersioningInfoEx : VersioningInfo
    {
        /// <summary>
        /// the full path of the file
        /// </summary>
        public string m_sItemFullPath;
    }    
}
