using System;

namespace Dalvonia
{
    /// <summary>
    /// Archive upload state kept in ArchConf.xml (Settings.LoadArchiveConfig / SaveArchiveConfig).
    /// </summary>
    public class ArchiveConfig
    {
        public DateTime lastArchiveUploadDate = DateTime.MinValue;
    }
}
