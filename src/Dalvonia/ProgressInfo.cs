/*
 * Plain mutable record of one progress report: the kind of work, byte counts, file, speed, a count
 * and status flags.
 */
namespace Dalvonia
{
	public class ProgressInfo
	{
		/// <summary>
		/// ProgressNone is -1, so the other kinds number from 0.
		/// </summary>
		public enum ProgressType { ProgressNone = -1, ProgressDownload, ProgrssCopy, ProgressDelta }
		public ProgressType type = ProgressType.ProgressNone;
		public ulong TotalFileSizeBytes = 0;
		public ulong ProgressSizeBytes = 0;
		public ulong fileId = 0;
		public string fileName = string.Empty;
		public ulong DownloadSpeed = 0;
		public long Count = 0;
		public bool bComplete = false;
		public bool bSuccess = false;
		public bool bForceRefresh = false;
		public bool bIsChunks = false;
	};
}
