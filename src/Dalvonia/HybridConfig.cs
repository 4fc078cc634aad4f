using System;

namespace Dalvonia
{
    /// <summary>
    /// Hybrid (local copy) state kept in HyConf.xml (Settings.LoadHybridConfig / SaveHybridConfig).
    /// </summary>
    public class HybridConfig
    {
        public DateTime lastPurgeDate = DateTime.MinValue;
    }
}
