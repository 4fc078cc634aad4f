namespace Dalvonia
{
    /// <summary>
    /// Cloud-encryption settings kept in CESConfig.xml (Settings.LoadCESSettings / SaveCESSettings).
    /// </summary>
    public class CESConfig
    {
        public bool CESConfigured;
        public bool CESEnabled;
        public string CESDrive = string.Empty;
        public string CESPass = string.Empty;
    }
}
