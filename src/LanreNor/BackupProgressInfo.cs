/*
 * Holds one progress report about a file in a backup and turns it into a one-line status text.
 * Fields are public and are either set directly or filled by the five-argument constructor.
 * sGenerateProgressString reads the state, the file name, the file count and the percentage.
 * Neither constructor sets bIsXDeltaProgress or bIsVssProgress, and the text built here does not
 * use them.
 */
using System;

namespace LanreNor
{

	//==============================================================================================================================
	//====================================================  BackupProgressInfo     =================================================
	/// <summary>
	/// this class holds info about a file being backedup.
	/// </summary>
	public class BackupProgressInfo
	{
		public String sFullFileName;
		public String sFileName;
		public Double dFileProgressPercentage;
		public int nFilesCount;
		public BackupProgressState enumProgressState;

		public bool bIsXDeltaProgress;
		public bool bIsVssProgress;

		public BackupProgressInfo()
		{ 
		}

		/// <summary>
		/// bIsXDeltaProgress and bIsVssProgress are left false here.
		/// </summary>
		public BackupProgressInfo( String _sFullFileName, String _sFileName, Double _dFileProgressPercentage, BackupProgressState _enumProgressState, int _nFilesCount)
		{
			sFullFileName = _sFullFileName;
			sFileName = _sFileName;
			dFileProgressPercentage = _dFileProgressPercentage;
			enumProgressState = _enumProgressState;
			nFilesCount = _nFilesCount;
		}
		/// <summary>
		/// The "#.0" format gives one decimal with no forced leading digit: 42.37 becomes "42.4",
		/// 0.5 becomes ".5" and 0 becomes ".0".
		/// </summary>
		public String sGenerateProgressString()
		{
			String sStr = String.Empty;
			switch ( enumProgressState)
			{
				case BackupProgressState.Preparing:
					sStr = String.Format( " Preparing : {0} ... {1} % ", sFileName, dFileProgressPercentage.ToString( "#.0"));
					break;
				case BackupProgressState.Copying:
					sStr = String.Format( " Copying: {0} ... {1} % ", sFileName, dFileProgressPercentage.ToString( "#.0"));
					break;
				case BackupProgressState.Uploading:
					// With exactly one file the count is left out; otherwise nFilesCount is
					// printed as given, so 3 gives "Uploading: a.txt and other 3 files ... 12.5
					// %".
					if ( 1 == nFilesCount)
						sStr = String.Format( " Uploading: {0} ... {1} % ", sFileName, dFileProgressPercentage.ToString( "#.0"));
					else
						sStr = String.Format( " Uploading: {0} and other {1} files ... {2} % ",  sFileName, nFilesCount, dFileProgressPercentage.ToString( "#.0"));
					break;
				// Downloading and any state not listed return String.Empty.
				case BackupProgressState.Downloading:
					break;
				case BackupProgressState.WaitingForNextScheduleToRun:
					sStr = "Waiting for next schedule to Run ... ";
					break;
				case BackupProgressState.PreparingBackup:
					sStr = "Preparing ... ";
					break;
				default:
					break;
			}
			return sStr;			
		}
	}
}
