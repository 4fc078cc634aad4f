namespace LanreNor
{
    /// <summary>
    /// How far the backup is from covering all selected files (BackupManager: pending share up to
    /// 5% is Stable, up to 50% Medium, above that Advanced); None when unknown.
    /// </summary>
    public enum ProtectionLevel
    {
        None = 0,
        Stable = 1,
        Medium = 2,
        Advanced = 3,
    }
}
