/*
 * Wraps a 64-bit attribute mask for a backed-up file and mirrors some of its bits as bool
 * properties. The ulong constructor copies the mask and decodes each mapped bit into a field. Each
 * property setter then updates its field and sets or clears its single bit, so Flags stays in step
 * with the bools. Bits that have no property, such as the folder-type or transcoding bits, pass
 * through unchanged because every setter touches only its own bit.
 */
using System;

namespace Dalvonia.BackupManager
{
    public partial class FileFlags
    {
        /// <summary>
        /// Decodes every known bit into its bool. HybridEnabled is not read here, so
        /// IsHybrid starts false even when that bit is set in the mask.
        /// </summary>
        public FileFlags(ulong flags)
        {
            this.flags = flags;
            // This is the only line that goes through a property setter. The Compressed bit is
            // already set or clear in flags, so the setter leaves the mask as it was; the other
            // lines write fields directly. Convert.ToBoolean on the masked ulong is true for any
            // non-zero result.
            IsCompressed = Convert.ToBoolean(flags & (ulong)FlagsNumbers.Compressed);
            isXCeedCompressed = Convert.ToBoolean(flags & (ulong)FlagsNumbers.XCeedCompressed);
            isEncrypted = Convert.ToBoolean(flags & (ulong)FlagsNumbers.Encrypted);
            isDeleted = Convert.ToBoolean(flags & (ulong)FlagsNumbers.Deleted);
            isWebHidden = Convert.ToBoolean(flags & (ulong)FlagsNumbers.WebHidden);
            isBlockLevel = Convert.ToBoolean(flags & (ulong)FlagsNumbers.BlockLevel);
            // Flat is zero, so flags & 0 is always 0 and isFlat always starts false here, whatever
            // the mask holds.
            isFlat = Convert.ToBoolean(flags & (ulong)FlagsNumbers.Flat);
            isFolder = Convert.ToBoolean(flags & (ulong)FlagsNumbers.Folder);
            isHasThumb = Convert.ToBoolean(flags & (ulong)FlagsNumbers.HasThumb);
            isSmallThumb = Convert.ToBoolean(flags & (ulong)FlagsNumbers.SmallThumb);
            isLargeThumb = Convert.ToBoolean(flags & (ulong)FlagsNumbers.LargeThumb);
            isBlockSource = Convert.ToBoolean(flags & (ulong)FlagsNumbers.BlockSource);
            isRsync = Convert.ToBoolean(flags & (ulong)FlagsNumbers.RSyncDelta);
            isWebDeleted = Convert.ToBoolean(flags & (ulong)FlagsNumbers.WebDeleted);
            isColdStorage = Convert.ToBoolean(flags & (ulong)FlagsNumbers.ColdStorage);
            isOCR = Convert.ToBoolean(flags & (ulong)FlagsNumbers.OCR);
        }
        /// <summary>
        /// Starts with an empty mask, and every bool keeps its default false, which matches that
        /// zero mask.
        /// </summary>
        public FileFlags()
        {
            flags = 0;
        }

        /// <summary>
        /// Read-only view of the live mask. Change bits through the Is... setters, which keep it in
        /// step with the bool fields.
        /// </summary>
        public ulong Flags { get { return flags; } }
        ulong flags;
        bool isFlat;
        bool isFolder;
        bool isCompressed;
        bool isXCeedCompressed;
        bool isEncrypted;
        bool isDeleted;
        bool isWebHidden;
        bool isWebDeleted;
        bool isBlockLevel;
        bool isHasThumb;
        bool isSmallThumb;
        bool isLargeThumb;
        bool isBlockSource;
        bool isRsync;
        bool isColdStorage;
        bool isHybrid;
        bool isOCR;

        /// <summary>
        /// Bit flags for file type and attributes.
        /// </summary>
        [Flags]
        public enum FlagsNumbers : ulong
        {
            /// <summary>
            /// Flat is zero rather than a bit, so testing or setting it never changes a mask.
            /// </summary>
            Flat = 0,
            Folder = (1ul << 0),
            Compressed = (1ul << 1),
            Encrypted = (1ul << 2),
            Deleted = (1ul << 3),
            WebHidden = (1ul << 4),
            WebDeleted = (1ul << 5),
            BlockLevel = (1ul << 6),
            HasThumb = (1ul << 7),
            SmallThumb = (1ul << 8),
            LargeThumb = (1ul << 9),
            BlockSource = (1ul << 10),
            CalVersion = (1ul << 11),
            Desktop = (1ul << 12),
            Music = (1ul << 13),
            Videos = (1ul << 14),
            Pictures = (1ul << 15),
            Documents = (1ul << 16),
            Network = (1ul << 17),
            ColdStorage = (1ul << 18),
            S3Storage = (1ul << 19),
            WebUpload = (1ul << 20),
            CESP = (1ul << 21),
            HybridEnabled = (1ul << 22),
            RSyncDelta = (1ul << 23),
            MissingFile = (1ul << 24),
            HasTranscode = (1ul << 25),
            OCR = (1ul << 26),
            MediumThumb = (1ul << 27),
            TranscodingPending = (1ul << 28),
            CroppedThumb = (1ul << 29),
            HDTranscoding = (1ul << 30),
            FHDTranscoding = (1ul << 31),
            PermanentDeleted = (1ul << 32),
            /// <summary>
            /// The values jump from bit 32 to bit 34; no member here uses bit 33.
            /// </summary>
            XCeedCompressed = (1ul << 34),
            DELTA_IS_NONE_CONTINUOUS = (1ul << 35),
            HYBRIDBACKUP_LOST = (1ul << 36),
            /// <summary>
            /// The last three members are aliases, not new bits. FILE_IS_VERSIONED and BlockFile
            /// both equal BlockLevel (bit 6), and BlockRestoreAllowedBeforeDownload equals
            /// BlockSource (bit 10), so setting any alias sets the same bit.
            /// </summary>
            FILE_IS_VERSIONED = BlockLevel,
            BlockFile = BlockLevel,
            BlockRestoreAllowedBeforeDownload = BlockSource
        };


        /// <summary>
        /// Each setter follows one pattern: store the bool, then OR the bit in when true or AND
        /// with its complement when false. Example: flags 0x2 with IsEncrypted set to true becomes
        /// 0x6, and setting it false again gives 0x2.
        /// </summary>
        public bool IsCompressed { get { return isCompressed; } set { isCompressed = value; if (isCompressed) flags |= (ulong)FlagsNumbers.Compressed; else flags &= ~(ulong)FlagsNumbers.Compressed; } }
        public bool IsXCeedCompressed { get { return isXCeedCompressed; } set { isXCeedCompressed = value; if (isXCeedCompressed) flags |= (ulong)FlagsNumbers.XCeedCompressed; else flags &= ~(ulong)FlagsNumbers.XCeedCompressed; } }
        public bool IsColdStorage
        {
            get { return isColdStorage; }
            set
            {
                // The field is stored before the bit changes, so getter and mask agree once the
                // setter returns.
                isColdStorage = value;
                if (isColdStorage)
                    flags |= (ulong)FlagsNumbers.ColdStorage;
                else
                    flags &= ~(ulong)FlagsNumbers.ColdStorage;
            }
        }
        public bool IsOCR
        {
            get { return isOCR; }
            set { isOCR = value; if (isOCR) flags |= (ulong)FlagsNumbers.OCR; else flags &= ~(ulong)FlagsNumbers.OCR; }
        }

        public bool IsFolder { get { return isFolder; } set { isFolder = value; if (isFolder) flags |= (ulong)FlagsNumbers.Folder; else flags &= ~(ulong)FlagsNumbers.Folder; } }
        /// <summary>
        /// Flat is 0, so flags |= 0 and flags &amp;= ~0 both leave the mask unchanged. This setter
        /// therefore only changes the bool, and Flags never records it.
        /// </summary>
        public bool IsFlat { get { return isFlat; } set { isFlat = value; if (isFlat) flags |= (ulong)FlagsNumbers.Flat; else flags &= ~(ulong)FlagsNumbers.Flat; } }

        public bool IsEncrypted { get { return isEncrypted; } set { isEncrypted = value; if (isEncrypted) flags |= (ulong)FlagsNumbers.Encrypted; else flags &= ~(ulong)FlagsNumbers.Encrypted; } }
        public bool IsWebHidden { get { return isWebHidden; } set { isWebHidden = value; if (isWebHidden) flags |= (ulong)FlagsNumbers.WebHidden; else flags &= ~(ulong)FlagsNumbers.WebHidden; } }
        public bool IsDeleted { get { return isDeleted; } set { isDeleted = value; if (isDeleted) flags |= (ulong)FlagsNumbers.Deleted; else flags &= ~(ulong)FlagsNumbers.Deleted; } }
        public bool IsBlockLevel { get { return isBlockLevel; } set { isBlockLevel = value; if (isBlockLevel) flags |= (ulong)FlagsNumbers.BlockLevel; else flags &= ~(ulong)FlagsNumbers.BlockLevel; } }
        public bool IsHasThumb { get { return isHasThumb; } set { isHasThumb = value; if (isHasThumb) flags |= (ulong)FlagsNumbers.HasThumb; else flags &= ~(ulong)FlagsNumbers.HasThumb; } }
        public bool IsLargeThumb { get { return isLargeThumb; } set { isLargeThumb = value; if (isLargeThumb) flags |= (ulong)FlagsNumbers.LargeThumb; else flags &= ~(ulong)FlagsNumbers.LargeThumb; } }
        public bool IsSmallThumb { get { return isSmallThumb; } set { isSmallThumb = value; if (isSmallThumb) flags |= (ulong)FlagsNumbers.SmallThumb; else flags &= ~(ulong)FlagsNumbers.SmallThumb; } }
        public bool IsRSync { get { return isRsync; } set { isRsync = value; if (isRsync) flags |= (ulong)FlagsNumbers.RSyncDelta; else flags &= ~(ulong)FlagsNumbers.RSyncDelta; } }
        public bool IsBlockSource { get { return isBlockSource; } set { isBlockSource = value; if (isBlockSource) flags |= (ulong)FlagsNumbers.BlockSource; else flags &= ~(ulong)FlagsNumbers.BlockSource; } }
        public bool IsWebDeleted { get { return isWebDeleted; } set { isWebDeleted = value; if (isWebDeleted) flags |= (ulong)FlagsNumbers.WebDeleted; else flags &= ~(ulong)FlagsNumbers.WebDeleted; } }
        /// <summary>
        /// Maps to HybridEnabled, bit 22. Because the constructor does not read that bit, this
        /// setter is the only way isHybrid becomes true.
        /// </summary>
        public bool IsHybrid { get { return isHybrid; } set { isHybrid = value; if (isHybrid) flags |= (ulong)FlagsNumbers.HybridEnabled; else flags &= ~(ulong)FlagsNumbers.HybridEnabled; } }

    }
}
