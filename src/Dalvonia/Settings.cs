/*
 * Holds the program's process-wide configuration as one lazily created singleton. The constructor
 * builds the secure keys, reads branding overrides and loads the features file into a static
 * dictionary that `GetValue` serves. That same load derives every job-folder path that later calls
 * depend on. The other load and save methods persist their state under `JobFolder`: user config
 * (`Config.xml`), error timestamps, user info, machine activation state, CES and hybrid settings.
 * Sensitive files are written as single-entry AES-256 zip archives through `SaveSecureFile` and
 * read back with `LoadSecureFile`, each using one of the `SecureString` keys. Static lock objects
 * serialize access to each encrypted file across threads.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Platforms;
using System.Xml;
using System.Diagnostics;
using JalteTra;
using System.Reflection;
using System.Runtime.InteropServices;
using LanreNor;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Security;
using Ionic.Zip;
using Ionic.Zlib;
using Ionic.Crc;

namespace Dalvonia
{
	public sealed partial class Settings
	{
		static object _lockObj = new object();
		/// <summary>
		/// Chunk size in bytes shared by both secure-file routines. It sets the zip copy buffer,
		/// the read buffer and the `FileStream` buffer size in `SaveSecureFile`.
		/// </summary>
		static int _nCopyBufferSize = 2048;
		/// <summary>
		/// Guards singleton creation in `GetInstance`; it is separate from the file locks below, so
		/// building the instance never waits on file I/O held by another thread.
		/// </summary>
		private static readonly object syncRoot = new object();

		/// <summary>
		/// Held while the encrypted features file is decrypted in `LoadFeaturesXML` and in the
		/// defaults branch of `LoadConfigXML`. Being static, it serializes those reads across every
		/// `Settings` instance, including those made by `CreateNewInstance`.
		/// </summary>
		public static object _featuresLock = new object();
		/// <summary>
		/// Serializes reading and writing the encrypted user info file in `LoadUserInfo` and
		/// `SaveUserInfo` across all instances.
		/// </summary>
		public static object _userInfoLock = new object();
		/// <summary>
		/// Serializes `SaveCESSettings` and `LoadCESSettings`, which both read or write
		/// `CESConfigPath` with the machine key.
		/// </summary>
		public static object _cesSettingsLock = new object();
		/// <summary>
		/// Serializes decryption and re-encryption of the final and temporary machine info files in
		/// `LoadState` and `SetState`.
		/// </summary>
		public static object _machineInfoLock = new object();
		
		#region Consts

		public static string GetOnlineLogFileName ()
		{
			return OnlineLogFileName;
		}

		/// <summary>
		/// Ignores null or empty input, so the static log file name set by this setter can never
		/// become empty; the previous name stays in effect.
		/// </summary>
		public static void SetOnlineLogFileName (string fileName)
		{
			if( string.IsNullOrEmpty(fileName) )
				return;
			OnlineLogFileName = fileName;
		}

		/// <summary>
		/// Static, so a name set through `SetOnlineLogFileName` is seen by every instance, not only
		/// the singleton.
		/// </summary>
		private static string OnlineLogFileName = "OnlineLog.txt";
		
		/// <summary>
		/// Encrypted features file looked for in the application base directory; `LoadFeaturesXML`
		/// tries it first and falls back to the plain `FeaturesName` file only when decryption
		/// returns nothing.
		/// </summary>
		public const string FeaturesNameEnc = "Features.xml.enc";
		public const string DPK = "dpk.enc";
		public const string RPK = "rpk.enc";
		public const string FeaturesName = "Features.xml";
		/// <summary>
		/// File names for the final and the pending machine info records; `LoadState` prefers the
		/// final file and `SetState` promotes the temporary one to it on full activation.
		/// </summary>
		public const string MachineInfoFileName = "MachineInfo.xml";
		public const string TempMachineInfoFileName = "TempMachineInfo.xml";
		public const string UserInfoFileName = "UserInfo.xml";
		public const string CESConfigFileName = "CESConfig.xml";
		public const string HybridConfigFileName = "HyConf.xml";
		public const string HybridFiltersFileName = "HyFilters.xml";
		public const string ArchiveConfigFileName = "ArchConf.xml";
		
		public const string DalvoniaCSRestoreDBName = "CSRestore.db";
		public const string DalvoniaCSRestoreXmlName = "RestoreInfo.xml";

		/// <summary>
		/// Executable names used to build launcher and helper paths; `LoadBrandingVars` replaces
		/// each one when the brand options file supplies a non-empty value.
		/// </summary>
		public string MainExecName = "Dalvonia.exe";
		public string DalvoniaRestoreAppName = "DalvoniaRestore.exe";
		public string DalvoniaLauncherAppName = "DalvoniaLauncher.exe";
		public string DalvoniaPWCheckAppName = "DalvoniaPasswordCheck.exe";
		public string DalvoniaServiceExeName = "DalvoniaService.exe";
		/// <summary>
		/// Default cache folder name; `LoadFeaturesXML` replaces it from `AppConfig:CacheDirName`
		/// and `LoadBrandingVars` can then replace it again from the brand product name.
		/// </summary>
		public string DalvoniaCacheDirName = "_DalvoniaCache";
		public string HybridFolderName = "_DalvoniaHybrid";
		/// <summary>
		/// Leaf folder names for working directories. They sit under `JobFolder\Data` by default,
		/// or under `_Configurations.CacheFolder` once `UpdatePaths` has redirected them.
		/// </summary>
		public const string BackupCacheDirectoryName = "BackupCache";
		public const string ThumbsCacheFolderName = "ThumbsCache" ;
		public const string DeDupTempFolderName = "DeDupTemp";
		public const string FoldersTempFolderName = "FoldersCache";
		public const string OnlineTempPathName = "OnlineTemp";
		
		public const string xDeltaTempFolderName = "XDTemp";		//file granularity 
		public const string RSyncTempFolderName = "SigSync";    //block level 
		public const string RAWImagesCachName = "RAWTemp";
		public const string VSSCacheName = "VSSCache";      //VSS snap
		public const string CESTempFolderName = "CSETemp";   //CES files
		public const string CESSignTempName = "CSESignTemp"; //Sign tmp

		public const string DeltaBlocksTempName = "BLTemp";
		/// <summary>
		/// Marker file that `BuildHybridPath` creates in `JobFolder` whenever it cannot settle on a
		/// writable hybrid folder.
		/// </summary>
		public const string hybridFailedLock = "hfail.lock";
		public const string ThemeXmlName = "theme.xml";
		public List<string> lstRWAImagesExtensions = new List<string>();

		// 5 MB
		public const Int64 MinBlSize = 5 * 1024 * 1024;

		#endregion

		#region Variables

		/// <summary>
		/// Flat map of every features option, keyed as "OptionName:ChildName" (for example
		/// "AppConfig:TrayName") with string values. It is static, so any instance's
		/// `LoadFeaturesXML` replaces it for all instances.
		/// </summary>
		static Dictionary<string, object> _FeaturesSetting = new Dictionary<string, object>();
		/// <summary>
		/// Map filled by `LoadOnlineSetupXML`, keyed by element name under the onlinesetup root;
		/// `GetValue` reads it for `SettingsType.OnlineSetup`.
		/// </summary>
		static Dictionary<string, object> _OnlineSetup = new Dictionary<string, object>();
		public string SysTrayAppWindowName = string.Empty;

		/// <summary>
		/// Per-user options; filled by one of the three branches of `LoadConfigXML` and written
		/// back to `Config.xml` by `SaveConfig`.
		/// </summary>
		public Configurations _Configurations = new Configurations();
		/// <summary>
		/// Account and server settings, filled partly from features by `LoadOnlineSettings` and
		/// partly from the user info file by `LoadUserInfo`.
		/// </summary>
		public OnlineSettings _OnlineSettings = new OnlineSettings();
		public BrandingVars _brandingVars = new BrandingVars();
		/// <summary>
		/// Every file and folder location; all of them are computed in `LoadFeaturesXML`, so
		/// methods that touch disk give wrong paths if that load failed.
		/// </summary>
		public DalvoniaPaths _DalvoniaPaths = new DalvoniaPaths();

		/// <summary>
		/// Server list keyed by consecutive indexes 0, 1, 2… as read from `Servers:SRVn` feature
		/// entries by `LoadServers`.
		/// </summary>
		public Dictionary<int, ServerInfo> Servers = new Dictionary<int, ServerInfo>();
		/// <summary>
		/// Timestamps of the last time each account or machine error was seen, loaded and saved
		/// through the errors XML file.
		/// </summary>
		public DalvoniaErrors _DalvoniaErrors = new DalvoniaErrors();
		public CESConfig _DalvoniaCESConfig = new CESConfig();
		public HybridConfig hybridConfig = new HybridConfig();
		public ArchiveConfig archiveConfig = new ArchiveConfig();
		/// <summary>
		/// Activation state cached in memory; it stays `NotActivated` until `LoadState` reads a
		/// machine info file or `SetState` succeeds.
		/// </summary>
		public ActivationState _State = ActivationState.NotActivated;
		/// <summary>
		/// Platform directory separator as a string, used to concatenate paths that must keep a
		/// trailing separator.
		/// </summary>
		private string OSSepChar = Path.DirectorySeparatorChar.ToString();

		// singleton instance
		private static volatile Settings uniqueInstance;

		// logger
		JalteTra.Logger ologger = null;
		/// <summary>
		/// Set once `InitServerCheck` has run, so the user comparison in `IsServerAndSameUser` is
		/// computed at most once per instance.
		/// </summary>
		public bool _bServerInit = false;

		/// <summary>
		/// Password for the encrypted features file; filled by `InitSecureKeys` before any
		/// decryption happens in the constructor.
		/// </summary>
		public SecureString _FK = null;
		/// <summary>
		/// Password used for the machine info, temporary credentials, user info and CES config
		/// archives.
		/// </summary>
		public SecureString _MK = null;
		/// <summary>
		/// Password for the server logon config file read by `LoadServerConfigFile`,
		/// `GetServerInstallerName` and `InitServerCheck`.
		/// </summary>
		public SecureString _SK = null;
		public SecureString _DK = null;
		public SecureString _RK = null;
		/// <summary>
		/// File name that `GetServerConfigPath` looks for under the common application data folder,
		/// first in the generic company and product folders, then in the fixed ones.
		/// </summary>
		public const string LOG_ON_CONFIG_FILE = "params.genc";
		public const string SERVER_ACTIVATION_LOCK = "SrvAct.genc";
		/// <summary>
		/// File name `GetExitConfigPath` resolves with the same generic-then-fixed folder search.
		/// </summary>
		public const string USER_EXIT_LOCK = "SrvExit.bin";
		/// <summary>
		/// Brand options file name that `GetBrandOptionsPath` searches for beside the entry
		/// assembly.
		/// </summary>
		public const string BRAND_OPTIONS = "gbrd.genc";
		public const string BRAND_IMAGES = "Images";
		/// <summary>
		/// Marker file in `JobFolder` that `QuickFixDisaster` writes and `DisasterAverted` tests
		/// for.
		/// </summary>
		readonly string disasterFileName = "DalvoniaDis.xbin";

		/// <summary>
		/// Result of the server user comparison cached by `InitServerCheck`; it is only meaningful
		/// after `_bServerInit` is true.
		/// </summary>
		public bool _bLastServerAndSameUser = false;
		/// <summary>
		/// `IsServerMode` sets these two flags; `_bServerModeCheckInit` records that the check has
		/// run at least once.
		/// </summary>
		public bool _bServerMode = false;
		public bool _bServerModeCheckInit = false;

		/// <summary>
		/// Fixed company and product folder names, used as the second choice when the generic
		/// folders below do not hold the file being searched for.
		/// </summary>
		public const string COMPANY_NAME = "Zenmevio";
		public const string PRODUCT_NAME = "Dalvonia";
		/// <summary>
		/// Generic folder names; `LoadFeaturesXML` overwrites all four fields from `AppConfig`
		/// entries, and a missing entry yields an empty string.
		/// </summary>
		public string COMPANY_NAME_GENERIC = "CloudBackup";
		public string PRODUCT_NAME_GENERIC = "{5C79C017-0261-45D2-96AD-DEFD3E256D46}";
		public string TRAY_NAME = "Dalvonia Tray";
		public string APP_WINDOW_NAME = "{12120093-C7E2-489F-B220-8E11309B8916}";

		/// <summary>
		/// Computed thread count; it stays at 1 until `SetDownloadThreadCount` is called with a
		/// non-zero value.
		/// </summary>
		private int _downloadThreadsCount = 1;
		/// <summary>
		/// Cache for `GetAppDomain`; once it is non-empty, that method returns it unchanged.
		/// </summary>
		private string sBundleDomain = "";
		
		#endregion

		#region Public Parts

		/// <summary>
		/// Double-checked locking: the outer null test skips the lock once the instance exists, and
		/// the inner test stops two threads that both passed the outer test from building two
		/// instances. The field is volatile, so a reader sees the instance only after construction
		/// has finished. Construction does file I/O, so the first caller and any racing callers
		/// block until it completes.
		/// </summary>
		public static Settings GetInstance()
		{
			if (uniqueInstance == null)
			{
				lock (syncRoot)
				{
					if (uniqueInstance == null)
					{
						Debug.Print("NO Settings instance created yet for the app, Create one now");
						uniqueInstance = new Settings ();
					}
				}
			}
			return uniqueInstance;
		}

		
		/// <summary>
		/// Use this function to create a new copy of the settings object , not the singelton representation
		/// </summary>
		/// <returns></returns>
		public static Settings CreateNewInstance()
		{
			// Runs the full private constructor, which calls `LoadFeaturesXML`; that call replaces
			// the static `_FeaturesSetting` dictionary shared with the singleton, but paths and
			// configuration stay per instance.
			return new Settings ();
		}

		/// <summary>
		/// Reads `AppConfig:MaxFileSizeToCompress` as a 64-bit integer. A missing key gives "",
		/// which makes `Int64.Parse` throw, so the property then returns `Int64.MaxValue` and no
		/// size limit applies.
		/// </summary>
		public long MaxFileSizeToCompress
		{
			get
			{
				try
				{
					return Int64.Parse( (string)GetValue( "AppConfig:MaxFileSizeToCompress", SettingsType.FeaturesSetting ) );
				}
				catch
				{
				}
				return Int64.MaxValue;
			}
		}

		/// <summary>
		/// Order matters here: the keys must exist before `LoadFeaturesXML` decrypts with `_FK`.
		/// `LoadFeaturesXML` itself calls `LoadBrandingVars` again, so branding is in place when
		/// the data folder names are chosen.
		/// </summary>
		private Settings()
		{
			InitSecureKeys();
			
			try
			{
				// Exceptions from branding are only printed so that a bad brand file cannot stop
				// the singleton from being built; `LoadBrandingVars` catches most errors itself
				// and returns false.
				bool bResult = LoadBrandingVars();
			}
			catch ( Exception e )
			{
				Debug.Print( "\n--- sException while trying to load branding variables!!", e );
			}
			
			// `LoadFeaturesXML` catches its own exceptions and returns false, and the result is
			// ignored here. An instance is therefore created even without a features file;
			// `GetValue` then returns "" for every features key and the paths stay unset.
			LoadFeaturesXML();

			try
			{
				//when we try to init the machine and before we read any session info, we need log Settings class !
			}
			catch ( Exception )
			{
				//Create new log
				LogSettings setting = new LogSettings( true, LogActionType.LogIntoFile, Path.Combine( _DalvoniaPaths.LogsFolder, "Settings.log" ), true, true, false );
				ologger = new Logger( "Settings", setting );
			}
			
			// `WriteLog` and the two methods below do nothing while `ologger` is null, so logging
			// here and elsewhere is silently skipped unless a logger has been assigned.
			WriteLog( "Init Settings DONE" );
		}

		public void WriteLog( string message )
		{
			if( ologger == null )
				return;
			
			ologger.LogToFile( message );
		}
		
		
		public void WriteLogError( string message )
		{
			if( ologger == null )
				return;
			
			ologger.LogError( message );
		}


		public void WriteLogException( string message, Exception ex )
		{
			if( ologger == null )
				return;
			
			ologger.LogException( message, ex );
		}


		/// <summary>
		/// Honours the forced-SSL marker for one day after `CreateForcedSSLMarker` recorded
		/// `LastForcedSSL`. After 24 hours, or when the timestamp is `DateTime.MinValue` (where the
		/// difference is huge), it deletes the marker best-effort and returns false. Within the day
		/// it returns whether the marker file exists.
		/// </summary>
		public bool IsForcedSSL()
		{
			
			//check 24/h
			if( (DateTime.UtcNow - _Configurations.LastForcedSSL).TotalDays >= 1 )
			{
				try
				{
					File.Delete( _DalvoniaPaths.ForceSSLMarker );
				}
				catch ( Exception )
				{
				
				}
				
				return false;
			}
			
			if( File.Exists( _DalvoniaPaths.ForceSSLMarker ) )
				return true;
			
			return false;
		}


		/// <summary>
		/// Writes the marker file and stamps `LastForcedSSL` with the current UTC time, which
		/// starts the one-day window checked by `IsForcedSSL`. The stamp is then persisted through
		/// `SaveConfig`.
		/// </summary>
		public void CreateForcedSSLMarker()
		{
			try
			{
				// Returns before updating the timestamp when the marker path is empty, which is
				// the case when `LoadFeaturesXML` has not set the paths.
				if( string.IsNullOrEmpty( _DalvoniaPaths.ForceSSLMarker ) )
					return;
				
				File.Create( _DalvoniaPaths.ForceSSLMarker );
				TextWriter textWriter = new StreamWriter( _DalvoniaPaths.ForceSSLMarker, false );
				textWriter.WriteLine( "HGU#I!@LMMNLP^v#3" );
				textWriter.Close();
			}
			catch ( Exception )
			{
			
			}
			
			// Reached even if writing the marker failed, because those errors are swallowed above.
			// `SaveConfig` rethrows any failure wrapped in a new exception, so this method can
			// throw.
			_Configurations.LastForcedSSL = DateTime.UtcNow;
			SaveConfig();
		}

		/// <summary>
		/// Builds the five key `SecureString`s by appending the characters of fixed literals one at
		/// a time; this must run before any `LoadSecureFile` or `SaveSecureFile` call that passes
		/// these fields.
		/// </summary>
		private void InitSecureKeys()
		{
			_FK = new SecureString();
			foreach( char c in "FEATURES_KEY_PLACEHOLDER" )
				_FK.AppendChar( c );

			_MK = new SecureString();
			foreach( char c in "MACHINE_KEY_PLACEHOLDER" )
				_MK.AppendChar( c );

			_SK = new SecureString();
			foreach( char c in "SERVER_KEY_PLACEHOLDER" )
				_SK.AppendChar( c );

			_DK = new SecureString();
			foreach( char c in "D_KEY_PLACEHOLDER" )
				_DK.AppendChar( c );

			_RK = new SecureString();
			foreach( char c in "R_KEY_PLACEHOLDER" )
				_RK.AppendChar( c );
		}

		
		/// <summary>
		/// Copies the protected text into an unmanaged BSTR and then into a managed string, because
		/// the zip library's password API takes a plain string.
		/// </summary>
		private static string SecureStringToString(SecureString value)
		{
			IntPtr valuePtr = IntPtr.Zero;
			try
			{
				valuePtr = Marshal.SecureStringToBSTR( value );
				return Marshal.PtrToStringBSTR( valuePtr );
			}
			finally
			{
				// Frees the unmanaged copy in `finally`, so it is released even when the
				// marshaling in the `try` throws.
				Marshal.FreeBSTR( valuePtr );
			}
		}


		/// <summary>
		/// Encodes the whole string as UTF-8 with no byte-order mark.
		/// </summary>
		public static byte[] StrToByteArray (string str)
		{
			UTF8Encoding encoding = new UTF8Encoding ();
			return encoding.GetBytes (str);
		}


		/// <summary>
		/// Writes `data` as the single entry of an AES-256 encrypted zip at `filePath`, using the
		/// key's text as the password. It retries the whole write until it succeeds or has failed
		/// 21 times. It returns true only after a complete write.
		/// </summary>
		public static bool SaveSecureFile(string filePath, SecureString key, string data)
		{
			// A null or empty key, an empty path or empty data returns false at once, before any
			// file is created or truncated.
			if( key == null || key.Length == 0 || string.IsNullOrEmpty( filePath ) )
				return false;
			
			if( string.IsNullOrEmpty( data ) )
				return false;


			ZipOutputStream os = null;
			bool bRetVal = false;
			int nAttempts = 0;

			// Each attempt rebuilds every stream from scratch, so a failure part-way through never
			// mixes output from two attempts.
			do
			{
				try  
				{
					
					// The UTF-8 bytes of `data` are staged in memory, then copied into the zip
					// stream in `_nCopyBufferSize` chunks.
					MemoryStream ms = new MemoryStream();
					byte[] buffer = Encoding.UTF8.GetBytes( data );
					ms.Write(buffer, 0, buffer.Length);
					
					// `FileMode.Create` truncates an existing file, so the previous contents are
					// lost as soon as an attempt opens it.
					FileStream file = new FileStream (filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, _nCopyBufferSize);
					os = new ZipOutputStream(file, false);
					
					// A threshold of -1 tells DotNetZip never to use parallel deflate, so
					// compression stays on the calling thread.
					os.ParallelDeflateThreshold = -1;
					// Zip64 headers are written even for small files; a reader must understand
					// Zip64, which `ZipFile.Read` in `LoadSecureFile` does.
					os.EnableZip64 = Ionic.Zip.Zip64Option.Always;
					os.CompressionLevel = Ionic.Zlib.CompressionLevel.Default;		
					
					os.Encryption = EncryptionAlgorithm.WinZipAes256;
					os.Password = SecureStringToString(key);
					// The entry is named after the file itself, for example "UserInfo.xml" for a
					// path ending in UserInfo.xml. `LoadSecureFile` ignores that name and opens
					// entry 0.
					os.PutNextEntry(Path.GetFileName(filePath));
					
					//***
                    //*** Unfortunately do to either a bug or inconsistency in DotNETZip's implementation 
                    //*** we are unable to use the more efficient stream.CopyTo, therefore we have to do 
                    //*** this rather tedius reading and writing process.
                    byte[] copyBuffer = new byte[_nCopyBufferSize];
					int currentReadedBytes = 0;
				    ms.Seek(0, SeekOrigin.Begin);
					while (true)
					{
						// Reads until the memory stream returns 0 bytes; each non-empty chunk is
						// written and flushed before the next read.
						currentReadedBytes = ms.Read(copyBuffer, 0, _nCopyBufferSize);
						if (currentReadedBytes > 0)
						{
							os.Write(copyBuffer, 0, currentReadedBytes);
							os.Flush();
							
							copyBuffer = new byte[_nCopyBufferSize];
							continue;
						}

						break;
					}
					// Success is recorded before the streams are closed, and any close failure is
					// ignored, so a close error does not trigger a retry.
					bRetVal = true;

					if (os != null)
						try{
						os.Close();
					}catch{
					}
					if (ms != null)
						try{
						ms.Close();
					}catch{
					}
						if (file != null)
						try{
						file.Close();
					}catch{
					}
				}
				catch (Exception)
				{
					bRetVal = false;
					System.Threading.Thread.Sleep( 500 );
					// Each failure waits 500 ms. The loop runs while `nAttempts` is 20 or less,
					// which allows 21 attempts, about 10.5 seconds of waiting, before the method
					// returns false.
					nAttempts++;
				}
			} while( !bRetVal && !(nAttempts > 20) );
			if (!bRetVal)
				return false;

			return true;

		}
		
		
		/// <summary>
		/// Decrypts a server config file with the server key `_SK`; it behaves exactly as
		/// `LoadSecureFile`.
		/// </summary>
		public bool LoadServerConfigFile( string filePath, ref string Output )
		{
			return LoadSecureFile( filePath, _SK, ref Output );
		}

		/// <summary>
		/// Opens the zip at `filePath`, decrypts its first entry with the key's text as the
		/// password and returns the entry as a UTF-8 string in `Output`. A missing file, a null or
		/// empty key, or an empty path returns false at once without reading.
		/// </summary>
		public static bool LoadSecureFile( string filePath, SecureString key, ref string Output )
		{
			if( key == null || key.Length == 0 || string.IsNullOrEmpty( filePath ) )
				return false;
			
			if( !File.Exists( filePath ) )
				return false;
			
			CrcCalculatorStream stream = null;
			bool bRetVal = false;
			int nAttempts = 0;
			string strLastError = string.Empty;
			string strData = string.Empty;

			do
			{
				try 
				{
					strData = string.Empty;
					using( ZipFile zipToOpen = ZipFile.Read(filePath) )
					{
						// Only entry 0 is read; an archive with no entries throws here, and that
						// counts as a failed attempt.
						ZipEntry e = zipToOpen[0];
						// A wrong password or a damaged archive throws from the reader; such
						// errors are retried up to the attempt limit.
						using (stream = e.OpenReader(Settings.SecureStringToString(key)))
						{
							byte[] buffer = new byte[_nCopyBufferSize];
							int n;
							ulong totalBytesRead = 0;
							// Each chunk of up to 2048 bytes is decoded to text and appended. A
							// fresh buffer is allocated after every read.
							while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
							{
								strData += System.Text.Encoding.UTF8.GetString (buffer, 0, n);
								totalBytesRead += (uint)n;
								
								buffer = new byte[_nCopyBufferSize];
								continue;
							}

						}
						if (stream != null)
							stream.Close();
						bRetVal = true;
					}
				} 
				catch (Exception ex)
				{
					Debug.Print( "---Exception LoadSecureFile  : inside loop \n{0} ", ex  );
					bRetVal = false;
					// Failures are retried with no delay. The loop stops once `nAttempts` reaches
					// 5, so at most 5 attempts are made.
					nAttempts++;
					strLastError = ex.Message;
				}
			} while( !bRetVal && nAttempts < 5 );

			// An entry that decrypts to zero characters is reported as failure too. On any false
			// return, `Output` keeps the value the caller passed in.
			if (!bRetVal || !(strData.Length > 0))
				return false;
			
			Output = strData;
			return true;
        }

		#endregion

		#region Force Disable Thumbnails !!

		/// <summary>
		/// Thumbnails are only wanted when streaming is enabled and intelligent archive is off. The
		/// image size must also be within `thumbSizeBytes`, 41,943,040 bytes by default. A negative
		/// size cast to `ulong` becomes huge, so it returns false.
		/// </summary>
		public static bool NeedGenerateThumb( long imageSize )
		{
			if( !GetInstance()._Configurations.EnableStream  )
				return false;
			
			if( GetInstance()._OnlineSettings.IsIntelligentArchive ) // no need for the thumb cause it will handle this by itself !
				return false;
			
			return (ulong)imageSize <= GetInstance()._Configurations.thumbSizeBytes;
		}

		
		public static long MaximumImageSizeToThumb { get; set; }

		#endregion

		#region [Handler] Load XMLs

		
		/// <summary>
		/// The numbers matter to `GetValue`: User is an alias of OnlineSetup (1); Application,
		/// ApplicationSettings, Local and PolicySetting are aliases of FeaturesSetting (2); only
		/// ConfigSettings is 3, and `GetValue` returns null for it.
		/// </summary>
		public enum SettingsType
		{
			OnlineSetup = 1,
			FeaturesSetting,
			ConfigSettings,
			User = OnlineSetup,
			Application = FeaturesSetting,
			ApplicationSettings = FeaturesSetting,
			Local = FeaturesSetting,
			PolicySetting = FeaturesSetting
		}

		/// <summary>
		/// Loads the features file into `_FeaturesSetting` and then derives everything that depends
		/// on it: generic names, branding, the job folder tree, and the server list. It creates the
		/// working directories on disk. Any exception is written to the console and turns into a
		/// false return, and the paths may then be only partly set.
		/// </summary>
		public bool LoadFeaturesXML ()
		{
			try
			{
				// The encrypted file is looked for directly in the application base directory.
				string strSettingsXml = AppDomain.CurrentDomain.BaseDirectory + OSSepChar + FeaturesNameEnc;
				string strTempInput = string.Empty;
				bool bEnc = false;

				lock( _featuresLock )
				{
					try
					{
						// A decryption failure is only printed; `bEnc` then stays false and the
						// plain XML file is used instead.
						bEnc = LoadSecureFile( strSettingsXml, _FK, ref strTempInput );
					}
					catch ( Exception e )
					{
						Debug.Print( "---Exception While calling LoadSecureFile  : \n{0} ", e  );
					}
					Debug.Print( "LoadSecureFile : {0} returned {1}\nsFileContenets:\n{2}", strSettingsXml, bEnc, strTempInput  );
				}

				XmlDocument xmlsFeatures = new XmlDocument();

				if( bEnc )
				{
					xmlsFeatures.LoadXml( strTempInput );
				}
				else
				{
					// The plain fallback file must exist; if it is missing, `Load` throws and the
					// whole method returns false.
					xmlsFeatures.Load( AppDomain.CurrentDomain.BaseDirectory + OSSepChar + FeaturesName );
				}
				Dictionary<string, object> ParsedXML = new Dictionary<string, object>();
				XmlDocument lastLoadedOnline = new XmlDocument();

				// The XML is reparsed from its `OuterXml`, so the same parsing code serves both
				// the decrypted and the plain-file input.
				lastLoadedOnline.LoadXml(xmlsFeatures.OuterXml);
				XmlNodeList featuregrouplist = lastLoadedOnline.SelectNodes("/Features/Option");
				foreach (XmlNode node in featuregrouplist)
				{
					// Each Option element adds its children to `ParsedXML`. A key that appears
					// twice makes `Dictionary.Add` throw, and the load then fails as a whole.
					ParseSubXML(node.OuterXml, ref ParsedXML);
				}
				// The static dictionary is swapped in one assignment, so readers see either the
				// old map or the complete new one.
				_FeaturesSetting = ParsedXML;
				
				// A missing key yields "", so each of these names becomes empty rather than
				// keeping its default.
				COMPANY_NAME_GENERIC = (string)GetValue( "AppConfig:CompanyNameGeneric", SettingsType.FeaturesSetting );
				PRODUCT_NAME_GENERIC = (string)GetValue( "AppConfig:ProductNameGeneric", SettingsType.FeaturesSetting );
				TRAY_NAME = (string)GetValue( "AppConfig:TrayName", SettingsType.FeaturesSetting );
				APP_WINDOW_NAME = (string)GetValue( "AppConfig:APP_WINDOW_NAME", SettingsType.FeaturesSetting );
				
				try
				{
					DalvoniaCacheDirName = (string)GetValue( "AppConfig:CacheDirName", SettingsType.FeaturesSetting );
				}
				catch ( Exception )
				{
				}
				// Restores the default folder name when the features entry is absent, since
				// `GetValue` returns "" for a missing key.
				if( string.IsNullOrEmpty( DalvoniaCacheDirName ) )
					DalvoniaCacheDirName = "_DalvoniaCache";

                // Runs after the cache name was read from features, so a brand product name
                // overrides it. It also runs before the data company and product names are chosen
                // below, so the branded names are available for that choice.
                LoadBrandingVars();

				//We change default Application Data folder when running as a service
				string strSpecialFolderPath = Platform.GetSpecialFolderPath( Environment.SpecialFolder.ApplicationData );
				//when we are running as a service we load all file from program data instead of App data
				if( IsSystemBackup() )
				{
					// `IsSystemBackup` reads the just-loaded features, so it has to come after the
					// assignment to `_FeaturesSetting`.
					strSpecialFolderPath = Environment.GetFolderPath( System.Environment.SpecialFolder.CommonApplicationData );
				}

				string strDataCompanyName = (string)GetValue( "AppConfig:DataCompanyName", SettingsType.FeaturesSetting );
				string strDataProductName = (string)GetValue( "AppConfig:DataProductName", SettingsType.FeaturesSetting );
				string strGUID = (string)GetValue( "AppConfig:PathsGUID", SettingsType.FeaturesSetting );

				// Non-empty branded company and product names replace the features values, which
				// moves the whole job tree to a branded folder.
				if( _brandingVars.IsBranded )
				{
					if( !string.IsNullOrEmpty( _brandingVars.CompanyName ) )
						strDataCompanyName = _brandingVars.CompanyName;
					if( !string.IsNullOrEmpty( _brandingVars.ProductName ) )
						strDataProductName = _brandingVars.ProductName;
				}
				
				// The job folder has the form SpecialFolder + Company + Product + "Jobs" +
				// PathsGUID, with a trailing separator. For example "<AppData>", "Co", "Prod" and
				// "{g}" give "<AppData>\Co\Prod\Jobs\{g}\" on Windows.
				_DalvoniaPaths.JobFolder = strSpecialFolderPath + OSSepChar + strDataCompanyName + OSSepChar + strDataProductName + OSSepChar + "Jobs" + OSSepChar + strGUID + OSSepChar;

				_DalvoniaPaths.DataFolderPath = Path.Combine( _DalvoniaPaths.JobFolder, "Data" ) + OSSepChar;

				// The install root gets a trailing separator so executable names can be appended
				// directly.
				_DalvoniaPaths.RootDirectory = Platform.AppendBS( AppDomain.CurrentDomain.BaseDirectory );
				
				_DalvoniaPaths.DataXMLPath = _DalvoniaPaths.JobFolder + "Data.xml";
				_DalvoniaPaths.InvisibleClientDataSelectionPath = _DalvoniaPaths.JobFolder + "iDSPol.xml";
				_DalvoniaPaths.InvisibleClientSettingsPath = _DalvoniaPaths.JobFolder + "iSettingsPol.xml";
				_DalvoniaPaths.InvisibleClientFiltersPath = _DalvoniaPaths.JobFolder + "iFiltersPol.xml";
				_DalvoniaPaths.PolicyXMLPath = _DalvoniaPaths.JobFolder + "Policy.xml";
				_DalvoniaPaths.RulesXMLPath = _DalvoniaPaths.JobFolder + "Rules.xml";
				_DalvoniaPaths.FiltersPath = _DalvoniaPaths.JobFolder + "Filters.xml";
				_DalvoniaPaths.BackupRunSettingXMLFilePath = _DalvoniaPaths.JobFolder + "BackupRunSettings.xml";
				_DalvoniaPaths.DalvoniaErrorManagment = _DalvoniaPaths.JobFolder + "BackupErrors.xml";
				_DalvoniaPaths.DalvoniaLauncherPath = _DalvoniaPaths.RootDirectory + DalvoniaLauncherAppName;
				_DalvoniaPaths.OvelayStateXMLPath = _DalvoniaPaths.JobFolder + "Overlay.dat";
				_DalvoniaPaths.DrivesInfoFilePath = _DalvoniaPaths.JobFolder + "DriveInfo.dat";
				_DalvoniaPaths.LastCrashDate = _DalvoniaPaths.JobFolder + "LastCrash.dat";
				string name = string.Empty;
				name = (string)GetValue( "AppConfig:DriveGUIDFileName", SettingsType.FeaturesSetting );
				
				// `GetValue` returns "" for a missing key, so this test picks the built-in marker
				// name whenever the features file does not name one.
				_DalvoniaPaths.DriveGUIDFileName = name == string.Empty ? ".Dalvonia_DONotDelete.GUID" : name;
				
				_DalvoniaPaths.OnlinePurgeTemp = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + "OnlinePurge" + OSSepChar;
				_DalvoniaPaths.MachineInfoPath = _DalvoniaPaths.JobFolder + "MachineInfo.xml";
				_DalvoniaPaths.TempCredentialsPath = _DalvoniaPaths.JobFolder + "TempMachineInfo.xml";
				_DalvoniaPaths.CESConfigPath = _DalvoniaPaths.JobFolder + "CESConfig.xml";
				_DalvoniaPaths.HybridConfigFile = _DalvoniaPaths.JobFolder + Settings.HybridConfigFileName;
				_DalvoniaPaths.HybridFiltersPath = _DalvoniaPaths.JobFolder + Settings.HybridFiltersFileName;
				_DalvoniaPaths.ArchiveConfigFile = _DalvoniaPaths.JobFolder + Settings.ArchiveConfigFileName;
				_DalvoniaPaths.ArchiveTempPath = _DalvoniaPaths.JobFolder + "ZTemp";

				_DalvoniaPaths.AutoExcludeXMLPath = _DalvoniaPaths.JobFolder + "AutoExclude.xml";
				_DalvoniaPaths.AutoExcludeXMLPathEx = _DalvoniaPaths.JobFolder + "AutoExcludeEx.xml";
				_DalvoniaPaths.RenameAutoExclude = _DalvoniaPaths.JobFolder + "RenEx.xml";
				
				_DalvoniaPaths.ForceSSLMarker = _DalvoniaPaths.JobFolder + "EncStm.bin";

				// The first path is the read-only copy beside the executables; the second is the
				// per-job copy that can be edited.
				_DalvoniaPaths.SmartSelectionXMLPath = _DalvoniaPaths.RootDirectory + "SmartSelection.xml";

				_DalvoniaPaths.Editable_SmartSelectionXMLPath = _DalvoniaPaths.JobFolder + "SmartSelection.xml";

				_DalvoniaPaths.ConfigPath = _DalvoniaPaths.JobFolder + "Config.xml";
				_DalvoniaPaths.UserInfoPath = _DalvoniaPaths.JobFolder + UserInfoFileName;
				_DalvoniaPaths.DataSelectionPath = _DalvoniaPaths.JobFolder + "DataSelection.xml";
				_DalvoniaPaths.DataSelectionFreePath = _DalvoniaPaths.JobFolder + "DataSelectionCSTree.xml";
				_DalvoniaPaths.LogsFolder = _DalvoniaPaths.JobFolder + "Logs" + OSSepChar;
				_DalvoniaPaths.DBPath = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + "Snapshots.db";
				_DalvoniaPaths.FailedESDBPath = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + "FailedES.db";
				_DalvoniaPaths.HybridDBPath = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + "Hybrid.db";

				_DalvoniaPaths.BackupStatusReportsPath = Path.Combine( _DalvoniaPaths.DataFolderPath, "_bkrep.xml" );
				_DalvoniaPaths.NetworkInfoPath = Path.Combine( _DalvoniaPaths.DataFolderPath, "net.xml" );
				_DalvoniaPaths.RemoteRestoreInfoPath = Path.Combine( _DalvoniaPaths.DataFolderPath, "remres.xml" ); 
				
				
				// Default locations under `JobFolder\Data`; `UpdatePaths` below may move these
				// cache folders to `_Configurations.CacheFolder`.
				_DalvoniaPaths.BackupCacheDirectory = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + BackupCacheDirectoryName + OSSepChar;
				_DalvoniaPaths.ThumbsCacheFolderPath = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + ThumbsCacheFolderName + OSSepChar;
				_DalvoniaPaths.DeDupTempFolderPath = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + DeDupTempFolderName + OSSepChar;
				_DalvoniaPaths.FoldersTempFolderPath = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + FoldersTempFolderName + OSSepChar;
				_DalvoniaPaths.OnlineTempPath = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + OnlineTempPathName + OSSepChar;

				_DalvoniaPaths.xDeltaTempFolder = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + xDeltaTempFolderName + OSSepChar;
				_DalvoniaPaths.RSyncTempFolder = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + RSyncTempFolderName + OSSepChar;
				_DalvoniaPaths.RAWImagesCach = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + RAWImagesCachName + OSSepChar;
				_DalvoniaPaths.VSSCache = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + VSSCacheName + OSSepChar;
				_DalvoniaPaths.CESTempFolder = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + CESTempFolderName + OSSepChar;
				_DalvoniaPaths.CESSignTemp = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + CESSignTempName + OSSepChar;
				// The block folders are nested inside the xdelta and rsync temp folders, so they
				// move whenever those parents are redirected.
				_DalvoniaPaths.xDeltaBlocksTemp = _DalvoniaPaths.xDeltaTempFolder + OSSepChar + DeltaBlocksTempName + OSSepChar;
				_DalvoniaPaths.RSyncBlocksTemp = _DalvoniaPaths.RSyncTempFolder + OSSepChar + DeltaBlocksTempName + OSSepChar;

				_DalvoniaPaths.xDeltaExecPath = _DalvoniaPaths.RootDirectory + Platforms.Platform.GetXdeltaBinName();
				// On a Unix-like system the bare name "rdiff" is used with no directory; otherwise
				// "rdiff.exe" is taken from the install root. dcraw is taken from the install root
				// on every platform.
				_DalvoniaPaths.RSyncExecPath = Platforms.Platform.IsNixRunning() ? "rdiff" : _DalvoniaPaths.RootDirectory + "rdiff.exe";
				_DalvoniaPaths.dcRawExePath = _DalvoniaPaths.RootDirectory + (Platforms.Platform.IsNixRunning() ? "dcraw" : "dcraw.exe");

				_DalvoniaPaths.OldMachineGUIDRef = _DalvoniaPaths.JobFolder + "OldGUID.xml";
				_DalvoniaPaths.CSRestoreJobPath = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + "CSRestore" + OSSepChar;
				
				// Must run before the `CreateDirectory` calls so that redirected cache folders are
				// the ones created.
				UpdatePaths();
				
				// `CreateDirectory` also creates missing parent folders and does nothing for
				// folders that already exist, so repeat loads are harmless.
				Directory.CreateDirectory( _DalvoniaPaths.JobFolder );
				Directory.CreateDirectory( _DalvoniaPaths.DeDupTempFolderPath );
				Directory.CreateDirectory( _DalvoniaPaths.ThumbsCacheFolderPath );
				Directory.CreateDirectory( _DalvoniaPaths.FoldersTempFolderPath );
				Directory.CreateDirectory( _DalvoniaPaths.OnlineTempPath );
				Directory.CreateDirectory( _DalvoniaPaths.BackupCacheDirectory );
				Directory.CreateDirectory( _DalvoniaPaths.OnlineTempPath );
				
				Directory.CreateDirectory( _DalvoniaPaths.RAWImagesCach );
				Directory.CreateDirectory( _DalvoniaPaths.CESTempFolder );
				Directory.CreateDirectory( _DalvoniaPaths.CESSignTemp );
				Directory.CreateDirectory( _DalvoniaPaths.VSSCache );

				Directory.CreateDirectory( _DalvoniaPaths.OnlinePurgeTemp );
				Directory.CreateDirectory( _DalvoniaPaths.xDeltaTempFolder );
				Directory.CreateDirectory( _DalvoniaPaths.xDeltaBlocksTemp );
				Directory.CreateDirectory( _DalvoniaPaths.RSyncTempFolder );
				Directory.CreateDirectory( _DalvoniaPaths.RSyncBlocksTemp );
				
				Directory.CreateDirectory(_DalvoniaPaths.LogsFolder );
				
				
				//always end with folder sep!
				_DalvoniaPaths.JobFolder = Platform.AppendBS( _DalvoniaPaths.JobFolder );

				// Runs last because it reads `Servers:SRVn` entries and branding, both of which
				// are loaded by now.
				LoadServers();
				
				return true;
			}
			catch (Exception e)
			{
				Console.WriteLine("LoadFeatures Exception : "+e);
				return false;
			}
		}

		
		/// <summary>
		/// Reads `Servers:SRV0`, `Servers:SRV1` and so on, stopping at the first missing or empty
		/// entry. Each value has the form "url|sourceId": "host/page|42" gives ServerURL
		/// "host/page" and SourceID "42", and a value with no '|' gives an empty SourceID. When no
		/// entry is found, one fallback server is added at index 0.
		/// </summary>
		public void LoadServers()
		{
			int id = 0;
			while( true )
			{
				string IndexGet = string.Format( "Servers:SRV{0}", id );
				string Link = (string)GetValue( IndexGet, SettingsType.FeaturesSetting );
				if( string.IsNullOrEmpty( Link ) )
					break;
				
				int nSeperatorIndex = Link.IndexOf('|');

				// Only the first '|' splits the value; any later '|' characters stay inside the
				// source ID.
				string strSubLink = nSeperatorIndex != -1 ? Link.Remove(nSeperatorIndex, Link.Length - nSeperatorIndex) : Link;
				string sSourceID = nSeperatorIndex != -1 ? Link.Remove(0, nSeperatorIndex + 1) : "";
				
				ServerInfo newServerInfo = new ServerInfo();
				newServerInfo.ServerURL = strSubLink;
				newServerInfo.SourceID = sSourceID;

				Servers[id] = newServerInfo;
				id++;
			}

			//Default_Page_Name
			if (Servers.Count == 0)
			{
				// A branded reseller with a service URL wins. Otherwise `AppConfig:ServerPageName`
				// is used, and when that is empty too the list stays empty.
				if ( IsReseller() && _brandingVars.IsBranded && !string.IsNullOrEmpty(_brandingVars.ResellerServiceURL )) //check if we found something in Brand/Vars/ResellerServiceURL
				{
					Servers[0] = new ServerInfo() { ServerURL = _brandingVars.ResellerServiceURL, SourceID = ""};
				}
				else
				{
					string defLink = (string)GetValue( "AppConfig:ServerPageName", SettingsType.FeaturesSetting );
					if ( !string.IsNullOrEmpty(defLink))
						Servers[0] = new ServerInfo() { ServerURL = defLink, SourceID = ""};
				}
			}
		}


		/// <summary>
		/// Presence of the `xwatch.bin` file in the job folder turns the watcher off; deleting it
		/// turns the watcher back on.
		/// </summary>
		public bool EnableWatcher()
		{
			string nowatcher = Path.Combine( _DalvoniaPaths.JobFolder, "xwatch.bin" );
			
			return !File.Exists( nowatcher );
		}
		
		
		/// <summary>
		/// The overlay is off when `xol.bin` exists in the job folder or when intelligent archive
		/// mode is on.
		/// </summary>
		public bool EnableOverlay()
		{
			string noOverlayFile = Path.Combine( _DalvoniaPaths.JobFolder, "xol.bin" );
			return !File.Exists( noOverlayFile ) && !IsIntelli();
		}



		/// <summary>
		/// Writes the marker file with fixed content and checks that it now exists. It stops at the
		/// first success or after 11 failed tries. The tries follow one another with no delay.
		/// </summary>
		public void QuickFixDisaster()
		{
			string sDisasterMarker = Path.Combine( _DalvoniaPaths.JobFolder, disasterFileName );
			int tries = 0;
			do
			{
				try
				{
					File.WriteAllText( sDisasterMarker, "xdis188788900000000" );
				}
				catch(Exception)
				{
					
				}
				
				if(!File.Exists(sDisasterMarker))
				{
					tries++;
				}
				else
				{
					break;
				}
			}while(tries <= 10);
		}


		/// <summary>
		/// Reports only whether `QuickFixDisaster` managed to leave its marker in the job folder.
		/// </summary>
		public bool DisasterAverted()
		{
			string sDisasterMarker = Path.Combine( _DalvoniaPaths.JobFolder, disasterFileName );
			
			return File.Exists( sDisasterMarker );
		}


		/// <summary>
		/// Loads error timestamps stored as UTC file-time numbers; a value of 0 or less maps to
		/// `DateTime.MinValue`. When the file does not exist, it writes a file of zeros and leaves
		/// the in-memory values as they are. Returns false on any unhandled failure.
		/// </summary>
		public bool LoadErrorsXML()
		{
			//check to see if file exists. if it doesnt load the flags with DateTime.MinValue.
			//If physical file exists then we should initialize the flags with data inside the file.
			try
			{
				if (File.Exists(_DalvoniaPaths.DalvoniaErrorManagment))
				{
					//DOM: LOAD
					XmlDocument problemXmlDoc = new XmlDocument();
					problemXmlDoc.Load(_DalvoniaPaths.DalvoniaErrorManagment);
				
					// This node and the next ones up to LastMachineArchived, plus
					// LastMachineDeleted, are required. A missing node throws
					// `NullReferenceException`, and the method then returns false with the fields
					// read so far already updated.
					long LastTime = Convert.ToInt64(problemXmlDoc.SelectSingleNode("DalvoniaErrors/LastAccountExpired").InnerText);

					if (LastTime > 0)
						this._DalvoniaErrors.LastAccountExpired = DateTime.FromFileTimeUtc(LastTime);
					else
						this._DalvoniaErrors.LastAccountExpired = DateTime.MinValue;

					LastTime = Convert.ToInt64(problemXmlDoc.SelectSingleNode("DalvoniaErrors/LastAccountSuspended").InnerText);
					if (LastTime > 0)
						this._DalvoniaErrors.LastAccountSuspended = DateTime.FromFileTimeUtc(LastTime);
					else
						this._DalvoniaErrors.LastAccountSuspended = DateTime.MinValue;

					LastTime = Convert.ToInt64(problemXmlDoc.SelectSingleNode("DalvoniaErrors/LastAccountQuotaExceeded").InnerText);
					if (LastTime > 0)
						this._DalvoniaErrors.LastAccountQuotaExceeded = DateTime.FromFileTimeUtc(LastTime);
					else
						this._DalvoniaErrors.LastAccountQuotaExceeded = DateTime.MinValue;
					
					LastTime = Convert.ToInt64(problemXmlDoc.SelectSingleNode("DalvoniaErrors/LastUserSuspended").InnerText);
					if (LastTime > 0)
						this._DalvoniaErrors.LastUserSuspended = DateTime.FromFileTimeUtc(LastTime);
					else
						this._DalvoniaErrors.LastUserSuspended = DateTime.MinValue;

					LastTime = Convert.ToInt64(problemXmlDoc.SelectSingleNode("DalvoniaErrors/LastInvalidUsername").InnerText);
					if (LastTime > 0)
						this._DalvoniaErrors.LastInvalidUsername = DateTime.FromFileTimeUtc(LastTime);
					else
						this._DalvoniaErrors.LastInvalidUsername = DateTime.MinValue;
					
					LastTime = Convert.ToInt64(problemXmlDoc.SelectSingleNode("DalvoniaErrors/LastInvalidPassword").InnerText);
					if (LastTime > 0)
						this._DalvoniaErrors.LastInvalidPassword = DateTime.FromFileTimeUtc(LastTime);
					else
						this._DalvoniaErrors.LastInvalidPassword = DateTime.MinValue;
					
					LastTime = Convert.ToInt64(problemXmlDoc.SelectSingleNode("DalvoniaErrors/LastUserQuotaExceeded").InnerText);
					if (LastTime > 0)
						this._DalvoniaErrors.LastUserQuotaExceeded = DateTime.FromFileTimeUtc(LastTime);
					else
						this._DalvoniaErrors.LastUserQuotaExceeded = DateTime.MinValue;

					LastTime = Convert.ToInt64(problemXmlDoc.SelectSingleNode("DalvoniaErrors/LastMachineSuspended").InnerText);
					if (LastTime > 0)
						this._DalvoniaErrors.LastMachineSuspended = DateTime.FromFileTimeUtc(LastTime);
					else
						this._DalvoniaErrors.LastMachineSuspended = DateTime.MinValue;

					LastTime = Convert.ToInt64(problemXmlDoc.SelectSingleNode("DalvoniaErrors/LastMachineArchived").InnerText);
					if (LastTime > 0)
						this._DalvoniaErrors.LastMachineArchived = DateTime.FromFileTimeUtc(LastTime);
					else
						this._DalvoniaErrors.LastMachineArchived = DateTime.MinValue;

					// Optional nodes are wrapped separately, so older files without them load and
					// the matching field keeps its current value.
					try
					{
						LastTime =  Convert.ToInt64( problemXmlDoc.SelectSingleNode( "DalvoniaErrors/LastColdStorageExceeded" ).InnerText );
						if( LastTime > 0 )
							this._DalvoniaErrors.LastColdStorageExceeded = DateTime.FromFileTimeUtc( LastTime );
						else
							this._DalvoniaErrors.LastColdStorageExceeded = DateTime.MinValue;
					}
					catch
					{
					}

					try
					{
						LastTime = Convert.ToInt64(problemXmlDoc.SelectSingleNode("DalvoniaErrors/LastServerAuthCheck").InnerText);
						if( LastTime > 0 )
							this._DalvoniaErrors.LastServerAuthCheck = DateTime.FromFileTimeUtc( LastTime );
						else
							this._DalvoniaErrors.LastServerAuthCheck = DateTime.MinValue;
					}
					catch
					{
						
					}
					
					LastTime = Convert.ToInt64(problemXmlDoc.SelectSingleNode("DalvoniaErrors/LastMachineDeleted").InnerText);
					if (LastTime > 0)
						this._DalvoniaErrors.LastMachineDeleted = DateTime.FromFileTimeUtc(LastTime);
					else
						this._DalvoniaErrors.LastMachineDeleted = DateTime.MinValue;
					
					try
					{
						LastTime = Convert.ToInt64(problemXmlDoc.SelectSingleNode("DalvoniaErrors/LastLowSpaceInstantError").InnerText);
						if (LastTime > 0)
							this._DalvoniaErrors.LastLowSpaceInstantError = DateTime.FromFileTimeUtc(LastTime);
						else
							this._DalvoniaErrors.LastLowSpaceInstantError = DateTime.MinValue;
					}
					catch{
						
					}
					
					try
					{
						LastTime = Convert.ToInt64(problemXmlDoc.SelectSingleNode("DalvoniaErrors/LastLowSpaceColdError").InnerText);
						if (LastTime > 0)
							this._DalvoniaErrors.LastLowSpaceColdError = DateTime.FromFileTimeUtc(LastTime);
						else
							this._DalvoniaErrors.LastLowSpaceColdError = DateTime.MinValue;
					}
					catch{
						
					}
					
					try
					{
						LastTime = Convert.ToInt64(problemXmlDoc.SelectSingleNode("DalvoniaErrors/LastCESDiskFull").InnerText);
						if (LastTime > 0)
							this._DalvoniaErrors.LastCESDiskFull = DateTime.FromFileTimeUtc(LastTime);
						else
							this._DalvoniaErrors.LastCESDiskFull = DateTime.MinValue;
					}
					catch{
						
					}
					
					
					
					try
					{
						LastTime = Convert.ToInt64(problemXmlDoc.SelectSingleNode("DalvoniaErrors/LastBackupDisabledError").InnerText);
						if (LastTime > 0)
							this._DalvoniaErrors.LastBackupDisabledError = DateTime.FromFileTimeUtc(LastTime);
						else
							this._DalvoniaErrors.LastBackupDisabledError = DateTime.MinValue;
					}
					catch{
						
					}
					
					
				}
				else
				{
					//All flags gets DateTime.MinValue
					XmlDocument problemXmlDoc = new XmlDocument();
					// The default file omits LastColdStorageExceeded, LastServerAuthCheck and
					// LastCESDiskFull; the reader above tolerates their absence.
					XmlNode rootNode = problemXmlDoc.CreateElement("DalvoniaErrors");
					
					XmlElement st = problemXmlDoc.CreateElement("LastAccountExpired");
					st.InnerText = "0";
					rootNode.AppendChild(st);
					
					st = problemXmlDoc.CreateElement("LastAccountSuspended");
					st.InnerText = "0";
					rootNode.AppendChild(st);
					
					st = problemXmlDoc.CreateElement("LastAccountQuotaExceeded");
					st.InnerText = "0";
					rootNode.AppendChild(st);
					
					st = problemXmlDoc.CreateElement("LastUserSuspended");
					st.InnerText = "0";
					rootNode.AppendChild(st);
					
					st = problemXmlDoc.CreateElement("LastInvalidUsername");
					st.InnerText = "0";
					rootNode.AppendChild(st);
					
					st = problemXmlDoc.CreateElement("LastInvalidPassword");
					st.InnerText = "0";
					rootNode.AppendChild(st);
					
					st = problemXmlDoc.CreateElement("LastUserQuotaExceeded");
					st.InnerText = "0";
					rootNode.AppendChild(st);
					
					st = problemXmlDoc.CreateElement("LastMachineSuspended");
					st.InnerText = "0";
					rootNode.AppendChild(st);

					st = problemXmlDoc.CreateElement("LastMachineArchived");
					st.InnerText = "0";
					rootNode.AppendChild(st);

					st = problemXmlDoc.CreateElement("LastMachineDeleted");
					st.InnerText = "0";
					rootNode.AppendChild(st);
					
					st = problemXmlDoc.CreateElement("LastLowSpaceInstantError");
					st.InnerText = "0";
					rootNode.AppendChild(st);

					st = problemXmlDoc.CreateElement("LastLowSpaceColdError");
					st.InnerText = "0";
					rootNode.AppendChild(st);
					
					st = problemXmlDoc.CreateElement("LastBackupDisabledError");
					st.InnerText = "0";
					rootNode.AppendChild(st);
					
					problemXmlDoc.AppendChild(rootNode);
					SaveXml(problemXmlDoc, _DalvoniaPaths.DalvoniaErrorManagment) ;
				}
				
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Writes `doc` to `path`, first clearing the Hidden and ReadOnly attributes that would
		/// make the overwrite fail. A null document or empty path does nothing, and every error is
		/// swallowed, so callers cannot tell whether the file was written.
		/// </summary>
		public static void SaveXml( XmlDocument doc, string path )
		{
			if( string.IsNullOrEmpty( path ) )
				return;
			
			if ( doc == null )
				return;
			
			if( File.Exists( path ) )
			{
				try
				{
					FileAttributes attr;
					attr = File.GetAttributes( path );

					//is this is a hidden or ro file, we clear them
					if( ( ( attr & FileAttributes.Hidden ) == FileAttributes.Hidden ) || ( ( attr & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly ) )
					{
						// Only the two blocking attributes are removed; other attributes such as
						// Archive are written back unchanged.
						attr &= ~FileAttributes.Hidden;
						attr &= ~FileAttributes.ReadOnly;
						File.SetAttributes( path, attr );
					}
				}
				catch ( Exception )
				{
				}
			}

			try
			{
				doc.Save( path );
			}
			catch ( Exception )
			{
			}
		}


		/// <summary>
		/// Rewrites the error file from the in-memory timestamps. `DateTime.MinValue` is stored as
		/// "0" and any other value as its UTC file time, which is exactly what `LoadErrorsXML`
		/// turns back into the same dates.
		/// </summary>
		public void SaveDalvoniaErrors ()
		{
			XmlDocument problemXmlDoc = new XmlDocument ();
			XmlNode rootNode = problemXmlDoc.CreateElement ("DalvoniaErrors");

			XmlElement st = problemXmlDoc.CreateElement ("LastAccountExpired");
			st.InnerText = this._DalvoniaErrors.LastAccountExpired != DateTime.MinValue ? this._DalvoniaErrors.LastAccountExpired.ToFileTimeUtc ().ToString () : "0";
			rootNode.AppendChild (st);

			st = problemXmlDoc.CreateElement ("LastAccountSuspended");
			st.InnerText = this._DalvoniaErrors.LastAccountSuspended != DateTime.MinValue ? this._DalvoniaErrors.LastAccountSuspended.ToFileTimeUtc ().ToString () : "0";
			rootNode.AppendChild (st);

			st = problemXmlDoc.CreateElement ("LastAccountQuotaExceeded");
			st.InnerText = this._DalvoniaErrors.LastAccountQuotaExceeded != DateTime.MinValue ? this._DalvoniaErrors.LastAccountQuotaExceeded.ToFileTimeUtc ().ToString () : "0";
			rootNode.AppendChild (st);

			st = problemXmlDoc.CreateElement ("LastUserSuspended");
			st.InnerText = this._DalvoniaErrors.LastUserSuspended != DateTime.MinValue ? this._DalvoniaErrors.LastUserSuspended.ToFileTimeUtc ().ToString () : "0";
			rootNode.AppendChild (st);

			st = problemXmlDoc.CreateElement ("LastInvalidUsername");
			st.InnerText = this._DalvoniaErrors.LastInvalidUsername != DateTime.MinValue ? this._DalvoniaErrors.LastInvalidUsername.ToFileTimeUtc ().ToString () : "0";
			rootNode.AppendChild (st);

			st = problemXmlDoc.CreateElement ("LastInvalidPassword");
			st.InnerText = this._DalvoniaErrors.LastInvalidPassword != DateTime.MinValue ? this._DalvoniaErrors.LastInvalidPassword.ToFileTimeUtc ().ToString () : "0";
			rootNode.AppendChild (st);

			st = problemXmlDoc.CreateElement ("LastUserQuotaExceeded");
			st.InnerText = this._DalvoniaErrors.LastUserQuotaExceeded != DateTime.MinValue ? this._DalvoniaErrors.LastUserQuotaExceeded.ToFileTimeUtc ().ToString () : "0";
			rootNode.AppendChild (st);

			st = problemXmlDoc.CreateElement ("LastMachineSuspended");
			st.InnerText = this._DalvoniaErrors.LastMachineSuspended != DateTime.MinValue ? this._DalvoniaErrors.LastMachineSuspended.ToFileTimeUtc ().ToString () : "0";
			rootNode.AppendChild (st);

			st = problemXmlDoc.CreateElement ("LastMachineArchived");
			st.InnerText = this._DalvoniaErrors.LastMachineArchived != DateTime.MinValue ? this._DalvoniaErrors.LastMachineArchived.ToFileTimeUtc ().ToString () : "0";
			rootNode.AppendChild (st);

			// Each of the newer elements is built in its own guarded block, so a failure on one of
			// them does not stop the rest of the file from being saved.
			try
			{
				st = problemXmlDoc.CreateElement ("LastColdStorageExceeded");
				st.InnerText = this._DalvoniaErrors.LastColdStorageExceeded != DateTime.MinValue ? this._DalvoniaErrors.LastColdStorageExceeded.ToFileTimeUtc ().ToString () : "0";
				rootNode.AppendChild (st);
			}
			catch
			{
			}
                        
			try
			{
				st = problemXmlDoc.CreateElement ("LastServerAuthCheck");
				st.InnerText = this._DalvoniaErrors.LastServerAuthCheck != DateTime.MinValue ? this._DalvoniaErrors.LastServerAuthCheck.ToFileTimeUtc ().ToString () : "0";
				rootNode.AppendChild (st);
			}
			catch
			{
			}
                        
			try
			{
				st = problemXmlDoc.CreateElement ("LastMachineDeleted");
				st.InnerText = this._DalvoniaErrors.LastMachineDeleted != DateTime.MinValue ? this._DalvoniaErrors.LastMachineDeleted.ToFileTimeUtc ().ToString () : "0";
				rootNode.AppendChild (st);
			}
			catch
			{

			}

			try
			{
				st = problemXmlDoc.CreateElement ("LastLowSpaceInstantError");
				st.InnerText = this._DalvoniaErrors.LastLowSpaceInstantError != DateTime.MinValue ? this._DalvoniaErrors.LastLowSpaceInstantError.ToFileTimeUtc ().ToString () : "0";
				rootNode.AppendChild (st);
			}
			catch
			{
                            
			}
                        
			try
			{
				st = problemXmlDoc.CreateElement ("LastCESDiskFull");
				st.InnerText = this._DalvoniaErrors.LastCESDiskFull != DateTime.MinValue ? this._DalvoniaErrors.LastCESDiskFull.ToFileTimeUtc ().ToString () : "0";
				rootNode.AppendChild (st);
			}
			catch
			{
                            
			}

			try
			{
				st = problemXmlDoc.CreateElement ("LastBackupDisabledError");
				st.InnerText = this._DalvoniaErrors.LastBackupDisabledError != DateTime.MinValue ? this._DalvoniaErrors.LastBackupDisabledError.ToFileTimeUtc ().ToString () : "0";
				rootNode.AppendChild (st);
			}
			catch
			{

			}

			problemXmlDoc.AppendChild (rootNode);
			SaveXml (problemXmlDoc, this._DalvoniaPaths.DalvoniaErrorManagment);
		}

		/// <summary>
		/// When `CacheFolder` is set, moves every cache and temp folder there, each with a trailing
		/// separator. For example, `CacheFolder` "D:\C" gives BackupCacheDirectory
		/// "D:\C\BackupCache\". An empty `CacheFolder` leaves the job-folder defaults in place.
		/// </summary>
		public void UpdatePaths()
		{
			try
			{
				if( !string.IsNullOrEmpty( _Configurations.CacheFolder ) )
				{
					Debug.Print( "Settings-->UpdatePaths Cache Folder is  : {0}", _Configurations.CacheFolder  );
					
					_DalvoniaPaths.BackupCacheDirectory = Path.Combine( _Configurations.CacheFolder, BackupCacheDirectoryName ) + OSSepChar;
					_DalvoniaPaths.ThumbsCacheFolderPath = Path.Combine( _Configurations.CacheFolder, ThumbsCacheFolderName ) + OSSepChar;
					_DalvoniaPaths.DeDupTempFolderPath = Path.Combine( _Configurations.CacheFolder, DeDupTempFolderName ) + OSSepChar;
					_DalvoniaPaths.OnlineTempPath = Path.Combine( _Configurations.CacheFolder, OnlineTempPathName ) + OSSepChar;
					
					_DalvoniaPaths.xDeltaTempFolder = Path.Combine( _Configurations.CacheFolder, xDeltaTempFolderName ) + OSSepChar;
					_DalvoniaPaths.RSyncTempFolder = Path.Combine( _Configurations.CacheFolder, RSyncTempFolderName ) + OSSepChar;
					_DalvoniaPaths.RAWImagesCach = Path.Combine( _Configurations.CacheFolder, RAWImagesCachName ) + OSSepChar;
					_DalvoniaPaths.VSSCache = Path.Combine( _Configurations.CacheFolder, VSSCacheName ) + OSSepChar;
					_DalvoniaPaths.CESTempFolder = Path.Combine( _Configurations.CacheFolder, CESTempFolderName ) + OSSepChar;
					_DalvoniaPaths.CESSignTemp = Path.Combine( _Configurations.CacheFolder, CESSignTempName ) + OSSepChar;
					// The block folders are rebuilt from the newly redirected xdelta and rsync
					// folders, so these two lines must stay after those assignments.
					_DalvoniaPaths.xDeltaBlocksTemp = Path.Combine( _DalvoniaPaths.xDeltaTempFolder, DeltaBlocksTempName ) + OSSepChar;
					_DalvoniaPaths.RSyncBlocksTemp = Path.Combine( _DalvoniaPaths.RSyncTempFolder, DeltaBlocksTempName ) + OSSepChar;
				}
			}
			catch ( Exception ex )
			{
				Debug.Print( "--- Settings-->UpdatePaths Exception : {0}", ex  );
				// Errors are rethrown wrapped with the original as inner exception;
				// `LoadFeaturesXML` then returns false, and `LoadConfigXML` treats it as a failed
				// load.
				throw new Exception( "rethrown from Settings.UpdatePaths", ex );
			}
		}

		/// <summary>
		/// Reads the brand options file into `_brandingVars` and the executable name fields. It
		/// returns true and sets `IsBranded` once the XML parses. When the file is missing, it
		/// returns false and every branding field keeps its current value.
		/// </summary>
		public bool LoadBrandingVars()
		{
			string strBrandOptionsPath = GetBrandOptionsPath();
			Debug.Print( "Branding Path is : {0}", strBrandOptionsPath  );
			if( !File.Exists( strBrandOptionsPath ) )
			{
				Debug.Print( "LoadBrandingVars:: That file is not found So, return False" );
				return false;
			}
			
			try
			{
				XmlDocument xmlBrandOptions = new XmlDocument();
				// A file that is not well-formed XML reaches the outer catch, which clears the
				// company and product names and marks the product unbranded.
				xmlBrandOptions.Load( strBrandOptionsPath );

				try
				{
					// Each value is copied only when its node exists and has text, so a partial
					// brand file keeps defaults, or earlier values, for the missing parts.
					XmlNode xNode = xmlBrandOptions.SelectSingleNode( "Brand/Vars/CompanyName" );
					if( xNode != null && !string.IsNullOrEmpty(  xNode.InnerText ) )
						_brandingVars.CompanyName = xNode.InnerText;
				}
				catch ( Exception )
				{
					_brandingVars.CompanyName = string.Empty;
				}

				
				try
				{
					XmlNode xNode = xmlBrandOptions.SelectSingleNode( "Brand/Vars/ProductName" );
					if( xNode != null && !string.IsNullOrEmpty(  xNode.InnerText ) )
						_brandingVars.ProductName = xNode.InnerText;
				}
				catch ( Exception )
				{
					_brandingVars.ProductName = string.Empty;
				}
				
				try
				{
					XmlNode xNode = xmlBrandOptions.SelectSingleNode( "Brand/Vars/ResellerID" );
					if( xNode != null && !string.IsNullOrEmpty(  xNode.InnerText ) )
						_brandingVars.ResellerID = xNode.InnerText;
				}
				catch ( Exception )
				{
					_brandingVars.ResellerID = string.Empty;
				}
				
				try
				{
					XmlNode xNode = xmlBrandOptions.SelectSingleNode( "Brand/Vars/ResellerServiceURL" );
					if( xNode != null && !string.IsNullOrEmpty(  xNode.InnerText ) )
						_brandingVars.ResellerServiceURL = xNode.InnerText;
				}
				catch ( Exception )
				{
					_brandingVars.ResellerServiceURL = string.Empty;
				}

				try
				{
					XmlNode xNode = xmlBrandOptions.SelectSingleNode( "Brand/Vars/MainExeName" );
					if( xNode != null && !string.IsNullOrEmpty(  xNode.InnerText ) )
                    {
						// The brand executable name is stored both as the name used for paths and
						// on the branding record.
						MainExecName = xNode.InnerText;
						_brandingVars.ProductExeName = xNode.InnerText;
					}
                }
                catch (Exception)
                {
                    MainExecName = "Dalvonia.exe";
                }
				
				try
				{
					XmlNode xNode = xmlBrandOptions.SelectSingleNode( "Brand/Vars/RestoreExeName" );
					if( xNode != null && !string.IsNullOrEmpty(  xNode.InnerText ) )
                    {
						DalvoniaRestoreAppName = xNode.InnerText;
						_brandingVars.RestoreExeName = xNode.InnerText;
					}
				}
				catch ( Exception )
				{
					DalvoniaRestoreAppName = "DalvoniaRestore.exe";
				}

				try
				{
					XmlNode xNode = xmlBrandOptions.SelectSingleNode( "Brand/Vars/RestoreExeName" );
					if( xNode != null && !string.IsNullOrEmpty(  xNode.InnerText ) )
						DalvoniaRestoreAppName = xNode.InnerText;
				}
				catch ( Exception )
				{
					DalvoniaRestoreAppName = "DalvoniaRestore.exe";
				}

				try
				{
					XmlNode xNode = xmlBrandOptions.SelectSingleNode( "Brand/Vars/LauncherExeName" );
					if( xNode != null && !string.IsNullOrEmpty(  xNode.InnerText ) )
						DalvoniaLauncherAppName = xNode.InnerText;
				}
				catch ( Exception )
				{
					DalvoniaLauncherAppName = "DalvoniaLauncher.exe";
				}

				try
				{
					XmlNode xNode = xmlBrandOptions.SelectSingleNode( "Brand/Vars/PWCheckExeName" );
					if( xNode != null && !string.IsNullOrEmpty(  xNode.InnerText ) )
						DalvoniaPWCheckAppName = xNode.InnerText;
				}
				catch ( Exception )
				{
					DalvoniaPWCheckAppName = "DalvoniaPasswordCheck.exe";
				}

				try
				{
					XmlNode xNode = xmlBrandOptions.SelectSingleNode( "Brand/Vars/ServiceExeName" );
					if( xNode != null && !string.IsNullOrEmpty(  xNode.InnerText ) )
						DalvoniaServiceExeName = xNode.InnerText;
				}
				catch ( Exception )
				{
					DalvoniaServiceExeName = "DalvoniaService.exe";
				}

				// Product names change the folder names. "Acme" gives "_AcmeCache" and
				// "_AcmeHybrid", while the exact names "Cache" and "Hybrid" give "_Cache" and
				// "_Hybrid".
				if ( !string.IsNullOrEmpty(_brandingVars.ProductName))
				{
					DalvoniaCacheDirName = string.Compare( _brandingVars.ProductName, "Cache" ) == 0 ? "_Cache" : string.Format( "_{0}Cache", _brandingVars.ProductName );
					HybridFolderName = string.Compare(_brandingVars.ProductName, "Hybrid") == 0 ? "_Hybrid" : string.Format("_{0}Hybrid", _brandingVars.ProductName);
					if( string.IsNullOrEmpty( DalvoniaCacheDirName ) )
						DalvoniaCacheDirName = "_DalvoniaCache";
				}

				//if we found any file so, this means that the product is branded
				try
				{
					// A numeric BrandType is cast to the enum as is. A missing node or a
					// non-number gives `FullyBranded`.
					XmlNode xNode = xmlBrandOptions.SelectSingleNode( "Brand/Config/BrandType" );
					if( xNode != null )
					{
						_brandingVars.brandType = (BrandingVars.BrandType)Convert.ToInt32( xNode.InnerText );
					}
					else
					{
						_brandingVars.brandType = BrandingVars.BrandType.FullyBranded;
					}
				}
				catch ( Exception )
				{
					_brandingVars.brandType = BrandingVars.BrandType.FullyBranded;
				}

				try
				{
					XmlNode xNode = xmlBrandOptions.SelectSingleNode( "Brand/Config/BrandLinkId" );
					if( xNode != null)
					{
						_brandingVars.BrandLinkId = xNode.InnerText;
					}
				}
				catch ( Exception )
				{
					_brandingVars.BrandLinkId = string.Empty;
				}


				try
				{
					// Only the exact text "true" hides the signup button; any other text, or a
					// missing node, shows it.
					XmlNode xNode = xmlBrandOptions.SelectSingleNode( "Brand/Config/HideSignup" );
					if( xNode != null )
					{
						_brandingVars.ShowSignupButton = xNode.InnerText != "true";
					}
					else
					{
						_brandingVars.ShowSignupButton = true;
					}
				}
				catch ( Exception )
				{
					_brandingVars.ShowSignupButton = true;
				}

				
				// Reaching this point means the file parsed, so the product counts as branded even
				// when every Vars node was absent.
				_brandingVars.IsBranded = true;
				Debug.Print( "**********************************\n\tSet the app as branded\n********************************" );
				return true;
			}
			catch ( Exception ex )
			{
				Debug.Print( "--- Exception while LoadBrandingVars : {0}", ex  );
				_brandingVars.CompanyName = string.Empty;
				_brandingVars.ProductName = string.Empty;
				_brandingVars.IsBranded = false;
				return false;
			}
		}

		
		/// <summary>
		/// Fills `_Configurations` from one of three sources. An existing `Config.xml` is used
		/// unless the call is forced or resetting. Features defaults are used when no XML text is
		/// given. Otherwise the server-supplied "Settings" XML in `XML` is used. Each branch
		/// normalizes the URL scheme and saves through `SaveConfig`. After any branch, cache paths
		/// are redirected when a cache folder is set.
		/// </summary>
		public bool LoadConfigXML (string XML = "", bool isForceFromXML = false, bool bResetSettings = false)
		{
			try
			{
				// The local file is used only for an ordinary load, never when the call forces XML
				// or resets.
				if (File.Exists(_DalvoniaPaths.ConfigPath) && !isForceFromXML && !bResetSettings)
				{
					Debug.Print( "Settings-->LoadConfigXML ==> Load {0}", _DalvoniaPaths.ConfigPath  );
					XmlDocument xmlConf = new XmlDocument();
					xmlConf.Load (_DalvoniaPaths.ConfigPath);
					
					// Boolean nodes read "0" as false and any other text as true. Nodes read
					// without a try, like this one, are required: a missing one throws and the
					// load falls back to the reset path.
					_Configurations.Compression = xmlConf.SelectSingleNode ("Config/Compression").InnerText != "0" ? true : false;

					_Configurations.Gamemode = xmlConf.SelectSingleNode ("Config/GameMode").InnerText != "0" ? true : false;
					_Configurations.EnablePause = xmlConf.SelectSingleNode ("Config/AllowPause").InnerText != "0" ? true : false;
					try
					{
						_Configurations.EnableSSL = xmlConf.SelectSingleNode ("Config/EnableSSL").InnerText != "0" ? true : false;
					}
					catch
					{
						_Configurations.EnableSSL = false;
					}
					try
					{
						// A missing node or non-numeric text sets no upload cap, 0.
						XmlNode xNode = xmlConf.SelectSingleNode("Config/MaxSpeedBytes");
						if ( xNode != null)
							_Configurations.nUploadSpeedMax =  (ulong)Convert.ToInt64(xNode.InnerText);
						else
						{
									_Configurations.nUploadSpeedMax = 0;
						}
					}
					catch
					{
								_Configurations.nUploadSpeedMax = 0;
					}

					try
					{
						_Configurations.ShowExitMessage = xmlConf.SelectSingleNode ("Config/ShowExitMessage").InnerText != "0" ? true : false;
					}
					catch
					{
						_Configurations.ShowExitMessage = true;
					}

					try
					{
						_Configurations.ShowBackgroundRunInfoBalloon = xmlConf.SelectSingleNode ("Config/ShowBackgroundRunInfoBalloon").InnerText != "0" ? true : false;
					}
					catch
					{
						_Configurations.ShowBackgroundRunInfoBalloon = true;
					}

					try
					{
						_Configurations.EnableMultiThreadedUpload = xmlConf.SelectSingleNode ("Config/EnableMultiThreadedUpload").InnerText != "0" ? true : false;
					}
					catch
					{
						_Configurations.EnableMultiThreadedUpload = false;
					}
					
					try
					{
						_Configurations.EnbaleHybridBackup = xmlConf.SelectSingleNode ("Config/EnbaleHybridBackup").InnerText != "0" ? true : false;
					}
					catch
					{
						_Configurations.EnbaleHybridBackup = false;
					}
					
					try
					{
						_Configurations.EnableHybridFilters = xmlConf.SelectSingleNode ("Config/EnableHybridFilters").InnerText != "0" ? true : false;
					}
					catch
					{
						_Configurations.EnableHybridFilters = false;
					}
					
					try
					{
						_Configurations.LimitHybridBackupSize = xmlConf.SelectSingleNode ("Config/LimitHybridBackupSize").InnerText != "0" ? true : false;
					}
					catch
					{
						_Configurations.LimitHybridBackupSize = false;
					}

					try
					{
						_Configurations.EnableAppExit = xmlConf.SelectSingleNode ("Config/AllowAppExit").InnerText != "0" ? true : false;
					}
					catch
					{
						_Configurations.EnableAppExit = true;
					}
					
					try
					{
						_Configurations.AllowHiddenFiles = xmlConf.SelectSingleNode("Config/AllowHiddenFiles").InnerText != "0" ? true : false;
					}
					catch
					{

					}

					//Show hidden flag 
					try
					{
						_Configurations.ShowHiddenFiles = xmlConf.SelectSingleNode("Config/ShowHiddenFiles").InnerText != "0" ? true : false;
					}
					catch
					{

					}
					
					_Configurations.AllowBackupMarkers = xmlConf.SelectSingleNode ("Config/AllowBackupMarkers").InnerText != "0" ? true : false;
					_Configurations.AllowBatteryMode = xmlConf.SelectSingleNode ("Config/AllowBatteryMode").InnerText != "0" ? true : false;
					try
					{
						// When EnableContextMenu is absent, the older DisableContextMenu node is
						// read and inverted. If both are absent, the exception propagates and the
						// load is retried in reset mode.
						_Configurations.EnableContextMenu = ( xmlConf.SelectSingleNode("Config/EnableContextMenu").InnerText != "0" ) ? true : false;
					}
					catch
					{
						_Configurations.EnableContextMenu = ( xmlConf.SelectSingleNode( "Config/DisableContextMenu" ).InnerText != "0" ) ? false : true;
					}

					try
					{
						_Configurations.EnableAddFiles = (xmlConf.SelectSingleNode ("Config/EnableCMInclude").InnerText != "0") ? true : false;
					}
					catch ( Exception )
					{
						_Configurations.EnableAddFiles = false;
					}

					try
					{
						_Configurations.EnablePassCode = ( xmlConf.SelectSingleNode( "Config/EPC" ).InnerText != "0" ) ? true : false;	
					}
					catch ( Exception )
					{
						_Configurations.EnablePassCode = false;
					}
					
					try
					{
						_Configurations.EnableSharing = ( xmlConf.SelectSingleNode( "Config/EnableSharing" ).InnerText != "0" ) ? true : false;
					}
					catch ( Exception )
					{
						_Configurations.EnableSharing = true;
					}

					try
					{
						_Configurations.EnableUninstall = ( xmlConf.SelectSingleNode( "Config/EnableUninstall" ).InnerText != "0" ) ? true : false;
					}
					catch ( Exception )
					{
						_Configurations.EnableUninstall = true;
					}
					
					try
					{
						_Configurations.PassCode = ( xmlConf.SelectSingleNode( "Config/PC" ).InnerText );
					}
					catch ( Exception )
					{
						_Configurations.PassCode = "";
					}
					
					_Configurations.EnableRemoveFiles = (xmlConf.SelectSingleNode ("Config/EnableCMExclude").InnerText != "0") ? true : false;
					_Configurations.EnableRunBackupNow = xmlConf.SelectSingleNode ("Config/RunBackupNow").InnerText != "0" ? true : false;
					_Configurations.ThrottleEnabled = xmlConf.SelectSingleNode ("Config/ThrottleEnabled").InnerText != "0" ? true : false;
					_Configurations.IsThrottleEnabledNow = xmlConf.SelectSingleNode ("Config/IsThrottleEnabledNow").InnerText != "0" ? true : false;
					_Configurations.EnableTimedThrottling = xmlConf.SelectSingleNode ("Config/EnableTimedThrottling").InnerText != "0" ? true : false;
					_Configurations.EnableLog = xmlConf.SelectSingleNode("Config/EnableLog").InnerText != "0" ? true : false;
					_Configurations.EnableAutoExclude = xmlConf.SelectSingleNode ("Config/EnableAutoExclude").InnerText != "0" ? true : false;
					_Configurations.EnableStream = xmlConf.SelectSingleNode ("Config/EnableStream").InnerText != "0" ? true : false;
					_Configurations.EnableColdStorage = xmlConf.SelectSingleNode ("Config/EnableColdStorage").InnerText != "0" ? true : false;
					_Configurations.ThrottleSpeedBytes = Int32.Parse (xmlConf.SelectSingleNode ("Config/ThrottleSpeedBytes").InnerText);
					_Configurations.ThrottleStartTime = Int32.Parse (xmlConf.SelectSingleNode ("Config/ThrottleStartTime").InnerText);
					_Configurations.ThrottleEndTime = Int32.Parse (xmlConf.SelectSingleNode ("Config/ThrottleEndTime").InnerText);
					_Configurations.BlockLevelExt = xmlConf.SelectSingleNode ("Config/BlockLevelExt").InnerText;

					try
					{
						_Configurations.ForcedVssExt = xmlConf.SelectSingleNode ("Config/ForcedVssExt").InnerText;
					}
					catch ( Exception )
					{
						_Configurations.ForcedVssExt = "";
					}

					if( !bResetSettings )
					{
						try
						{
							// An empty stored URL falls back to the branded reseller URL, then to
							// `AppConfig:ServerPageName` from features.
							_Configurations.OnlineServiceURL = xmlConf.SelectSingleNode ("Config/ServicePageName").InnerText;

							if( string.IsNullOrEmpty( _Configurations.OnlineServiceURL ) )
							{
								if( _brandingVars.IsBranded && !string.IsNullOrEmpty( _brandingVars.ResellerServiceURL ) )
								{
									_Configurations.OnlineServiceURL = _brandingVars.ResellerServiceURL;
								}
								else
								{
									_Configurations.OnlineServiceURL = GetValue( "AppConfig:ServerPageName", SettingsType.FeaturesSetting ).ToString();
								}
							}
						}
						catch
						{
							_Configurations.OnlineServiceURL = GetValue("AppConfig:ServerPageName", SettingsType.FeaturesSetting).ToString();
						}
						
						try
						{
							_Configurations.ExceptionsLogServiceURL = xmlConf.SelectSingleNode ("Config/ExceptionsLogServiceURL").InnerText;
							if( string.IsNullOrEmpty( _Configurations.ExceptionsLogServiceURL ) )
							{
								_Configurations.ExceptionsLogServiceURL = GetValue( "AppConfig:ExceptionsLogServiceURL", SettingsType.FeaturesSetting ).ToString();
							}
						}
						catch
						{
							_Configurations.ExceptionsLogServiceURL = GetValue("AppConfig:ExceptionsLogServiceURL", SettingsType.FeaturesSetting).ToString();
						}
					}

					try
					{
						// An empty or missing cache folder becomes "", which makes `UpdatePaths`
						// leave the default folders in place.
						_Configurations.CacheFolder = xmlConf.SelectSingleNode ("Config/CacheFolder").InnerText;
						if( string.IsNullOrEmpty( _Configurations.CacheFolder ) )
						{
							_Configurations.CacheFolder = "";
						}
					}
					catch
					{
						_Configurations.CacheFolder = "";
					}
					
					try
					{
						_Configurations.HybridBackupFolder = xmlConf.SelectSingleNode ("Config/HybridBackupFolder").InnerText;
						if( string.IsNullOrEmpty( _Configurations.HybridBackupFolder ) )
						{
							_Configurations.HybridBackupFolder = "";
						}
					}
					catch
					{
						_Configurations.HybridBackupFolder = "";
					}

					try
					{
						_Configurations.LinkSourceID = xmlConf.SelectSingleNode("Config/LinkSourceID").InnerText;

						if (string.IsNullOrEmpty (_Configurations.LinkSourceID))
						{
							_Configurations.LinkSourceID = (string)GetValue("AppConfig:LinkSourceID", SettingsType.FeaturesSetting);
						}
					}
					catch
					{
						_Configurations.LinkSourceID = (string)GetValue("AppConfig:LinkSourceID", SettingsType.FeaturesSetting);
					}

					try
					{
						_Configurations.AllowAllWifi = xmlConf.SelectSingleNode ("Config/AllowAllWifi").InnerText != "0" ? true : false;
					}
					catch
					{
						_Configurations.AllowAllWifi = true;
					}

					try
					{
						_Configurations.IsOldVersion = xmlConf.SelectSingleNode ("Config/IsOldVersion").InnerText != "0" ? true : false;
					}
					catch
					{
						_Configurations.IsOldVersion = false;
					}

					try
					{
						// An empty Wi-Fi safelist forces AllowAllWifi to true, whatever the
						// AllowAllWifi node said.
						_Configurations.WifiSafelist = xmlConf.SelectSingleNode ("Config/WifiSafelist").InnerText;

						//if multiple wifi names list is empty then this means that we will use wifi or lan as usual
						if( string.IsNullOrEmpty( _Configurations.WifiSafelist ) )
						{
							_Configurations.AllowAllWifi = true;
						}
					}
					catch
					{
						_Configurations.WifiSafelist = string.Empty;
						_Configurations.AllowAllWifi = true;
					}

					try
					{
						_Configurations.MandatoryUpdateVersionNumber = xmlConf.SelectSingleNode ("Config/MandatoryUpdateVersionNumber").InnerText;
					}
					catch
					{
						_Configurations.MandatoryUpdateVersionNumber = string.Empty;
					}

					// A configuration without a server URL is treated as corrupt; the throw leads
					// to the reset reload in the catch below.
					if (string.IsNullOrEmpty(_Configurations.OnlineServiceURL))
					{
						throw new Exception("Failed reading server URL");
					}

					_Configurations.EnableBackupInterval = xmlConf.SelectSingleNode ("Config/EnableBackupInterval").InnerText != "0" ? true : false;
					_Configurations.BackupInterval = Int32.Parse (xmlConf.SelectSingleNode ("Config/BackupInterval").InnerText);

					// Schedule times are read only when interval mode is off; otherwise the
					// schedule fields keep their current values.
					if (!_Configurations.EnableBackupInterval)
					{
						_Configurations.ScheduleStartTime = Int32.Parse (xmlConf.SelectSingleNode ("Config/ScheduleStartTime").InnerText);
						_Configurations.ScheduleEndTime = Int32.Parse (xmlConf.SelectSingleNode ("Config/ScheduleEndTime").InnerText);
						_Configurations.ScheduleDays = Int32.Parse (xmlConf.SelectSingleNode ("Config/ScheduleDays").InnerText);
					}

					try
					{
						// The default of 24 × 60 is 1440 minutes, one day.
						_Configurations.BlockLevelInterval = Int32.Parse(xmlConf.SelectSingleNode ("Config/BlockLevelInterval").InnerText); // with 24 hour as default 0 mins or 1440
					}
					catch
					{
						_Configurations.BlockLevelInterval = 24 * 60;
					}
					
					try
					{
						_Configurations.AllowedConnectionsTypes = Int32.Parse (xmlConf.SelectSingleNode ("Config/AllowedConnectionsTypes").InnerText); // WiFi and PC to Server Lin should enanble by default  = 7 
					}
					catch
					{
						_Configurations.AllowedConnectionsTypes = 7;
					}

					try
					{
						_Configurations.FullScanInterval = Int32.Parse (xmlConf.SelectSingleNode ("Config/FullScanInterval").InnerText);
					}
					catch
					{
						_Configurations.FullScanInterval = 24*60;
					}
					
					//QuickFix: As MaxThumbImageBytes is used for 2 different purpose - Thumbnail generation (before 5.5.0.211) and now for only CDP. 
					//It was meant for thumb generation, maximum image size to generate a thumb. But Team removed the usage for thumb generation and has been only for CDP purpose.
					//It can be used for something else, this can be confusion. For now, QuickFix it to serve current purpose.
					try
					{
						// The default here is 40 × 1024 × 1024 = 41,943,040 bytes;
						// `NeedGenerateThumb` compares image sizes against this value.
						_Configurations.thumbSizeBytes = UInt64.Parse(xmlConf.SelectSingleNode("Config/MaxThumbImageBytes").InnerText);
					}
					catch (Exception)
					{
						_Configurations.thumbSizeBytes =  40 * 1024 * 1024;
					}

					try
					{
						_Configurations.HybridSizeinGB = Int32.Parse(xmlConf.SelectSingleNode ("Config/HybridSizeinGB").InnerText);
					}
					catch
					{
						_Configurations.HybridSizeinGB = 100;
					}
					
					try
					{
						_Configurations.DelayStartMinutes = Int32.Parse (xmlConf.SelectSingleNode ("Config/DelayStartMinutes").InnerText);
					}
					catch
					{						
						_Configurations.DelayStartMinutes = 5;
					}

					try
					{
						_Configurations.EnableRAWProcessing = xmlConf.SelectSingleNode ("Config/EnableRAWProcessing").InnerText != "0" ? true : false;
					}
					catch
					{
						_Configurations.EnableRAWProcessing = true;
					}

					try
					{
						_Configurations.IsColdSmartSelection = xmlConf.SelectSingleNode ("Config/IsColdSmartSelection").InnerText != "0" ? true : false;
					}
					catch
					{
						_Configurations.IsColdSmartSelection = false;
					}


					try
					{
						_Configurations.ShowNoConfigToast = xmlConf.SelectSingleNode("Config/ShowNoConfigToast").InnerText != "0" ? true : false;
					}
					catch
					{
						_Configurations.ShowNoConfigToast = true;
					}
					
					
					try
					{
						XmlNode xNode = xmlConf.SelectSingleNode("Config/LastTrialExpiredPopupShown");
						_Configurations.LastTrialExpiredPopupShown = xNode != null ? DateTime.FromFileTimeUtc (Convert.ToInt64( xNode.InnerText )) : DateTime.MinValue;
					}
					catch
					{
						_Configurations.LastTrialExpiredPopupShown = DateTime.MinValue;
					}
					
					try
					{
						XmlNode xNode = xmlConf.SelectSingleNode("Config/UpdateLevel");
						// A missing node gives level 0; text that is not a number gives `Regular`.
						_Configurations.updateLevel = (Configurations.UpdateLevel) (xNode != null ? Convert.ToInt32( xNode.InnerText ) : 0);
					}
					catch{
						_Configurations.updateLevel = Configurations.UpdateLevel.Regular;
					}

					try
					{
						XmlNode xNode = xmlConf.SelectSingleNode("Config/LSCA");
						_Configurations.LastFailedClientAccess = xNode != null ? DateTime.FromFileTimeUtc (Convert.ToInt64( xNode.InnerText )) : DateTime.MinValue;
					}
					catch
					{
						_Configurations.LastFailedClientAccess = DateTime.MinValue;
					}
					
					try
					{
						XmlNode xNode = xmlConf.SelectSingleNode("Config/LSOVR");
						_Configurations.LastOldVersionFlagReceived = xNode != null ? DateTime.FromFileTimeUtc (Convert.ToInt64( xNode.InnerText )) : DateTime.MinValue;
					}
					catch
					{
						_Configurations.LastOldVersionFlagReceived = DateTime.MinValue;
					}
					
					try
					{
						XmlNode xNode = xmlConf.SelectSingleNode("Config/LSUC");
						_Configurations.LastUpdateCheck = xNode != null ? DateTime.FromFileTimeUtc (Convert.ToInt64( xNode.InnerText )) : DateTime.MinValue;
					}
					catch
					{
						_Configurations.LastUpdateCheck = DateTime.MinValue;
					}
					
					
					try
					{
						XmlNode xNode = xmlConf.SelectSingleNode("Config/LSSSLF");
						_Configurations.LastForcedSSL = xNode != null ? DateTime.FromFileTimeUtc (Convert.ToInt64( xNode.InnerText )) : DateTime.MinValue;
					}
					catch
					{
						_Configurations.LastForcedSSL = DateTime.MinValue;
					}
					
					try
					{
						XmlNode xNode = xmlConf.SelectSingleNode("Config/LastForcedLogsSent");
						_Configurations.LastForcedLogsSent = xNode != null ? DateTime.FromFileTimeUtc (Convert.ToInt64( xNode.InnerText )) : DateTime.MinValue;
					}
					catch
					{
						_Configurations.LastForcedLogsSent = DateTime.MinValue;
					}
					

					try
					{
						// A stored "0" is changed to "-1", which makes `FromFileTimeUtc` throw, so
						// the catch sets `MinValue`. `SaveConfig` writes "-1" for `MinValue`, so
						// that round trip ends in `MinValue` as well.
						XmlNode xnode = xmlConf.SelectSingleNode("Config/LastSuccessScan");
						string sValue = "-1";
						if( xnode != null )
						{
							sValue = xnode.InnerText;
							if( sValue == "0" )
								sValue = "-1";
						}
						_Configurations.LastSuccessScan = xnode != null ? DateTime.FromFileTimeUtc (Convert.ToInt64( sValue )) : DateTime.MinValue;

					}
					catch
					{
						_Configurations.LastSuccessScan = DateTime.MinValue;
					}

					//======================================================
					//Set storage type

					try
					{
						// When the node is absent, the type is derived from the account totals.
						// Instant space plus cold space gives `InstantAndColdStorage`, instant
						// space alone gives `InstantStorage`, and cold space alone gives
						// `ColdStorage`. When both totals are zero the value is left unchanged.
						_Configurations.StorageType =  Int32.Parse (xmlConf.SelectSingleNode ("Config/StorageType").InnerText);
					}
					catch
					{
						//DEPRECATED!
						if (_OnlineSettings.TotalSpaceAccount > 0 && _OnlineSettings.TotalColdStorageAccount != 0)
							_Configurations.StorageType = (int)StorageType.InstantAndColdStorage;
						else if (_OnlineSettings.TotalSpaceAccount > 0 && _OnlineSettings.TotalColdStorageAccount == 0)
							_Configurations.StorageType = (int)StorageType.InstantStorage;
						else if (_OnlineSettings.TotalSpaceAccount <= 0 && _OnlineSettings.TotalColdStorageAccount != 0)
							_Configurations.StorageType = (int)StorageType.ColdStorage;
					}
					
					
					try
					{
						// Any integer above 0 enables the notification; a missing or non-numeric
						// value leaves it enabled.
						_Configurations.ShowCESNotification = Int32.Parse (xmlConf.SelectSingleNode ("Config/ShowCESNotification").InnerText) > 0 ? true : false;
					}
					catch (Exception)
					{
						_Configurations.ShowCESNotification = true;
					}

					//Non Compression
					try
					{
						_Configurations.NonCompArchives = xmlConf.SelectSingleNode ("Config/NonCompArchives").InnerText;
					}
					catch ( Exception )
					{
						_Configurations.NonCompArchives = string.Empty;
					}
					
					try
					{
						_Configurations.NonCompAudio = xmlConf.SelectSingleNode ("Config/NonCompAudio").InnerText;
					}
					catch ( Exception )
					{
						_Configurations.NonCompAudio = string.Empty;
					}
					
					try
					{
						_Configurations.NonCompDocuments = xmlConf.SelectSingleNode ("Config/NonCompDocuments").InnerText;
					}
					catch ( Exception )
					{
						_Configurations.NonCompDocuments = string.Empty;
					}
					
					try
					{
						_Configurations.NonCompImages = xmlConf.SelectSingleNode ("Config/NonCompImages").InnerText;
					}
					catch ( Exception )
					{
						_Configurations.NonCompImages = string.Empty;
					}
					
					try
					{
						_Configurations.NonCompVideo = xmlConf.SelectSingleNode ("Config/NonCompVideo").InnerText;
					}
					catch ( Exception )
					{
						_Configurations.NonCompVideo = string.Empty;
					}
					
					try
					{
						_Configurations.ForceCompressFiles = xmlConf.SelectSingleNode ("Config/ForceCompressFiles").InnerText;
					}
					catch ( Exception )
					{
						_Configurations.ForceCompressFiles = string.Empty;
					}
					
					if( !bResetSettings )
					{
						_Configurations.OnlineServiceURL = _Configurations.EnableSSL ? _Configurations.OnlineServiceURL.Replace ("http://", "https://") : _Configurations.OnlineServiceURL.Replace ("https://", "http://");
						_Configurations.ExceptionsLogServiceURL = _Configurations.EnableSSL ? _Configurations.ExceptionsLogServiceURL.Replace ("http://", "https://") : _Configurations.ExceptionsLogServiceURL.Replace ("https://", "http://");
					}
					Debug.Print( "Settings-->LoadConfigXML ==> Save Config" );
					// Rewrites the file so that the normalized scheme, and the defaults filled in
					// above, are stored.
					SaveConfig (); //to make sure that the prefix https is applied
				}
				else if ( string.IsNullOrEmpty(XML) ) //load config from Features.xml
				{
					// Defaults branch, used when the local file is absent or when resetting. It is
					// also the branch the catch below re-enters with `bResetSettings` true.
					Debug.Print( "Settings-->LoadConfigXML ==> File  {0} does not exist --> and XML is empty", _DalvoniaPaths.ConfigPath  );
					string strBaseDir = AppDomain.CurrentDomain.BaseDirectory;
					string strTempInput = string.Empty;
					bool bEnc = false;
					lock ( _featuresLock )
					{
						Debug.Print( "Settings-->LoadConfigXML ==> Load secure File {0}", strBaseDir + OSSepChar + FeaturesNameEnc  );
						bEnc = LoadSecureFile( Path.Combine( strBaseDir, FeaturesNameEnc ), _FK, ref strTempInput );
					}
					
					XmlDocument xmlsFeatures = new XmlDocument();
					
					if( bEnc )
					{
						xmlsFeatures.LoadXml( strTempInput );
					}
					else
					{
						xmlsFeatures.Load( AppDomain.CurrentDomain.BaseDirectory + OSSepChar + FeaturesName );
					}

					// Values come from the static features dictionary through `GetValue`. A
					// missing key gives "", which is not "0", so these `!= "0"` tests turn true
					// for absent keys.
					_Configurations.Compression = GetValue ("AppConfig:Compression", SettingsType.FeaturesSetting).ToString () != "0" ? true : false;
					_Configurations.Gamemode = GetValue("AppConfig:GameMode", SettingsType.FeaturesSetting).ToString() != "0" ? true : false;
					_Configurations.EnablePause = GetValue("AppConfig:AllowPause", SettingsType.FeaturesSetting).ToString() != "0" ? true : false;
					_Configurations.AllowHiddenFiles = GetValue("AppConfig:AllowHiddenFiles", SettingsType.FeaturesSetting).ToString() != "0" ? true : false;
					_Configurations.ShowHiddenFiles = GetValue("AppConfig:ShowHiddenFiles", SettingsType.FeaturesSetting).ToString() != "0" ? true : false;
					_Configurations.AllowBackupMarkers = GetValue ("AppConfig:AllowBackupMarkers", SettingsType.FeaturesSetting).ToString () != "0" ? true : false;
					_Configurations.AllowBatteryMode = GetValue ("AppConfig:AllowBatteryMode", SettingsType.FeaturesSetting).ToString () != "0" ? true : false;

					try
					{
						// These options test `== "1"`, so unlike the `!= "0"` ones above, a
						// missing key leaves them false.
						_Configurations.EnableSSL = GetValue ("AppConfig:EnableSSL", SettingsType.FeaturesSetting).ToString() == "1" ? true : false;
					}
					catch
					{
						_Configurations.EnableSSL = false;
					}
					try
					{
						_Configurations.EnableMultiThreadedUpload = GetValue ("AppConfig:EnableMultiThreadedUpload", SettingsType.FeaturesSetting).ToString() == "1" ? true : false;
					}
					catch
					{
						_Configurations.EnableMultiThreadedUpload = false;
					}

					try
					{
						_Configurations.EnbaleHybridBackup = GetValue ("AppConfig:EnbaleHybridBackup", SettingsType.FeaturesSetting).ToString() == "1" ? true : false;
					}
					catch
					{
						_Configurations.EnbaleHybridBackup = false;
					}

					_Configurations.EnableHybridFilters = false;
					
					try
					{
						_Configurations.LimitHybridBackupSize = GetValue ("AppConfig:LimitHybridBackupSize", SettingsType.FeaturesSetting).ToString() == "1" ? true : false;
					}
					catch
					{
						_Configurations.LimitHybridBackupSize = false;
					}
					
					try
					{
						_Configurations.EnableAppExit = GetValue ("AppConfig:AllowAppExit", SettingsType.FeaturesSetting).ToString () != "0" ? true : false;
					}
					catch
					{
						_Configurations.EnableAppExit = true;
					}

					try
					{
						_Configurations.EnableContextMenu = GetValue ("AppConfig:EnableContextMenu", SettingsType.FeaturesSetting).ToString () != "0" ? true : false;
					}
					catch
					{
						_Configurations.EnableContextMenu = GetValue ("AppConfig:DisableContextMenu", SettingsType.FeaturesSetting).ToString () == "0" ? true : false;
					}
					_Configurations.EnableAddFiles = GetValue ("AppConfig:EnableCMInclude", SettingsType.FeaturesSetting).ToString () != "0" ? true : false;
					_Configurations.EnableRemoveFiles = GetValue ("AppConfig:EnableCMExclude", SettingsType.FeaturesSetting).ToString () != "0" ? true : false;
					_Configurations.EnableRunBackupNow = GetValue ("AppConfig:RunBackupNow", SettingsType.FeaturesSetting).ToString () != "0" ? true : false;
					_Configurations.ThrottleEnabled = GetValue ("AppConfig:ThrottleEnabled", SettingsType.FeaturesSetting).ToString () != "0" ? true : false;
					_Configurations.EnableTimedThrottling = GetValue ("AppConfig:EnableTimedThrottling", SettingsType.FeaturesSetting).ToString () != "0" ? true : false;

					// Throttling starts at once only when it is enabled and not timed; timed
					// throttling starts off and is switched on by the schedule.
					if (_Configurations.ThrottleEnabled)
					{
						if (_Configurations.EnableTimedThrottling)
						{
							_Configurations.IsThrottleEnabledNow = false;
						}
						else
						{
							_Configurations.IsThrottleEnabledNow = true;
						}
					}
					else
					{
						_Configurations.IsThrottleEnabledNow = false;
					}

					try
					{
						_Configurations.EnableLog = GetValue ("AppConfig:EnableLog", SettingsType.FeaturesSetting).ToString () != "0" ? true : false;
					}
					catch
					{
						_Configurations.EnableLog = false;
					}
					
					try
					{
						_Configurations.EnableAutoExclude = GetValue("AppConfig:EnableAutoExclude", SettingsType.FeaturesSetting).ToString() != "0" ? true : false;
					}
					catch
					{
						_Configurations.EnableAutoExclude = false;
					}
					
					try
					{
						_Configurations.EnableStream = GetValue("AppConfig:EnableStream", SettingsType.FeaturesSetting).ToString() != "0" ? true : false;
					}
					catch
					{
						_Configurations.EnableStream = false;
					}					

					try
					{
						_Configurations.EnableColdStorage = GetValue("AppConfig:EnableColdStorage", SettingsType.FeaturesSetting).ToString() != "0" ? true : false;
					}
					catch
					{
						_Configurations.EnableColdStorage = false;
					}

					// These three keys are required; `Int32.Parse("")` throws for a missing one,
					// and then even the reset attempt fails and the method returns false.
					_Configurations.ThrottleSpeedBytes = Int32.Parse (GetValue ("AppConfig:ThrottleSpeedBytes", SettingsType.FeaturesSetting).ToString ());
					_Configurations.ThrottleStartTime = Int32.Parse (GetValue ("AppConfig:ThrottleStartTime", SettingsType.FeaturesSetting).ToString ());
					_Configurations.ThrottleEndTime = Int32.Parse (GetValue ("AppConfig:ThrottleEndTime", SettingsType.FeaturesSetting).ToString ());
					
					_Configurations.BlockLevelExt = GetValue ("AppConfig:BlockLevelExt", SettingsType.FeaturesSetting).ToString ();

					try
					{
						_Configurations.ForcedVssExt = GetValue ("AppConfig:ForcedVssExt", SettingsType.FeaturesSetting).ToString ();
					}
					catch ( Exception )
					{
						_Configurations.ForcedVssExt = "";
					}
					
					// During a reset the service URLs are not reloaded from features, so the
					// values already in memory are kept.
					if( !bResetSettings )
					{
						if( _brandingVars.IsBranded && !string.IsNullOrEmpty( _brandingVars.ResellerServiceURL ) )
						{
							_Configurations.OnlineServiceURL = _brandingVars.ResellerServiceURL;
						}
						else
						{
							_Configurations.OnlineServiceURL = GetValue( "AppConfig:ServerPageName", SettingsType.FeaturesSetting ).ToString();
						}
						
						_Configurations.ExceptionsLogServiceURL = GetValue( "AppConfig:ExceptionsLogServiceURL", SettingsType.FeaturesSetting ).ToString();
					}
					
					_Configurations.LinkSourceID = (string)GetValue ("AppConfig:LinkSourceID", SettingsType.FeaturesSetting);
					
					// A defaults load clears any Wi-Fi restriction, cache folder and hybrid
					// folder.
					_Configurations.WifiSafelist = "";
					_Configurations.AllowAllWifi = true;
					_Configurations.IsOldVersion = false;
					_Configurations.CacheFolder = string.Empty;
					_Configurations.HybridBackupFolder = string.Empty;

					// In reset mode, an empty URL carried over from before throws here, and the
					// catch then returns false instead of retrying.
					if (string.IsNullOrEmpty(_Configurations.OnlineServiceURL))
					{
						throw new Exception("Failed reading server URL");
					}

					_Configurations.EnableBackupInterval = GetValue ("AppConfig:EnableBackupInterval", SettingsType.FeaturesSetting).ToString () != "0" ? true : false;
					_Configurations.BackupInterval = Int32.Parse (GetValue ("AppConfig:BackupInterval", SettingsType.FeaturesSetting).ToString ());

					if (!_Configurations.EnableBackupInterval)
					{
						_Configurations.ScheduleStartTime = Int32.Parse (GetValue ("AppConfig:ScheduleStartTime", SettingsType.FeaturesSetting).ToString ());
						_Configurations.ScheduleEndTime = Int32.Parse (GetValue ("AppConfig:ScheduleEndTime", SettingsType.FeaturesSetting).ToString ());
						_Configurations.ScheduleDays = Int32.Parse (GetValue ("AppConfig:ScheduleDays", SettingsType.FeaturesSetting).ToString ());
					}
					try
					{
						_Configurations.BlockLevelInterval = Int32.Parse (GetValue ("AppConfig:BlockLevelInterval", SettingsType.FeaturesSetting).ToString ());
					}
					catch
					{
						_Configurations.BlockLevelInterval = 24*60;
					}
					
					try
					{
						_Configurations.AllowedConnectionsTypes = Int32.Parse (GetValue ("AppConfig:AllowedConnectionsTypes", SettingsType.FeaturesSetting).ToString ()); // WiFi and PC to Server Link should enanble by default  = 7 
					}
					catch
					{
						_Configurations.AllowedConnectionsTypes = 7;
					}

					try
					{
						_Configurations.FullScanInterval = Int32.Parse (GetValue ("AppConfig:FullScanInterval", SettingsType.FeaturesSetting).ToString ());
					}
					catch
					{
						_Configurations.FullScanInterval = 24*60;
					}
					
					//QuickFix: As MaxThumbImageBytes is used for 2 different purpose - Thumbnail generation (before 5.5.0.211) and now for only CDP. 
					//It was meant for thumb generation, maximum image size to generate a thumb. But Team removed the usage for thumb generation and has been only for CDP purpose.
					//It can be used for something else, this can be confusion. For now, QuickFix it to serve current purpose.
					try
					{
						_Configurations.thumbSizeBytes = UInt64.Parse(GetValue("AppConfig:MaxThumbImageBytes", SettingsType.FeaturesSetting).ToString());
					}
					catch
					{
						_Configurations.thumbSizeBytes = 40 * 1024 * 1024;
					}

					try
					{
						_Configurations.HybridSizeinGB = Int32.Parse (GetValue ("AppConfig:HybridSizeinGB", SettingsType.FeaturesSetting).ToString ());
					}
					catch
					{
						_Configurations.HybridSizeinGB = 100;
					}

					try
					{
						_Configurations.DelayStartMinutes = Int32.Parse (GetValue ("AppConfig:DelayStartMinutes", SettingsType.FeaturesSetting).ToString ());
					}
					catch
					{
						_Configurations.DelayStartMinutes = 5;
					}

					try
					{
						_Configurations.EnableRAWProcessing = GetValue ("AppConfig:EnableRAWProcessing", SettingsType.FeaturesSetting).ToString () != "0" ? true : false;
					}
					catch
					{
						_Configurations.EnableRAWProcessing = true;
					}

					//default predefined settings !
					_Configurations.ShowExitMessage = true;
					_Configurations.ShowBackgroundRunInfoBalloon = true;
					// Same scheme normalization as in the local-file branch, applied to the URLs
					// just chosen.
					_Configurations.OnlineServiceURL = _Configurations.EnableSSL ? _Configurations.OnlineServiceURL.Replace ("http://", "https://") : _Configurations.OnlineServiceURL.Replace ("https://", "http://");
					_Configurations.ExceptionsLogServiceURL = _Configurations.EnableSSL ? _Configurations.ExceptionsLogServiceURL.Replace ("http://", "https://") : _Configurations.ExceptionsLogServiceURL.Replace ("https://", "http://");
					_Configurations.ShowNoConfigToast = true;
					
					_Configurations.EnablePassCode = false;
					_Configurations.EnableSharing = true;
					_Configurations.EnableUninstall = true;
					_Configurations.PassCode = "";
					
					SaveConfig ();
				}
				else // isForceFromXML = true and we have xml so, simply load it !
				{
					// Server-supplied settings whose root element is "Settings"; several element
					// names differ from `Config.xml`, for example GenerateImage, EnableHybrid,
					// HybridHasLimit and MaxImgSize.
					Debug.Print( "Settings-->LoadConfigXML ==> Load XML Text \n{0}\n", XML  );
					XmlDocument xmlConf = new XmlDocument();
					xmlConf.LoadXml (XML);


					try
					{
						_Configurations.EnablePassCode = ( xmlConf.SelectSingleNode( "Settings/EnableClientPasscode" ).InnerText != "0" ) ? true : false;	
					}
					catch ( Exception )
					{
						_Configurations.EnablePassCode = false;
					}
					
					// These nodes have no fallback: if any is missing, the whole load is retried
					// in reset mode.
					_Configurations.Compression = xmlConf.SelectSingleNode ("Settings/Compression").InnerText != "0" ? true : false;
					_Configurations.Gamemode = xmlConf.SelectSingleNode("Settings/GameMode").InnerText != "0" ? true : false;
					_Configurations.EnablePause = xmlConf.SelectSingleNode("Settings/AllowPause").InnerText != "0" ? true : false;
					_Configurations.AllowHiddenFiles = xmlConf.SelectSingleNode("Settings/AllowHiddenFiles").InnerText != "0" ? true : false;
					try
					{
						_Configurations.EnableAppExit = xmlConf.SelectSingleNode("Settings/AllowAppExit").InnerText != "0" ? true : false;
					}
					catch
					{
						_Configurations.EnableAppExit = true;
					}

					try
					{
						_Configurations.EnableSSL = xmlConf.SelectSingleNode ("Settings/EnableSSL").InnerText != "0" ? true : false;
					}
					catch
					{
						_Configurations.EnableSSL = false;
					}

					try
					{
						_Configurations.ShowExitMessage = xmlConf.SelectSingleNode ("Settings/ShowExitMessage").InnerText != "0" ? true : false;
					}
					catch
					{
						_Configurations.ShowExitMessage = true;
					}

					try
					{
						_Configurations.ShowBackgroundRunInfoBalloon = xmlConf.SelectSingleNode ("Settings/ShowBackgroundRunInfoBalloon").InnerText != "0" ? true : false;
					}
					catch
					{
						_Configurations.ShowBackgroundRunInfoBalloon = true;
					}
					
					try
					{
						_Configurations.EnableMultiThreadedUpload = xmlConf.SelectSingleNode ("Settings/EnableMultiThreadedUpload").InnerText != "0" ? true : false;
					}
					catch
					{
						_Configurations.EnableMultiThreadedUpload = false;
					}

					try
					{
						// When the node is missing, the catch is empty, so the current value is
						// kept, unlike options that reset to a default.
						_Configurations.ShowHiddenFiles = xmlConf.SelectSingleNode("Settings/ShowHiddenFiles").InnerText != "0" ? true : false;
					}
					catch ( Exception )
					{
					}

					try
					{
						_Configurations.AllowAllWifi = xmlConf.SelectSingleNode ("Settings/AllowAllWifi").InnerText != "0" ? true : false;
					}
					catch (Exception)
					{
					}

					try
					{
						_Configurations.WifiSafelist = xmlConf.SelectSingleNode ("Settings/WifiSafelist").InnerText;
					}
					catch
					{
						_Configurations.WifiSafelist = "";
						_Configurations.AllowAllWifi = true;
					}

					try
					{
						_Configurations.MandatoryUpdateVersionNumber = xmlConf.SelectSingleNode ("Settings/MandatoryUpdateVersionNumber").InnerText;
					}
					catch
					{
						_Configurations.MandatoryUpdateVersionNumber = "";
					}

					_Configurations.AllowBackupMarkers = xmlConf.SelectSingleNode ("Settings/AllowBackupMarkers").InnerText != "0" ? true : false;
					_Configurations.AllowBatteryMode = xmlConf.SelectSingleNode("Settings/AllowBatteryMode").InnerText != "0" ? true : false;
					try
					{
						_Configurations.EnableContextMenu = ( xmlConf.SelectSingleNode( "Settings/EnableContextMenu" ).InnerText != "0" ) ? true : false;
					}
					catch
					{
						_Configurations.EnableContextMenu = ( xmlConf.SelectSingleNode( "Settings/DisableContextMenu" ).InnerText != "0" ) ? false : true;
					}
					_Configurations.EnableAddFiles = xmlConf.SelectSingleNode("Settings/EnableCMInclude").InnerText != "0" ? true : false;
					_Configurations.EnableRemoveFiles = xmlConf.SelectSingleNode("Settings/EnableCMExclude").InnerText != "0" ? true : false;
					
					try
					{
						_Configurations.EnablePassCode = ( xmlConf.SelectSingleNode( "Settings/EnableClientPasscode" ).InnerText != "0" ) ? true : false;	
					}
					catch ( Exception )
					{
						_Configurations.EnablePassCode = false;
					}
					
					try
					{
						_Configurations.EnableSharing = ( xmlConf.SelectSingleNode( "Settings/EnableClientSharing" ).InnerText != "0" ) ? true : false;
					}
					catch ( Exception )
					{
						_Configurations.EnableSharing = true;
					}
					
					try
					{
						_Configurations.EnableUninstall = ( xmlConf.SelectSingleNode( "Settings/EnableUninstallingDalvonia" ).InnerText != "0" ) ? true : false;
					}
					catch ( Exception )
					{
						_Configurations.EnableUninstall = true;
					}

					try
					{
						// The passcode arrives in plain text and is stored only as its SHA-256
						// Base64 hash, the same form `GetSHA` produces for later comparison.
						_Configurations.PassCode = Settings.GetSHA( ( xmlConf.SelectSingleNode( "Settings/ClientPasscode" ).InnerText ) );
					}
					catch ( Exception )
					{
						_Configurations.PassCode = "";
					}
					
					_Configurations.EnableRunBackupNow = xmlConf.SelectSingleNode ("Settings/RunBackupNow").InnerText != "0" ? true : false;
					_Configurations.ThrottleEnabled = xmlConf.SelectSingleNode ("Settings/ThrottleEnabled").InnerText != "0" ? true : false;
					_Configurations.EnableTimedThrottling = xmlConf.SelectSingleNode ("Settings/EnableTimedThrottling").InnerText != "0" ? true : false;

					if (_Configurations.ThrottleEnabled)
					{
						if (_Configurations.EnableTimedThrottling)
						{
							_Configurations.IsThrottleEnabledNow = false;
						}
						else
						{
							_Configurations.IsThrottleEnabledNow = true;
						}
					}
					else
					{
						_Configurations.IsThrottleEnabledNow = false;
					}

					try
					{
						_Configurations.EnableLog = xmlConf.SelectSingleNode ("Settings/EnableLog").InnerText != "0" ? true : false;
					}
					catch
					{
					}
					
					try
					{
						_Configurations.EnableAutoExclude = xmlConf.SelectSingleNode ("Settings/EnableAutoExclude").InnerText != "0" ? true : false;
					}
					catch
					{
						_Configurations.EnableAutoExclude = true;
					}
					
					try
					{
						// The server's GenerateImage flag drives `EnableStream`, which
						// `NeedGenerateThumb` checks.
						_Configurations.EnableStream = xmlConf.SelectSingleNode ("Settings/GenerateImage").InnerText != "0" ? true : false;
					}
					catch
					{
						_Configurations.EnableStream = true;
					}					

					try
					{
						_Configurations.EnableColdStorage = xmlConf.SelectSingleNode ("Settings/EnableColdStorage").InnerText != "0" ? true : false;
					}
					catch
					{
						_Configurations.EnableColdStorage = false;
					}

					_Configurations.ThrottleSpeedBytes = Int32.Parse (xmlConf.SelectSingleNode ("Settings/ThrottleSpeedBytes").InnerText);
					_Configurations.ThrottleStartTime = Int32.Parse (xmlConf.SelectSingleNode ("Settings/ThrottleStartTime").InnerText);
					_Configurations.ThrottleEndTime = Int32.Parse (xmlConf.SelectSingleNode ("Settings/ThrottleEndTime").InnerText);
					_Configurations.BlockLevelExt = xmlConf.SelectSingleNode ("Settings/BlockLevelExt").InnerText;

					try
					{
						_Configurations.ForcedVssExt = xmlConf.SelectSingleNode ("Settings/ForcedVssExt").InnerText;
					}
					catch ( Exception )
					{
						_Configurations.ForcedVssExt = "";
					}

					try
					{
						_Configurations.CacheFolder = xmlConf.SelectSingleNode("Settings/CacheFolder").InnerText;
					}
					catch
					{
						_Configurations.CacheFolder = string.Empty;
					}

					_Configurations.EnableBackupInterval = xmlConf.SelectSingleNode ("Settings/EnableBackupInterval").InnerText != "0" ? true : false;
					_Configurations.BackupInterval = Int32.Parse (xmlConf.SelectSingleNode ("Settings/BackupInterval").InnerText);

					if (!_Configurations.EnableBackupInterval)
					{
						_Configurations.ScheduleStartTime = Int32.Parse (xmlConf.SelectSingleNode ("Settings/ScheduleStartTime").InnerText);
						try
						{
							// When the end time is missing, -1 is stored; the start time and days
							// have no fallback.
							_Configurations.ScheduleEndTime = Int32.Parse (xmlConf.SelectSingleNode ("Settings/ScheduleEndTime").InnerText);
						}
						catch ( Exception )
						{
							_Configurations.ScheduleEndTime = -1;
						}
						_Configurations.ScheduleDays = Int32.Parse (xmlConf.SelectSingleNode ("Settings/ScheduleDays").InnerText);
					}
					
					#region Extended settings
					try
					{
						_Configurations.BlockLevelInterval = Int32.Parse(xmlConf.SelectSingleNode ("Settings/BlockLevelInterval").InnerText);
					}
					catch
					{
						_Configurations.BlockLevelInterval = 24 * 60;
					}
					
					try
					{
						_Configurations.AllowedConnectionsTypes = Int32.Parse (xmlConf.SelectSingleNode ("Settings/AllowedConnectionsTypes").InnerText);
					}
					catch
					{
						_Configurations.AllowedConnectionsTypes = 7;
					}

					try
					{
						_Configurations.EnbaleHybridBackup = xmlConf.SelectSingleNode ("Settings/EnableHybrid").InnerText != "0" ? true : false;
					}
					catch
					{
						_Configurations.EnbaleHybridBackup = false;
					}
					
					try
					{
						_Configurations.EnableHybridFilters = xmlConf.SelectSingleNode ("Settings/EnableHybridFilters").InnerText != "0" ? true : false;
					}
					catch
					{
						_Configurations.EnableHybridFilters = false;
					}

					/**
					* If Hybrid Folder is empty we will start backing Hybrid up on default path
					* If this folder is EXACTLY same as Cache we will also back it up on default path and Path from adapter will be ignored
					* Else we will use this path (from Adapter) as our Hybrid backup location
					* 
					* When we add a path here, BEFORE the path we always add a caption, for e.g GoogleDrivePath -> Drive_C_Users_GoogleDrivePath
					* Here we need to build and cut the path for caption, and left a path.
					**/
					try
					{
						// The new hybrid path is normalized before comparison: alternate
						// separators become native ones, doubled slashes are collapsed and the
						// path is filtered. The only thing compared is the base folder of the
						// current `HybridBackupFolder`; this branch never reads a hybrid folder
						// from `XML`.
						string hybridPath = xmlConf.SelectSingleNode ("Settings/HybridPath").InnerText;
						hybridPath = hybridPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
						hybridPath = hybridPath.Replace("//", "/");
						
						// Only the first filtered path is used; an empty result throws, and the
						// catch then clears the hybrid folder.
						List<string> resPath = DataXMLGenerator.GetFilteredPath(hybridPath);

						if (resPath.Count == 0)
							throw new Exception("No path for Hybrid folder: " + hybridPath);
						
						hybridPath = resPath[0];
						
						if( !Platform.IsNixRunning() )
						{
							hybridPath = hybridPath.Replace("//", "/");
							hybridPath = hybridPath.Replace("\\\\", "\\");
						}
						
						string cacheFolder = "";
						if (!string.IsNullOrEmpty(_Configurations.HybridBackupFolder))
						{
							try
							{
								cacheFolder = _Configurations.HybridBackupFolder;
								DirectoryInfo dirParent = Directory.GetParent (cacheFolder);
								dirParent = Directory.GetParent (dirParent.FullName);
								dirParent = Directory.GetParent (dirParent.FullName);
								cacheFolder = dirParent.FullName;
								
								if( !Platform.IsNixRunning() )
								{
									cacheFolder = cacheFolder.Replace("//", "/");
									cacheFolder = cacheFolder.Replace("\\\\", "\\");
								}
							}
							catch ( Exception )
							{
								//ignore it you might be tryed to remove the cach emanully !
							}
						}
						
						// Trailing slashes are trimmed on both sides so that "E:\B\" and "E:\B"
						// compare as equal.
						if (!string.IsNullOrEmpty (cacheFolder)){
							cacheFolder = cacheFolder.TrimEnd(new char[]{'\\', '/'});
						}
						
						if (!string.IsNullOrEmpty (hybridPath)){
							hybridPath = hybridPath.TrimEnd(new char[]{'\\', '/'});
						}
						
						// The comparison ignores case. An equal base leaves the existing hybrid
						// folder untouched; a different base rebuilds it under the new path.
						if ( string.Compare(cacheFolder, hybridPath, true) != 0)
						{
							_Configurations.HybridBackupFolder = hybridPath;
							string HybridFolder = "";
							// When no writable folder can be made, hybrid backup is turned off;
							// `HybridFolder` is then empty, so the folder ends up empty as well.
							if (!BuildHybridPath (_Configurations.HybridBackupFolder, out HybridFolder) || string.IsNullOrEmpty (HybridFolder))
							{
								_Configurations.EnbaleHybridBackup = false;
								_Configurations.HybridBackupFolder = "";
							}
							_Configurations.HybridBackupFolder = HybridFolder;
						}
					}
					catch
					{
						_Configurations.HybridBackupFolder = string.Empty;
					}

					try
					{
						_Configurations.LimitHybridBackupSize = xmlConf.SelectSingleNode ("Settings/HybridHasLimit").InnerText != "0" ? true : false;
					}
					catch
					{
						_Configurations.LimitHybridBackupSize = false;
					}
					
					try
					{
						_Configurations.HybridSizeinGB = Int32.Parse(xmlConf.SelectSingleNode ("Settings/LimitHybridSize").InnerText);
					}
					catch
					{
						_Configurations.HybridSizeinGB = 100;
					}
					

					try
					{
						_Configurations.DelayStartMinutes = Int32.Parse (xmlConf.SelectSingleNode ("Settings/DelayStartMinutes").InnerText);
					}
					catch
					{
						_Configurations.DelayStartMinutes = 5;
					}
					

					try
					{
						_Configurations.EnableRAWProcessing = xmlConf.SelectSingleNode ("Settings/EnableRAWProcessing").InnerText != "0" ? true : false;
					}
					catch
					{
						_Configurations.EnableRAWProcessing = true;
					}

					try
					{
						_Configurations.FullScanInterval = Int32.Parse (xmlConf.SelectSingleNode ("Settings/FullScanInterval").InnerText);
						// Zero or negative intervals are replaced by 1440 minutes.
						if (_Configurations.FullScanInterval <= 0)
							_Configurations.FullScanInterval = 24*60;
					}
					catch
					{
						_Configurations.FullScanInterval = 24*60;
					}
					#endregion

					try
					{
						_Configurations.thumbSizeBytes = UInt64.Parse(xmlConf.SelectSingleNode("Settings/MaxImgSize").InnerText);
						// A size of 0 is replaced by the 41,943,040-byte default, as it is when
						// the node is missing.
						if( _Configurations.thumbSizeBytes == 0 )
							_Configurations.thumbSizeBytes = 40 * 1024 * 1024;
					}
					catch
					{
						_Configurations.thumbSizeBytes = 40 * 1024 * 1024;
					}


					_Configurations.OnlineServiceURL = _Configurations.EnableSSL ? _Configurations.OnlineServiceURL.Replace ("http://", "https://") : _Configurations.OnlineServiceURL.Replace ("https://", "http://");
					_Configurations.ExceptionsLogServiceURL = _Configurations.EnableSSL ? _Configurations.ExceptionsLogServiceURL.Replace ("http://", "https://") : _Configurations.ExceptionsLogServiceURL.Replace ("https://", "http://");
					
					// With a passcode in force, most user actions are allowed, and adding files
					// and sharing follow the context menu setting.
					if( _Configurations.EnablePassCode && !string.IsNullOrEmpty( _Configurations.PassCode ) )
					{
						_Configurations.EnableAddFiles = _Configurations.EnableContextMenu;
						_Configurations.EnableSharing = _Configurations.EnableContextMenu;
						_Configurations.EnableAppExit = true;
						_Configurations.EnablePause = true;
						_Configurations.EnableRemoveFiles = true;
						_Configurations.EnableRunBackupNow = true;
						_Configurations.EnableUninstall = true;
					}

					SaveConfig ();
				}

				// Runs after whichever branch loaded, so a configured cache folder redirects the
				// paths already built by `LoadFeaturesXML`.
				if( !string.IsNullOrEmpty( _Configurations.CacheFolder ) )
				{
					Debug.Print( "Settings-->LoadConfigXML => UpdatePaths from CacheFolder : {0}", _Configurations.CacheFolder  );
					UpdatePaths ();
				}

				Debug.Print( "Settings-->LoadConfigXML ==> return true" );
				return true;
			}
			catch ( Exception ex )
			{
				// The first failure retries once in reset mode, which rebuilds the settings from
				// features defaults. A failure during that retry returns false.
				Debug.Print( "--Exception while in Dalvonia.Settings.LoadConfigXML : {0} ", ex  ); 
				if( !bResetSettings )
					return LoadConfigXML("", false, true );
				
				return false;
			}
			catch
			{
				// This clause catches exceptions that do not derive from `System.Exception`, with
				// the same single retry.
				Debug.Print( "--Native Exception while in Dalvonia.Settings.LoadConfigXML  " ); 
				if( !bResetSettings )
					return LoadConfigXML("", false, true );
				
				return false;
			}
		}
		#endregion

		#region Helpers
		/// <summary>
		/// Deletes the files and then the subfolders, recursively, inside `DirectoryPath` but keeps
		/// the folder itself. An item that cannot be deleted is skipped, and a missing folder does
		/// nothing.
		/// </summary>
		public static void EmptyDirectory( string DirectoryPath )
		{
			if( !Directory.Exists( DirectoryPath ) )
				return;
			
			DirectoryInfo dirInfo = new DirectoryInfo( DirectoryPath );
			
			FileInfo[] files = dirInfo.GetFiles();
			foreach ( FileInfo file in files )
			{
				try
				{
					file.Delete();
				}
				catch ( Exception )
				{
					
				}
			}

			DirectoryInfo[] dirs = dirInfo.GetDirectories();
			foreach ( DirectoryInfo dir in dirs )
			{
				try
				{
					dir.Delete( true );
				}
				catch ( Exception )
				{
					
				}
			}
		
		}
		/// <summary>
		/// Builds newFolder\HybridFolderName\MachineName\UserName and proves it writable by
		/// creating and deleting dummy.txt. If the folder already exists, the first free "(n)"
		/// suffix is used instead. On any failure it creates the `hybridFailedLock` marker in the
		/// job folder and returns false with `HybridFolder` empty.
		/// </summary>
		public static bool BuildHybridPath( string newFolder, out string HybridFolder )
		{
			/*
			 * We try to use the new Folder, else we try to use that folder with Computer name and User name
			 * If the location already exists we add a numeric suffix until we find a free one
			 * If all fail then "return false;"
			 */
			HybridFolder = string.Empty;
			// The failure marker lives in the singleton's job folder, so `LoadFeaturesXML` must
			// have run first.
			string noHybridPath = Path.Combine( GetInstance()._DalvoniaPaths.JobFolder, hybridFailedLock );
			
			newFolder = Path.Combine( newFolder, GetInstance().HybridFolderName );
			newFolder = Path.Combine( newFolder, Environment.MachineName );
			newFolder = Path.Combine( newFolder, Environment.UserName );
			
			if( !Platform.IsNixRunning() )
			{
				newFolder = newFolder.Replace( Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar );
				newFolder = newFolder.Replace( "//", "/" );
			}
			
			// An empty filter result counts as failure, in the same way as an unwritable folder.
			List<string> resPath = DataXMLGenerator.GetFilteredPath( newFolder );
			
			if( resPath.Count == 0 )
			{
				if( !File.Exists( noHybridPath ) )
				{
					File.Create( noHybridPath );
				}
				return false;
			}
			
			newFolder = resPath[0];
			
			
			// A new folder is created and probed; on success the unsuffixed path is returned.
			if( !Directory.Exists( newFolder ) )
			{
				try
				{
					Directory.CreateDirectory( newFolder );
					FileStream test = File.Create( Path.Combine( newFolder, "dummy.txt" ) );
					if( !File.Exists( Path.Combine( newFolder, "dummy.txt" ) ) )
						throw new Exception( "Could not write into specified directory" );
					test.Close();
					File.Delete( Path.Combine( newFolder, "dummy.txt" ) );
				}
				catch ( Exception )
				{
					if( !File.Exists( noHybridPath ) )
					{
						File.Create( noHybridPath );
					}
					
					return false;
				}
				
			}
			else
			{
				int nRetry = 0;
				string tNewFolder = newFolder;
				tNewFolder = tNewFolder.TrimEnd(new char[]{'\\', '/'});
				
				do
				{
					newFolder = tNewFolder + "(" + nRetry.ToString() + ")";
					nRetry++;
				} while( Directory.Exists( newFolder ) );
				

                // Creation errors are ignored here because the write probe below fails anyway when
                // the folder is unusable.
                try
                {
                    Directory.CreateDirectory(newFolder);
                }
                catch (Exception)
                {
                }
				try
				{
					FileStream test = File.Create( Path.Combine( newFolder, "dummy.txt" ) );
					if( !File.Exists( Path.Combine( newFolder, "dummy.txt" ) ) )
						throw new Exception( "Could not write into specified directory" );
					if( test != null )
						test.Close();
					File.Delete( Path.Combine( newFolder, "dummy.txt" ) );
				}
				catch ( Exception )
				{
					if( !File.Exists( noHybridPath ) )
					{
						File.Create( noHybridPath );
					}
					
					return false;
				}
			}
			
			// `HybridFolder` is set only on success, so callers can also test it for emptiness.
			HybridFolder = newFolder;
			return true;
		}
		
		/// <summary>
		/// Reads onlinesetup.xml beside the entry assembly (or this assembly when there is none)
		/// into `_OnlineSetup`; a missing or malformed file returns false and keeps the previous
		/// map.
		/// </summary>
		public bool LoadOnlineSetupXML()
		{
			try
			{
				string strSettingsXml = Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);
				Debug.Print( "Loading onlinesetup.xml from ==> {0}", strSettingsXml  );
				XmlDocument xmlsFeatures = new XmlDocument();
				xmlsFeatures.Load (strSettingsXml + OSSepChar + "onlinesetup.xml");
				
				string strFeatureString = xmlsFeatures.OuterXml;
				
				Dictionary<string, object> ParsedXML = new Dictionary<string, object>();
				XmlDocument lastLoadedOnline = new XmlDocument();

				lastLoadedOnline.LoadXml(strFeatureString);

				// Only the root element is processed; its direct children become the keys.
				XmlNodeList featuregrouplist = lastLoadedOnline.SelectNodes("/root");
				foreach (XmlNode node in featuregrouplist)
				{
					ParseSubOnlineSetupXML(node.OuterXml, ref ParsedXML);
				}

				_OnlineSetup = ParsedXML;

				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Copies server and transfer limits from features and the credentials from the arguments
		/// into `_OnlineSettings`. `serverURL` is not read. Returns false on the first failure, and
		/// fields set before it keep their new values.
		/// </summary>
		public bool LoadOnlineSettings(string email, string password, string machineGUID, string machineName, string systemAccount, string encryptionPassword, string serverURL = "" )
		{
			try 
			{
				_OnlineSettings.ClientName = (string)GetValue("AppConfig:ClientName", SettingsType.FeaturesSetting);
				
				//override the server url if branding says so
				if( _brandingVars.IsBranded && !string.IsNullOrEmpty( _brandingVars.ResellerServiceURL )  )
				{
					_OnlineSettings.ServerURL = _brandingVars.ResellerServiceURL;
				}
				else
				{
					_OnlineSettings.ServerURL = (string)GetValue("AppConfig:ServerPageName", SettingsType.FeaturesSetting);
				}
									
				_OnlineSettings.SignupServerURL = (string)GetValue("AppConfig:SignupServerPageName", SettingsType.FeaturesSetting);
				// The numeric keys are required: a missing one gives "", the parse throws and the
				// method returns false.
				_OnlineSettings.BufferSize = Int32.Parse (GetValue("AppConfig:BufferSize", SettingsType.FeaturesSetting).ToString());
				_OnlineSettings.ChunkSize = long.Parse (GetValue("AppConfig:ChunkSize", SettingsType.FeaturesSetting).ToString());
				_OnlineSettings.LogEnabled = bool.Parse (GetValue("AppConfig:LogEnabled", SettingsType.FeaturesSetting).ToString());
				_OnlineSettings.LogLevel = Int32.Parse (GetValue("AppConfig:LogLevel", SettingsType.FeaturesSetting).ToString());
				_OnlineSettings.LogPath = (string)GetValue("AppConfig:LogPath", SettingsType.FeaturesSetting);
				_OnlineSettings.LongPathFolder = (string)GetValue("AppConfig:LongPathFolder", SettingsType.FeaturesSetting);
				_OnlineSettings.MaxDownloadedFilesPerGroup = Convert.ToInt32 (GetValue("AppConfig:MaxFileDownloadPerGroup", SettingsType.FeaturesSetting).ToString());
				_OnlineSettings.MaxDownloadFileSize = Convert.ToInt64 (GetValue("AppConfig:DownloadMaxSize", SettingsType.FeaturesSetting).ToString());
				_OnlineSettings.MaxNameLength = Convert.ToInt32 (GetValue("AppConfig:MaxNameLength", SettingsType.FeaturesSetting).ToString());
				_OnlineSettings.MaxSpeed = Convert.ToInt64 (GetValue("AppConfig:MaxSpeed", SettingsType.FeaturesSetting).ToString());
				_OnlineSettings.MaxTransfer = Convert.ToInt32 (GetValue("AppConfig:MaxTransfer", SettingsType.FeaturesSetting).ToString());
				_OnlineSettings.MaxUploadedFilesPerGroup = Convert.ToInt32 (GetValue("AppConfig:MaxFileUploadPerGroup", SettingsType.FeaturesSetting).ToString());
				_OnlineSettings.MaxUploadFileSize = Convert.ToInt64 (GetValue("AppConfig:UploadMaxSize", SettingsType.FeaturesSetting).ToString());
				_OnlineSettings.MergeFolder = (string)GetValue("AppConfig:MergeFolder", SettingsType.FeaturesSetting);
				_OnlineSettings.MinUpdateRate = Convert.ToInt32 (GetValue("AppConfig:MinUpdateRate", SettingsType.FeaturesSetting).ToString());
				_OnlineSettings.TempDir = (string)GetValue("AppConfig:TempDir", SettingsType.FeaturesSetting);
				_OnlineSettings.Throttle = Convert.ToBoolean (GetValue("AppConfig:Throttle", SettingsType.FeaturesSetting).ToString());

				try
				{

					// Intelligent archive is on only for the value 1; a missing or non-numeric
					// value turns it off.
					_OnlineSettings.IsIntelligentArchive = int.Parse (GetValue("AppConfig:IntelligentArchive", SettingsType.FeaturesSetting).ToString()) == 1;
					Console.WriteLine ("LoadOnlineSettings  _OnlineSettings.IsIntelligentArchive : {0}", _OnlineSettings.IsIntelligentArchive);
					
				}
				catch ( Exception e )
				{
					Console.WriteLine ("-- Exception while getting IsIntellegentArch : {0}", e);
					_OnlineSettings.IsIntelligentArchive = false;
				}

				_OnlineSettings.Email = email;
				_OnlineSettings.Password = password;
				_OnlineSettings.MachineGUID = machineGUID;
				_OnlineSettings.MachineName = machineName;
				_OnlineSettings.SystemAccount = systemAccount;
				Debug.Print( "Setting.LoadOnlineSettings ==> for Email {0} --> _OnlineSettings.Email {1}", email, _OnlineSettings.Email  );
				
				// An empty encryption password clears both the password and its hash to null.
				if (!string.IsNullOrEmpty (encryptionPassword))
				{
					_OnlineSettings.EncryptionPassword = encryptionPassword;
					_OnlineSettings.HashedEncryptionPassword = GetSHA (encryptionPassword);
				}
				else
				{
					_OnlineSettings.EncryptionPassword = null;
					_OnlineSettings.HashedEncryptionPassword = null;
				}
				
				return true;
			}
			catch ( Exception ex )
			{
				Console.WriteLine ( "--- Exception in Settings.LoadOnlineSettings ==> {0}", ex );
				return false;
			}
		}

		/// <summary>
		/// Returns the full path of SmartSelection.xml in the base directory, or "" when that file
		/// is absent.
		/// </summary>
		public string GetSmartSelectionRootPath()
		{
			string strSettingsPath = AppDomain.CurrentDomain.BaseDirectory;
			if( File.Exists( strSettingsPath + OSSepChar + "SmartSelection.xml" ) )
				return strSettingsPath + OSSepChar + "SmartSelection.xml";

			return string.Empty;

		}
		
		/// <summary>
		/// Adds each child element of the given node to `ParsedXML` under its element name with its
		/// inner text as value; a repeated element name makes `Add` throw.
		/// </summary>
		void ParseSubOnlineSetupXML(string XML, ref Dictionary<string, object> ParsedXML)
		{
			string sOptionName = string.Empty;
			
			XmlDocument lastLoadedOnline = new XmlDocument();
			lastLoadedOnline.LoadXml(XML);
			
			XmlNode selectedNode = lastLoadedOnline.FirstChild;
			if (selectedNode.Attributes["name"] != null)
			{
				sOptionName = selectedNode.Attributes["name"].Value;
			}

			XmlNodeList featuregrouplist = lastLoadedOnline.SelectNodes(selectedNode.Name + "/*");

			foreach (XmlNode node in featuregrouplist)
			{
				ParsedXML.Add(node.Name, node.InnerText);
			}
		}

		/// <summary>
		/// Turns one Option element into "OptionName:ChildName" → value entries, taken from each
		/// child's name and value attributes. For example, &lt;Option name="AppConfig"&gt;&lt;X
		/// name="TrayName" value="T"/&gt;&lt;/Option&gt; adds "AppConfig:TrayName" → "T".
		/// </summary>
		void ParseSubXML(string XML, ref Dictionary<string, object> ParsedXML)
		{

			string sOptionName = string.Empty;
			
			XmlDocument lastLoadedOnline = new XmlDocument();
			lastLoadedOnline.LoadXml(XML);
			
			XmlNode selectedNode = lastLoadedOnline.FirstChild;
			
			if (selectedNode.Attributes["name"] != null)
			{
				sOptionName = selectedNode.Attributes["name"].Value;
			}
			
			XmlNodeList featuregrouplist = lastLoadedOnline.SelectNodes(selectedNode.Name + "/*");

			foreach (XmlNode node in featuregrouplist)
			{
				// A child without a name or value attribute throws `NullReferenceException`, and a
				// repeated key makes `Add` throw; either fails the whole features load.
				ParsedXML.Add(sOptionName + ":" + node.Attributes["name"].Value, node.Attributes["value"].Value);
			}
		}




		/// <summary>
		/// Joins the user's list with `AppConfig:InternalVssExtensions`, strips '*' and spaces,
		/// lowercases and splits on ';' with empty parts dropped. For example, "*.mdb; *.PST" with
		/// ".vmdk" gives [".mdb", ".pst", ".vmdk"].
		/// </summary>
		public List<string> GetForcedVSSExts ()
		{			
			string strOuput = this._Configurations.ForcedVssExt;
			
			try
			{
				string InternalValue = (string)GetValue ("AppConfig:InternalVssExtensions", SettingsType.FeaturesSetting);
				// A ';' is added only when the user's list does not already end with one; a
				// missing internal value adds just ";", which the split then discards.
				strOuput += strOuput.EndsWith(";") ? InternalValue : ";" + InternalValue;
			}
			catch ( Exception )
			{
				;
			}

			strOuput = strOuput.Replace( "*", "" ).ToLower();
			strOuput = strOuput.Replace( " ", "" ).ToLower();
			
			string[] strSplits = strOuput.Split( new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries );
			List<string> outList = new List<string>(strSplits);
			return outList;
		}


		/// <summary>
		/// On Mac the list is always empty. Elsewhere `BlockLevelExt` is split like the VSS list,
		/// but case is kept, and a null value falls back to the single entry ".pst".
		/// </summary>
		public List<string> GetForcedBlockLevelExts ()
		{
			if( this._Configurations.BlockLevelExt != null )
			{
				//override block by extesions for mac , 6.3.0
				if( Platform.IsMacRunning() )
				{
					return new List<string>();
				}
				else
				{
					string strOuput = this._Configurations.BlockLevelExt;
					strOuput = strOuput.Replace( "*", "" );
					strOuput = strOuput.Replace( " ", "" );
					string[] strSplits = strOuput.Split( new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries );
					List<string> outList = new List<string>(strSplits);
					return outList;
					
				}
			}
			else
			{
				//force pst exception for mac, 6.3.0
				return (Platform.IsMacRunning()) ? new List<string>() : new List<string>() { ".pst" };
			}
		}



		/// <summary>
		/// Does not load anything: it only reports whether at least one of the six no-compression
		/// or force-compression lists is non-empty.
		/// </summary>
		public bool LoadNonCompressionExtensions()
		{
			if( string.IsNullOrEmpty( _Configurations.NonCompArchives ) &&
			   string.IsNullOrEmpty( _Configurations.NonCompAudio ) &&
			   string.IsNullOrEmpty( _Configurations.NonCompDocuments ) &&
			   string.IsNullOrEmpty( _Configurations.NonCompImages ) &&
			   string.IsNullOrEmpty( _Configurations.NonCompVideo ) &&
			   string.IsNullOrEmpty( _Configurations.ForceCompressFiles ) )
			{
				return false;
			}
			
			return true;
		}

		public void ReloadConfig( string Key )
		{
		}

		/// <summary>
		/// Reads `ForceCaps:CAP1`, `CAP2`, … from features, each as "key|value", into a dictionary
		/// ordered by `DescendCompare`. It stops at the first missing entry, because `GetValue`
		/// returns "" for it.
		/// </summary>
		public SortedDictionary<ulong, ulong> LoadDefaultForceCaps()
		{
			SortedDictionary<ulong, ulong> ForcedCaps = new SortedDictionary<ulong, ulong>(new DescendCompare());
			
			int iterator = 1;
			string tmpForceCap;
			do
			{
				tmpForceCap = (string)GetValue(string.Format("ForceCaps:CAP{0}", iterator), SettingsType.FeaturesSetting);
				if (tmpForceCap.Length > 0)
				{
					try
					{
						// For example, "1024|512" stores key 1024 with value 512. A malformed
						// entry is skipped, a repeated key overwrites the earlier value, and the
						// counter still moves on.
						string[] tmpCAP = tmpForceCap.Split(new char[]{'|'}, StringSplitOptions.RemoveEmptyEntries);
						ulong tmpKey = Convert.ToUInt64(tmpCAP[0]);
						ulong tmpValue = Convert.ToUInt64(tmpCAP[1]);
						
						ForcedCaps[tmpKey] = tmpValue;
					}
					catch (Exception){
					}

					iterator++;
				}
			} while (tmpForceCap.Length > 0);
			
			return ForcedCaps;
		}



		/// <summary>
		/// Decides the storage kind when one pool is empty. A cold request on an account with no
		/// cold space but some instant space becomes instant (false). An instant request on an
		/// account with no instant space but some cold space becomes cold (true). Every other
		/// request is returned unchanged.
		/// </summary>
		public static bool ValidateColdStorageitem(bool bIsColdStorage)
		{
			if (bIsColdStorage)
			{
				if (Settings.GetInstance()._OnlineSettings.TotalColdStorageAccount == 0)
				{
					if (Settings.GetInstance()._OnlineSettings.TotalSpaceAccount != 0)
					{
						return false;
					}
				}
			}
			else
			{
				if (Settings.GetInstance()._OnlineSettings.TotalSpaceAccount == 0)
				{
					if (Settings.GetInstance()._OnlineSettings.TotalColdStorageAccount != 0)
					{
						return true;
					}
				}
			}
			return bIsColdStorage;
		}

		/// <summary>
		/// Loads account flags, quotas and forced caps from the user info file, decrypting it with
		/// `_MK` and falling back to plain XML. Most fields keep their current value when their
		/// node is missing or bad. With no file, only the forced caps are reset to the features
		/// defaults.
		/// </summary>
		public void LoadUserInfo()
		{
			lock( _userInfoLock )
			{
				if (File.Exists(_DalvoniaPaths.UserInfoPath))
				{
					XmlDocument userInfoXmlDoc = new XmlDocument();
					
					try
					{
						//xpath reading section
						try
						{
							string strTempInput = string.Empty;
							// The same thread already holds `_userInfoLock`, and C# locks are
							// reentrant, so this inner lock does not block.
							lock( _userInfoLock )
							{
								LoadSecureFile( _DalvoniaPaths.UserInfoPath, _MK, ref strTempInput );
							}
							if( string.IsNullOrEmpty( strTempInput ) )
							{
								throw new Exception( "Failed to load temp credential file" );
							}
							
							userInfoXmlDoc.LoadXml( strTempInput ); 
						}
						catch ( Exception )
						{
							// Any decryption failure falls back to reading the file as plain XML;
							// if that fails too, the outer catch only prints the error.
							userInfoXmlDoc.Load( _DalvoniaPaths.UserInfoPath );
						}
						
						try
						{
							_OnlineSettings.IsAdmin = userInfoXmlDoc.SelectSingleNode ("UserInfo/IsAdmin").InnerText != "0" ? true : false;	
						}
						catch
						{
							;
						}

						try
						{
							_OnlineSettings.AllowNonLocalDrivesBackup = userInfoXmlDoc.SelectSingleNode ("UserInfo/AllowNonLocalDrives").InnerText != "0" ? true : false;	
						}
						catch
						{
							// A missing node falls back to features, where only the text "1"
							// allows non-local drives.
							string strAllowNonLocal = (string)GetValue("AppConfig:AllowNonLocalDrivesBackup", SettingsType.FeaturesSetting);
							_OnlineSettings.AllowNonLocalDrivesBackup = !string.IsNullOrEmpty( strAllowNonLocal ) && strAllowNonLocal == "1" ? true : false;
						}
						
						
						try
						{
							_OnlineSettings.AllowCustomEncryption = userInfoXmlDoc.SelectSingleNode("UserInfo/AllowCustomEncryption").InnerText != "0" ? true : false;
						}
						catch
						{
							string allowEnc = (string)GetValue("AppConfig:AllowCustomEncryption", SettingsType.FeaturesSetting);
							// The reverse default: a missing features value, or "1", allows custom
							// encryption.
							_OnlineSettings.AllowCustomEncryption = string.IsNullOrEmpty( allowEnc ) || allowEnc == "1" ? true : false;
						}

						XmlNode xNode = userInfoXmlDoc.SelectSingleNode ("UserInfo/RegEndDate");
						try
						{
							// A missing node means no registration end date, `DateTime.MaxValue`.
							_OnlineSettings.registrationEndDate = xNode != null ? DateTime.FromFileTimeUtc (Convert.ToInt64 (xNode.InnerText)) : DateTime.MaxValue;
						}
						catch(Exception)
						{
							_OnlineSettings.registrationEndDate = DateTime.MaxValue;
						}

						try
						{
							_OnlineSettings.IsTrial = userInfoXmlDoc.SelectSingleNode ("UserInfo/IsTrial").InnerText != "0" ? true : false;	
						}
						catch
						{
							_OnlineSettings.IsTrial = false;
						}

						try
						{
							_OnlineSettings.IsFreeAccount = userInfoXmlDoc.SelectSingleNode ("UserInfo/IsFreeAccount").InnerText != "0" ? true : false;	
						}
						catch ( Exception e )
						{
							_OnlineSettings.IsFreeAccount = false;
							Debug.Print ("\n\n---- Dalvonia.Settings.LoadUserInfo  : EXCEPTION While parsing IsFreeAccount (UserInfo/IsFreeAccount): {0}", e);
						}

						try
						{
							_OnlineSettings.IsPremiumAccount = userInfoXmlDoc.SelectSingleNode ("UserInfo/IsPremium").InnerText != "0" ? true : false;	
						}
						catch ( Exception e )
						{
							_OnlineSettings.IsPremiumAccount = false;
							Debug.Print ("\n\n---- Dalvonia.Settings.LoadUserInfo  : EXCEPTION While parsing IsPremimAccount (UserInfo/IsPremium): {0}", e);
						}

						try
						{
							_OnlineSettings.IsColdStorageShown = userInfoXmlDoc.SelectSingleNode ("UserInfo/IsColdStorageShown").InnerText != "0" ? true : false;	
						}
						catch
						{
							_OnlineSettings.IsColdStorageShown = false;
						}
						
						
						try
						{
							// Quota fields have empty catches, so a missing or bad node keeps the
							// value already in memory.
							_OnlineSettings.TotalColdStorageUser = Convert.ToUInt64 (userInfoXmlDoc.SelectSingleNode ("UserInfo/TotalColdStorageUser").InnerText);
						}
						catch
						{
						}
						
						try
						{
							_OnlineSettings.UsedColdStorageUser = Convert.ToUInt64 (userInfoXmlDoc.SelectSingleNode ("UserInfo/UsedColdStorageUser").InnerText);
						}
						catch
						{
						}
						
						
						try
						{
							_OnlineSettings.TotalColdStorageAccount = Convert.ToUInt64 (userInfoXmlDoc.SelectSingleNode ("UserInfo/TotalColdStorageAccount").InnerText);
							Debug.Print( "Dalvonia.Settings.LoadUserInfo ==> Parsing total cold storage account gave : {0}", _OnlineSettings.TotalColdStorageAccount  );
						}
						catch(Exception ex)
						{
							Debug.Print( "--- Dalvonia.Settings.LoadUserInfo ==> exception while Parsing total cold storage account gave : {0}", ex  );
						}
						
						try
						{
							_OnlineSettings.UsedColdStorageAccount = Convert.ToUInt64 (userInfoXmlDoc.SelectSingleNode ("UserInfo/UsedColdStorageAccount").InnerText);
						}
						catch
						{
						}
						
						
						try
						{
							_OnlineSettings.TotalColdStorageMachine = Convert.ToUInt64 (userInfoXmlDoc.SelectSingleNode ("UserInfo/TotalColdStorageMachine").InnerText);
						}
						catch
						{
						}
						
						try
						{
							_OnlineSettings.UsedColdStorageMachine = Convert.ToUInt64 (userInfoXmlDoc.SelectSingleNode ("UserInfo/UsedColdStorageMachine").InnerText);
						}
						catch
						{
						}
						
						try
						{
							_OnlineSettings.TotalSpaceAccount = Convert.ToUInt64 (userInfoXmlDoc.SelectSingleNode ("UserInfo/TotalSpaceAccount").InnerText);
							Debug.Print ("_OnlineSettings.TotalSpaceAccount read with value :{0}\n\n", _OnlineSettings.TotalSpaceAccount);
						}
						catch(Exception e)
						{
							Debug.Print ("\n\n--- Exception While reading _OnlineSettings.TotalSpaceAccount in LoadUserInfo:\n{0}\n\n", e);
						}
						
						try
						{
							_OnlineSettings.TotalSpaceUser = Convert.ToUInt64 (userInfoXmlDoc.SelectSingleNode ("UserInfo/TotalSpaceUser").InnerText);
						}
						catch
						{
						}
						
						try
						{
							_OnlineSettings.UsedSpaceAccount = Convert.ToUInt64 (userInfoXmlDoc.SelectSingleNode ("UserInfo/UsedSpaceAccount").InnerText);
						}
						catch
						{
						}
						
						try
						{
							_OnlineSettings.UsedSpaceMachine = Convert.ToUInt64 (userInfoXmlDoc.SelectSingleNode ("UserInfo/UsedSpaceMachine").InnerText);
						}
						catch
						{
						}
						
						try
						{
							_OnlineSettings.TotalSpaceMachine = Convert.ToUInt64 (userInfoXmlDoc.SelectSingleNode ("UserInfo/TotalSpaceMachine").InnerText);
						}
						catch
						{
						}
						
						try
						{
							_OnlineSettings.UsedSpaceUser = Convert.ToUInt64 (userInfoXmlDoc.SelectSingleNode ("UserInfo/UsedSpaceUser").InnerText);
						}
						catch
						{
						}

						try
						{
							_OnlineSettings.planType = (OnlineSettings.PlanType) Convert.ToInt32 (userInfoXmlDoc.SelectSingleNode ("UserInfo/PlanType").InnerText);
						}
						catch ( Exception )
						{
							//do nothing
						}

						try
						{
							// OCR is taken from the file only when features enable intelligent
							// archive with the value 1; any failure disables it.
							if ( Int32.Parse (GetValue ("AppConfig:IntelligentArchive", SettingsType.FeaturesSetting).ToString ()) == 1 )
								_OnlineSettings.IsOCREnabled = (userInfoXmlDoc.SelectSingleNode ("UserInfo/OCR").InnerText == "1");
							else 
							{
								_OnlineSettings.IsOCREnabled = false;
							}
						}
						catch ( Exception )
						{
							_OnlineSettings.IsOCREnabled = false;	
						}

						try
						{
							XmlNode xnodeForceCap = userInfoXmlDoc.SelectSingleNode ("UserInfo/ForceCaps");
							if( xnodeForceCap != null )
							{
								// Locks the caps dictionary itself so that `SaveUserInfo` never
								// enumerates it while it is being filled.
								lock (_OnlineSettings.ForcedCaps)
								{
									int iterator = 1;
									XmlNode tmpForceCap;
									do
									{
										tmpForceCap = userInfoXmlDoc.SelectSingleNode(string.Format("UserInfo/ForceCaps/CAP{0}", iterator));
										if (tmpForceCap != null)
										{
											try
											{
												if (!string.IsNullOrEmpty (tmpForceCap.InnerText))
												{
													string[] tmpCAP = tmpForceCap.InnerText.Split(new char[]{'|'}, StringSplitOptions.RemoveEmptyEntries);
													ulong tmpKey = Convert.ToUInt64(tmpCAP[0]);
													ulong tmpValue = Convert.ToUInt64(tmpCAP[1]);
													
													// Entries from the file are merged into the existing
													// dictionary without clearing it, so keys that are
													// absent from the file remain.
													_OnlineSettings.ForcedCaps[tmpKey] = tmpValue;
												}
											}
											catch (Exception){
											}

											iterator++;
										}
									} while (tmpForceCap != null);
								}
							}
							else
							{
								// With no ForceCaps node, the dictionary object is replaced by a
								// fresh one built from the features defaults.
								_OnlineSettings.ForcedCaps = LoadDefaultForceCaps();
							}
						}
						catch (Exception)
						{
						}
					}
					catch (Exception ex)
					{
						Debug.Print ("\n\n--- Exception While in LoadUserInfo:\n{0}\n\n", ex);
					}
				}
				else
				{
					try
					{
						_OnlineSettings.ForcedCaps = LoadDefaultForceCaps();
					}
					catch (Exception)
					{
					}
				}
			}
		}



		public void SaveUserInfo()
		{
			lock( _userInfoLock )
			{
				//There is no assurance that the product is going to recover from this. Totals needs to have something AND they are totals
				//or it will get in a bind.
				if( _OnlineSettings.TotalColdStorageAccount <= 0 && _OnlineSettings.TotalSpaceAccount == 0 )
				{
					Console.WriteLine ("SaveUserInfo ... TCSA = {0} , TSA ={1} , Don't save.", _OnlineSettings.TotalColdStorageAccount, _OnlineSettings.TotalSpaceAccount);
					// Refuses to write a file with both totals at zero; the flag tells other code
					// that fresh user info is needed.
					_OnlineSettings.IsNeedUserInfo = true;
					return;
				}
				
				
				XmlDocument userInfoXmlDoc = new XmlDocument();
				XmlNode rootNode = userInfoXmlDoc.CreateElement("UserInfo");
				
				XmlElement st = userInfoXmlDoc.CreateElement ("IsAdmin");
				st.InnerText = _OnlineSettings.IsAdmin ? "1" : "0";
				rootNode.AppendChild (st);

				st = userInfoXmlDoc.CreateElement ("AllowNonLocalDrives");
				st.InnerText = _OnlineSettings.AllowNonLocalDrivesBackup ? "1" : "0";
				rootNode.AppendChild (st);
				
				st = userInfoXmlDoc.CreateElement("AllowCustomEncryption");
				st.InnerText = _OnlineSettings.AllowCustomEncryption ? "1" : "0";
				rootNode.AppendChild(st);
				
				st = userInfoXmlDoc.CreateElement("PlanType");
				st.InnerText = ((int)_OnlineSettings.planType).ToString();
				rootNode.AppendChild(st);

				XmlElement transferElement = userInfoXmlDoc.CreateElement ("IsTrial");
				transferElement.InnerText = _OnlineSettings.IsTrial ? "1" : "0";
				rootNode.AppendChild (transferElement);
				
				transferElement = userInfoXmlDoc.CreateElement("RegEndDate");
				// `registrationEndDate` is saved as a UTC file time; the `MaxValue` default that
				// `LoadUserInfo` uses for a missing node converts without error.
				transferElement.InnerText = _OnlineSettings.registrationEndDate.ToFileTimeUtc().ToString();
				rootNode.AppendChild(transferElement);

				transferElement = userInfoXmlDoc.CreateElement ("IsFreeAccount");
				transferElement.InnerText = _OnlineSettings.IsFreeAccount ? "1" : "0";
				rootNode.AppendChild (transferElement);

				transferElement = userInfoXmlDoc.CreateElement ("IsPremium");
				transferElement.InnerText = _OnlineSettings.IsPremiumAccount ? "1" : "0";
				rootNode.AppendChild (transferElement);


				transferElement = userInfoXmlDoc.CreateElement ("IsColdStorageShown");
				transferElement.InnerText = _OnlineSettings.IsColdStorageShown ? "1" : "0";
				rootNode.AppendChild (transferElement);

				transferElement = userInfoXmlDoc.CreateElement ("TotalColdStorageMachine");
				transferElement.InnerText = _OnlineSettings.TotalColdStorageMachine.ToString ();
				rootNode.AppendChild (transferElement);

				transferElement = userInfoXmlDoc.CreateElement ("UsedColdStorageMachine");
				transferElement.InnerText = _OnlineSettings.UsedColdStorageMachine.ToString ();
				rootNode.AppendChild (transferElement);

				transferElement = userInfoXmlDoc.CreateElement ("TotalColdStorageUser");
				transferElement.InnerText = _OnlineSettings.TotalColdStorageUser.ToString ();
				rootNode.AppendChild (transferElement);

				transferElement = userInfoXmlDoc.CreateElement ("UsedColdStorageUser");
				transferElement.InnerText = _OnlineSettings.UsedColdStorageUser.ToString ();
				rootNode.AppendChild (transferElement);


				transferElement = userInfoXmlDoc.CreateElement ("TotalColdStorageAccount");
				transferElement.InnerText = _OnlineSettings.TotalColdStorageAccount.ToString ();
				rootNode.AppendChild (transferElement);

				transferElement = userInfoXmlDoc.CreateElement ("UsedColdStorageAccount");
				transferElement.InnerText = _OnlineSettings.UsedColdStorageAccount.ToString ();
				rootNode.AppendChild (transferElement);

				transferElement = userInfoXmlDoc.CreateElement ("TotalSpaceMachine");
				transferElement.InnerText = _OnlineSettings.TotalSpaceMachine.ToString ();
				rootNode.AppendChild (transferElement);

				transferElement = userInfoXmlDoc.CreateElement ("UsedSpaceMachine");
				transferElement.InnerText = _OnlineSettings.UsedSpaceMachine.ToString ();
				rootNode.AppendChild (transferElement);

				transferElement = userInfoXmlDoc.CreateElement ("TotalSpaceUser");
				transferElement.InnerText = _OnlineSettings.TotalSpaceUser.ToString ();
				rootNode.AppendChild (transferElement);

				transferElement = userInfoXmlDoc.CreateElement ("UsedSpaceUser");
				transferElement.InnerText = _OnlineSettings.UsedSpaceUser.ToString ();
				rootNode.AppendChild (transferElement);

				transferElement = userInfoXmlDoc.CreateElement ("TotalSpaceAccount");
				transferElement.InnerText = _OnlineSettings.TotalSpaceAccount.ToString ();
				rootNode.AppendChild (transferElement);

				transferElement = userInfoXmlDoc.CreateElement ("UsedSpaceAccount");
				transferElement.InnerText = _OnlineSettings.UsedSpaceAccount.ToString ();
				rootNode.AppendChild (transferElement);
				
				transferElement = userInfoXmlDoc.CreateElement("OCR");
				transferElement.InnerText = _OnlineSettings.IsOCREnabled ? "1" : "0";
				rootNode.AppendChild(transferElement);
				
				
				lock (_OnlineSettings.ForcedCaps)
				{
					XmlNode tmpForceCaps = userInfoXmlDoc.CreateElement ("ForceCaps");
					
					int iterator = 1;
					foreach (KeyValuePair<ulong, ulong> cap in _OnlineSettings.ForcedCaps)
					{
						// Caps are numbered from CAP1 in the dictionary's current order, so
						// `LoadUserInfo` and `LoadDefaultForceCaps`, which stop at the first gap,
						// read them all back.
						XmlElement tmpCap = userInfoXmlDoc.CreateElement(string.Format("CAP{0}", iterator));
						string value = string.Format("{0}|{1}", cap.Key, cap.Value);
						tmpCap.InnerText = value;
						tmpForceCaps.AppendChild(tmpCap);
						iterator++;
					}

					rootNode.AppendChild (tmpForceCaps);
				}
				
				userInfoXmlDoc.AppendChild (rootNode);
				// The `SaveSecureFile` result is ignored; a failed write leaves the earlier file,
				// or none.
				SaveSecureFile (_DalvoniaPaths.UserInfoPath, _MK, userInfoXmlDoc.InnerXml);
			}
		}



		/// <summary>
		/// Serializes every `_Configurations` field to `Config.xml` with the same element names
		/// that the first branch of `LoadConfigXML` reads. Booleans are written as "1" or "0" and
		/// dates as UTC file times. Any exception is rethrown wrapped, so callers see failures
		/// while building the document, but `SaveXml` swallows errors from the disk write itself.
		/// </summary>
		public void SaveConfig ()
		{			
			
			try
			{
				Debug.Print( "Settings.SaveConfig . Start Creating Config XML." );
				XmlDocument configXmlDoc = new XmlDocument ();
				XmlNode rootNode = configXmlDoc.CreateElement ("Config");

				XmlElement st = configXmlDoc.CreateElement ("Compression");
				st.InnerText = this._Configurations.Compression ? "1" : "0";
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("GameMode");
				st.InnerText = this._Configurations.Gamemode ? "1" : "0";
				rootNode.AppendChild (st);
				
				st = configXmlDoc.CreateElement("EnableSSL");
				st.InnerText = this._Configurations.EnableSSL ? "1" : "0";
				rootNode.AppendChild(st);

				st = configXmlDoc.CreateElement("ShowExitMessage");
				st.InnerText = this._Configurations.ShowExitMessage ? "1" : "0";
				rootNode.AppendChild(st);

				st = configXmlDoc.CreateElement("ShowBackgroundRunInfoBalloon");
				st.InnerText = this._Configurations.ShowBackgroundRunInfoBalloon ? "1" : "0";
				rootNode.AppendChild(st);

				st = configXmlDoc.CreateElement("EnableMultiThreadedUpload");
				st.InnerText = this._Configurations.EnableMultiThreadedUpload ? "1" : "0";
				rootNode.AppendChild(st);

				st = configXmlDoc.CreateElement("EnbaleHybridBackup");
				st.InnerText = this._Configurations.EnbaleHybridBackup ? "1" : "0";
				rootNode.AppendChild(st);

				st = configXmlDoc.CreateElement("EnableHybridFilters");
				st.InnerText = this._Configurations.EnableHybridFilters ? "1" : "0";
				rootNode.AppendChild(st);

				st = configXmlDoc.CreateElement("LimitHybridBackupSize");
				st.InnerText = this._Configurations.LimitHybridBackupSize ? "1" : "0";
				rootNode.AppendChild(st);

				// Written with empty text; `LoadConfigXML` does not read it.
				st = configXmlDoc.CreateElement("CDPMode");
				st.InnerText = "";
				rootNode.AppendChild(st);			
				
				st = configXmlDoc.CreateElement ("AllowPause");
				st.InnerText = this._Configurations.EnablePause ? "1" : "0";
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("AllowAppExit");
				st.InnerText = this._Configurations.EnableAppExit ? "1" : "0";
				rootNode.AppendChild (st);
				
				st = configXmlDoc.CreateElement("EnableLog");
				st.InnerText = this._Configurations.EnableLog ? "1" : "0";
				rootNode.AppendChild(st);
				
				st = configXmlDoc.CreateElement("EnableAutoExclude");
				st.InnerText = this._Configurations.EnableAutoExclude ? "1" : "0";
				rootNode.AppendChild(st);

				st = configXmlDoc.CreateElement("EnableStream");
				st.InnerText = this._Configurations.EnableStream ? "1" : "0";
				rootNode.AppendChild(st);

				st = configXmlDoc.CreateElement("EnableColdStorage");
				st.InnerText = this._Configurations.EnableColdStorage ? "1" : "0";
				rootNode.AppendChild(st);

				st = configXmlDoc.CreateElement("StorageType");
				st.InnerText = this._Configurations.StorageType.ToString();
				rootNode.AppendChild(st);

				st = configXmlDoc.CreateElement ("AllowHiddenFiles");
				st.InnerText = this._Configurations.AllowHiddenFiles ? "1" : "0";
				rootNode.AppendChild (st);
				
				st = configXmlDoc.CreateElement("ShowHiddenFiles");
				st.InnerText = this._Configurations.ShowHiddenFiles ? "1" : "0";
				rootNode.AppendChild(st);

				st = configXmlDoc.CreateElement ("AllowBackupMarkers");
				st.InnerText = this._Configurations.AllowBackupMarkers ? "1" : "0";
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("AllowBatteryMode");
				st.InnerText = this._Configurations.AllowBatteryMode ? "1" : "0";
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("EnableContextMenu");
				st.InnerText = this._Configurations.EnableContextMenu ? "1" : "0";
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("EnableCMInclude");
				st.InnerText = this._Configurations.EnableAddFiles ? "1" : "0";
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("EnableCMExclude");
				st.InnerText = this._Configurations.EnableRemoveFiles ? "1" : "0";
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("RunBackupNow");
				st.InnerText = this._Configurations.EnableRunBackupNow ? "1" : "0";
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("BlockLevelExt");
				// `ToString()` on a null `BlockLevelExt` or `ForcedVssExt` throws, so both must be
				// non-null before saving.
				st.InnerText = this._Configurations.BlockLevelExt.ToString ();
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("ForcedVssExt");
				st.InnerText = this._Configurations.ForcedVssExt.ToString ();
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("ServicePageName");
				st.InnerText = this._Configurations.OnlineServiceURL;
				rootNode.AppendChild (st);
				
				st = configXmlDoc.CreateElement ("ExceptionsLogServiceURL");
				st.InnerText = this._Configurations.ExceptionsLogServiceURL;
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("CacheFolder");
				st.InnerText = this._Configurations.CacheFolder;
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("HybridBackupFolder");
				st.InnerText = this._Configurations.HybridBackupFolder;
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("LinkSourceID");
				st.InnerText = this._Configurations.LinkSourceID;
				rootNode.AppendChild (st);

				//If this is empty then this means that we will be able to reach everything using wifi or lan
				st = configXmlDoc.CreateElement ("WifiSafelist");
				st.InnerText = this._Configurations.WifiSafelist;
				rootNode.AppendChild (st);
				
				//Set last mandatory version number to `MandatoryUpdateVersionNumber`
				st = configXmlDoc.CreateElement ("MandatoryUpdateVersionNumber");
				st.InnerText = this._Configurations.MandatoryUpdateVersionNumber;
				rootNode.AppendChild (st);
				
				st = configXmlDoc.CreateElement ("IsOldVersion");
				st.InnerText = this._Configurations.IsOldVersion ? "1" : "0";
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("AllowAllWifi");
				st.InnerText = this._Configurations.AllowAllWifi ? "1" : "0";
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("ThrottleEnabled");
				st.InnerText = this._Configurations.ThrottleEnabled ? "1" : "0";
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("IsThrottleEnabledNow");
				st.InnerText = this._Configurations.IsThrottleEnabledNow ? "1" : "0";
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("ThrottleSpeedBytes");
				st.InnerText = this._Configurations.ThrottleSpeedBytes.ToString ();
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("EnableTimedThrottling");
				st.InnerText = this._Configurations.EnableTimedThrottling ? "1" : "0";
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("ThrottleStartTime");
				st.InnerText = this._Configurations.ThrottleStartTime.ToString ();
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("ThrottleEndTime");
				st.InnerText = this._Configurations.ThrottleEndTime.ToString ();
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("EnableBackupInterval");
				st.InnerText = this._Configurations.EnableBackupInterval ? "1" : "0";
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("BackupInterval");
				st.InnerText = this._Configurations.BackupInterval.ToString ();
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("ScheduleStartTime");
				st.InnerText = this._Configurations.ScheduleStartTime.ToString ();
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("ScheduleEndTime");
				st.InnerText = this._Configurations.ScheduleEndTime.ToString ();
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("ScheduleDays");
				st.InnerText = this._Configurations.ScheduleDays.ToString ();
				rootNode.AppendChild (st);
				
				//=====================
				st = configXmlDoc.CreateElement ("BlockLevelInterval");
				st.InnerText = this._Configurations.BlockLevelInterval.ToString (); 
				rootNode.AppendChild (st);
				
				st = configXmlDoc.CreateElement ("AllowedConnectionsTypes");
				st.InnerText = this._Configurations.AllowedConnectionsTypes.ToString (); 
				rootNode.AppendChild (st);
				
				st = configXmlDoc.CreateElement ("FullScanInterval");
				st.InnerText = this._Configurations.FullScanInterval.ToString (); 
				rootNode.AppendChild (st);
				
				//New Key maxImageThumbBytes
				st = configXmlDoc.CreateElement("MaxThumbImageBytes");
				st.InnerText = this._Configurations.thumbSizeBytes.ToString();
				rootNode.AppendChild(st);
				
				st = configXmlDoc.CreateElement("HybridSizeinGB");
				st.InnerText = this._Configurations.HybridSizeinGB.ToString();
				rootNode.AppendChild(st);
				
				st = configXmlDoc.CreateElement ("DelayStartMinutes");
				st.InnerText = this._Configurations.DelayStartMinutes.ToString(); 
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("EnableRAWProcessing");
				st.InnerText = this._Configurations.EnableRAWProcessing ? "1" : "0"; 
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("IsColdSmartSelection");
				st.InnerText = this._Configurations.IsColdSmartSelection ? "1" : "0";
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("ShowNoConfigToast");
				st.InnerText = this._Configurations.ShowNoConfigToast ? "1" : "0";
				rootNode.AppendChild (st);
				
				st = configXmlDoc.CreateElement ("LastTrialExpiredPopupShown");
				// Unset dates are stored as "0"; `LoadConfigXML` reads "0" back as file time 0,
				// which is not `DateTime.MinValue`.
				st.InnerText = this._Configurations.LastTrialExpiredPopupShown != DateTime.MinValue ? this._Configurations.LastTrialExpiredPopupShown.ToFileTimeUtc().ToString() : 0.ToString();
				rootNode.AppendChild (st);
				
				st = configXmlDoc.CreateElement ("UpdateLevel");
				st.InnerText = (( int ) this._Configurations.updateLevel).ToString();
				rootNode.AppendChild (st);
				
				st = configXmlDoc.CreateElement ("LSCA");
				st.InnerText = this._Configurations.LastFailedClientAccess != DateTime.MinValue ? this._Configurations.LastFailedClientAccess.ToFileTimeUtc().ToString() : 0.ToString();
				rootNode.AppendChild (st);
				
				st = configXmlDoc.CreateElement ("LSOVR");
				st.InnerText = this._Configurations.LastOldVersionFlagReceived != DateTime.MinValue ? this._Configurations.LastOldVersionFlagReceived.ToFileTimeUtc().ToString() : 0.ToString();
				rootNode.AppendChild (st);
				
				st = configXmlDoc.CreateElement ("LSUC");
				st.InnerText = this._Configurations.LastUpdateCheck != DateTime.MinValue ? this._Configurations.LastUpdateCheck.ToFileTimeUtc().ToString() : 0.ToString();
				rootNode.AppendChild (st);
				
				st = configXmlDoc.CreateElement ("LSSSLF");
				st.InnerText = this._Configurations.LastForcedSSL != DateTime.MinValue ? this._Configurations.LastForcedSSL.ToFileTimeUtc().ToString() : 0.ToString();
				rootNode.AppendChild (st);
				
				st = configXmlDoc.CreateElement ("LastForcedLogsSent");
				st.InnerText = this._Configurations.LastForcedLogsSent != DateTime.MinValue ? this._Configurations.LastForcedLogsSent.ToFileTimeUtc().ToString() : 0.ToString();
				rootNode.AppendChild (st);
				
				st = configXmlDoc.CreateElement ("LastSuccessScan");
				// Here the unset value is "-1", which `LoadConfigXML` turns back into
				// `DateTime.MinValue` through its failing conversion.
				st.InnerText = this._Configurations.LastSuccessScan != DateTime.MinValue ? this._Configurations.LastSuccessScan.ToFileTimeUtc().ToString() : (-1).ToString();
				rootNode.AppendChild (st);
				
				//CESNotification
				st = configXmlDoc.CreateElement ("ShowCESNotification");
				st.InnerText = this._Configurations.ShowCESNotification ? "1" : "0";
				rootNode.AppendChild (st);
				
				st = configXmlDoc.CreateElement ("MaxSpeedBytes");
				st.InnerText = this._Configurations.nUploadSpeedMax.ToString();
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement("EPC");
				st.InnerText = this._Configurations.EnablePassCode ? "1" : "0";
				rootNode.AppendChild(st);

				st = configXmlDoc.CreateElement("EnableSharing");
				st.InnerText = this._Configurations.EnableSharing ? "1" : "0";
				rootNode.AppendChild(st);

				st = configXmlDoc.CreateElement("EnableUninstall");
				st.InnerText = this._Configurations.EnableUninstall ? "1" : "0";
				rootNode.AppendChild(st);

				//Non Compression
				st = configXmlDoc.CreateElement ("NonCompArchives");
				st.InnerText = this._Configurations.NonCompArchives;
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("NonCompAudio");
				st.InnerText = this._Configurations.NonCompAudio;
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("NonCompDocuments");
				st.InnerText = this._Configurations.NonCompDocuments;
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("NonCompImages");
				st.InnerText = this._Configurations.NonCompImages;
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("NonCompVideo");
				st.InnerText = this._Configurations.NonCompVideo;
				rootNode.AppendChild (st);

				st = configXmlDoc.CreateElement ("ForceCompressFiles");
				st.InnerText = this._Configurations.ForceCompressFiles;
				rootNode.AppendChild (st);

				//Client PC
				st = configXmlDoc.CreateElement("PC");
				// Only the hash produced by `GetSHA` is stored, never the plain passcode.
				st.InnerText = this._Configurations.PassCode;
				rootNode.AppendChild(st);

				configXmlDoc.AppendChild (rootNode);
				Debug.Print( "Settings.SaveConfig . Save :  {0}\n\n\n in {1}", configXmlDoc.OuterXml, _DalvoniaPaths.ConfigPath  );
				SaveXml (configXmlDoc, _DalvoniaPaths.ConfigPath);
				Debug.Print( "Settings.SaveConfig . Data saved in :  {0}\n\n\n", _DalvoniaPaths.ConfigPath  );
			}
			catch ( Exception e )
			{
				Debug.Print( "\n\n --- Exceptin in Settings.SaveConfig : {0}\n\n\n", e   );
				throw new Exception( "Rethrown from Settings.SaveConfig", e );
			}
		}



		/// <summary>
		/// True only when the features value parses to 1; a missing key gives "",
		/// `Convert.ToInt32("")` throws, and the method returns false. `IsForceAnimation` and
		/// `IsRestful` below follow the same pattern.
		/// </summary>
		public bool IsInvisible()
		{
			bool isInvisible = false;
			try
			{
				isInvisible = Convert.ToInt32((string)GetValue("AppConfig:InvisibleClient", SettingsType.FeaturesSetting)) == 1;
			}
			catch (Exception)
			{
				isInvisible = false;
			}

			return isInvisible;
		}

		public bool IsForceAnimation()
		{
			bool forceAnimation = false;
			try
			{
				forceAnimation = Convert.ToInt32((string)GetValue("AppConfig:ForceAnimation", SettingsType.FeaturesSetting)) == 1;
			}
			catch (Exception)
			{
				forceAnimation = false;
			}
			
			return forceAnimation;
		}

		public bool IsRestful()
		{
			bool isRestful = false;
			try
			{
				isRestful = Convert.ToInt32((string)GetValue("AppConfig:EnableRestComm", SettingsType.FeaturesSetting)) == 1;
			}
			catch (Exception)
			{
				isRestful = false;
			}
			
			return isRestful;
		}
		
		/// <summary>
		/// Unlike the flags above, a missing or unparseable value allows restoring from a different
		/// account; only a value other than 1 forbids it.
		/// </summary>
		public bool AllowRestoreFromDifferentAccount()
		{
			try
			{
				int value = Convert.ToInt32((string)GetValue("AppConfig:AllowRestoreFromDifferentAccount", SettingsType.FeaturesSetting));
				return value == 1;
			}
			catch (Exception)
			{
				return true;
			}
		}

		/// <summary>
		/// Branded builds read `Brand/Vars/DisplayMobileApps` from the brand file and ignore
		/// features; unbranded builds read `AppConfig:DisplayMobileApps`. In both cases only "1" or
		/// 1 shows the apps.
		/// </summary>
		public bool IsShowMobileApps()
		{
			bool showMobileApps = false;
			
			if( _brandingVars.IsBranded )
			{
				//this is the brand mode, let's try to check if brand options xml file contains that options
				try
				{
					string strBrandOptions = GetBrandOptionsPath();
					if( File.Exists( strBrandOptions ) )
					{
						XmlDocument xmlBrandOptions = new XmlDocument();
						xmlBrandOptions.Load( strBrandOptions );

						try
						{
							XmlNode xNode = xmlBrandOptions.SelectSingleNode( "Brand/Vars/DisplayMobileApps" );
							if( xNode != null )
							{
								showMobileApps = xNode.InnerText == "1";
							}
						}
						catch ( Exception )
						{
						}
					}

				}
				catch ( Exception )
				{
				}

			}
			else
			{
				try
				{
					showMobileApps = Convert.ToInt32( (string)GetValue( "AppConfig:DisplayMobileApps", SettingsType.FeaturesSetting ) ) == 1;
				}
				catch ( Exception )
				{
					showMobileApps = false;
				}
			}
			 
			return showMobileApps;
		}

		
		/// <summary>
		/// Returns the configured minutes, or 0 when the key is missing or not an integer; the next
		/// method does the same for the send interval.
		/// </summary>
		public int ForcedLogsKeepSpanInMinutes()
		{
			try
			{
				return Convert.ToInt32( (string)GetValue("AppConfig:MinutesToKeepForcedLogs", SettingsType.FeaturesSetting) );
			}
			catch ( Exception )
			{
				;
			}
			return 0;
		}
		
		public int ForcedLogsSendSpanInMinutes()
		{
			try
			{
				return Convert.ToInt32( (string)GetValue("AppConfig:SendLogsEveryMinutes", SettingsType.FeaturesSetting) );
			}
			catch ( Exception )
			{
				;
			}
			return 0;

		}


		#endregion

		#region Getter/Setter
		/// <summary>
		/// FeaturesSetting returns the stored value as an `object`, in practice a string.
		/// OnlineSetup returns the value converted to a string. A missing key in either map is
		/// caught and returns "", so callers can compare with "0" or "1" without a null check; any
		/// other type returns null.
		/// </summary>
		public object GetValue(string Key, SettingsType settingType)
		{
			switch (settingType)
			{
			case SettingsType.OnlineSetup:
				try
				{
					return _OnlineSetup [Key].ToString ();
				}
				catch
				{
					return string.Empty;
				}
			case SettingsType.FeaturesSetting:
				try
				{
					return _FeaturesSetting [Key];
				}
				catch
				{
					return string.Empty;
				}
				default:
					return null;
			}
		}

		public void SetValue(string Key, string Value, SettingsType settingType)
		{
			//Not yet available
		}
		#endregion

		#region CloudEncryption Settings
		/// <summary>
		/// Writes the four CES fields as a "Config" document, encrypted with `_MK` through
		/// `SaveSecureFile`; all errors are swallowed.
		/// </summary>
		public void SaveCESSettings ()
		{			
			lock( _cesSettingsLock )
			{
				try
				{
					XmlDocument cesConfigXmlDoc = new XmlDocument();
					XmlNode rootNode = cesConfigXmlDoc.CreateElement("Config");

					XmlElement cesElement = cesConfigXmlDoc.CreateElement ("CESConfigured");
					// `bool.ToString()` writes "True" or "False", which is why `LoadCESSettings`
					// compares with "true" ignoring case.
					cesElement.InnerText = _DalvoniaCESConfig.CESConfigured.ToString ();
					rootNode.AppendChild (cesElement);

					cesElement = cesConfigXmlDoc.CreateElement ("CESEnabled");
					cesElement.InnerText = _DalvoniaCESConfig.CESEnabled.ToString ();
					rootNode.AppendChild (cesElement);

					cesElement = cesConfigXmlDoc.CreateElement ("CESDrive");
					cesElement.InnerText = _DalvoniaCESConfig.CESDrive.ToString ();
					rootNode.AppendChild (cesElement);

					cesElement = cesConfigXmlDoc.CreateElement ("CESPass");
					cesElement.InnerText = _DalvoniaCESConfig.CESPass.ToString ();
					rootNode.AppendChild (cesElement);

					cesConfigXmlDoc.AppendChild (rootNode);
					SaveSecureFile (this._DalvoniaPaths.CESConfigPath, _MK, cesConfigXmlDoc.InnerXml);
				}
				catch ( Exception )
				{
					;
				}
			}
		}
		
		/// <summary>
		/// Decrypts the CES file with `_MK`. A missing file, an unreadable file, or a missing drive
		/// or password node resets all four fields to empty or false. A missing CESConfigured or
		/// CESEnabled node clears only that flag.
		/// </summary>
		public void LoadCESSettings ()
		{
			lock( _cesSettingsLock )
			{
				if (File.Exists (this._DalvoniaPaths.CESConfigPath))
				{
					XmlDocument cesConfigXmlDoc = new XmlDocument();
					try
					{
						string strTempInput = string.Empty;
						lock( _cesSettingsLock )
						{
							LoadSecureFile( _DalvoniaPaths.CESConfigPath, _MK, ref strTempInput );
						}
						if( string.IsNullOrEmpty( strTempInput ) )
						{
							throw new Exception( "Failed to load temp credential file" );
						}
						
						cesConfigXmlDoc.LoadXml( strTempInput );

						//xpath reading section
						try
						{
							// The comparison ignores case, so "True" written by `SaveCESSettings`
							// reads back as true.
							XmlNode xNode = cesConfigXmlDoc.SelectSingleNode("Config/CESConfigured");
							if (xNode != null)
								_DalvoniaCESConfig.CESConfigured = string.Compare( xNode.InnerText, "true", true ) == 0;
							else
							{
								_DalvoniaCESConfig.CESConfigured = false;
							}
						}
						catch
						{
							_DalvoniaCESConfig.CESConfigured = false;
						}

						try
						{
							XmlNode xNode = cesConfigXmlDoc.SelectSingleNode("Config/CESEnabled");
							if (xNode != null)
								_DalvoniaCESConfig.CESEnabled = string.Compare( xNode.InnerText, "true", true ) == 0;
							else
							{
								_DalvoniaCESConfig.CESEnabled = false;
							}
						}
						catch
						{
							_DalvoniaCESConfig.CESEnabled = false;
						}

						try
						{
							XmlNode xNode = cesConfigXmlDoc.SelectSingleNode("Config/CESDrive");
							if (xNode != null)
								_DalvoniaCESConfig.CESDrive = xNode.InnerText;
							else
							{
								throw new Exception( "invalid drive value in xml" );
							}
						}
						catch
						{
							_DalvoniaCESConfig.CESDrive = string.Empty;
							_DalvoniaCESConfig.CESPass = string.Empty;
							_DalvoniaCESConfig.CESConfigured = false;
							_DalvoniaCESConfig.CESEnabled = false;
						}

						try
						{
							XmlNode xNode = cesConfigXmlDoc.SelectSingleNode("Config/CESPass");
							if (xNode != null)
								_DalvoniaCESConfig.CESPass = xNode.InnerText;
							else
							{
								throw new Exception( "invalid password value in xml" );
							}
						}
						catch
						{
							_DalvoniaCESConfig.CESDrive = string.Empty;
							_DalvoniaCESConfig.CESPass = string.Empty;
							_DalvoniaCESConfig.CESConfigured = false;
							_DalvoniaCESConfig.CESEnabled = false;
						}


					}
					catch (Exception)
					{
						_DalvoniaCESConfig.CESDrive = string.Empty;
						_DalvoniaCESConfig.CESPass = string.Empty;
						_DalvoniaCESConfig.CESConfigured = false;
						_DalvoniaCESConfig.CESEnabled = false;
					}
				}
				else
				{
					_DalvoniaCESConfig.CESDrive = string.Empty;
					_DalvoniaCESConfig.CESPass = string.Empty;
					_DalvoniaCESConfig.CESConfigured = false;
					_DalvoniaCESConfig.CESEnabled = false;
				}
			}
		}
		#endregion

		#region [Handler] Hybrid Settings
		/// <summary>
		/// Stores `lastPurgeDate` as a local-time file time; `LoadHybridConfig` reads it with the
		/// matching local conversion, so the date round-trips.
		/// </summary>
		public void SaveHybridConfig()
		{
			try
			{
				XmlDocument xmlConfig = new XmlDocument();
				XmlElement node = xmlConfig.CreateElement("Config");

				XmlElement st = xmlConfig.CreateElement("LastPurgeDate");
				st.InnerText = hybridConfig.lastPurgeDate.ToFileTime().ToString();
				node.AppendChild(st);
				
				xmlConfig.AppendChild(node);

				SaveXml(xmlConfig, _DalvoniaPaths.HybridConfigFile);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Any missing file, unreadable file or bad node leaves `lastPurgeDate` at
		/// `DateTime.MinValue`.
		/// </summary>
		public void LoadHybridConfig()
		{
			if (File.Exists(_DalvoniaPaths.HybridConfigFile))
			{

				try
				{
					XmlDocument xmlConfig = new XmlDocument();
					xmlConfig.Load(_DalvoniaPaths.HybridConfigFile);

					//xpath reading section
					try
					{
						XmlNode xNode = xmlConfig.SelectSingleNode("Config/LastPurgeDate");
						hybridConfig.lastPurgeDate = xNode != null ? DateTime.FromFileTime (Convert.ToInt64( xNode.InnerText )) : DateTime.MinValue;
					}
					catch
					{
						hybridConfig.lastPurgeDate = DateTime.MinValue;
					}
					
					
				}
				catch (Exception)
				{
					hybridConfig.lastPurgeDate = DateTime.MinValue;
				}
			}
			else
			{
				hybridConfig.lastPurgeDate = DateTime.MinValue;
			}
		}
		#endregion

		#region [Handler] Archive Settings
		/// <summary>
		/// Same scheme as the hybrid config, for `lastArchiveUploadDate`: a local file time written
		/// under Config/LastArchiveDate.
		/// </summary>
		public void SaveArchiveConfig()
		{
			try
			{
				XmlDocument xmlConfig = new XmlDocument();
				XmlElement node = xmlConfig.CreateElement("Config");

				XmlElement st = xmlConfig.CreateElement("LastArchiveDate");
				st.InnerText = archiveConfig.lastArchiveUploadDate.ToFileTime().ToString();
				node.AppendChild(st);
				
				xmlConfig.AppendChild(node);

				SaveXml(xmlConfig, _DalvoniaPaths.ArchiveConfigFile);
			}
			catch ( Exception )
			{
			}
		}
		
		
		/// <summary>
		/// A missing file or a bad value gives `DateTime.MinValue`, as `LoadHybridConfig` does.
		/// </summary>
		public void LoadArchiveConfig()
		{
			if (File.Exists(_DalvoniaPaths.ArchiveConfigFile))
			{
				try
				{
					XmlDocument xmlConfig = new XmlDocument();
					xmlConfig.Load(_DalvoniaPaths.ArchiveConfigFile);

					//xpath reading section
					try
					{
						XmlNode xNode = xmlConfig.SelectSingleNode("Config/LastArchiveDate");
						archiveConfig.lastArchiveUploadDate = xNode != null ? DateTime.FromFileTime (Convert.ToInt64( xNode.InnerText )) : DateTime.MinValue;
					}
					catch
					{
						archiveConfig.lastArchiveUploadDate = DateTime.MinValue;
					}
				}
				catch (Exception)
				{
					archiveConfig.lastArchiveUploadDate = DateTime.MinValue;
				}
			}
			else
			{
				archiveConfig.lastArchiveUploadDate = DateTime.MinValue;
			}
		}
		#endregion

		#region Machine Setting
		/// <summary>
		/// Reads the activation state from the final machine info file if it exists, otherwise from
		/// the temporary one; with neither file the state is `NotActivated`. Any failure is
		/// swallowed and leaves `_State` unchanged.
		/// </summary>
		public void LoadState ()
		{
			XmlDocument xmlsMachineInfo = new XmlDocument();
			
			try
			{
				if (File.Exists (this._DalvoniaPaths.MachineInfoPath))
				{
					// When the final file exists, the temporary credentials are no longer needed
					// and are deleted best-effort.
					if( File.Exists( _DalvoniaPaths.TempCredentialsPath ) )
					{
						try
						{
							File.Delete( _DalvoniaPaths.TempCredentialsPath );
						}
						catch ( Exception )
						{
							;
						}
					}
					
					string strTempInput = string.Empty;
					lock( _machineInfoLock )
					{
						LoadSecureFile( _DalvoniaPaths.MachineInfoPath, _MK, ref strTempInput );
					}
					if( string.IsNullOrEmpty( strTempInput ) )
					{
						throw new Exception( "Failed to load credential file" );
					}
					
					xmlsMachineInfo.LoadXml(strTempInput);
								
					// The State node holds the integer value of `ActivationState`, for example 0
					// for `FullyActivated`.
					this._State = (ActivationState)Convert.ToInt32 (xmlsMachineInfo.SelectSingleNode ("MachineInfo/State").InnerText);
				}
				else if( File.Exists( _DalvoniaPaths.TempCredentialsPath ))
				{
					string strTempInput = string.Empty;
					lock( _machineInfoLock )
					{
						LoadSecureFile( _DalvoniaPaths.TempCredentialsPath, _MK, ref strTempInput );
					}
					if( string.IsNullOrEmpty( strTempInput ) )
					{
						throw new Exception( "Failed to load temp credential file" );
					}
					
					xmlsMachineInfo.LoadXml(strTempInput);
					
					this._State = (ActivationState)Convert.ToInt32 (xmlsMachineInfo.SelectSingleNode ("MachineInfo/State").InnerText);
				}
				else
				{
					//Settings File Does not exist ! default we are not activate !
					_State = ActivationState.NotActivated;
				}
			}
			catch (Exception)
			{
			}
		}
		
		/// <summary>
		/// Saves `state` into the machine info XML and then updates `_State`; returns false on any
		/// failure, leaving `_State` as it was. Full activation writes to the final file, using the
		/// final or temporary file as its source, and deletes the temporary one. Other states only
		/// rewrite the temporary file, which must exist.
		/// </summary>
		public bool SetState( ActivationState state )
		{
			lock( _machineInfoLock )
			{
				try
				{
					XmlDocument xmlDocSetting = new XmlDocument();
					if( state == ActivationState.FullyActivated )
					{
						//This mean's that we are fully activated so, we should save this !
						string strTempInput = string.Empty;

						// The final file is preferred as source. Failing that the temporary file
						// is used. With neither, the document stays empty, `SaveSecureFile`
						// refuses the empty data, and the call returns false.
						if( File.Exists( _DalvoniaPaths.MachineInfoPath ) )
						{
							lock( _machineInfoLock )
							{
								LoadSecureFile( _DalvoniaPaths.MachineInfoPath, _MK, ref strTempInput );
							}
							
							if( string.IsNullOrEmpty( strTempInput ) )
							{
								throw new Exception( "Failed to load temp credential file" );
							}
							
							xmlDocSetting.LoadXml( strTempInput );
							xmlDocSetting.SelectSingleNode ("MachineInfo/State").InnerText = Convert.ToInt32 (state).ToString ();
							// These reads give no result but require the AccountEmail,
							// AccountPassWord and MachineGUID nodes: a missing one throws and the
							// call returns false.
							string strAccEmail = xmlDocSetting.SelectSingleNode ("MachineInfo/AccountEmail").InnerText;
							string strPass = xmlDocSetting.SelectSingleNode ("MachineInfo/AccountPassWord").InnerText;
							string strGuid = xmlDocSetting.SelectSingleNode ("MachineInfo/MachineGUID").InnerText;
						}
						else
						{
							if (File.Exists (_DalvoniaPaths.TempCredentialsPath))
							{
								
								lock( _machineInfoLock )
								{
									LoadSecureFile( _DalvoniaPaths.TempCredentialsPath, _MK, ref strTempInput );
								}
								
								if( string.IsNullOrEmpty( strTempInput ) )
								{
									throw new Exception( "Failed to load temp credential file" );
								}
								
								xmlDocSetting.LoadXml( strTempInput );

								xmlDocSetting.SelectSingleNode ("MachineInfo/State").InnerText = Convert.ToInt32 (state).ToString ();
								string strAccEmail = xmlDocSetting.SelectSingleNode ("MachineInfo/AccountEmail").InnerText;
								string strPass = xmlDocSetting.SelectSingleNode ("MachineInfo/AccountPassWord").InnerText;
								string strGuid = xmlDocSetting.SelectSingleNode ("MachineInfo/MachineGUID").InnerText;
							}
						}

						Debug.Print( "Settings.SetState : Now Will Save MachineInfo : {0}", _DalvoniaPaths.MachineInfoPath  );
						
						// Writing the final file is what turns temporary credentials into final
						// ones; the temporary file is deleted only after this succeeds.
						if( !SaveSecureFile( _DalvoniaPaths.MachineInfoPath, _MK, xmlDocSetting.InnerXml ) )
						{
							Debug.Print( "Settings.SetState : Failed saving MachineInfo " );
							throw new Exception( "Failed to save credential file" );
						}
						
						if( File.Exists( _DalvoniaPaths.TempCredentialsPath ) )
						{
							try
							{
								File.Delete( _DalvoniaPaths.TempCredentialsPath );
							}
							catch
							{
								
							}
						}
					}
					else
					{
						if (File.Exists (_DalvoniaPaths.TempCredentialsPath))
						{
							string strTempInput = string.Empty;
							lock( _machineInfoLock )
							{
								LoadSecureFile( _DalvoniaPaths.TempCredentialsPath, _MK, ref strTempInput );
							}
							
							if( string.IsNullOrEmpty( strTempInput ) )
							{
								throw new Exception( "Failed to load temp credential file" );
							}
							
							xmlDocSetting.LoadXml( strTempInput );
							xmlDocSetting.SelectSingleNode ("MachineInfo/State").InnerText = Convert.ToInt32 (state).ToString ();
							Debug.Print( "Settings.SetState : Now Will Save Temp Cred File As we still not fully activated : {0}", _DalvoniaPaths.TempCredentialsPath  );
							if( !SaveSecureFile( _DalvoniaPaths.TempCredentialsPath, _MK, xmlDocSetting.InnerXml ) )
							{
								throw new Exception( "Failed to save credential file" );
							}
						}
						else
						{
							throw new Exception("No Machine info file found, Temp or Final");
						}
					}
					// The in-memory state changes only after the file write has succeeded.
					_State = state;
				}
				catch
				{
					return false;
				}
				return true;
			}
		}


		#endregion

		#region [Handler] Machine
		
		/// <summary>
		/// Returns the Base64 text of the SHA-256 hash of the ASCII bytes of `text`, always 44
		/// characters. ASCII encoding turns each non-ASCII character into '?', so two texts that
		/// differ only in such characters hash the same; a null text throws.
		/// </summary>
		public static string GetSHA(string text)
		{
			try
			{
				SHA256 mySHA256 = SHA256Managed.Create();
				byte[] hash = mySHA256.ComputeHash (Encoding.ASCII.GetBytes (text));
				return Convert.ToBase64String (hash);

			}
			catch (Exception exp)
			{
				throw exp;
			}
		}

		/// <summary>
		/// Path of the "ServerRun" file inside the current job folder.
		/// </summary>
		public string GetServerRunFile()
		{
			return Path.Combine(_DalvoniaPaths.JobFolder, "ServerRun");
		}

		/// <summary>
		/// Any value other than "0" enables server mode. A missing key gives "", which also differs
		/// from "0", so server mode is on unless features set it to "0" explicitly.
		/// </summary>
		public bool IsServerMode()
		{
			_bServerModeCheckInit = true;
			string sStreamServ = (string)GetValue ("AppConfig:EnableServerMode", SettingsType.FeaturesSetting);
			bool isStreamServ = sStreamServ != "0";
			if(isStreamServ)
			{
				_bServerMode = true;
			}
			else
			{
				_bServerMode = false;
			}

			return _bServerMode;
		}

		/// <summary>
		/// True only for the exact string "1"; `LoadFeaturesXML` uses it to switch data folders to
		/// the common application data folder.
		/// </summary>
		public bool IsSystemBackup()
		{
			try
			{
				return (string)GetValue( "AppConfig:SystemBackup", SettingsType.FeaturesSetting ) == "1";
			}
			catch
			{
			}

			return false;
		}

		public bool IsIntelli()
		{
			try
			{
				return (string)GetValue( "AppConfig:IntelligentArchive", SettingsType.FeaturesSetting ) == "1";
			}
			catch
			{
			}

			return false;
		}

		public bool IsBlockLevelBackupSetsEnabled()
		{
			try
			{
				return (string)GetValue( "BlockLevel:EnableBLBackupSets", SettingsType.FeaturesSetting ) == "1";
			}
			catch
			{
			}
			
			return false;
		}
		
		/// <summary>
		/// Returns `Int32.MaxValue` when the period is missing or not an integer.
		/// </summary>
		public int GetBLBackupSetPeriod()
		{
			try
			{
				return Int32.Parse ((string)GetValue( "BlockLevel:BLBackupSetsPeriodDays", SettingsType.FeaturesSetting ) );
			}
			catch
			{
			}
			
			return Int32.MaxValue;
		}
		
		public bool IsReseller()
		{
			try
			{
				return (string)GetValue("AppConfig:IsReseller", SettingsType.FeaturesSetting) == "1"; 	
			}
			catch
			{
			}

			return false;
		}


		public bool IsShowColdForIntelli()
		{
			try
			{
				//this mean's that you should show this flag if we are in intelli && it's premium && cold is in your account !!
				return IsIntelli() && _OnlineSettings.planType != OnlineSettings.PlanType.Free && _OnlineSettings.TotalColdStorageAccount != 0;
				
			}
			catch
			{
				;
			}
			
			return false;
		}
		
		/// <summary>
		/// Links are shown unless the product is branded without `AppConfig:ShowAllLinks` set to
		/// "1".
		/// </summary>
		public bool IsShowLinkForBrand()
		{
			return ShowAllLinks() || !_brandingVars.IsBranded;
		}
		
		
		public bool ShowAllLinks()
		{
			try
			{
				return (string)GetValue("AppConfig:ShowAllLinks", SettingsType.FeaturesSetting) == "1"; 	
			}
			catch
			{
			}

			return false;
		}
		
		public bool IsServerActCodeOptional()
		{
			try
			{
				return (string)GetValue( "AppConfig:OptionalSrvActCode", SettingsType.FeaturesSetting ) == "1"; 	
			}
			catch
			{
				;
			}
			
			return false;
		}
		
		public int GetMinutesBeforeForcingUpdate()
		{
			try
			{
				// Returns the configured number of minutes; -1 is returned only on an exception.
				return Convert.ToInt32( (string)GetValue( "AppConfig:MinsToForceUpdate", SettingsType.FeaturesSetting ) );
			}
			catch
			{
				;
			}
			
			return -1;
		}

		
		/// <summary>
		/// The comparison runs only on the first call; later calls return the cached result even if
		/// the server config file changes.
		/// </summary>
		public bool IsServerAndSameUser()
		{
			if( !_bServerInit )
			{
				InitServerCheck();
			}
			
			return _bLastServerAndSameUser;
		}


		/// <summary>
		/// Decrypts the server logon config with `_SK` and returns the text of the root element's
		/// User child. Returns "" when the file is missing, the decryption fails, the XML is
		/// invalid or no user is set.
		/// </summary>
		public string GetServerInstallerName()
		{
			string strOutput = string.Empty;
			string strServerConfigPath = GetServerConfigPath();
			if( string.IsNullOrEmpty( strServerConfigPath ) || !File.Exists( strServerConfigPath ) )
			{
				return string.Empty;
			}

			string strServerUser = string.Empty;
			if( LoadSecureFile ( strServerConfigPath, _SK, ref strOutput ) )
			{
				if( string.IsNullOrEmpty( strOutput ) )
				{
					return string.Empty;
				}

				try
				{
					XmlDocument xmlsServerConfigXmlDoc = new XmlDocument ();
					xmlsServerConfigXmlDoc.LoadXml( strOutput );
					
					string strDomain = string.Empty;
					
					XmlNode rootNode = xmlsServerConfigXmlDoc.DocumentElement;
					if( rootNode == null )
					{
						return string.Empty;
					}

					// Scans every child of the root; if a name appears more than once, the last
					// one wins.
					foreach( XmlNode childNode in rootNode.ChildNodes )
					{
						if( childNode.Name == "User" )
						{
							strServerUser = childNode.InnerText;
						}
						else if( childNode.Name == "Domain" )
						{
							strDomain = childNode.InnerText;
						}
					}

					if( string.IsNullOrEmpty( strServerUser ) )
					{
						return string.Empty;
					}

					return strServerUser;
				}
				catch ( Exception )
				{
					;
				}
			}

			return string.Empty;
		}
		
		
		[DllImport( "shell32.dll" )]
		public static extern int SHGetFolderPath( IntPtr hwndOwner, int nFolder, IntPtr hToken, uint dwFlags, [Out] StringBuilder pszPath );

		/// <summary>
		/// Win32 call that returns non-zero on success; `userNameSize` passes the buffer capacity
		/// in characters and comes back with the length written.
		/// </summary>
		[DllImport( "secur32.dll", CharSet = CharSet.Auto, SetLastError = true )]
		public static extern int GetUserNameEx ( int nameFormat, StringBuilder userName, ref uint userNameSize );

		private void InitServerCheck()
		{
			// Set first, so even a failed or early-returning check is never repeated.
			_bServerInit = true;
			string strServerConfigPath = GetServerConfigPath();
			if( string.IsNullOrEmpty( strServerConfigPath ) || !File.Exists( strServerConfigPath ) )
			{
				_bLastServerAndSameUser = false;
			}
			else
			{
				string strOutput = string.Empty;
				string strServerUser = string.Empty;
				
				if( LoadSecureFile ( strServerConfigPath, _SK, ref strOutput ) )
				{
					if( string.IsNullOrEmpty( strOutput ) )
					{
						_bLastServerAndSameUser = false;
					}
					else
					{
						try
						{
							XmlDocument xmlsServerConfigXmlDoc = new XmlDocument ();
							xmlsServerConfigXmlDoc.LoadXml( strOutput );

							string strDomain = string.Empty;

							XmlNode rootNode = xmlsServerConfigXmlDoc.DocumentElement;
							if( rootNode == null )
							{
								_bLastServerAndSameUser = false;
								return;
							}
							
							foreach( XmlNode childNode in rootNode.ChildNodes )
							{
								if( childNode.Name == "User" )
								{
									strServerUser = childNode.InnerText;
								}
								else if( childNode.Name == "Domain" )
								{
									strDomain = childNode.InnerText;
								}
							}

							if( string.IsNullOrEmpty( strServerUser ) )
							{
								_bLastServerAndSameUser = false;
								return;
							}

							// A domain is appended only to a bare user name. With User "user1" and
							// Domain "CORP", the name becomes "user1@CORP"; "user1@CORP" or a name
							// containing '/' is left as it is.
							if( !string.IsNullOrEmpty( strDomain ) )
							{
								//chech for '@' and/or for '/'
								if( !strServerUser.Contains( "@" ) && !strServerUser.Contains( "/" ) )
								{
									strServerUser = strServerUser + "@" + strDomain;
								}
							}
							

							// A 1024-character buffer holds the returned name; its capacity is
							// passed as the size.
							StringBuilder sb = new StringBuilder( 1024 );
							uint size = (uint)sb.Capacity;
							string sPrincipal = string.Empty;
							
							if( GetUserNameEx( (int)EXTENDED_NAME_FORMAT.NameUserPrincipal, sb, ref size ) != 0 )
							{
								sPrincipal = sb.ToString();
								if( !string.IsNullOrEmpty( sPrincipal ) )
								{
									// The name comparison is case-sensitive, so "User1@corp" does
									// not match "user1@CORP".
									if( string.Compare( strServerUser, sPrincipal, false ) == 0 )
									{
										_bLastServerAndSameUser = true;
									}
									else
									{
										_bLastServerAndSameUser = false;
									}
								}
								else
								{
									if( GetUserNameEx( (int)EXTENDED_NAME_FORMAT.NameSamCompatible, sb, ref size ) != 0 )
									{
										sPrincipal = sb.ToString();
										if( sPrincipal.Contains( "\\" ) )
										{
											string[] strUserInfo = sPrincipal.Split(new char[] { '\\' });
											if( strServerUser.Contains( "@" ) )
											{
												sPrincipal = strUserInfo[1] + "@" + strUserInfo[0];
											}
											else
											{
												sPrincipal = strUserInfo[1];
											}
										}
										
										if( !string.IsNullOrEmpty( sPrincipal ) )
										{
											if( string.Compare( strServerUser, sPrincipal, false ) == 0 )
											{
												_bLastServerAndSameUser = true;
											}
											else
											{
												_bLastServerAndSameUser = false;
											}
										}
										else
										{
											_bLastServerAndSameUser = false;
										}
									}
									else
									{
										_bLastServerAndSameUser = false;
									}
								}
							}
							else
							{
								// When the principal-name call failed, the buffer is read anyway;
								// an empty buffer leads to the same SAM-name fallback as the
								// branch above.
								sPrincipal = sb.ToString();
								if( !string.IsNullOrEmpty( sPrincipal ) )
								{
									if( string.Compare( strServerUser, sPrincipal, false ) == 0 )
									{
										_bLastServerAndSameUser = true;
									}
									else
									{
										_bLastServerAndSameUser = false;
									}
								}
								else
								{
									if( GetUserNameEx( (int)EXTENDED_NAME_FORMAT.NameSamCompatible, sb, ref size ) != 0 )
									{
										sPrincipal = sb.ToString();
										if( sPrincipal.Contains( "\\" ) )
										{
											string[] strUserInfo = sPrincipal.Split(new char[] { '\\' });
											if( strServerUser.Contains( "@" ) )
											{
												sPrincipal = strUserInfo[1] + "@" + strUserInfo[0];
											}
											else
											{
												sPrincipal = strUserInfo[1];
											}
										}

										if( !string.IsNullOrEmpty( sPrincipal ) )
										{
											if( string.Compare( strServerUser, sPrincipal, false ) == 0 )
											{
												_bLastServerAndSameUser = true;
											}
											else
											{
												_bLastServerAndSameUser = false;
											}
										}
										else
										{
											_bLastServerAndSameUser = false;
										}
									}
									else
									{
										_bLastServerAndSameUser = false;
									}
								}
							}
						}
						catch
						{
							_bLastServerAndSameUser = false;
						}
					}
				}
				else
				{
					_bLastServerAndSameUser = false;
				}
			}
		}
		
		/// <summary>
		/// Looks for the logon config under CommonApplicationData\generic company\generic product
		/// first, then under the fixed company and product folders. When neither file exists, the
		/// generic path is returned, so callers must still check that the file exists.
		/// </summary>
		public string GetServerConfigPath()
		{
			string common = Platform.GetSpecialFolderPath( Environment.SpecialFolder.CommonApplicationData );
			string strServerConfigPath = Path.Combine( common, COMPANY_NAME_GENERIC );
			strServerConfigPath = Path.Combine( strServerConfigPath, PRODUCT_NAME_GENERIC );
			strServerConfigPath = Path.Combine( strServerConfigPath, LOG_ON_CONFIG_FILE );
			if( !File.Exists( strServerConfigPath ) )
			{
				string strDefaultPath = strServerConfigPath;
				strServerConfigPath = Path.Combine( common, COMPANY_NAME );
				strServerConfigPath = Path.Combine( strServerConfigPath, PRODUCT_NAME );
				strServerConfigPath = Path.Combine( strServerConfigPath, LOG_ON_CONFIG_FILE );
				if( !File.Exists( strServerConfigPath ) )
				{
					strServerConfigPath = strDefaultPath;
				}
			}
			
			return strServerConfigPath;
		}
		
		/// <summary>
		/// Static, so it gets the generic folder names from the singleton. When no file exists, it
		/// returns the generic path as `GetServerConfigPath` does.
		/// </summary>
		public static string GetExitConfigPath()
		{
			string common = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
			string strExitConfigPath = Path.Combine( common, GetInstance().COMPANY_NAME_GENERIC );
			strExitConfigPath = Path.Combine( strExitConfigPath, GetInstance().PRODUCT_NAME_GENERIC );
			strExitConfigPath = Path.Combine( strExitConfigPath, USER_EXIT_LOCK );
			if( !File.Exists( strExitConfigPath ) )
			{
				string strDefaultPath = strExitConfigPath;
				strExitConfigPath = Path.Combine( common, COMPANY_NAME );
				strExitConfigPath = Path.Combine( strExitConfigPath, PRODUCT_NAME );
				strExitConfigPath = Path.Combine( strExitConfigPath, USER_EXIT_LOCK );
				if( !File.Exists( strExitConfigPath ) )
				{
					strExitConfigPath = strDefaultPath;
				}
			}
			
			return strExitConfigPath;
		}
		
		/// <summary>
		/// Resolves the server activation lock file with the same generic-then-fixed search and the
		/// same generic default.
		/// </summary>
		public string GetServerActivationLockPath()
		{
			string common = Platform.GetSpecialFolderPath( Environment.SpecialFolder.CommonApplicationData );
			string strExitConfigPath = Path.Combine( common, COMPANY_NAME_GENERIC );
			strExitConfigPath = Path.Combine( strExitConfigPath, PRODUCT_NAME_GENERIC );
			strExitConfigPath = Path.Combine( strExitConfigPath, SERVER_ACTIVATION_LOCK );
			if( !File.Exists( strExitConfigPath ) )
			{
				string strDefaultPath = strExitConfigPath;
				strExitConfigPath = Path.Combine( common, COMPANY_NAME );
				strExitConfigPath = Path.Combine( strExitConfigPath, PRODUCT_NAME );
				strExitConfigPath = Path.Combine( strExitConfigPath, SERVER_ACTIVATION_LOCK );
				if( !File.Exists( strExitConfigPath ) )
				{
					strExitConfigPath = strDefaultPath;
				}
			}
			
			return strExitConfigPath;
		}

		/// <summary>
		/// Finds gbrd.genc beside the entry assembly, or this assembly when there is no entry
		/// assembly. It tries the generic folders first, then the fixed ones, and returns the
		/// generic path when neither file exists. The prints of the other assembly locations have
		/// no effect on the result.
		/// </summary>
		public string GetBrandOptionsPath()
		{
			string path1 = Assembly.GetExecutingAssembly().Location;
			string assemblyName = Path.GetFileName( path1 );
			Debug.Print( " GetBrandOptionsPath : Option 1 : {0}", assemblyName  );
			
			string path2 = Assembly.GetExecutingAssembly().CodeBase;
			string assemblyName2 = Path.GetFileName( path2 );
			Debug.Print( " GetBrandOptionsPath : Option 2 : {0}", assemblyName2  );
			
			
			string path3 = Environment.GetCommandLineArgs()[0];
			string assemblyName3 = Path.GetFileName( path3 );
			Debug.Print( " GetBrandOptionsPath : Option 3 : {0}", assemblyName3  );
			
			string path4 = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
			Debug.Print( " GetBrandOptionsPath : Option 4 : {0}", path4  );
			
			string codeBase = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).CodeBase;
			
			Console.WriteLine( "Assembly 1 : {0}", Assembly.GetAssembly( GetType() ).CodeBase  );
			Console.WriteLine( "Assembly 2 : {0}", Assembly.GetCallingAssembly().CodeBase  );
			Console.WriteLine( "Assembly 3 : {0}", (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).CodeBase  );
			Console.WriteLine( "Assembly.GetExecutingAssembly() is : {0}", Assembly.GetExecutingAssembly().ToString() );
			Console.WriteLine( "Assembly.GetExecutingAssembly().CodeBase is : {0}", codeBase );
			// The code base is a file URI, so it is converted to a plain path, with escapes such
			// as "%20" turned back into spaces, before its directory is taken.
			UriBuilder uriBuilder = new UriBuilder(codeBase);
			string strAssemblyFullPath = Uri.UnescapeDataString(uriBuilder.Path);
			string strSettingsPath = Path.GetDirectoryName( strAssemblyFullPath );
			
			Debug.Print( " Search for Branding dir inside {0}", strSettingsPath  );
			string strBrandOptions = Path.Combine( strSettingsPath, COMPANY_NAME_GENERIC );
			strBrandOptions = Path.Combine( strBrandOptions, PRODUCT_NAME_GENERIC );
			strBrandOptions = Path.Combine( strBrandOptions, BRAND_OPTIONS );
			Debug.Print( " Search for Generic Brand options file {0}", strBrandOptions  );
			

			if( !File.Exists( strBrandOptions ) )
			{
				string strBackupSettingsPath = strBrandOptions;
				strBrandOptions = Path.Combine( strSettingsPath, COMPANY_NAME );
				strBrandOptions = Path.Combine( strBrandOptions, PRODUCT_NAME );
				strBrandOptions = Path.Combine( strBrandOptions, BRAND_OPTIONS );
				Debug.Print( "Search for options file alternate {0}", strBrandOptions  );
				if( !File.Exists( strBrandOptions ) )
				{
					strBrandOptions = strBackupSettingsPath;
				}
			}
			
			return strBrandOptions;
		}

		/// <summary>
		/// Same generic-then-fixed search as `GetBrandOptionsPath`, for the Images folder, but
		/// based only on the entry assembly's location.
		/// </summary>
		public string GetBrandImagesPath()
		{
			string codeBase = System.Reflection.Assembly.GetEntryAssembly().CodeBase;
			UriBuilder uriBuilder = new UriBuilder(codeBase);
			string strAssemblyFullPath = Uri.UnescapeDataString(uriBuilder.Path);
			string strSettingsPath = Path.GetDirectoryName( strAssemblyFullPath );
			Debug.Print( " Serach for BRnading IMAGES dir inside {0}", strSettingsPath  );
			string strBrandOptions = Path.Combine( strSettingsPath, COMPANY_NAME_GENERIC );
			strBrandOptions = Path.Combine( strBrandOptions, PRODUCT_NAME_GENERIC );
			strBrandOptions = Path.Combine( strBrandOptions, BRAND_IMAGES );
			if( !Directory.Exists( strBrandOptions ) )
			{
				string strBackupSettingsPath = strBrandOptions;
				strBrandOptions = Path.Combine( strSettingsPath, COMPANY_NAME );
				strBrandOptions = Path.Combine( strBrandOptions, PRODUCT_NAME );
				strBrandOptions = Path.Combine( strBrandOptions, BRAND_IMAGES );
				if( !Directory.Exists( strBrandOptions ) )
				{
					strBrandOptions = strBackupSettingsPath;
				}
			}
			
			return strBrandOptions;
		}
		
		public int GetDownloadThreadsCount()
		{
			return this._downloadThreadsCount;
		}
		
		/// <summary>
		/// Zero means a single thread; otherwise the count scales with the processor count, so 5
		/// per core on 8 processors gives 40.
		/// </summary>
		public void SetDownloadThreadCount( int countPerCore )
		{
			if( countPerCore == 0 )
			{
				this._downloadThreadsCount = 1;
			}
			else
				this._downloadThreadsCount = System.Environment.ProcessorCount * countPerCore;
		}
		
		/// <summary>
		/// Reads `AppConfig:MaxDownloadThreadsPerCore`, and returns 5 when it is missing or not an
		/// integer; callers can pass the result to `SetDownloadThreadCount`.
		/// </summary>
		public int GetDownloadThreadsCountFromSettings()
		{
			string strThreadsCount = (string)GetValue ("AppConfig:MaxDownloadThreadsPerCore", SettingsType.FeaturesSetting);
			int nThreadsPerCore = 5;
			if (!string.IsNullOrEmpty (strThreadsCount))
			{
				try
				{
					nThreadsPerCore = Int32.Parse (strThreadsCount);
				}
				catch (Exception)
				{
					nThreadsPerCore = 5;
				}
			}
			
			return nThreadsPerCore;
		}

		/// <summary>
		/// XPath 1.0 has no escape characters, so a value containing both quote kinds is built with
		/// `concat()`, wrapping each double quote in single quotes. For example, a'b"c becomes
		/// concat("a'b", '"', "c"). A value without single quotes is simply wrapped in single
		/// quotes.
		/// </summary>
		public static string XPathLiteral(string value)
		{
			if (!value.Contains ("'"))
			{
				return "'" + value + "'";
			}
			else if (!value.Contains ("\""))
			{
				return "\"" + value + "\"";
			}
			else
			{
				StringBuilder sb = new StringBuilder ();
				sb.Append ("concat(");
				string[] substrings = value.Split ('"');
				for ( int i = 0; i < substrings.Length; ++i)
				{
					bool needComma = (i > 0);
					if (substrings [i] != "")
					{
						if (i > 0)
						{
							sb.Append(", ");
						}
						sb.Append("\"");
						sb.Append(substrings[i]);
						sb.Append("\"");
						needComma = true;
					}
					if (i < substrings.Length - 1)
					{
						if (needComma)
						{
							sb.Append(", ");
						}
						sb.Append("'\"'");
					}
				}
				sb.Append(")");
				return sb.ToString();
			}
		}

		/// <summary>
		/// Computes and caches the bundle domain. In intelligent mode it is a fixed identifier when
		/// BrandLinkId is null, or else BrandLinkId with its dotted parts reversed ("x.y.z" becomes
		/// "z.y.x"). Otherwise it is the product name, or the brand product name when branded.
		/// ".Restore" is added only on the call that fills the cache, because later calls return
		/// the cached value whatever `IsRestoreApp` is.
		/// </summary>
		public string GetAppDomain( bool IsRestoreApp = false )
		{
			if( string.IsNullOrEmpty( sBundleDomain ) )
			{
				if( IsIntelli() )
				{
					if( _brandingVars.BrandLinkId == null )
						sBundleDomain = "com.zenmevio.DalvoniaIntelli";
					else
					{
						string strLinkId = _brandingVars.BrandLinkId;
						string[] strParts = strLinkId.Split( new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries );
						Array.Reverse( strParts );
						sBundleDomain = string.Join( ".", strParts );
					}
				}
				else
				{
					string strProductName = PRODUCT_NAME;
					Settings instance = GetInstance();
					if( instance._brandingVars.IsBranded )
					{
						strProductName = instance._brandingVars.ProductName;
					}
					sBundleDomain = strProductName;
				}
				Debug.Print( "Bundle Domain is set to '{0}'", sBundleDomain );
				if( IsRestoreApp )
					sBundleDomain += ".Restore";
			}
			
			return sBundleDomain;
		}

		#endregion
		/// <summary>
		/// Values of the Win32 EXTENDED_NAME_FORMAT enumeration, passed as integers to
		/// `GetUserNameEx`; `InitServerCheck` uses `NameUserPrincipal` (8) and `NameSamCompatible`
		/// (2).
		/// </summary>
		enum EXTENDED_NAME_FORMAT
		{
			NameUnknown          = 0,
			NameFullyQualifiedDN = 1,
			NameSamCompatible    = 2,
			NameDisplay          = 3,
			NameUniqueId         = 6,
			NameCanonical        = 7,
			NameUserPrincipal    = 8,
			NameCanonicalEx      = 9,
			NameServicePrincipal = 10,
			NameDnsDomain        = 12
		}
		
		public enum ActivationOptionsExitCodes : int
		{
			Error = -1,
			RestoreAndContinueSeccess = 0,
			GeneralSuccess = 1,
		}
		
		/// <summary>
		/// These integers are stored as the MachineInfo/State value, so renumbering them would
		/// change how existing files load; `Active` is an alias of `FullyActivated` (0).
		/// </summary>
		public enum ActivationState : int
		{
			FullyActivated = 0,
			PendingDataSelection = 1,
			PendingSettings = 2,
			NotActivated = 3,
			StateError = 4,
			PendingDataSelectionEx = 5,
			PendingSettingsEx = 6,
			PendingMigration = 7,
			Unsubscribed = 8,
			WAITING_ON_USER = 9,
			Active = FullyActivated,
		}
	}
}
