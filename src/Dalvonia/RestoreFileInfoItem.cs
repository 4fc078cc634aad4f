using Dalvonia.BackupManager;
using System.IO;
using System;
using System.Collections.Generic;

namespace Dalvonia
{
	/// <summary>
	/// Restore details for one file, including download chunks keyed by byte offset.
	/// </summary>
	public class RestoreFileInfoItem
	{
		public RestoreFileInfoItem(bool bInit = false)
		{
			FilePath = string.Empty;
			DownloadURL = string.Empty;
			RestoreLocation = string.Empty;
			TempCacheLocation = string.Empty;
			TempDeltaRepository = string.Empty;
			FileSizeFlat = 0;
			FileSizeCompressed = 0;
			FillSize = 0;
			FileAttributes = 0;
			ModDate = DateTime.MinValue;
			BackupDate = DateTime.MinValue;
			Flags = FileFlags.FlagsNumbers.Flat;
            CSFileID = 0;
            IsRestoreSuccess = false;
            UseLongPathAsDest = false;
            IsRangedFile = false;
            DeleteAfterCopy = true;


			// The chunk map is created lazily on the first valid chunk, so files without chunks
			// never allocate it.
			_fileChunks = null;
            _offsetLock = new object();
		}

		public string FilePath;			// path to the file relative to the backup tree root
		public string DownloadURL;		// path to the CSD URL
		public string RestoreLocation;	// path of the location this file was chosen to be restored to.
		public string TempCacheLocation;	// path of the local temporary folder of the downloaded file.
		public string TempDeltaRepository;// Parts to be used to rebuild the file in the local temporary folder.
		public ulong CSFileID;			// which file in the CSDLocal cache index.
		public ulong FileSizeFlat;		// the original and decompressed size of the file.
		public ulong FileSizeCompressed; // the size of the file in the local cache of CSDLocal.
		public ulong FillSize;			// The size that need to be filled to sparse file.
		public int FileAttributes;		// The original file attributes value
		public DateTime ModDate;		// When the original file was last modified.
		public DateTime BackupDate;		// When we backed this file up.
		/// <summary>
		/// Guards every read and write of _fileChunks, which can be touched from parallel download
		/// jobs.
		/// </summary>
		private readonly object _offsetLock;
		private Dictionary<ulong, RestoreChunkInfo> _fileChunks;
		public bool IsBlockFile
		{
			get { return Convert.ToBoolean(Flags & FileFlags.FlagsNumbers.BlockLevel); }
		}

		public bool IsBlockSource
		{
			get { return Convert.ToBoolean(Flags & FileFlags.FlagsNumbers.BlockSource); }
		}

		public bool IsFileCompressed
		{
			get { return Convert.ToBoolean(Flags & FileFlags.FlagsNumbers.Compressed); }
		}

		public bool IsFileEncrypted
		{
			get { return Convert.ToBoolean(Flags & FileFlags.FlagsNumbers.Encrypted); }
		}

		public FileFlags.FlagsNumbers Flags;			// Describes how the file was backed up.

		public bool IsRestoreSuccess;
		public bool UseLongPathAsDest;
		public bool IsRangedFile;
		public bool DeleteAfterCopy;
        public bool FakeComplete;

		public void AddOrUpdateChunkInfo(ulong offsetId, RestoreChunkInfo info)
		{
			lock (_offsetLock)
			{
				// A chunk with zero length is dropped rather than stored.
				if (!info.IsValid)
					return;

				if (_fileChunks == null)
					_fileChunks = new Dictionary<ulong, RestoreChunkInfo>();

				// An existing entry at the same offset is replaced, so repeat reports update in
				// place.
				_fileChunks[offsetId] = info;
			}
		}

		public RestoreChunkInfo GetChunkInfoFromId(ulong offsetId)
		{
			lock (_offsetLock)
			{
				if ((_fileChunks != null) && (_fileChunks.ContainsKey(offsetId)))
				{
					RestoreChunkInfo info;
					_fileChunks.TryGetValue(offsetId, out info);
					return info;
				}
			}
			// A missing chunk comes back as a default struct, whose IsValid is false because its
			// range size is zero.
			return new RestoreChunkInfo();
		}

		public void ClearChunks()
		{
			lock (_offsetLock)
			{
				if (_fileChunks != null)
					_fileChunks.Clear();
			}
		}
	}

	/// <summary>
	/// A byte range of one file downloaded separately; for example start 100 and end 400 give a
	/// size of 300.
	/// </summary>
	public struct RestoreChunkInfo
	{
		public ulong RangeStart;
		public ulong RangeEnd;
		public bool IsFinished;
		public string DownloadURL;
		public string TempCacheLocation;

		public ulong RangeSize
		{
			// Unsigned subtraction, so an end below the start wraps to a huge value instead of
			// going negative.
			get { return RangeEnd - RangeStart; }
		}

		public bool IsValid
		{
			get { return (RangeSize != 0); }
		}
	}
}
