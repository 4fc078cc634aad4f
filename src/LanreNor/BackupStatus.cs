/*
 * Carries a snapshot of backup status as public fields: the pending and total file counts, the
 * protection level, the last and next run times, whether the pending count hit its limit, and a
 * speed value. The fields are set directly or through the seven-argument constructor, which also
 * traces the speed to debug output.
 */
using System;
using System.Diagnostics;

namespace LanreNor
{
	//==============================================================================================================================
	//====================================================  BackupStatus     =======================================================
	/// <summary>
	/// this class holds info about the backup status
	/// </summary>
	public class BackupStatus
	{
		public int nPendingFilesCount;
		public ProtectionLevel enumCurrentPLevel;
		public DateTime dtiLastBackupRun;
		public DateTime dtiNextBackupRun;
		public int nTotalFileBackedUp;
		public bool bPendingCountLimitReached;
		public double dSpeedinBytes;
		/// <summary>
		/// Leaves every field at its default: zero counts, false flags and DateTime.MinValue for
		/// both run times.
		/// </summary>
		public BackupStatus()
		{
		}

		public BackupStatus(int _nPendingFilesCount, ProtectionLevel _enumCurrentPLevel, DateTime _dtiLastBackupRun, DateTime _dtiNextBackupRun, int _nTotalFileBackedUp, bool _bPendingCountLimitReached, double _dSpeedinBytes)
		{
			nPendingFilesCount = _nPendingFilesCount;
			enumCurrentPLevel = _enumCurrentPLevel;
			dtiLastBackupRun = _dtiLastBackupRun;
			dtiNextBackupRun = _dtiNextBackupRun;
			nTotalFileBackedUp = _nTotalFileBackedUp;
			bPendingCountLimitReached = _bPendingCountLimitReached;
			dSpeedinBytes = _dSpeedinBytes;
			// Debug.Print is conditional on the DEBUG symbol, so this trace is emitted only in
			// debug builds.
			Debug.Print( "LanreNor.BackupStatus ==> set BackupStatus::dSpeedinBytes to  {0} ", dSpeedinBytes);
		}
	}
}
