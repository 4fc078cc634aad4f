/*
 * Runs an external rdiff-style executable to build signatures, deltas and patched files. The .sig
 * and .zxd names come from a hash of the source path, so later calls for the same file find the
 * same files again. DoRsync creates a signature the first time a file is seen; on later calls it
 * removes the old delta and writes a new one against that signature. PatchRSync applies a delta
 * and can be stopped through a wait handle. Each run stores its process in _rdiffProc and sets
 * _bIsrdiffRunning while it waits, which lets AbortRSyncOPs kill the current run from another
 * thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Dalvonia.DeltaManagers
{
	public class RSyncManager
	{
		#region private fields

		/// <summary>
		/// True only while a run is waiting on the process; AbortRSyncOPs reads it to decide
		/// whether to kill.
		/// </summary>
		private bool _bIsrdiffRunning = false;

		#endregion

		#region public types
		/// <summary>
		/// Two of these values say which step a call will take: UseRSync returns GenerateSignature
		/// or GenerateDelta, and DoRsync's first pass returns SuccessSignatureCreated.
		/// </summary>
		public enum ErrorCodes
		{
			// Common Rsync Error codes
			Success = 0,
			FailedRSync = 1,

			// Overloaded Messages specified by UseRsync
			GenerateSignature = 2,
			SuccessSignatureCreated = 3,
			GenerateDelta = 4,	
		}
		#endregion

		#region private fields

		/// <summary>
		/// Last process started by any operation; it is kept after exit and replaced by the next
		/// run.
		/// </summary>
		private Process _rdiffProc = null;

		#endregion

		#region public interface

		/// <summary>
		/// Kills the process only while a run is flagged as waiting on it; it does nothing before
		/// the first run.
		/// </summary>
		public void AbortRSyncOPs()
		{
			if (_rdiffProc == null)
			{
				return;
			}

			if (IsrdiffRunning())
			{
				_rdiffProc.Kill();
			}
		}

		public bool IsrdiffRunning()
		{
			return _bIsrdiffRunning;
		}

		/// <summary>
		/// The name is the decimal hash of the full path plus ".sig" inside RSyncTempFolder, so the
		/// signature can be found again on later runs without a lookup table.
		/// </summary>
		public static string GetSignatureFilePath(string sFileLocation)
		{
			Settings oSettings = Settings.GetInstance();
			string sFileName = HashGenerator.sComputeHashForString(sFileLocation).ToString();
			sFileName += ".sig";
			string sPathToSave = Path.Combine(oSettings._DalvoniaPaths.RSyncTempFolder, sFileName);
			return sPathToSave;
		}

		/// <summary>
		/// Like GetSignatureFilePath, but with a ".zxd" name inside RSyncBlocksTemp.
		/// </summary>
		public string GetDeltaFilePath(string sFileLocation)
		{
			Settings oSettings = Settings.GetInstance();
			string sFileName = HashGenerator.sComputeHashForString(sFileLocation).ToString();
			sFileName += ".zxd";
			string sPathToSave = Path.Combine(oSettings._DalvoniaPaths.RSyncBlocksTemp, sFileName);
			return sPathToSave;
		}

		/// <summary>
		/// Tells the caller which step DoRsync will take, judged only by whether the signature file
		/// exists.
		/// </summary>
		public ErrorCodes UseRSync(string sCurrentFilePath)
		{
			CommonTypes.CoreStaticMembers.ologger.LogToFile("Checking signature for file: " + sCurrentFilePath);
			string sSignature = GetSignatureFilePath(sCurrentFilePath);
			return File.Exists(sSignature) ? ErrorCodes.GenerateDelta : ErrorCodes.GenerateSignature;
		}

		/// <summary>
		/// Deletes the delta and, unless removeDeltaOnly is set, the signature too. Delete failures
		/// are logged, not thrown, so a file may remain.
		/// </summary>
		public void RemoveDeltaResidues(string sFileLocation, bool removeDeltaOnly)
		{
			if (!removeDeltaOnly)
			{
				string Signaturepath = GetSignatureFilePath(sFileLocation);
				if (File.Exists(Signaturepath))
				{
					try
					{
						File.Delete(Signaturepath);
					}
					catch (Exception ex)
					{
						CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to delete file: " + Signaturepath, JalteTra.LogActionStatus.ActionComplete_withErrors, JalteTra.LogActionType.FileProcess);
						CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.ActionComplete_withErrors, JalteTra.LogActionType.FileProcess);
					}
				}
			}
			string deltapath = GetDeltaFilePath(sFileLocation);
			if (File.Exists(deltapath))
			{
				try
				{
					File.Delete(deltapath);
				}
				catch (Exception ex)
				{
					CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to delete file: " + deltapath, JalteTra.LogActionStatus.ActionComplete_withErrors, JalteTra.LogActionType.FileProcess);
					CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.ActionComplete_withErrors, JalteTra.LogActionType.FileProcess);
				}
			}
		}

		#region private interface

		/// <summary>
		/// Create the signature for the source file
		/// </summary>
		/// <param name="source">Path of the source file</param>
		private ErrorCodes CreateSignature(string source, out string signaturePath, string VolumePath = null)
		{
			// Stays FailedRSync unless the signature file is found after a clean exit.
			ErrorCodes errStatus = ErrorCodes.FailedRSync;
			string sigPath = GetSignatureFilePath(source);
			string sThreadcnt = "2";

			// set thread count 
			switch (CommonTypes.CoreStaticMembers.oSettings.NumberofCPUCores)
			{
				case 1:
					{
						sThreadcnt = "0";
						break;
					}
				case 2:
					{
						sThreadcnt = "1";
						break;
					}
			}

			// The tool writes the signature into this folder, so it must exist before the process
			// starts.
			if (!Directory.Exists(Settings.GetInstance()._DalvoniaPaths.RSyncTempFolder))
			{
				Directory.CreateDirectory(Settings.GetInstance()._DalvoniaPaths.RSyncTempFolder);
			}

			// On Nix the -c flag and {0} are left out. When VolumePath is given, the tool reads
			// from it, but the signature name is still hashed from source.
			string sCmdLine = String.Format(Platforms.Platform.IsNixRunning() ? "signature \"{1}\" \"{2}\"" : "signature -c {0} \"{1}\" \"{2}\"", sThreadcnt, string.IsNullOrEmpty(VolumePath) ? source : VolumePath, sigPath);
			//Run Rsync.exe with these params
			Settings oSettings = Settings.GetInstance();
			try
			{
				var startinfo = new ProcessStartInfo
					{FileName = oSettings._DalvoniaPaths.RSyncExecPath, Arguments = sCmdLine, CreateNoWindow = true, UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = oSettings._DalvoniaPaths.RootDirectory};
				_rdiffProc = Process.Start(startinfo);

				if (_rdiffProc == null)
				{
					CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed running rdiff.exe with params: " + sCmdLine, JalteTra.LogActionStatus.ActionFailed, JalteTra.LogActionType.ConsoleApp);
					CommonTypes.CoreStaticMembers.ologger.LogToFile("Process instance is null", JalteTra.LogActionStatus.ActionFailed, JalteTra.LogActionType.ConsoleApp);
					signaturePath = string.Empty;
					return ErrorCodes.FailedRSync;
				}
				// The flag is set only around the blocking wait, so AbortRSyncOPs can stop this
				// run from another thread.
				_bIsrdiffRunning = true;
				_rdiffProc.WaitForExit();
				_bIsrdiffRunning = false;

				if (_rdiffProc.ExitCode != 0)
				{
					CommonTypes.CoreStaticMembers.ologger.LogToFile("Process returned code: " + _rdiffProc.ExitCode, JalteTra.LogActionStatus.ActionFailed, JalteTra.LogActionType.ConsoleApp);
					// A partial signature is deleted so that the next DoRsync does not find it and
					// go straight to the delta step.
					File.Delete(sigPath);
					signaturePath = string.Empty;
					return ErrorCodes.FailedRSync;
				}
			}
			catch (Exception ex)
			{
				CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed running rdiff.exe with params: " + sCmdLine, JalteTra.LogActionStatus.ActionFailed, JalteTra.LogActionType.FileProcess);
				CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.ActionFailed, JalteTra.LogActionType.FileProcess);
				signaturePath = string.Empty;
				return ErrorCodes.FailedRSync;
			}

			// A clean exit with no signature file still returns FailedRSync, since errStatus was
			// never changed.
			if (!string.IsNullOrEmpty(sigPath) && File.Exists(sigPath))
			{
				CommonTypes.CoreStaticMembers.ologger.LogToFile("Operation completed successfully");
				CommonTypes.CoreStaticMembers.ologger.LogToFile("signature file generated: " + sigPath);
				errStatus = ErrorCodes.SuccessSignatureCreated;
				signaturePath = sigPath;
			}
			else
			{
				CommonTypes.CoreStaticMembers.ologger.LogToFile(string.IsNullOrEmpty(sigPath) ? "RSync signature completed but output path string got corrupted in memory" : "Rsync signature Completed but no signature file was generated", JalteTra.LogActionStatus.ActionComplete_withErrors, JalteTra.LogActionType.ConsoleApp);
				signaturePath = string.Empty;
			}
			return errStatus;
		}

		#endregion

		/// <summary>
		/// Needs an existing source file. The first call for a path only creates its signature and
		/// returns that result. Later calls write a new delta and return Success with its path in
		/// Output.
		/// </summary>
		public ErrorCodes DoRsync(string source, out string Output, string VolumePath = null)
		{
			CommonTypes.CoreStaticMembers.ologger.LogToFile("DoRsync.Begin");
			if (string.IsNullOrEmpty(source))
			{
				CommonTypes.CoreStaticMembers.ologger.LogToFile("Invalid file path specified, string is either null or empty", JalteTra.LogActionStatus.ActionFailed, JalteTra.LogActionType.ConsoleApp);
				CommonTypes.CoreStaticMembers.ologger.LogToFile("DoRsync.End");
				Output = string.Empty;
				return ErrorCodes.FailedRSync;
			}
			if (!File.Exists(source))
			{
				CommonTypes.CoreStaticMembers.ologger.LogToFile("Invalid file path specified, File not found: " + source, JalteTra.LogActionStatus.ActionFailed, JalteTra.LogActionType.ConsoleApp);
				CommonTypes.CoreStaticMembers.ologger.LogToFile("DoRsync.End");
				Output = string.Empty;
				return ErrorCodes.FailedRSync;
			}

			string sSignature = GetSignatureFilePath(source);
			if (!File.Exists(sSignature)) // Create signature file
			{
				return CreateSignature(source, out Output, VolumePath);
			}

			CommonTypes.CoreStaticMembers.ologger.LogToFile("Removing old block files");
			// The old delta is removed first so that a stale .zxd cannot pass the File.Exists
			// check after this run as fresh output.
			RemoveDeltaResidues(source, true);

			string sThreadcnt = "2";

			// set thread count 
			switch (CommonTypes.CoreStaticMembers.oSettings.NumberofCPUCores)
			{
				case 1:
					{
						sThreadcnt = "0";
						break;
					}
				case 2:
					{
						sThreadcnt = "1";
						break;
					}
			}

			if (!Directory.Exists(Settings.GetInstance()._DalvoniaPaths.RSyncBlocksTemp))
			{
				Directory.CreateDirectory(Settings.GetInstance()._DalvoniaPaths.RSyncBlocksTemp);
			}

			string sCmdLine;
			string path = GetDeltaFilePath(source);

			// Arguments are the signature, the current file (or VolumePath), and the delta output
			// path.
			sCmdLine = string.Format(Platforms.Platform.IsNixRunning() ? "delta \"{1}\" \"{2}\" \"{3}\"" : "delta -c {0} \"{1}\" \"{2}\" \"{3}\"", sThreadcnt, sSignature, string.IsNullOrEmpty(VolumePath) ? source : VolumePath, path);

			//Run Rsync.exe with these params
			Settings oSettings = Settings.GetInstance();
			try
			{
				var startinfo = new ProcessStartInfo
					{FileName = oSettings._DalvoniaPaths.RSyncExecPath, Arguments = sCmdLine, CreateNoWindow = true, UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = oSettings._DalvoniaPaths.RootDirectory};
				_rdiffProc = Process.Start(startinfo);

				if (_rdiffProc == null)
				{
					CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed running rdiff.exe with params: " + sCmdLine, JalteTra.LogActionStatus.ActionFailed, JalteTra.LogActionType.ConsoleApp);
					CommonTypes.CoreStaticMembers.ologger.LogToFile("Process instance is null", JalteTra.LogActionStatus.ActionFailed, JalteTra.LogActionType.ConsoleApp);
					CommonTypes.CoreStaticMembers.ologger.LogToFile("Rsync.End");
					Output = string.Empty;
					return ErrorCodes.FailedRSync;
				}
				_bIsrdiffRunning = true;
				_rdiffProc.WaitForExit();
				_bIsrdiffRunning = false;
				if (_rdiffProc.ExitCode != 0)
				{
					CommonTypes.CoreStaticMembers.ologger.LogToFile("Process returned code: " + _rdiffProc.ExitCode, JalteTra.LogActionStatus.ActionFailed, JalteTra.LogActionType.ConsoleApp);
					CommonTypes.CoreStaticMembers.ologger.LogToFile("Rsync.End");
					Output = string.Empty;
					return ErrorCodes.FailedRSync;
				}
			}
			catch (Exception ex)
			{
				CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed running rdiff.exe with params: " + sCmdLine, JalteTra.LogActionStatus.ActionFailed, JalteTra.LogActionType.FileProcess);
				CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.ActionFailed, JalteTra.LogActionType.FileProcess);
				CommonTypes.CoreStaticMembers.ologger.LogToFile("Rsync.End");
				Output = string.Empty;
				return ErrorCodes.FailedRSync;
			}
			// A clean exit without a delta file still returns Success but with an empty Output, so
			// callers must check Output.
			if (!string.IsNullOrEmpty(path) && File.Exists(path))
			{
				CommonTypes.CoreStaticMembers.ologger.LogToFile("Operation completed successfully");
				CommonTypes.CoreStaticMembers.ologger.LogToFile("Delta file generated: " + path);
				Output = path;
			}
			else
			{
				CommonTypes.CoreStaticMembers.ologger.LogToFile(string.IsNullOrEmpty(path) ? "rdiff completed but output delta path string got corrupted in memory" : "rdiff Completed but no delta file was generated", JalteTra.LogActionStatus.ActionComplete_withErrors, JalteTra.LogActionType.ConsoleApp);
				Output = string.Empty;
			}

			return ErrorCodes.Success;
		}

		/// <summary>
		/// Patch File
		/// </summary>
		/// <param name="SourceFile">Local source file</param>
		/// <param name="DeltaFile">Downloaded delta file</param>
		public ErrorCodes PatchRSync(string SourceFile, string DeltaFile, string DestinationFile, ManualResetEvent AbortHandle)
		{
			CommonTypes.CoreStaticMembers.ologger.LogToFile("PatchRSync.Begin");
			if (string.IsNullOrEmpty(SourceFile) || string.IsNullOrEmpty(DeltaFile))
			{
				CommonTypes.CoreStaticMembers.ologger.LogToFile("Invalid file path specified, string is either null or empty", JalteTra.LogActionStatus.ActionFailed, JalteTra.LogActionType.ConsoleApp);
				CommonTypes.CoreStaticMembers.ologger.LogToFile("PatchRSync.End");
				return ErrorCodes.FailedRSync;
			}

			string sCmdLine;
			// Unlike signature and delta, patch gets no -c flag, and no output folder is created
			// here.
			sCmdLine = string.Format("patch \"{0}\" \"{1}\" \"{2}\"", SourceFile, DeltaFile, DestinationFile);
			//Run Rsync.exe with these params
			Settings oSettings = Settings.GetInstance();
			try
			{
				var startinfo = new ProcessStartInfo
					{FileName = oSettings._DalvoniaPaths.RSyncExecPath, Arguments = sCmdLine, CreateNoWindow = true, UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = oSettings._DalvoniaPaths.RootDirectory};
				_rdiffProc = Process.Start(startinfo);

				if (_rdiffProc == null)
				{
					CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed running rdiff.exe with params: " + sCmdLine, JalteTra.LogActionStatus.ActionFailed, JalteTra.LogActionType.ConsoleApp);
					CommonTypes.CoreStaticMembers.ologger.LogToFile("Process instance is null", JalteTra.LogActionStatus.ActionFailed, JalteTra.LogActionType.ConsoleApp);
					CommonTypes.CoreStaticMembers.ologger.LogToFile("PatchRSync.End");
					return ErrorCodes.FailedRSync;
				}
				_bIsrdiffRunning = true;
				bool bAborted = false;
				// Instead of WaitForExit, the process is polled every 500 ms so that a set
				// AbortHandle can kill it. An aborted run is reported as FailedRSync whatever its
				// exit code.
				while (!_rdiffProc.HasExited)
				{
					if (AbortHandle.WaitOne(0))
					{
						_rdiffProc.Kill();
						bAborted = true;
						break;
					}
					Thread.Sleep(500);
				}
				_bIsrdiffRunning = false;
				if (_rdiffProc.ExitCode != 0 || bAborted)
				{
					CommonTypes.CoreStaticMembers.ologger.LogToFile("Process returned code: " + _rdiffProc.ExitCode, JalteTra.LogActionStatus.ActionFailed, JalteTra.LogActionType.ConsoleApp);
					CommonTypes.CoreStaticMembers.ologger.LogToFile("PatchRSync.End");
					return ErrorCodes.FailedRSync;
				}
			}
			catch (Exception ex)
			{
				CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed running rdiff.exe with params: " + sCmdLine, JalteTra.LogActionStatus.ActionFailed, JalteTra.LogActionType.FileProcess);
				CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.ActionFailed, JalteTra.LogActionType.FileProcess);
				CommonTypes.CoreStaticMembers.ologger.LogToFile("PatchRSync.End");
				return ErrorCodes.FailedRSync;
			}
			// Success is returned even when DestinationFile is missing; that case is only logged.
			if (!string.IsNullOrEmpty(DestinationFile) && File.Exists(DestinationFile))
			{
				CommonTypes.CoreStaticMembers.ologger.LogToFile("Operation completed successfully");
				CommonTypes.CoreStaticMembers.ologger.LogToFile("File generated: " + DestinationFile);
			}
			else
			{
				CommonTypes.CoreStaticMembers.ologger.LogToFile(string.IsNullOrEmpty(DestinationFile) ? "rdiff completed but output block path string got corrupted in memory" : "rdiff Completed but no block file was generated", JalteTra.LogActionStatus.ActionComplete_withErrors, JalteTra.LogActionType.ConsoleApp);
			}

			return ErrorCodes.Success;
		}

		#endregion
	}
}
