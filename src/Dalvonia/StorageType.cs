namespace Dalvonia
{
    /// <summary>
    /// Which storage the account has; stored as an int in Configurations.StorageType and Config.xml.
    /// </summary>
    public enum StorageType
    {
        InstantAndColdStorage = 0,
        InstantStorage = 1,
        ColdStorage = 2
    }
}
