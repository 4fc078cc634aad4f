namespace Dalvonia.BackupManager
{
    public partial class FileFlags
    {
        /// <summary>
        /// The flag names the hybrid code reads, over the bits of FlagsNumbers.
        /// </summary>
        public enum FileFlagValues : ulong
        {
            IsCompressed = FlagsNumbers.Compressed,
            IsEncrypted = FlagsNumbers.Encrypted,
            IsBlockLevelChange = FlagsNumbers.RSyncDelta,
            IsBlockLevelZV20File = FlagsNumbers.BlockLevel,
            bIsBackedupIn7ZFile = FlagsNumbers.XCeedCompressed
        }
    }
}
