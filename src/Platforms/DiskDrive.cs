/*
 * Enumerates drives and volumes. DiskDrive is a plain record of one drive. LocalDrivesDetection
 * builds lists from DriveInfo, from FileSystem's USB test, and from WMI Win32_Volume on Windows or
 * the detector lists on Mac; it also reads the current user's Network registry key. GetLocalDrives
 * and GetNonLocalDrives combine the simpler lists: local means fixed and not sharing a first
 * letter with a USB drive, and non-local means removable or network drives plus every USB volume.
 * Errors while inspecting a single drive are caught, and that drive is left out of the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using Microsoft.Win32;

namespace Platforms
{
    /// <summary>
    /// Only partly filled: GetUSBDrives sets the letter, sizes, label and interface, while
    /// GetNonLocalDrives sets only the letter and type.
    /// </summary>
    public class DiskDrive
    {
        public String MediaType;
        public System.String DriveLetter;
        public System.String InterfaceType;
        public String VolumeName;
        public UInt64 Size;
        public UInt64 Freespace;
        public DriveType type;
    }
    
    public static class LocalDrivesDetection
    {
        /// <summary>
        /// Returns the fixed drives that are ready.
        /// </summary>
        public static IEnumerable<DriveInfo> GetFixedDrives()
        {
            List<DriveInfo> drvLst = new List<DriveInfo>();
            DriveInfo[] arrDrvs = DriveInfo.GetDrives();
            foreach (DriveInfo drv in arrDrvs)
            {
                try
                {
                    // IsReady is tested first, so a fixed drive without media or not mounted is
                    // skipped; an exception while reading one drive drops only that drive.
                    if (!drv.IsReady)
                    {
                        continue;
                    }

                    if (drv.DriveType != DriveType.Fixed)
                    {
                        continue;
                    }

                    drvLst.Add(drv);
                    
                }
                catch (System.Exception ex)
                {
                    
                }
            }

            return drvLst;
        }

        /// <summary>
        /// Returns the network and removable drives.
        /// </summary>
        public static IEnumerable<DriveInfo> GetNetworkAndRemovableDrives()
        {
            List<DriveInfo> drvLst = new List<DriveInfo>();
            DriveInfo[] arrDrvs = DriveInfo.GetDrives();
            foreach (DriveInfo drv in arrDrvs)
            {
                try
                {
                    // There is no readiness check here, so removable drives without media are
                    // still returned.
                    if (drv.DriveType != DriveType.Removable && drv.DriveType != DriveType.Network)
                    {
                        continue;
                    }

                    drvLst.Add(drv);
                    
                }
                catch (System.Exception ex)
                {

                }
            }

            return drvLst;
        }

        /// <summary>
        /// Returns the drives whose volume is on a USB device.
        /// </summary>
        static IEnumerable<DiskDrive> GetUSBDrives()
        {
            List<DiskDrive> drvLst = new List<DiskDrive>();
            try
            {
                DriveInfo[] arrDrvs = DriveInfo.GetDrives();
                foreach (DriveInfo drv in arrDrvs)
                {
                    try
                    {
                        // AvailableFreeSpace and TotalSize throw for a drive that is not ready;
                        // the inner catch then skips that drive, and the loop continues with the
                        // rest.
                        if (FileSystem.IsDriveVolUSB(drv.Name))
                        {
                            DiskDrive usbDrive = new DiskDrive
                                {
                                    MediaType = "Format is unknown",
                                    DriveLetter = drv.Name,
                                    Freespace = (UInt64)drv.AvailableFreeSpace,
                                    Size = (UInt64)drv.TotalSize,
                                    InterfaceType = "USB",
                                    VolumeName = drv.VolumeLabel
                                };

                            drvLst.Add(usbDrive);
                        }
                    }
                    catch
                    {

                    }
                }
            }
            catch (System.Exception ex)
            {

            }

            return drvLst;
        }

        public static Dictionary<String, String> GetVolumes()
        {
            Dictionary<String, String> result = new Dictionary<string, string>();
            try
            {
                if (Platform.IsMacRunning())
                {
                    
                    // On Mac the keys are a running counter as text, with inserted USB volumes
                    // first, so two USB volumes and one network volume get the keys 0, 1 and 2.
                    int i = 0;

                    foreach (string vol in OSEventsHandler.MacUSBDriveDetector.lstInsertedUSB)
                    {
                        result[i++.ToString()] = vol;
                    }

                    foreach (string vol in OSEventsHandler.MacUSBDriveDetector.lstMappedNetwork)
                    {
                        result[i++.ToString()] = vol;
                    }
                }
                else
                {
                    
                    String cmd = "select DeviceID, DriveLetter from Win32_Volume";
                    var mbs = new System.Management.ManagementObjectSearcher(cmd);
                    foreach (System.Management.ManagementBaseObject drive in mbs.Get())
                    {
                        try
                        {
                            if (null != drive)
                            {
                                // If a volume has no letter and the property is null, ToString
                                // throws and the catch skips that volume. Keys and values are
                                // lower-cased, so lookups must use lower case, and a repeated
                                // device id keeps the last value.
                                String sRootPath = drive["DriveLetter"].ToString();
                                String sDevicePath = drive["DeviceID"].ToString();
                                if (!String.IsNullOrEmpty(sRootPath) && !String.IsNullOrEmpty(sDevicePath))
                                    result[sDevicePath.ToLower()] = sRootPath.ToLower();
                            }
                        }
                        catch (System.Exception ex)
                        {
                            
                        }
                    }
                }

		    }
            catch (System.Exception ex)
            {
            }
		
            return result;
        }

        public static List<DiskDrive> GetNonLocalDrives()
        {
            // Stays null until a drive is found. No duplicates are removed in the merge below, so
            // a removable USB volume can be listed both here and among the USB drives.
            List<DiskDrive> netAndRemovableDrvs = null;
            foreach (DriveInfo d in GetNetworkAndRemovableDrives())
            {
                if (netAndRemovableDrvs == null)
                    netAndRemovableDrvs = new List<DiskDrive>();

                    DiskDrive diskDrive = new DiskDrive
                        {
                            DriveLetter = d.Name,
                            type = d.DriveType
                        };

                    netAndRemovableDrvs.Add(diskDrive);
            }

            IEnumerable<DiskDrive> usbDrvs = GetUSBDrives();
            
            List<DiskDrive> drvLst = new List<DiskDrive>();
            if (netAndRemovableDrvs != null || usbDrvs != null)
            {
                if (netAndRemovableDrvs != null)
                {
                    foreach (DiskDrive d in netAndRemovableDrvs)
                    {
                        drvLst.Add(d);
                    }
                }

                if (usbDrvs != null)
                {
                    foreach (DiskDrive d in usbDrvs)
                    {
                        drvLst.Add(d);
                    }
                }

                return drvLst;
            }
            else
                return drvLst;
        }

        public static List<DriveInfo> GetLocalDrives()
        {
            IEnumerable<DriveInfo> fixedDrvs = GetFixedDrives();
            IEnumerable<DiskDrive> usbDrvs = LocalDrivesDetection.GetUSBDrives();
            List<DriveInfo> drvLst = new List<DriveInfo>();
            // A fixed drive is dropped when its first character matches a USB drive's first
            // character, ignoring case; for example, USB drive E:\ removes fixed drive e:\ from
            // the result.
            if (fixedDrvs != null && usbDrvs != null)
            {
                foreach (DriveInfo fix in fixedDrvs)
                {
                    bool isUsbDrive = false;
                    foreach (DiskDrive usb in usbDrvs)
                    {
                        String usbLetter = usb.DriveLetter[0].ToString();
                        String fixLetter = fix.RootDirectory.FullName[0].ToString();

                        if (string.Compare(usbLetter, fixLetter, true) == 0)
                        {
                            isUsbDrive = true;
                            break;
                        }
                    }
                    if (isUsbDrive) continue;
                    else
                        drvLst.Add(fix);
                }
                return drvLst;
            }
            else
                return drvLst;                        
        }

        public static Dictionary<string, string> GetMappedDrivesWithPaths()
        {
            Dictionary<string, string> drvs = new Dictionary<string, string>();
            if (Platform.IsMacRunning())
            {
                // On Mac this throws before the registry is read, so callers must not reach it
                // there.
                throw new Exception("Jordan: 24 April 2016 . Make sure to adapt the implementation to OS X");
            }

            // Under HKCU\Network, each subkey is named by a drive letter and holds a RemotePath
            // value; a missing Network key gives an empty dictionary.
            RegistryKey baseKey = Registry.CurrentUser.OpenSubKey("Network");
            if (baseKey == null)
                return drvs;

            foreach (string name in baseKey.GetSubKeyNames())
            {
                RegistryKey current = baseKey.OpenSubKey(name);
                if (current != null)
                {
                    // Name is the full key path, so stripping the parent name and a backslash
                    // leaves just the letter: ...\Network\Z becomes z:\. Entries with an empty
                    // RemotePath are skipped.
                    string subKeyVal = current.Name.Replace(baseKey.Name + @"\", "").ToLower() + @":\"; 
                    string value = Convert.ToString(current.GetValue("RemotePath"));

                    if (string.IsNullOrEmpty(value))
                    {
                        continue;
                    }
                    drvs[subKeyVal] = value;

                    try
                    {
                        current.Close();
                    }
                    catch (System.Exception ex)
                    {
                    }
                }
            }
            return drvs;
        }


    }

    
}
