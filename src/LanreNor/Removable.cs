/*
 * Keeps attached-drive state in static fields and decides, for a drive letter and volume ID,
 * whether the drive should be scanned and whether deletion is allowed. bShouldDeletedOrScanFromUSB
 * waits on an auto-reset event until the deserialized drive data has been signalled, then checks
 * the OS and local drives, the saved volume IDs for that letter, mapped drives and the currently
 * attached volume. Every outcome, including exceptions, sets both out flags, and the event is set
 * again on exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using Platforms;
using Environment = System.Environment;


namespace LanreNor
{
    /// <summary>
    /// Serializable record pairing a volume ID and volume GUID with a drive letter.
    /// </summary>
    [Serializable()]
    public class GDriveInfo
    {
        public string VolumeID;
        public string VolumeGUID;
        public string sDriveletter;

        public GDriveInfo(string _VolumeID , string _sDriveLetter , string _VolumeGUID)
        {
            VolumeID = _VolumeID;
            sDriveletter = _sDriveLetter;
            VolumeGUID = _VolumeGUID;
        }
    }

    public class AttachedDrives
    {
        /// <summary>
        /// Auto-reset, so each WaitOne consumes the signal; callers block until it is first set,
        /// and the finally block sets it again to let the next caller through.
        /// </summary>
        public static AutoResetEvent eventDesirizedDrivelsLoaded = new AutoResetEvent(false);
		public static Dictionary<string, string> DicCurrentlyAttachedDrives = new Dictionary<string, string>();     

		/// <summary>
		/// Keyed by saved volume ID with the drive letter as value; when it is null, the result is
		/// scan without delete.
		/// </summary>
		public static Dictionary<string, string> DicDeserialzedDrives;
        public static string sOSDriveLetter;
        public static List<string> lstMappedDrives;
        /// <summary>
        /// On Unix the result is always scan but no delete, and the wait on the event is skipped.
        /// </summary>
        public void bShouldDeletedOrScanFromUSB(string sDriveLetter, string volumeID, out bool bShouldDelete,
            out bool bShouldScan)
        {
			try
			{
                Debug.Print("bShouldDeletedOrScanFromUSB -> DriveLetter {0}, VolumeID: {1}", sDriveLetter, volumeID);
				if (Platform.IsNixRunning())
				{
					bShouldDelete = false;
					bShouldScan = true;
					return;
				}
                eventDesirizedDrivelsLoaded.WaitOne();
                if (DicDeserialzedDrives != null)
				{
					// The OS drive and local drives are always both scanned and deletable.
					if (sDriveLetter == sOSDriveLetter || LocalDrivesEnumHandler.IsDriveLocal(sDriveLetter))
					{
						bShouldDelete = true;
						bShouldScan = true;
						return;
					}
					// A drive reported without a volume ID is neither scanned nor deleted.
					if (string.IsNullOrEmpty(volumeID))
					{
						bShouldDelete = false;
						bShouldScan = false;						
						return;
					}
					List<string> lstFiltered = new List<string>();
					// Keeps saved IDs that are stored under this drive letter and equal volumeID
					// ignoring case.
					foreach (string sSavedVolumeID in DicDeserialzedDrives.Keys)
					{
						if (DicDeserialzedDrives[sSavedVolumeID] == sDriveLetter)
						{
							if (string.Compare(sSavedVolumeID, volumeID, StringComparison.OrdinalIgnoreCase) == 0)
								lstFiltered.Add(sSavedVolumeID);
						}
					}
					if (lstFiltered.Count == 0)
					{
						bShouldScan = false;
						bShouldDelete = false;
						return;
					}
					// With several matches deletion is off; a mapped drive letter is scanned,
					// otherwise the drive is scanned only if the volume currently attached at this
					// letter equals the first match.
					if (lstFiltered.Count > 1)
					{
						bShouldDelete = false;
						string sFirstSavedVolumeID = lstFiltered[0];

						if (lstMappedDrives.Contains(sDriveLetter))
						{
							bShouldDelete = false;
							bShouldScan = true;
							return;
						}

						if (DicCurrentlyAttachedDrives[sDriveLetter] == sFirstSavedVolumeID)
						{
							bShouldScan = true;
						}
						else
						{
							bShouldScan = false;
						}
					}
					else
					{
						bShouldScan = true;
						bShouldDelete = true;
					}
				}
				else
				{
					bShouldScan = true;
					bShouldDelete = false;
				}
			}
			catch (Exception e)
			{
				// Any exception, such as a drive letter missing from DicCurrentlyAttachedDrives,
				// falls back to scan without delete.
				bShouldScan = true;
				bShouldDelete = false;
			}
			finally
			{
				// Runs on every path, including the Unix early return that never waited, so the
				// event is left set after that call.
				eventDesirizedDrivelsLoaded.Set();
			}
        }
    }
}
