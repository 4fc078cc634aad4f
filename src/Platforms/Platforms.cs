/*
 * Builds lists of path-and-mask selections (ZDataObj) that describe which user data to pick up,
 * along with the platform helpers they rely on: registry configuration, external commands,
 * special-folder lookup and INI reading. Most methods branch on Platform.IsNixRunning, using
 * registry and native shell folder calls on Windows and home-relative paths elsewhere.
 * SmartSelectionData is the hub: its Get...Data methods resolve folders through
 * GetSpecialFolderFromID, GetFolderPathById, GEmailHandler and IniFile, and read category
 * definitions from a smart-selection XML file and, optionally, a policy XML document. In each
 * result list, a ZDataObj holds one or more ZPath entries and a single ZMask of extensions to
 * include or exclude.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Security;
using System.Runtime.InteropServices;
using Microsoft.Win32;




namespace Platforms
{
    /// <summary>
    /// Static access to per-application settings in the registry; a missing value on Windows comes
    /// back as null, while the non-Windows branch of Read returns string.Empty and Write reports
    /// true without storing anything.
    /// </summary>
    public class PlatformConfig
    {
        /// <summary>
        /// This static method will read the configuration from the Windows registry.
        /// On other platforms an empty string is returned.
        /// </summary>
        /// <param name="KeyName">The Key for which the data is read.</param>
        /// <param name="rk">Registry Key to be used for storing the data. </param>
        /// <param name="Application">The string specifies from which application/folder source is to be read.</param>
        /// 
        public static string Read(string KeyName, RegistryKey rk, string Application)
        {
            if (Platform.IsNixRunning())
                return string.Empty;
            else
                return ReadRegistry(KeyName, rk, Application);
        }

        /// <summary>
        /// This static method will store the configuration in the Windows registry.
        /// On other platforms nothing is stored and true is returned.
        /// </summary>
        ///<param name="value">value to be stored.</param>
        /// <param name="KeyName">The key in which the data is stored.</param>
        /// <param name="rk">Registry key to be used for storing the data. </param>
        /// <param name="Path">Path to the application folder.</param>
        public static bool Write(string value, string KeyName, RegistryKey rk, string Path)
        {
            if (Platform.IsNixRunning())
                return true;
            else
                return WriteToRegistry(value, KeyName, rk, Path);
        }

        /// <summary>
        /// Registers the given file silently by running Regsvr32 with /s and blocks until it exits;
        /// the path is wrapped in quotes so that spaces in it survive argument parsing.
        /// </summary>
        public static void Register(string service)
        {
            Process regsvrProc = Process.Start("Regsvr32", "/s \"" + service + "\"");
            regsvrProc.WaitForExit();
        }

        /// <summary>
        /// Same as Register, but /u makes Regsvr32 unregister the file instead; it is equally
        /// silent and blocking.
        /// </summary>
        public static void UnRegister(string service)
        {
            Process regsvrProc = Process.Start("Regsvr32", "/u /s \"" + service + "\"");
            regsvrProc.WaitForExit();
        }


        /// <summary>
        /// This static method will read the configuration from the Windows registry.
        /// </summary>
        /// <param name="KeyName">The Key for which the data is read.</param>
        /// <param name="rk">Registry Key to be used for storing the data. </param>
        /// <param name="Application">The string specifies from which application/folder source is to be read.</param>
        private static string ReadRegistry(string KeyName, RegistryKey rk, string Application)
        {
            // Opened read-only; a missing subkey makes the method return null instead of throwing.
            RegistryKey ark = rk.OpenSubKey(Application);
            if (ark == null)
            {
                return null;
            }
            else
            {
                try
                {
                    // The value name is upper-cased before the lookup; registry value names are
                    // case-insensitive, so this still finds a value that WriteToRegistry stored
                    // under its original casing. A missing value yields null, and a non-string
                    // value such as a DWORD makes the cast throw, which the catch also turns into
                    // null.
                    return (string)ark.GetValue(KeyName.ToUpper());
                }
                catch (Exception ex)
                {
                    return null;
                }
            }
        }


        /// <summary>
        /// This static method will store the configuration in the Windows registry.
        /// </summary>
        ///<param name="value">value to be stored.</param>
        /// <param name="KeyName">The key in which the data is stored.</param>
        /// <param name="rk">Registry key to be used for storing the data. </param>
        /// <param name="Path">Path to the application folder.</param>
        public static bool WriteToRegistry(string value, string KeyName, RegistryKey rk, string Path)
        {
            // Opened writable (second argument true) because SetValue needs write access; the
            // subkey is not created, so writing under a Path that does not exist yet returns
            // false.
            RegistryKey ark = rk.OpenSubKey(Path, true);
            if (ark == null)
            {
                return false;
            }
            else
            {
                try
                {
                    // Passing a string stores a string value, creating the named value or
                    // overwriting an existing one.
                    ark.SetValue(KeyName, value);
                }
                catch (Exception ex)
                {
                    // The key is closed on both the failure and the success path, so its handle is
                    // released before returning.
                    ark.Close();
                    return false;
                }
                ark.Close();
                return true;
            }
        }

        
    }


    public class ShellCmd
    {
        /// <summary>
        /// Runs a program directly, without the shell, and captures its output: standard output is
        /// returned with true on exit code 0, and standard error is returned with false otherwise.
        /// </summary>
        public static bool ExecShellCmd(string command, string args, out string cmdOutput)
        {
            string libPath = string.Empty;
            string libFallbackPath = string.Empty;
            try
            {
                // Both DYLD variables are saved so that the finally block can restore them.
                // Blanking them in this process means the child, which inherits this environment,
                // starts without the host's library search overrides. These variables are
                // process-wide, so other threads also see them empty while the command runs.
                libPath = Environment.GetEnvironmentVariable("DYLD_LIBRARY_PATH");
                libFallbackPath = Environment.GetEnvironmentVariable("DYLD_FALLBACK_LIBRARY_PATH");
                Environment.SetEnvironmentVariable("DYLD_LIBRARY_PATH", "");
                Environment.SetEnvironmentVariable("DYLD_FALLBACK_LIBRARY_PATH", "");
                Process proc = new Process();
                // UseShellExecute must be false for stream redirection, so command has to be an
                // executable path or a name resolvable through PATH, and args is passed as one raw
                // argument string.
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.RedirectStandardError = true;
                proc.StartInfo.FileName = command;
                proc.StartInfo.Arguments = args;
                proc.Start();
                // Standard error is drained on a separate thread while standard output is read,
                // so a child that fills either pipe cannot block.
                string errorOut = string.Empty;
                System.Threading.Thread errThread = new System.Threading.Thread(() => { errorOut = proc.StandardError.ReadToEnd(); });
                errThread.Start();
                string InfoOut = proc.StandardOutput.ReadToEnd();
                // Join guarantees that errorOut holds the complete standard error text before the
                // exit code decides which stream is returned.
                errThread.Join();
                // WaitForExit(2000) waits at most two seconds after both streams have closed; if
                // the process is still running after that, reading ExitCode throws
                // InvalidOperationException, which lands in the catch and yields false with empty
                // output.
                proc.WaitForExit(2000);
                // Example: a command that prints "ok" and exits with 0 returns true with cmdOutput
                // "ok"; exit code 1 returns false with whatever it wrote to standard error, even
                // if that is empty.
                if (proc.ExitCode == 0)
                {
                    cmdOutput = InfoOut;
                    return true;
                }
                else
                {
                    cmdOutput = errorOut;
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions, such as a command that cannot be started, are logged and reported as
                // false with empty output, so only the log tells them apart from a command that
                // ran and failed.
                TaskScheduler.tspOlogger.LogToFile("ExecShellCmd exception: " + ex.Message, JalteTra.LogActionStatus.statusFailed, JalteTra.LogActionType.typeInformation);
                cmdOutput = string.Empty;
                return false;
            }
            finally
            {
                // Restoring in finally puts the saved values back on every path, including
                // exceptions; a variable that was originally unset was saved as null, and setting
                // null removes it again.
                Environment.SetEnvironmentVariable("DYLD_LIBRARY_PATH", libPath);
                Environment.SetEnvironmentVariable("DYLD_FALLBACK_LIBRARY_PATH", libFallbackPath);
            }
        }
    }

    /// <summary>
    /// Static factory for smart-selection data: each Get...Data method returns a list of ZDataObj
    /// describing the paths and extension mask for one category of user data.
    /// </summary>
    public class SmartSelectionData
    {
        #region structs
        /// <summary>
        /// One selection unit: a set of paths that share a single mask. The constructor starts
        /// DataPaths empty and Mask as an empty include mask, so a freshly built object has no null
        /// members.
        /// </summary>
        public class ZDataObj
        {
            public List<ZPath> DataPaths;
            
            public ZMask Mask;

            public ZDataObj()
            {
                DataPaths = new List<ZPath>();
                Mask = new ZMask();
            }

            /// <summary>
            /// One selected location: type says whether stPath is a file or a folder, and
            /// bIncludeSub says whether a folder's subfolders are taken too. GetBookmarksData sets
            /// bIsSkipWatch to true for the bookmark file found under the local data folder.
            /// </summary>
            public class ZPath
            {
                #region pathtype
                public enum PathType
                {
                    TypeFile = 0,
                    TypeFolder,
                    /// <summary>
                    /// File and Folder are aliases with the same values as TypeFile and TypeFolder,
                    /// so either spelling compares equal.
                    /// </summary>
                    File = TypeFile, Folder = TypeFolder
                };
                #endregion

                public string stPath;

                public PathType type;

                public bool bIncludeSub;

                public bool bIsSkipWatch;

                public bool IsLibrary;
                public string LibraryID;

                public ZPath()
                {
                    stPath = "";
                    type = PathType.TypeFile;
                    bIncludeSub = false;
                    bIsSkipWatch = false;
                    IsLibrary = false;
                    LibraryID = "";
                }

            }

            /// <summary>
            /// Extension filter applied to every path of one ZDataObj. The default is an empty
            /// string with include type, and that default is what objects built without a mask
            /// (desktop, documents, bookmarks) carry.
            /// </summary>
            public class ZMask
            {
                #region masktype
                public enum MaskType
                {
                    MaskInclude = 0,
                    MaskExclude,
                    // A StringMask (a ';'-joined list of extensions to take) is an include mask.
                    MaskType_Include = MaskInclude, MaskType_Exclude = MaskExclude, StringMask = MaskInclude
                };
                #endregion

                public string stMask;
                public MaskType type;

                public ZMask()
                {
                    stMask = "";
                    type = MaskType.MaskInclude;
                }
            }

            
        }
        #endregion

        #region Methods - Static
        /// <summary>
        /// Returns the Desktop folder with all its subfolders as a single unmasked ZDataObj inside
        /// a one-element list; the folder is not checked for existence.
        /// </summary>
        public static List<ZDataObj> GetDesktopData()
        {
            ZDataObj obj = new ZDataObj();
            ZDataObj.ZPath path = new ZDataObj.ZPath();

            path.stPath = Platform.GetSpecialFolderPath(Environment.SpecialFolder.Desktop);
            path.type = ZDataObj.ZPath.PathType.TypeFolder;
            path.bIncludeSub = true;
            obj.DataPaths.Add(path);
            List<ZDataObj> lstDesktopDataObject = new List<ZDataObj>();
            lstDesktopDataObject.Add(obj);
            return lstDesktopDataObject;
        }

        /// <summary>
        /// Same shape as GetDesktopData, but for the Personal (documents) folder.
        /// </summary>
        public static List<ZDataObj> GetDocumentsData()
        {
            ZDataObj obj = new ZDataObj();
            ZDataObj.ZPath path = new ZDataObj.ZPath();

            path.stPath = Platform.GetSpecialFolderPath(Environment.SpecialFolder.Personal);

            path.type = ZDataObj.ZPath.PathType.TypeFolder;
            path.bIncludeSub = true;
            obj.DataPaths.Add(path);
            List<ZDataObj> lstDesktopDataObject = new List<ZDataObj>();
            lstDesktopDataObject.Add(obj);
            return lstDesktopDataObject;
        }

        /// <summary>
        /// Turns email locations into selections, one ZDataObj per rule. Windows uses
        /// GEmailHandler.GetEmailRules and other platforms use GetNixEmailRules; rules with an
        /// empty FullPath are dropped.
        /// </summary>
        public static List<ZDataObj> GetEmailData()
        {
            GEmailHandler gem = new GEmailHandler();
            List<EmailPathInfo> emailRules;

            if (!Platform.IsNixRunning()) emailRules = gem.GetEmailRules();
            else emailRules = gem.GetNixEmailRules();

            List<ZDataObj> resultList = new List<ZDataObj>();
            foreach (EmailPathInfo epi in emailRules)
            {
                if (string.IsNullOrEmpty(epi.FullPath))
                    continue;

                ZDataObj dataObj = new ZDataObj();
                ZDataObj.ZPath path = new ZDataObj.ZPath();

                path.stPath = epi.FullPath;
                // The two PathType enums are distinct types, so the value is mapped explicitly; a
                // folder rule gets bIncludeSub true and a file rule gets false.
                path.type = (epi.pathType == EmailPathInfo.PathType.TypeFile) ? ZDataObj.ZPath.PathType.TypeFile : ZDataObj.ZPath.PathType.TypeFolder;
                path.bIncludeSub = epi.pathType == EmailPathInfo.PathType.TypeFolder ? true : false;
                dataObj.DataPaths.Add(path);

                // Without a mask, the object keeps the constructor's empty include mask; with one,
                // the include or exclude type is carried over. Example: a folder rule with Mask
                // ".pst" and MaskInclude becomes one folder path with subfolders and an include
                // mask of ".pst".
                if (!string.IsNullOrEmpty(epi.Mask))
                {
                    ZDataObj.ZMask mask = new ZDataObj.ZMask();
                    mask.stMask = epi.Mask;
                    mask.type = (epi.maskType == EmailPathInfo.MaskType.MaskInclude) ? ZDataObj.ZMask.MaskType.MaskInclude : ZDataObj.ZMask.MaskType.MaskExclude;
                    dataObj.Mask = mask;
                }

                resultList.Add(dataObj);
            }
            
            return resultList;
        }


        #region BookmarksData

        /// <summary>
        /// To copy bookmarks (without deltas)
        /// this data object should be added as additional data object along with other browser data objects in smart selection
        /// </summary>
        /// <returns></returns>
        public static List<ZDataObj> GetBookmarksData()
        {
            // Each bookmark source that exists on disk becomes its own ZDataObj holding one path
            // and no mask; missing sources are simply left out, so the list can be empty.
            List<ZDataObj> lstDataObjects = new List<ZDataObj>();

            #region Fetch bookmark paths

            //Bookmarks (common)  
            //CHROME Bookmarks file
            //Firefox - Profiles.ini --> mozilla/firefox
            //Safari
            //opera

            string sAppData = string.Empty; //Roaming
            string sLocalData = string.Empty; //Local
            // bPath is a local struct filled field by field; every field read below must be
            // assigned in both platform branches, or the compiler rejects the read.
            BookmarksPaths bPath;
            if (Platform.IsNixRunning())
            {
                // On non-Windows, both roots are the Library folder under the home path, and the
                // fragments below begin with '/'. On Windows, they begin with '\' and are appended
                // to the roaming and local application-data folders.
                sAppData = Platform.GetSpecialFolderPath((Environment.SpecialFolder)Const.USER) + @"/Library";
                sLocalData = sAppData;

                bPath.chromeBkmFile = @"/Application Support/Google/Chrome/Default/Bookmarks";
                bPath.firefoxPath = @"/Application Support/Firefox/";
                bPath.firefoxIniFile = @"profiles.ini";
                bPath.firefoxBkmFile = @"/places.sqlite";
                bPath.safariBkmFile = @"/Safari/Bookmarks.plist";
                bPath.operaBkmFile = @"/Opera/bookmarks.adr";
            }
            else
            {
                sAppData = Platform.GetSpecialFolderPath(Environment.SpecialFolder.ApplicationData);
                sLocalData = Platform.GetSpecialFolderPath(Environment.SpecialFolder.LocalApplicationData);

                bPath.chromeBkmFile = @"\Google\Chrome\User Data\Default\Bookmarks";
                bPath.firefoxPath = @"\Mozilla\Firefox\";
                bPath.firefoxIniFile = @"profiles.ini";
                bPath.firefoxBkmFile = @"\places.sqlite";
                bPath.safariBkmFile = @"\Apple Computer\Safari\Bookmarks.plist";
                bPath.operaBkmFile = @"\Opera\Opera\bookmarks.adr";
            }

            // Only this first source is looked up under the local data root; the later ones use
            // the roaming root, which is the same folder on non-Windows.
            string chromePath = sLocalData + bPath.chromeBkmFile;
            string firefoxMgmtFile, firefoxProfiles, safariBkmPath, operaBkmPath;

            if (File.Exists(chromePath))
            {
                ZDataObj cobj = new ZDataObj();
                ZDataObj.ZPath path = new ZDataObj.ZPath();
                path.stPath = chromePath;

                path.bIncludeSub = false;
                path.type = ZDataObj.ZPath.PathType.TypeFile;
                // This is the only path in this method that is flagged bIsSkipWatch.
                path.bIsSkipWatch = true;
                cobj.DataPaths.Add(path);
                lstDataObjects.Add(cobj);
            }

            firefoxMgmtFile = sAppData + bPath.firefoxPath + bPath.firefoxIniFile;

            if (File.Exists(firefoxMgmtFile))
            {
                IniFile iniFile = new IniFile(firefoxMgmtFile);
                // The profile folder comes from the Path entry of the [Profile0] section, so only
                // the first listed profile is used. Example: roaming root "C:\R" plus firefoxPath,
                // the entry "Profiles/x.default" and firefoxBkmFile gives a mixed-separator path
                // that the Replace below normalises.
                firefoxProfiles = sAppData + bPath.firefoxPath + iniFile.IniReadValue("Profile0", "Path") + bPath.firefoxBkmFile;

                if (File.Exists(firefoxProfiles))
                {
                    ZDataObj dobj = new ZDataObj();
                    ZDataObj.ZPath path = new ZDataObj.ZPath();
                    // AltDirectorySeparatorChar is '/' on Windows, so forward slashes from the INI
                    // value become backslashes; on Unix-like systems both separators are '/' and
                    // the call changes nothing.
                    firefoxProfiles = firefoxProfiles.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                    path.stPath = firefoxProfiles;
                    path.bIncludeSub = false;
                    path.type = ZDataObj.ZPath.PathType.TypeFile;
                    dobj.DataPaths.Add(path);
                    lstDataObjects.Add(dobj);
                }
            }

            safariBkmPath = sAppData + bPath.safariBkmFile;

            if (File.Exists(safariBkmPath))
            {
                ZDataObj sobj = new ZDataObj();
                ZDataObj.ZPath path = new ZDataObj.ZPath();

                path.stPath = safariBkmPath;
                path.bIncludeSub = false;
                path.type = ZDataObj.ZPath.PathType.TypeFile;
                sobj.DataPaths.Add(path);
                lstDataObjects.Add(sobj);
            }

            operaBkmPath = sAppData + bPath.operaBkmFile;

            if (File.Exists(operaBkmPath))
            {
                ZDataObj oobj = new ZDataObj();
                ZDataObj.ZPath path = new ZDataObj.ZPath();

                path.stPath = operaBkmPath;
                path.bIncludeSub = false;
                path.type = ZDataObj.ZPath.PathType.TypeFile;
                oobj.DataPaths.Add(path);
                lstDataObjects.Add(oobj);
            }
            #endregion

            //only for windows
            if (!Platform.IsNixRunning())
            {
                // The Favorites folder is added whole with its subfolders, and only on Windows.
                string favoriteFolderPath = Platform.GetSpecialFolderPath(Environment.SpecialFolder.Favorites);
                if (Directory.Exists(favoriteFolderPath))
                {
                    ZDataObj obj = new ZDataObj();
                    ZDataObj.ZPath path = new ZDataObj.ZPath();
                    path.stPath = favoriteFolderPath;
                    path.bIncludeSub = true;
                    path.type = ZDataObj.ZPath.PathType.TypeFolder;
                    obj.DataPaths.Add(path);
                    lstDataObjects.Add(obj);
                }
            }

            return lstDataObjects;
        }

        #endregion

        public static List<ZDataObj> GetiPhoneData(XmlDocument sPolicy, string smartSelectionXmlPath)
        {
            // This category always takes its mask from the ext element of the smart-selection XML;
            // no policy document or forced mask is consulted.
            return GetSmartDataObjFromXML("iPhone", false, false, sPolicy, smartSelectionXmlPath);
         }
        /// <summary>
        /// Each category wrapper passes its profile name. A non-empty sForceMask turns on
        /// bForcedMask, but when isWebPolicy is true the policy document still supplies the mask.
        /// </summary>
        public static List<ZDataObj> GetPhotosData(bool isWebPolicy, XmlDocument sPolicy, string smartSelectionXmlPath, string sForceMask = null)
        {
            return GetSmartDataObjFromXML("Photos", isWebPolicy, !string.IsNullOrEmpty(sForceMask), sPolicy, smartSelectionXmlPath, sForceMask);
        }
        public static List<ZDataObj> GetVideosData(bool isWebPolicy, XmlDocument sPolicy, string smartSelectionXmlPath, string sForceMask = null)
        {
            return GetSmartDataObjFromXML("Videos", isWebPolicy, !string.IsNullOrEmpty(sForceMask), sPolicy, smartSelectionXmlPath, sForceMask);
        }
        public static List<ZDataObj> GetMusicData(bool isWebPolicy, XmlDocument sPolicy, string smartSelectionXmlPath, string sForceMask = null)
        {
            return GetSmartDataObjFromXML("Music", isWebPolicy, !string.IsNullOrEmpty(sForceMask), sPolicy, smartSelectionXmlPath, sForceMask);
        }
        public static List<ZDataObj> GetOfficeData(bool isWebPolicy, XmlDocument sPolicy, string smartSelectionXmlPath, string sForceMask = null)
        {
            return GetSmartDataObjFromXML("Office Files", isWebPolicy, !string.IsNullOrEmpty(sForceMask), sPolicy, smartSelectionXmlPath, sForceMask);
        }
        public static List<ZDataObj> GetFinancialData(bool isWebPolicy, XmlDocument sPolicy, string smartSelectionXmlPath, string sForceMask = null)
        {
            return GetSmartDataObjFromXML("Financial Files", isWebPolicy, !string.IsNullOrEmpty(sForceMask), sPolicy, smartSelectionXmlPath, sForceMask);
        }
        public static List<ZDataObj> GetMiscData(bool isWebPolicy, XmlDocument sPolicy, string smartSelectionXmlPath, string sForceMask = null)
        {
            return GetSmartDataObjFromXML("Miscellaneous Files", isWebPolicy, !string.IsNullOrEmpty(sForceMask), sPolicy, smartSelectionXmlPath, sForceMask);
        }
        public static List<ZDataObj> GetBooksData(bool isWebPolicy, XmlDocument sPolicy, string smartSelectionXmlPath, string sForceMask = null)
        {
            return GetSmartDataObjFromXML("eBooks and PDF", isWebPolicy, !string.IsNullOrEmpty(sForceMask), sPolicy, smartSelectionXmlPath, sForceMask);
        }

        public static List<ZDataObj> GetFilesFoldersData(string sForceMask = null)
        {
            return null;
        }

        //sForceMask takes priority over sPolicy for XML mask.  It is intended to use when sPolicy object cannot be used, but it needs to find an online inclusion selection
        private static List<ZDataObj> GetSmartDataObjFromXML(string sProfileName, bool bOnlinePolicy, bool bForcedMask, XmlDocument sPolicy, string xmlPath, string sMask = null)
        {
            // Only an empty string short-circuits to null. The Load call sits outside the try, so
            // a missing or malformed file raises an exception to the caller instead of returning
            // null.
            if (xmlPath == string.Empty)
                return null;
            
            string xPathString = String.Empty;
            // Selects the data element whose name attribute equals the profile name; for example,
            // "Photos" gives /smartdata/data[@name='Photos'].
            xPathString = @"/smartdata/data[@name='" + sProfileName + "']";
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the file are not fetched
            // during loading.
            xmlDoc.XmlResolver = null;

            xmlDoc.Load(xmlPath);
            List<ZDataObj> dataObjLst = new List<ZDataObj>();
            try
            {
                // If no element matches, dataElement is null and the next line throws, which the
                // catch turns into null; only the first item element is used.
                XmlElement dataElement = (XmlElement)xmlDoc.SelectSingleNode(xPathString);

                XmlElement itemElement = (XmlElement)dataElement.GetElementsByTagName("item")[0];
                string stmask = string.Empty;

                // The mask source is chosen in this order: first, the policy document's Extensions
                // item named by the data element's guihtml attribute when bOnlinePolicy is set;
                // then sMask when it is forced and non-empty; otherwise, the text of the item's
                // first ext element.
                if (bOnlinePolicy)
                {
                    string sPolicyExtensions = "/Policy/Extensions/Item[@Name='";
                    sPolicyExtensions += dataElement.GetAttribute("guihtml");
                    sPolicyExtensions += "']";
                    stmask = sPolicy.SelectSingleNode(sPolicyExtensions).InnerText;
                }
                else
                {
                    if (bForcedMask && !string.IsNullOrEmpty(sMask))
                    {
                        stmask = sMask;
                    }
                    else
                    {
                        XmlElement maskElement = (XmlElement)itemElement.GetElementsByTagName("ext")[0];
                        stmask = maskElement.InnerText;
                    }
                }

                 //create datapaths here
                ZDataObj dobj = new ZDataObj();
                // Each child of the first folders element is a folder ID string resolved by
                // GetSpecialFolderFromID; IDs it does not recognise resolve to empty and are
                // skipped.
                foreach (XmlElement path in itemElement.GetElementsByTagName("folders")[0].ChildNodes)
                {
                    string sPath = GetSpecialFolderFromID(path.InnerText);
                    if (string.IsNullOrEmpty(sPath))
                        continue;

                    ZDataObj.ZPath zpath = new ZDataObj.ZPath();
                    zpath.stPath = sPath;
                    // An existing directory is taken with its subfolders; anything else, including
                    // a path that does not exist yet, is recorded as a single file.
                    if (Directory.Exists(sPath))
                    {
                        zpath.bIncludeSub = true;
                        zpath.type = ZDataObj.ZPath.PathType.TypeFolder;
                    }
                    else
                    {
                        zpath.bIncludeSub = false;
                        zpath.type = ZDataObj.ZPath.PathType.TypeFile;
                    }

                    dobj.DataPaths.Add(zpath);
                }

                // The object is added only when at least one path resolved, so the caller gets an
                // empty list rather than an object with no paths. Asterisks are stripped from the
                // mask, so "*.jpg;*.png" becomes ".jpg;.png", and the type is always include here.
                if (dobj.DataPaths.Count > 0)
                {
                    ZDataObj.ZMask zmask = new ZDataObj.ZMask
                    {
                        stMask = stmask.Replace("*", ""),
                        type = ZDataObj.ZMask.MaskType.MaskInclude
                    };

                    dobj.Mask = zmask;
                    dataObjLst.Add(dobj);
                }
                
                return dataObjLst;
            }
            catch (Exception ex)
            {
                // Any failure inside the try, such as a missing node or policy item, returns null,
                // so callers must handle null as well as an empty list.
                return null;
            }
        }

        /// <summary>
        /// On Windows, the CSIDL value goes straight to SHGetFolderPath with a 260-character
        /// buffer, the MAX_PATH size; an exception yields string.Empty.
        /// </summary>
        public static string GetFolderPathById(int FolderID)
        {
            if (!Platform.IsNixRunning())
            {
                try
                {
                    StringBuilder outPath = new StringBuilder(260);

                    Platforms.WinNat.SHGetFolderPath(IntPtr.Zero, FolderID, IntPtr.Zero, 0, outPath);
                    return outPath.ToString();
                }
                catch (Exception ex)
                {
                    return string.Empty;
                }
            }
            else
            {
                //https://developer.apple.com/library/mac/#documentation/General/Conceptual/MOSXAppProgrammingGuide/AppRuntime/AppRuntime.html#//apple_ref/doc/uid/TP40010543-CH2-SW20

                string home = Platform.GetSpecialFolderPath((Environment.SpecialFolder)Const.USER);
                // On non-Windows, the video ID maps to Movies under home, the three common media
                // IDs return empty, and every other ID falls through to a shared path built from
                // the parent of Personal. Example: if Personal is "/A/B", the default branch
                // returns "/A/Users/Shared/".
                switch (FolderID)
                {
                    case Const.CSIDL_VIDS : //CSIDL_MYVIDEO - My Movies
                        return home + Path.DirectorySeparatorChar + @"Movies"; 
                    case Const.CSIDL_COMMON_PICTURES : //CSIDL_COMMON_PICTURES 
                        return string.Empty;
                    case Const.CSIDL_COMMON_MUSIC : //CSIDL_COMMON_MUSIC 
                        return string.Empty;
                    case Const.CSIDL_COMMON_VIDEO : //CSIDL_COMMON_VIDEO 
                        return string.Empty;
                    default : //CSDIL_COMMON_DOCUMENTS
                        return Directory.GetParent(Platform.GetSpecialFolderPath(Environment.SpecialFolder.Personal)).FullName + Path.DirectorySeparatorChar + "Users" + Path.DirectorySeparatorChar + "Shared" + Path.DirectorySeparatorChar;
                }
            }
        }

        /// <summary>
        /// Returns the parent of the all-users desktop folder on Windows, or the parent of the home
        /// folder plus "/Shared" elsewhere. Any exception, including a path that has no parent,
        /// gives string.Empty.
        /// </summary>
        public static string GetAllUsersFolder()
        {
            if (!Platform.IsNixRunning())
            {
                try
                {
                    StringBuilder outPath = new StringBuilder(259);
                 
                    Platforms.WinNat.SHGetFolderPath(IntPtr.Zero, Const.CSIDL_COMMON_DESKTOPDIRECTORY, IntPtr.Zero, 0, outPath);
                    return Directory.GetParent(outPath.ToString()).FullName;
                }
                catch (Exception ex)
                {
                    return string.Empty;
                }
            }
            else
            {
                //https://developer.apple.com/library/mac/#documentation/General/Conceptual/MOSXAppProgrammingGuide/AppRuntime/AppRuntime.html#//apple_ref/doc/uid/TP40010543-CH2-SW20
                try
                {
                    string home = Platform.GetSpecialFolderPath((Environment.SpecialFolder)Const.USER);
                    string allUsers = Directory.GetParent(home).FullName + "/Shared";
                    return allUsers;
                }
                catch (Exception ex)
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Returns 0 with the folder path on success, and -1 with string.Empty otherwise.
        /// </summary>
        public static int GetKnownFolderPath(Guid folderGuid, out string folderPath)
        {
            if (!Platform.IsNixRunning())
            {
                IntPtr pPath;
                if (Platforms.WinNat.SHGetKnownFolderPath(folderGuid, 0, IntPtr.Zero, out pPath) == 0)
                {
                    folderPath = Marshal.PtrToStringUni(pPath);
                    // SHGetKnownFolderPath allocates the returned string with the COM task
                    // allocator, so it is freed here once it has been copied into a managed
                    // string.
                    Marshal.FreeCoTaskMem(pPath);
                    return 0;
                }
                else
                {
                    folderPath = string.Empty;
                    return -1;
                }
            }
            else
            {
                //https://developer.apple.com/library/mac/#documentation/General/Conceptual/MOSXAppProgrammingGuide/AppRuntime/AppRuntime.html#//apple_ref/doc/uid/TP40010543-CH2-SW20
                if (folderGuid.ToString().ToLower() == "374DE290-123F-4565-9164-39C4925E467B".ToLower())
                {
                    // On non-Windows, only the single GUID compared above is supported, and it
                    // maps to Downloads under the Personal folder; any other GUID returns -1. Both
                    // sides are lowercased because Guid.ToString emits lowercase hex.
                    string home = Platform.GetSpecialFolderPath(Environment.SpecialFolder.Personal);
                    folderPath = home + Path.DirectorySeparatorChar + "Downloads";
                    return 0;
                }
                else
                {
                    folderPath = string.Empty;
                    return -1;
                }
            }
        }

        /// <summary>
        /// Expands a folder-ID token at the start of sID into a real path and keeps any suffix.
        /// Example: "FOLDERID_Pictures\Holiday" becomes the MyPictures path followed by "\Holiday".
        /// Matching is case-sensitive and checks only the prefix; an unrecognised token returns
        /// string.Empty.
        /// </summary>
        private static string GetSpecialFolderFromID(string sID)
        {
            // The video path is looked up on every call, before it is known whether sID needs it.
            string vidPath = GetFolderPathById(Const.CSIDL_VIDS);

            // Replace swaps every occurrence of the token, not just the prefix. No earlier token
            // in this chain is a prefix of a later one, so reordering the checks would not change
            // which branch matches.
            if (String.Compare(sID, 0, "FOLDERID_Documents", 0, "FOLDERID_Documents".Length, false) == 0)
            {
                return sID.Replace("FOLDERID_Documents", Platform.GetSpecialFolderPath(Environment.SpecialFolder.Personal));
            }
            else if (String.Compare(sID, 0, "FOLDERID_Desktop", 0, "FOLDERID_Desktop".Length, false) == 0)
            {
                return sID.Replace("FOLDERID_Desktop", Platform.GetSpecialFolderPath(Environment.SpecialFolder.Desktop));
            }
            else if (String.Compare(sID, 0, "FOLDERID_Pictures", 0, "FOLDERID_Pictures".Length, false) == 0)
            {
                return sID.Replace("FOLDERID_Pictures", Platform.GetSpecialFolderPath(Environment.SpecialFolder.MyPictures));
            }
            else if (String.Compare(sID, 0, "FOLDERID_Music", 0, "FOLDERID_Music".Length, false) == 0)
            {
                return sID.Replace("FOLDERID_Music", Platform.GetSpecialFolderPath(Environment.SpecialFolder.MyMusic));
            }
            else if (String.Compare(sID, 0, "FOLDERID_Downloads", 0, "FOLDERID_Downloads".Length, false) == 0)
            {
                // Downloads is derived as a sibling of the Personal folder: if Personal is
                // "/A/Documents", the result is "/A/Downloads".
                return sID.Replace("FOLDERID_Downloads", Path.Combine(Directory.GetParent(Platform.GetSpecialFolderPath(Environment.SpecialFolder.Personal)).FullName,"Downloads"));
            }
            else if (String.Compare(sID, 0, "FOLDERID_Videos", 0, "FOLDERID_Videos".Length, false) == 0)
            {
                return sID.Replace("FOLDERID_Videos", vidPath);
            }
            else if (String.Compare(sID, 0, "FOLDERID_RoamingAppData", 0, "FOLDERID_RoamingAppData".Length, false) == 0)
            {
                return sID.Replace("FOLDERID_RoamingAppData", Platform.GetSpecialFolderPath(Environment.SpecialFolder.ApplicationData));
            }
            else if (String.Compare(sID, 0, "FOLDERID_PublicPictures", 0, "FOLDERID_PublicPictures".Length, false) == 0)
            {
                // Public folders are resolved through GetFolderPathById, which returns
                // string.Empty for these IDs on non-Windows, and the result is then passed through
                // Platform.AppendBS.
                return sID.Replace("FOLDERID_PublicPictures", Platform.AppendBS(GetFolderPathById(Const.CSIDL_COMMON_PICTURES)));
            }
            else if (String.Compare(sID, 0, "FOLDERID_PublicMusic", 0, "FOLDERID_PublicMusic".Length, false) == 0)
            {
                return sID.Replace("FOLDERID_PublicMusic", Platform.AppendBS(GetFolderPathById(Const.CSIDL_COMMON_MUSIC)));
            }
            else if (String.Compare(sID, 0, "FOLDERID_PublicVideos", 0, "FOLDERID_PublicVideos".Length, false) == 0)
            {
                return sID.Replace("FOLDERID_PublicVideos", Platform.AppendBS(GetFolderPathById(Const.CSIDL_COMMON_VIDEO)));
            }
            else if (String.Compare(sID, 0, "FOLDERID_ProgramData", 0, "FOLDERID_ProgramData".Length, false) == 0)
            {
                return sID.Replace("FOLDERID_ProgramData", Platform.GetSpecialFolderPath(Environment.SpecialFolder.CommonApplicationData));
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Relative path fragments for each bookmark source, filled separately for each platform by
        /// GetBookmarksData.
        /// </summary>
        private struct BookmarksPaths
        {
            public string chromeBkmFile;
            public string firefoxPath;
            public string firefoxIniFile;
            public string firefoxBkmFile;
            public string safariBkmFile;
            public string operaBkmFile;
            
        }
        #endregion
    }

    /// <summary>
    /// One email location rule, produced by GEmailHandler and converted by
    /// SmartSelectionData.GetEmailData into a ZDataObj; its enums mirror those of ZPath and ZMask
    /// but are separate types.
    /// </summary>
    public class EmailPathInfo
    {
        public string FullPath;
        public PathType pathType;
        public MaskType maskType;
        public string Mask;


        public enum MaskType
        { 
            MaskInclude = 0,
            MaskExclude

        };

        public enum PathType
        { 
            TypeFile = 0, 
            TypeFolder

        };

        public EmailPathInfo()
        {
            FullPath = string.Empty;
            pathType = PathType.TypeFile;
            maskType = MaskType.MaskInclude;
            Mask = string.Empty;
        }
        /// <summary>
        /// Get parent path for a provided path.
        /// Ex: C:\documents -> C:\
        /// Ex: C:\users\docs\sample.PST -> C:\users\docs\
        /// </summary>
        /// <param name="stPath"></param>
        /// <returns></returns>
        public static string GetParentPath(string stPath)
        {

            if (string.IsNullOrEmpty(stPath))
                return stPath;

            // Convert.ToString turns a null parent, as for a root such as "C:\", into an empty
            // string, in which case the input is returned unchanged.
            string parentDir = Convert.ToString(Directory.GetParent(stPath));
            if (string.IsNullOrEmpty(parentDir))
            {
                return stPath;
            }
            else return Platform.AppendBS(parentDir);
        }

        /// <summary>
        /// To Read string in binary format (value is returned as byte [])
        /// </summary>
        public static string ReadBinaryReg(byte[] bytes)
        {
            string result = "";

            if (bytes != null && bytes.Length != 0)
            {
                // Each byte is widened to a char and zero bytes are skipped, so UTF-16LE text made
                // of single-byte characters comes out readable: {0x41,0x00,0x42,0x00} gives "AB".
                foreach (char c in bytes)
                {
                    if (c == 0)
                        continue;

                    result += c;
                }
            }


            return result;
        }
        /// <summary>
        /// To verify if machine OS is Win8
        /// </summary>
        /// <returns></returns>
        public static bool IsWin8()
        {
            OperatingSystem os = Environment.OSVersion;
            Version ver = os.Version;
            // Only major version 6 with a minor version above 1 counts: 6.2 returns true, 6.1
            // returns false, and major version 10 returns false.
            if ((ver.Major == 6 && ver.Minor > 1))
            {
                return true;
            }
            return false;
        }

    }

    /// <summary>
    /// Collects email rules for each platform; _aEmailPaths is replaced with a new list on every
    /// call, so a list returned earlier is not altered by a later call.
    /// </summary>
    public class GEmailHandler
    {
        private List<EmailPathInfo> _aEmailPaths;

        public List<EmailPathInfo> GetEmailRules()
        {
            _aEmailPaths = new List<EmailPathInfo>();
        
            // Rules are appended in a fixed order: WindowsLiveHandler, then OutlookHandler, then
            // OEHandler, which is used only when the OS major version is below 6.
            WindowsLiveHandler wlh = new WindowsLiveHandler();
            OutlookHandler oh = new OutlookHandler();
            OEHandler oe = new OEHandler();
            List<EmailPathInfo> wlRules = wlh.GetWindowsLiveRules();
            List<EmailPathInfo> olRules = oh.GetOutlookRules();

            if (wlRules.Count > 0)
                _aEmailPaths.AddRange(wlRules);

            if (olRules.Count > 0)
                _aEmailPaths.AddRange(olRules);

            if (Environment.OSVersion.Version.Major < 6) //outlook express for XP
            {
                List<EmailPathInfo> oeRules = oe.GetOutlookExpressRules();
                if (oeRules.Count > 0)
                    _aEmailPaths.AddRange(oeRules);
            }

            return _aEmailPaths;
        }

        public List<EmailPathInfo> GetNixEmailRules()
        {
            _aEmailPaths = new List<EmailPathInfo>();

            // The only non-Windows rule is the Library/Mail folder under home, added as a folder
            // with an empty include mask when it exists; otherwise the list is empty.
            string home = Platform.GetSpecialFolderPath((Environment.SpecialFolder)Const.USER);

            //Adding Mail folder
            string sPath = home + Path.DirectorySeparatorChar + @"Library/Mail";
            if (Directory.Exists(sPath))
            {
                EmailPathInfo emailPath = new EmailPathInfo();
                emailPath.FullPath = Platform.AppendBS(sPath);
                emailPath.maskType = EmailPathInfo.MaskType.MaskInclude;
                emailPath.Mask = "";
                emailPath.pathType = EmailPathInfo.PathType.TypeFolder;

                _aEmailPaths.Add(emailPath);
            }

            return _aEmailPaths;
        }
    }


    /// <summary>
    /// Reads and writes INI-style key/value files at path. Writes always go through kernel32; reads
    /// use kernel32 on Windows and a plain line scan elsewhere.
    /// </summary>
    public class IniFile
    {
        public string path;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section,string key, string val,string filePath);
        [DllImport("kernel32")] 
        private static extern int GetPrivateProfileString(string section,string key,string def,StringBuilder retVal, int size, string filePath); 

        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        /// <summary>
        /// WritePrivateProfileString creates the section or key if it is absent and overwrites an
        /// existing value.
        /// </summary>
        public void IniWriteValue(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, this.path); ;
        }

        public string IniReadValue(string Section, string Key)
        {
            if (Platform.IsNixRunning())
            {
               

                    string sValue = string.Empty;
                    // blockFound becomes true at the first line that contains Section anywhere in
                    // its text and stays true; after that, the first line containing Key yields
                    // everything past Key.Length + 1 characters, which assumes the line starts
                    // with "Key=". Example: for Key "Path", the line "Path=Profiles/x.default"
                    // gives "Profiles/x.default". An unmatched key returns string.Empty.
                    bool blockFound = false;
                    string[] textValue = File.ReadAllLines(path);
                    foreach (string sLine in textValue)
                    {
                        if (sLine.Contains(Section))
                        {
                            blockFound = true;
                        }

                        if (sLine.Contains(Key))
                        {
                            if (blockFound)
                            {
                                sValue = sLine.Substring(Key.Length + 1);
                                break;
                            }
                        }
                    }
                    return sValue;
                
            }
            else
            {
                // The Windows branch copies at most 254 characters plus a terminator into the
                // 255-character buffer, and the "" default makes an absent key come back as an
                // empty string.
                StringBuilder temp = new StringBuilder(255); 
                int i = GetPrivateProfileString(Section, Key, "", temp,255, this.path);

                return temp.ToString();
            }
        }
    }
}
