using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Platforms
{
    /// <summary>
    /// Maps drive letters ("c:") to volume paths ("\\?\Volume{GUID}\") so that selections stored
    /// by volume find their drive again. Volume paths are a Windows thing: elsewhere the map stays
    /// empty and no path is a volume path.
    /// </summary>
    public class VolumesPopulator
    {
        private static readonly VolumesPopulator s_oInstance = new VolumesPopulator();
        private Dictionary<string, string> m_dicLetterToVolume = new Dictionary<string, string>();
        private const string VOLUME_PREFIX = @"\\?\Volume{";

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetVolumeNameForVolumeMountPoint(string sMountPoint, StringBuilder sbVolumeName, int nLength);

        public static VolumesPopulator Instance()
        {
            return s_oInstance;
        }

        public void LoadVolumes()
        {
            Dictionary<string, string> dicVolumes = new Dictionary<string, string>();
            if (!Platform.IsNixRunning())
            {
                foreach (DriveInfo oDrive in DriveInfo.GetDrives())
                {
                    StringBuilder sbVolume = new StringBuilder(64);
                    if (oDrive.Name.Length >= 2 && GetVolumeNameForVolumeMountPoint(oDrive.Name, sbVolume, sbVolume.Capacity))
                        dicVolumes[oDrive.Name.Substring(0, 2).ToLower()] = sbVolume.ToString();
                }
            }
            m_dicLetterToVolume = dicVolumes;
        }

        public Dictionary<string, string> GetVolumesLetterKey()
        {
            return new Dictionary<string, string>(m_dicLetterToVolume);
        }

        public bool IsVolumePath(string sPath)
        {
            return sPath != null && sPath.StartsWith(VOLUME_PREFIX, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The volume path with its volume replaced by the drive letter; unchanged when the volume
        /// is not loaded.
        /// </summary>
        public string GetPath(string sVolumePath)
        {
            foreach (KeyValuePair<string, string> kvVolume in m_dicLetterToVolume)
            {
                string sVolume = kvVolume.Value.EndsWith(@"\") ? kvVolume.Value : kvVolume.Value + @"\";
                if (sVolumePath.StartsWith(sVolume, StringComparison.OrdinalIgnoreCase))
                    return kvVolume.Key.ToUpper() + @"\" + sVolumePath.Substring(sVolume.Length);
            }
            return sVolumePath;
        }
    }
}
