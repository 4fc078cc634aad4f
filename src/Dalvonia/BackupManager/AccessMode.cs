namespace Dalvonia.BackupManager
{
    /// <summary>
    /// The access IsFileAccessible tries to open a file with.
    /// </summary>
    public enum AccessMode
    {
        Read,
        Write,
        ReadWrite
    }
}
