/*
 * Describes one version of a file: its number, modification date and size.
 */
using System;

namespace Dalvonia
{
    public class RestoreVersionInfo
    {
        public int VersionNumber { get; set; }
        public DateTime ModificationDate { get; set; }
        public ulong FileSize { get; set; }
    }
}
