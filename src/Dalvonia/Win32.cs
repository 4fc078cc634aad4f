/*
 * Declares Windows networking and disk-space constants, plus platform calls, for use from managed
 * code. The enums mirror winnetwk.h and winerror.h values. NetResource is filled and passed by
 * reference to WNetAddConnection3 from mpr.dll, whose result comes back typed as ERRORS.
 * GetFreeSpaceFromPath wraps GetDiskFreeSpaceEx from kernel32 and returns a byte count.
 */
using System;
using System.Runtime.InteropServices; 

namespace Dalvonia
{
    public class Win32
    {
        /// <summary>
        /// From winnetwk.h, CONNECT_* flags.
        /// There are more. Some usuable are listed.
        /// </summary>
        public enum CONNECTFLAGS : int
        {
            /// <summary>
            /// Bit flags without the Flags attribute; combine them with | and cast to int for the
            /// piFlags argument of WNetAddConnection3.
            /// </summary>
            CONNECT_UPDATE_PROFILE = 0x00000001,
            CONNECT_UPDATE_RECENT = 0x00000002,
            CONNECT_TEMPORARY = 0x00000004,
            CONNECT_INTERACTIVE = 0x00000008,
            CONNECT_PROMPT = 0x00000010,
            CONNECT_NEED_DRIVE = 0x00000020,
            CONNECT_REFCOUNT = 0x00000040,
            CONNECT_REDIRECT = 0x00000080,
            CONNECT_LOCALDRIVE = 0x00000100,
            CONNECT_CURRENT_MEDIA = 0x00000200,
        }

        /// <summary>
        /// From winerror.h, taken from ntstatus.h
        /// </summary>
        public enum ERRORS : int
        {
            /// <summary>
            /// The return value of WNetAddConnection3 is typed as this enum; codes not listed here
            /// still arrive as their raw numbers.
            /// </summary>
            NO_ERROR = 0,
            ERROR_ACCESS_DENIED = 5,
            ERROR_ALREADY_ASSIGNED = 85,
            ERROR_BAD_DEV_TYPE = 66,
            ERROR_BAD_DEVICE = 1200,
            ERROR_BAD_NET_NAME = 67,
            ERROR_BAD_PROFILE = 1206,
            ERROR_BAD_PROVIDER = 1204,
            ERROR_BUSY = 170,
            ERROR_CANCELLED = 1223,
            ERROR_CANNOT_OPEN_PROFILE = 1205,
            ERROR_DEVICE_ALREADY_REMEMBERED = 1202,
            ERROR_EXTENDED_ERROR = 1208,
            ERROR_INVALID_PASSWORD = 86,
            ERROR_NO_NET_OR_BAD_PATH = 1203,
            ERROR_NO_NETWORK = 1222,
        }

        /// <summary>
        /// From winnetwk.h
        /// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/winnet/winnetwk_6fs6.asp
        /// </summary>
        public enum RESOURCEDISPLAYTYPE : int
        {
            /// <summary>
            /// Consecutive codes that each name one kind of resource, not combinable bits.
            /// </summary>
            RESOURCEDISPLAYTYPE_GENERIC = 0x00000000,
            RESOURCEDISPLAYTYPE_DOMAIN = 0x00000001,
            RESOURCEDISPLAYTYPE_SERVER = 0x00000002,
            RESOURCEDISPLAYTYPE_SHARE = 0x00000003,
            RESOURCEDISPLAYTYPE_FILE = 0x00000004,
            RESOURCEDISPLAYTYPE_GROUP = 0x00000005,
            RESOURCEDISPLAYTYPE_NETWORK = 0x00000006,
            RESOURCEDISPLAYTYPE_ROOT = 0x00000007,
            RESOURCEDISPLAYTYPE_SHAREADMIN = 0x00000008,
            RESOURCEDISPLAYTYPE_DIRECTORY = 0x00000009,
            RESOURCEDISPLAYTYPE_TREE = 0x0000000A,
        }

        /// <summary>
        /// From winnetwk.h
        /// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/winnet/winnetwk_7dru.asp
        /// </summary>
        public enum RESOURCESCOPE : int
        {
            /// <summary>
            /// Values 1 to 3 are distinct scopes, not combinable bits.
            /// </summary>
            RESOURCE_CONNECTED = 0x00000001,
            RESOURCE_GLOBALNET = 0x00000002,
            RESOURCE_REMEMBERED = 0x00000003,
        }

        /// <summary>
        /// From winnetwk.h
        /// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/winnet/winnetwk_5l21.asp
        /// </summary>
        public enum RESOURCETYPE : int
        {
            /// <summary>
            /// ANY is zero, so it cannot be tested for with a bit mask.
            /// </summary>
            RESOURCETYPE_ANY = 0x00000000,
            RESOURCETYPE_DISK = 0x00000001,
            RESOURCETYPE_PRINT = 0x00000002,
        }

        /// <summary>
        /// From winnetwk.h
        /// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/winnet/winnetwk_9pn1.asp
        /// </summary>
        public enum RESOURCEUSAGE : int
        {
            /// <summary>
            /// Bit flags; RESOURCEUSAGE_ALL, 0x13, is CONNECTABLE 0x01 | CONTAINER 0x02 | ATTACHED
            /// 0x10.
            /// </summary>
            RESOURCEUSAGE_CONNECTABLE = 0x00000001,
            RESOURCEUSAGE_CONTAINER = 0x00000002,
            RESOURCEUSAGE_NOLOCALDEVICE = 0x00000004,
            RESOURCEUSAGE_SIBLING = 0x00000008,
            RESOURCEUSAGE_ATTACHED = 0x00000010,
            RESOURCEUSAGE_ALL = 0x00000013,
        }

        /// <summary>
        /// From winnetwk.h
        /// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/winnet/winnetwk_1ywp.asp
        /// </summary>
        public struct NetResource
        {
            /// <summary>
            /// Field order must match the native structure, which holds because C# structs default
            /// to sequential layout. With no CharSet given, these strings, like those of the
            /// imports below, are marshalled as ANSI.
            /// </summary>
            public Win32.RESOURCESCOPE dwScope;
            public Win32.RESOURCETYPE dwType;
            public Win32.RESOURCEDISPLAYTYPE dwDisplayType;
            public Win32.RESOURCEUSAGE dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        /// Make a connection to a network resource
        /// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/winnet/winnetwk_0kk4.asp
        [DllImport("mpr.dll")]
        public static extern ERRORS WNetAddConnection3(
            IntPtr hWndOwner,
            ref NetResource pnetResource,
            string psPassword,
            string psUsername,
            int piFlags
        );


        /// <summary>
        /// Returns nonzero on success. Free bytes equal free clusters times sectors per cluster
        /// times bytes per sector, e.g. 8 × 512 gives 4096 bytes per cluster.
        /// </summary>
        [DllImport("kernel32")]
        public static extern int GetDiskFreeSpace(
            string lpRootPathName,
            out int lpSectorsPerCluster,
            out int lpBytesPerSector,
            out int lpNumberOfFreeClusters,
            out int lpTotalNumberOfClusters
            );

        /// <summary>
        /// Fills three 64-bit byte counts: bytes available to the calling user, total bytes, and
        /// total free bytes on the volume.
        /// </summary>
        [DllImport("kernel32")]
        public static extern int GetDiskFreeSpaceEx(
            string lpDirectoryName,
            ref Int64 lpFreeBytesAvailable,
            ref Int64 lpTotalNumberOfBytes,
            ref Int64 lpTotalNumberOfFreeBytes
            );

        /// <summary>
        /// Get the specific disk space.
        /// </summary>
        /// <param name="lpDirectoryName">The location that is needed to check.</param>
        /// <returns>The free space in unsigned long.</returns> 
        public static UInt64 GetFreeSpaceFromPath(string lpDirectoryName)
        {
            Int64 free = 0;
            Int64 dtotal = 0;
            Int64 dfree = 0;
            int result = GetDiskFreeSpaceEx(lpDirectoryName, ref free, ref dtotal, ref dfree);
            // Returns the third count, the volume's total free bytes, which can exceed what quotas
            // let the current user write.
            return (UInt64)(dfree);
        }
    }
}
