namespace Dalvonia.Scheduler
{
    /// <summary>
    /// Separate from Dalvonia.BackupManager.ItemType; the two have the same names but are different
    /// types.
    /// </summary>
    public enum ItemType { TypeFile, TypeFolder }
}
