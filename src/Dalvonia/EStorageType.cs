namespace Dalvonia
{
    /// <summary>
    /// Storage the account's plan gives, stored as an int in Configurations.StorageType; the
    /// values match StorageType.
    /// </summary>
    public enum EStorageType
    {
        InstantAndColdVault = 0,
        InstantVault = 1,
        ColdVault = 2
    }
}
