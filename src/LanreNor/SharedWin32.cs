using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace LanreNor
{
    public class SharedWin32
    {
        //constants
        public const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
        /// <summary>
        /// STGM_READ is 0, so test it by comparing the access bits, not with AND.
        /// </summary>
        public const uint STGM_READ = 0x00000000;//Opens the file for reading access. The STGM_READ constant is defined as 0 for the convenience of developers. It does not represent a bitmask value; it is not valid to check for it by using the bitwise AND operation, for example
        public const uint STGM_WRITE = 0x00000001;//Opens the file for writing access.
        public const uint STGM_READWRITE = 0x00000002;/// <summary>Opens the file for reading and writing.</summary>
        public const uint STGM_SHARE_DENY_NONE = 0x00000040;
        public const uint STGM_SHARE_DENY_READ = 0x00000030;
        public const uint STGM_SHARE_DENY_WRITE = 0x00000020;
        public const uint STGM_SHARE_EXCLUSIVE = 0x00000010;
        public const uint STGM_PRIORITY = 0x00040000;
        public const uint STGM_CREATE = 0x00001000;
        public const uint STGM_CONVERT = 0x00020000;
        public const uint STGM_FAILIFTHERE = 0x00000000;
        /// <summary>Indicates that the object is to be created or opened directly from its source. You create a direct instance by calling <see cref="IStorage.OpenStream"/> or <see cref="IStorage.CreateStream"/> a single time without calling <see cref="IStream.Commit"/>. This indicates that the changes to the object should be written directly to its underlying file.</summary>
        public const uint STGM_DIRECT = 0x00000000;
        /// <summary>Creates a storage object as a transacted object. Changes made to the storage object are buffered, providing an Undo or Revert kind of functionality. The changes are applied only after a call to <see cref="IStream.Commit"/>.</summary>
        public const uint STGM_TRANSACTED = 0x00010000;
        public const uint STGM_NOSCRATCH = 0x00100000;
        public const uint STGM_NOSNAPSHOT = 0x00200000;
        public const uint STGM_SIMPLE = 0x08000000;
        public const uint STGM_DIRECT_SWMR = 0x00400000;
        public const uint STGM_DELETEONRELEASE = 0x04000000;

        // Creating WithIStream

        [DllImport("shlwapi.dll", EntryPoint = "SHCreateStreamOnFileW", ExactSpelling = true, CharSet = CharSet.Unicode, PreserveSig = false)]
        public static extern void SHCreateStreamOnFile(
           string fileName,
           uint mode,
           ref IStream stream);

        /// <summary>
        /// PreserveSig false turns a failed HRESULT into an exception, and the stream comes back as
        /// the return value.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        static extern IStream SHCreateStreamOnFileEx
            (
            string pszFile,
            uint grfMode,
            uint dwAttributes,
            [MarshalAs(UnmanagedType.Bool)] bool fCreate,
            IStream pstmTemplate
            );
    }
}
