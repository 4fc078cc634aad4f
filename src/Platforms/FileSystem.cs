using System;
using System.IO;
using System.Management;
using System.Text;

namespace Platforms
{
    /// <summary>
    /// File and drive attributes that differ between Windows and Unix.
    /// </summary>
    public static class FileSystem
    {
        /// <summary>
        /// On Unix a file or folder is hidden when its name starts with '.'; on Windows when it has
        /// the Hidden attribute.
        /// </summary>
        public static bool IsFileHidden(string sPath, bool bIsFile)
        {
            if (Platform.IsNixRunning())
            {
                return Path.GetFileName(sPath.TrimEnd('/')).StartsWith(".");
            }

            FileAttributes oAttributes = bIsFile ? new FileInfo(sPath).Attributes : new DirectoryInfo(sPath).Attributes;
            return (oAttributes & FileAttributes.Hidden) == FileAttributes.Hidden;
        }

        /// <summary>
        /// True when the drive (root path such as "E:\" or a mount point) lives on a USB device.
        /// Mac: the inserted USB volumes; Linux: the mounted block device sits under a USB bus in
        /// /sys; Windows: the disk drive behind the logical disk has InterfaceType USB.
        /// </summary>
        public static bool IsDriveVolUSB(string sDriveName)
        {
            if (Platform.IsMacRunning())
            {
                return OSEventsHandler.MacUSBDriveDetector.lstInsertedUSB.Contains(sDriveName);
            }

            if (Platform.IsNixRunning())
            {
                string sMountPoint = sDriveName.Length > 1 ? sDriveName.TrimEnd('/') : sDriveName;
                foreach (string sLine in File.ReadAllLines("/proc/mounts"))
                {
                    string[] arrFields = sLine.Split(' ');
                    if (arrFields.Length < 2 || arrFields[1] != sMountPoint || !arrFields[0].StartsWith("/dev/"))
                        continue;

                    byte[] arrTarget = new byte[4096];
                    int nLength = MacNat.readlink("/sys/class/block/" + Path.GetFileName(arrFields[0]), arrTarget, (uint)arrTarget.Length);
                    return nLength > 0 && Encoding.UTF8.GetString(arrTarget, 0, nLength).Contains("/usb");
                }
                return false;
            }

            string sDeviceID = sDriveName.TrimEnd('\\');
            ManagementObjectSearcher oPartitions = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + sDeviceID + "'} WHERE AssocClass = Win32_LogicalDiskToPartition");
            foreach (ManagementObject oPartition in oPartitions.Get())
            {
                ManagementObjectSearcher oDisks = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + oPartition["DeviceID"] + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition");
                foreach (ManagementObject oDisk in oDisks.Get())
                {
                    if ("USB".Equals(oDisk["InterfaceType"] as string, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }
    }
}
