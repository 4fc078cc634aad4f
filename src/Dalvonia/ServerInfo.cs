namespace Dalvonia
{
    /// <summary>
    /// One service address from Features "Servers:SRVn" ("URL|SourceID"), see Settings.LoadServers.
    /// </summary>
    public class ServerInfo
    {
        public string ServerURL = string.Empty;
        public string SourceID = string.Empty;
    }
}
