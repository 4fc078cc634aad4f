/*
 * Wraps platform-specific behaviour behind static helpers so callers run the same code on Windows,
 * Mac OS X and Linux under Mono. InitPlatform detects the OS and stores it in _RunningPlatform. On
 * Windows it also initialises common controls, and on every platform it hooks AssemblyResolve so
 * libraries load from a per-platform subfolder. Some methods switch on that stored value, while
 * others call IsNixRunning or IsMacRunning afresh on each call. Path helpers convert between local
 * paths and slash-separated relative forms, and network helpers use the WLAN API on Windows or run
 * command-line tools through Execute and parse their text with regular expressions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using JalteTra;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using NativeWifi;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;


namespace Platforms
{

    /// <summary>
    /// All members are static; the class keeps only _RunningPlatform, ologger and the shared
    /// gateway regex as state. Being a static class is what lets it host the AppendBS extension
    /// method.
    /// </summary>
    public static class Platform
    {
        /// <summary>
        /// Used only by HandleFormDrag to hand a WM_SYSCOMMAND message for the form to default
        /// window handling.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr DefWindowProc(IntPtr hWnd, uint uMsg, UIntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Called just before the DefWindowProc call in HandleFormDrag, so the control that was
        /// pressed does not keep the mouse capture.
        /// </summary>
        [DllImportAttribute("user32.dll")]
        private static extern bool ReleaseCapture();

        /// <summary>
        /// Null until StartLogging runs. sConvertFilePathFromRelative and the catch path of
        /// ReducePathsToParent use it without a check, so StartLogging must come before them.
        /// </summary>
        public static JalteTra.Logger ologger;

        private const uint WM_SYSCOMMAND = 0x0112;
        /// <summary>
        /// Passed as the wParam of the WM_SYSCOMMAND message sent by HandleFormDrag.
        /// </summary>
        private const uint MOUSE_MOVE = 0xF012;

        /// <summary>
        /// Written only by InitPlatform. IsMacRunning reads it but never writes it, so before
        /// InitPlatform it probes uname on every call.
        /// </summary>
        private static TYPE _RunningPlatform = TYPE.PT_UNKNOWN;
        /// <summary>
        /// Compared exactly against Process.ProcessName, which carries no file extension.
        /// </summary>
        public static string PROCESSNAME = "Dalvonia";
        public static string RES_PROCESSNAME = "DalvoniaRestore";
        private static string gateway_pattern = "gateway\\s*:\\s*(\\d+\\.\\d+\\.\\d+\\.\\d+)";
        /// <summary>
        /// Compiled once and shared by GetDefaultGatewayIP, whereas the other parsers build a new
        /// Regex on each call.
        /// </summary>
        private static Regex reg = new Regex(gateway_pattern, RegexOptions.Compiled);

        public static void StartLogging(JalteTra.LogSettings _settings)
        {
            // A second call replaces the logger created by the first.
            ologger = new JalteTra.Logger("LanviTo", _settings);
        }

        public static bool IsMacRunning()
        {
            // Once InitPlatform has set the platform, the stored value answers and no native call
            // is made.
            if (_RunningPlatform == TYPE.PT_UNKNOWN)
            {
                IntPtr buf = IntPtr.Zero;
                try
                {
                    // The buffer is made generously large so uname can fill its whole structure.
                    // The system name is that structure's first field, so an ANSI string read from
                    // the buffer start yields it.
                    buf = Marshal.AllocHGlobal(8192);
                    // This is a hacktastic way of getting sysname from uname () 
                    if (MacNat.uname(buf) == 0)
                    {
                        string os = Marshal.PtrToStringAnsi(buf);
                        // An exact comparison, so any other kernel name, such as Linux, falls
                        // through to false.
                        if (os == "Darwin")
                            return true;
                    }
                }
                catch
                {
                }
                finally
                {
                    // Runs on the early true return and after a swallowed exception alike, so the
                    // native buffer is freed on every path.
                    if (buf != IntPtr.Zero)
                        Marshal.FreeHGlobal(buf);
                }
            }
            else
                return _RunningPlatform == TYPE.PT_MAC;

            // Reached when uname returns non-zero, throws (the empty catch swallows it), or
            // reports a name other than Darwin.
            return false;
        }

        public static string GetSymlinkTarget(string sSymPath)
        {
            // The link target is read into a 256-character builder, and the builder's text is
            // returned.
            StringBuilder sBuilder = new StringBuilder(256);
            int targetLength = MacNat.readlink(sSymPath, sBuilder, (uint)sBuilder.Capacity);
            return sBuilder.ToString();
        }

        public static bool IsNixRunning()
        {
            // Decides from the runtime-reported platform alone, with no native call, so it is
            // usable before InitPlatform.
            PlatformID pId = Environment.OSVersion.Platform;
            switch (pId)
            {
                case PlatformID.MacOSX:
                //On mono on some machines PlatformID.Unix is returned so put it here anyway
                case PlatformID.Unix:
                case (PlatformID)128://On mono on some machines 128 is returned
                    return true;
                // Any other value, the Windows ones included, counts as not Unix-like.
                default:
                    return false;
            }
        }

        /// <summary>
        /// This must run before any method that switches on _RunningPlatform. Until then the value
        /// is PT_UNKNOWN, and GetDalvoniaProcess and HandleFormDrag do nothing.
        /// </summary>
        public static void InitPlatform()
        {
            // IsNixRunning cannot tell Mac from Linux, so IsMacRunning's uname probe splits them.
            // If InitPlatform already ran once, the stored value decides instead.
            if (IsNixRunning())
            {
                if (IsMacRunning())
                {
                    Debug.Print("* We are running on Mac OS X");
                    _RunningPlatform = TYPE.PT_MAC;
                }
                else
                {
                    Debug.Print("* We are running on Linux");
                    _RunningPlatform = TYPE.PT_LINUX;
                }
            }
            else
            {
                Debug.Print("* We are running on Windows");
                _RunningPlatform = TYPE.PT_WINDOWS;
                // Common controls are initialised only on Windows, before the resolver is
                // attached.
                WinNat.INITCOMMONCONTROLSEX userEX = new WinNat.INITCOMMONCONTROLSEX(0);
                bool _controlsInit = WinNat.InitCommonControlsEx(ref userEX);
            }

            // Attached on every platform, so calling InitPlatform twice attaches
            // LoadFromSameFolder twice.
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.AssemblyResolve += new ResolveEventHandler(LoadFromSameFolder);
        }

        /// <summary>
        /// The runtime calls this only after its own probing fails to find an assembly; returning
        /// null lets that failure stand.
        /// </summary>
        static Assembly LoadFromSameFolder(object sender, ResolveEventArgs args)
        {
            string folderPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // Every Unix-like system, Linux included, probes the Mac_Libs folder next to the entry
            // assembly.
            if (IsNixRunning())
            {
                //path is parent dir+Mac_Libs
                folderPath = Path.Combine(folderPath, "Mac_Libs");
            }
            else
            {
                //path is parent dir+Win_Libs
                folderPath = Path.Combine(folderPath, "Win_Libs");
            }
            string assemblyPath = Path.Combine(folderPath, new AssemblyName(args.Name).Name + ".dll");

            //Debug
            Console.WriteLine("AssemblyPath : " + assemblyPath);

            // Returning null tells the runtime this handler could not supply the assembly.
            if (!File.Exists(assemblyPath)) return null;
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            return assembly;
        }

        /// <summary>
        /// Reads the raw environment variable, so the result is null when HOME or USERPROFILE is
        /// not set.
        /// </summary>
        public static string GetUserProfilePath()
        {
            if (IsNixRunning())
                return Environment.GetEnvironmentVariable("HOME");
            else
                return Environment.GetEnvironmentVariable("USERPROFILE");
        }

        /// <summary>
        /// On Unix-like systems the fixed /sbin is returned in place of the windir folder.
        /// </summary>
        public static string GetWinPath()
        {
            if (IsNixRunning())
                return "/sbin";
            else
                return Environment.GetEnvironmentVariable("windir");
        }

        /// <summary>
        /// On Unix-like systems only a leading pair of backslashes counts, so //server/share gives
        /// false there. On Windows the shell API decides.
        /// </summary>
        public static bool PathIsUNC(string path)
        {
            if (IsNixRunning())
                return path.StartsWith(@"\\");
            return WinNat.PathIsUNC(path);
        }

        public static bool IsRunningInSystemSession(int nSessionID)
        {
            // Mac and Linux never count as a system session.
            if (_RunningPlatform == TYPE.PT_MAC)
            {
                return false;
            }
            else if (_RunningPlatform == TYPE.PT_LINUX)
            {
                return false;
            }
            else if (Environment.OSVersion.Version.Major >= 6)////Vista uses sessions 0, 1, 2....
            {
                if (nSessionID == 0)   //// It is vista or greater and we are in session 0
                    return true;
            }
            else
            {
                // On older Windows nSessionID is ignored, and a non-interactive process is taken
                // as the system session.
                if (Environment.UserInteractive == false)  //// It is XP and we are not in a desktop session
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Unix-like systems use Form.Activate. Windows passes the form's handle to
        /// SetForegroundWindow, and reading Handle creates it if the form has none yet.
        /// </summary>
        public static void BringWindowToForeground(Form frm)
        {
            if (IsNixRunning())
                frm.Activate();
            else
                WinNat.SetForegroundWindow(frm.Handle);
        }

        /// <summary>
        /// On Unix-like systems this overload does nothing.
        /// </summary>
        public static void BringWindowToForeground(HandleRef refHandle)
        {
            if (IsNixRunning())
            {
            }
            else
                WinNat.SetForegroundWindow(refHandle.Handle);
        }

        /// <summary>
        /// Gives IntPtr.Zero on Unix-like systems, so callers must treat zero as no window.
        /// </summary>
        public static IntPtr RetreiveForegroundWindow()
        {
            if (IsNixRunning())
                return IntPtr.Zero;
            else
                return WinNat.GetForegroundWindow();
        }

        /// <summary>
        /// Only the .exe suffix differs between platforms; callers locate the binary themselves.
        /// </summary>
        public static string GetXdeltaBinName()
        {
            if (IsNixRunning()) return "xdelta3";
            return "xdelta3.exe";
        }


        /// <summary>
        /// Leading double backslashes are replaced before single ones, otherwise they would turn
        /// into "//". For example, \\srv\share\a.txt becomes NETWORK/srv/share/a.txt, and
        /// C:\Dir\f.txt becomes C/Dir/f.txt once the colon is dropped.
        /// </summary>
        public static string FixNetworkPathPath(string path)
        {
            if (IsNixRunning()) return path;
            return path.Replace(@"\\", "NETWORK/").Replace("//", "NETWORK/").Replace(@"\", "/").Replace(":", "");
        }


        /// <summary>
        /// Returns false on Unix-like systems and for a null or empty name. Otherwise the
        /// lower-cased extension, dot included, must be in vssExtensions, so the list must hold
        /// entries like ".db" in lower case.
        /// </summary>
        public static bool vssNeeded(List<string> vssExtensions, string fileToCheck)
        {
            if (IsNixRunning() || String.IsNullOrEmpty(fileToCheck)) return false;

            // The file need not exist; only the extension parsed from the name is used.
            FileInfo fi = new FileInfo(fileToCheck);
            string ext = fi.Extension.ToLower();
            if (!String.IsNullOrEmpty(ext))
            {
                if (vssExtensions.Contains(ext))
                {
                    Console.WriteLine("Using VSS........");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Modifies the presented path to include the directory separator
        /// </summary>
        /// <param name="stPath"></param>
        /// <returns></returns>
        public static string AppendBS(this string stPath)
        {
            // Null or empty is returned unchanged, so an empty path is never turned into a bare
            // separator.
            if (String.IsNullOrEmpty(stPath))
                return stPath;

            string tempPath = stPath;

            // Alternate separators are normalised first, so on Windows C:/a becomes C:\a\. Under
            // Mono on Unix both constants are '/', so this replace changes nothing there.
            tempPath = tempPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

            // Adds at most one separator, so calling it again on its own result gives the same
            // string.
            if (!tempPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                tempPath = tempPath + Path.DirectorySeparatorChar;

            return tempPath;
        }

        /// <summary>
        /// Modifies the presnted path to remove the directory separator
        /// </summary>
        /// <param name="stPath"></param>
        /// <returns></returns>
        public static string RemoveBS(string stPath)
        {
            if (String.IsNullOrEmpty(stPath))
                return stPath;

            string tempPath = stPath;
            // Same normalisation as AppendBS, so mixed separators are handled before the trailing
            // check.
            tempPath = tempPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            if (tempPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                if (!IsNixRunning() || tempPath.Length != 1)//incase of '/' root direc simply don't triem
                    tempPath = tempPath.TrimEnd(Path.DirectorySeparatorChar);
            }
            return tempPath;
        }

        public static string GetDestinationToServer(string path, string extension)
        {
            // Backslashes become slashes and colons are dropped before the extension is appended.
            // On Windows, C:\Docs\a.txt with ".bak" gives C/Docs/a.txt.bak.
            string sRelativePath = path.Replace("\\", "/").Replace(":", "") + extension;
            if (IsNixRunning())
            {
                // Unix paths start with '/', so leading slashes are trimmed and HD/ is prefixed.
                // For example, /Users/x/a with ".bak" gives HD/Users/x/a.bak.
                sRelativePath = sRelativePath.TrimStart(new char[] { '/' });
                sRelativePath = "HD/" + sRelativePath;
            }
            return sRelativePath;
        }

        /// <summary>
        /// Converts the given path to a proper file system path 
        /// </summary>
        /// <param name="sFilePath">Path & filename of the file specifies as relative path</param>
        /// <returns>Path & filename of the file specified as file system path</returns>
        public static string sConvertFilePathFromRelative(string sFilePath)
        {
            string sActualPath = sFilePath;
            sActualPath = sActualPath.Replace('/', Path.DirectorySeparatorChar);      //Replace '/' with '\\'
            int nFirstOccurence = -1;

            // Strips leading separators one at a time. When the loop ends, nFirstOccurence holds
            // the index of the first separator that remains, or -1 if none.
            do
            {
                nFirstOccurence = sActualPath.IndexOf(Path.DirectorySeparatorChar);
                if (nFirstOccurence == 0)     ///If starting character is '/', remove it
                {
                    if (IsNixRunning() && sActualPath.Length == 1)///If in unix and only value is '/', then its valid root path
                        return "/";


                    sActualPath = sActualPath.Remove(0, 1);
                    // On Windows a path made only of separators empties out here and is rejected.
                    // On Unix-like systems the lone-root check above catches it first.
                    if (String.IsNullOrEmpty(sActualPath))
                    {
                        ologger.LogToFile("sConvertFilePathFromRelative :: File path specified is invalid" + sFilePath,
                                        LogActionStatus.Error, LogActionType.FileAccess);
                        return String.Empty;  ///If empty return.
                    }
                }
            } while (nFirstOccurence == 0);

            // A single remaining segment, such as a bare "C", has no drive-plus-folder form and is
            // rejected.
            if (nFirstOccurence == -1)  ///No sub directory
            {
                ologger.LogToFile("sConvertFilePathFromRelative :: Invalid path specified for file" + sFilePath,
                                        LogActionStatus.Error, LogActionType.FileAccess);
                return String.Empty;
            }
            else
            {
                // A one-character first segment is read as a drive letter, on any platform. On
                // Windows, /C/Dir/f.txt becomes C\Dir\f.txt, then the colon is inserted at index 1
                // to give C:\Dir\f.txt.
                if (nFirstOccurence == 1)   //First character after removing '/' is drive name.
                {
                    sActualPath = sActualPath.Insert(nFirstOccurence, ":");  ///Insert ':' after drive letter
                }
                else
                {
                    // A longer first segment gets a root prefix instead. On Unix-like systems
                    // Users/x/f becomes /Users/x/f; on Windows srv\share\f becomes \\srv\share\f.
                    if (IsNixRunning())
                    {
                        sActualPath = sActualPath.Insert(0, "/");
                    }
                    else
                    {
                        sActualPath = sActualPath.Insert(0, @"\\");  ///Add  '\\' at the beginning indicating it is a network path
                    }
                }
                return sActualPath;
            }

        }

        public static string sGetPathRoot(string sPath)
        {
            // Any exception, for example from Directory.GetDirectoryRoot on a malformed Windows
            // path, yields an empty string.
            try
            {
                if (IsNixRunning())
                {
                    //path depends on file system
                    //Eg. Linux : /media/user/Windows7_OS/
                    //OSX : /Volumes/Windows7_OS

                    //Search for the second '\' starting from index = 1
                    //Eg. After securchindex 1 on OSX
                    //sSourcePath consists of stuff /Volumes/Windows7_OS/...
                    //   At index=0 - / and index =8 = '/'
                    //So search for the second '/' after 9
                    //i.e. '/Vo..W..../' will be the root
                    //or could be /... root
                    if (!sPath.StartsWith("/"))
                    {
                        return String.Empty; //invalid
                    }
                    else
                    {
                        if (sPath.Length > 1)
                        {
                            // On Unix-like systems the root is normally the first segment, so
                            // /Users/x/f gives /Users.
                            int secondForwardSlasIdx = sPath.IndexOf('/', 1);
                            // A path with a single segment, such as /tmp, is its own root.
                            if (-1 == secondForwardSlasIdx)
                                return sPath;
                            string xPath = sPath.Substring(0, secondForwardSlasIdx);
                            // Mount folders take one more segment: /Volumes/Disk/a gives
                            // /Volumes/Disk, while /media/Disk with nothing after it is returned
                            // whole.
                            if (xPath.Equals("/Volumes") || xPath.Equals("/media"))
                            {
                                Debug.Print("Current Items seems to be Mounted USB/Network Drive ... Search for the next '/' starting from index : {0}", secondForwardSlasIdx + 1);
                                secondForwardSlasIdx = sPath.IndexOf('/', secondForwardSlasIdx + 1);//Search for the second '/' after "/Volumes"
                                Debug.Print("Return Sub string from 0 to {0}", secondForwardSlasIdx);
                                if (secondForwardSlasIdx < 0)//nothing ahead
                                {
                                    return sPath;
                                }
                                xPath = sPath.Substring(0, secondForwardSlasIdx); //Else get the substring from 0 till second '/'
                            }
                            return xPath;
                        }
                        else
                            return sPath;
                    }
                }
                // Reached only off Unix-like systems, since every Unix branch returns; for
                // C:\Dir\f the framework gives C:\.
                return Directory.GetDirectoryRoot(sPath);
            }
            catch (Exception ex)
            {
                Debug.Print("-- Exception while trying to sGetPathRoot for path {0} . \n-- {1}", sPath, ex);
                return String.Empty;
            }
        }

        /// <summary>
        /// Returns the drive Volume ID of the presented logical drive
        /// </summary>
        /// <param name="sDriveLetter"></param>
        /// <returns></returns>
        public static string sGetVolumeID(string sDriveLetter)
        {
            // Unix-like systems get an empty string without any native call.
            if (IsNixRunning())
                return String.Empty;

            // If the call fails and leaves the serial untouched, the result is the text "0".
            uint ulSerialNumber = 0;
            uint ulMaxComponentLength = 0;
            StringBuilder volumeName = new StringBuilder(256);
            uint ulSystemIdentifier = 0;
            StringBuilder fileSystemName = new StringBuilder(256);

            // GetVolumeInformation expects a root path with a trailing backslash, such as C:\.
            long retVal = WinNat.GetVolumeInformation(
                sDriveLetter,
                volumeName,
                (uint)volumeName.Capacity,
                ref ulSerialNumber,
                ref ulMaxComponentLength,
                ref ulSystemIdentifier,
                fileSystemName,
                (uint)fileSystemName.Capacity);

            // Only the serial number is returned, as unsigned decimal text; the volume name and
            // file-system name buffers are discarded.
            return Convert.ToString(ulSerialNumber);
        }

        /// <summary>
        /// This method reduces the list of the parent paths to a list of known paths.
        /// </summary>
        /// <param name="pathsList">List of parent add paths to be evaluated and reduced to a list of known roots</param>
        /// <returns>List with the reduced list paths</returns>
        public static List<String> ReducePathsToParent(List<string> pathsList)
        {
            try
            {
                // Works on a copy, so the caller's list keeps its order. A null pathsList throws
                // here and goes to the catch.
                List<string> sortedPaths = new List<string>(pathsList);
                List<string> reducedPathsList = new List<string>();

                // Sorting puts a path before longer paths that begin with it, so a parent is kept
                // before any of its children are checked.
                sortedPaths.Sort(); //Sort the list alphabetically first.

                foreach (string currentPath in sortedPaths)
                {
                    // True means no kept path covers currentPath, so it will be added.
                    bool isAlreadyInTheList = true;
                    foreach (string pathInList in reducedPathsList)
                    {
                        //Compare each string in the sorted list to all the other paths found in the reduced list.
                        int result = String.Compare(currentPath, 0, pathInList, 0, pathInList.Length, false);
                        // A prefix match alone is not enough, since C:\Data must not absorb
                        // C:\Database. The match counts only for equal length (a duplicate), a
                        // kept path ending in a separator, or a separator right after the prefix.
                        // With C:\Data kept, index 7 of C:\Data\x is a separator, so C:\Data\x is
                        // dropped. The compare is case-sensitive, so C:\data is not reduced under
                        // C:\Data.
                        if (result == 0 && (currentPath.Length == pathInList.Length
                            || pathInList.EndsWith(Path.DirectorySeparatorChar.ToString())
                            || currentPath[pathInList.Length] == Path.DirectorySeparatorChar))
                        {
                            //The result is 0 which means there is an item in the reduced list that matches the beginning of the current path.
                            isAlreadyInTheList = false;
                            break;
                        }
                    }

                    //If the folder is found, then don't add it.
                    if (isAlreadyInTheList)
                    {
                        reducedPathsList.Add(currentPath);
                    }
                }

                return reducedPathsList;
            }
            catch (Exception ex)
            {
                // Gives null, not an empty list, so callers must check for it.
                ologger.LogToFile("ReducePathsToRoot :: Exception: " + ex.Message, LogActionStatus.Error, LogActionType.Unknown);
                return null;
            }
        }

        /// <summary>
        /// This method gets the true case FilePath.
        /// </summary>
        /// <param name="path">FilePath to get.</param>
        /// <returns>true case FilePath</returns>
        public static string GetFileSystemCasing(string path)
        {
            //DONT USE GetFileSystemCasing ON LINUX BECAUSE IN LINUX FS IS CASE SENSITIVE
            if (IsNixRunning()) return path;

            // Relative paths give an empty string, not the input.
            if (Path.IsPathRooted(path))
            {
                // Trailing separators are trimmed so GetFileName sees the last segment. A drive
                // root C:\ becomes C:, which has no file name.
                path = path.TrimEnd(Path.DirectorySeparatorChar);
                try
                {
                    string fileName = Path.GetFileName(path);
                    // Only a drive root reaches here, which ends the recursion; c:\ comes back as
                    // C:\.
                    if (fileName == "")
                        return path.ToUpper() + Path.DirectorySeparatorChar;

                    string dir = Path.GetDirectoryName(path);

                    // Recurses toward the root, fixing each parent's casing before looking up this
                    // segment in it, so every segment of the result comes from the file system.
                    dir = GetFileSystemCasing(dir);

                    DirectoryInfo dirInfo = new DirectoryInfo(dir);
                    // A missing entry leaves the array empty, so indexing it throws, and the catch
                    // turns that into ArgumentException.
                    FileSystemInfo[] fsInfo = dirInfo.GetFileSystemInfos(fileName);
                    FileSystemInfo fileSystemInfo =  fsInfo[0];
                    return fileSystemInfo.FullName;
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.Message);
                    throw new ArgumentException("Invalid path");
                }

            }
            return String.Empty;
        }



        /// <summary>
        /// This method gets the full path of a special folder.
        /// </summary>
        /// <param name="folder">special folder.</param>
        /// <returns>full path of the special folder</returns>
        public static string GetSpecialFolderPath(Environment.SpecialFolder folder)
        {
            // Values with no case below give the empty string.
            string path = string.Empty;

            switch (folder)
            {
                case Environment.SpecialFolder.ApplicationData:
                    path = Environment.GetFolderPath(folder);
                    break;
                case Environment.SpecialFolder.CommonApplicationData:
                    path = Environment.GetFolderPath(folder);
                    break;
                case Environment.SpecialFolder.CommonProgramFiles:
                    path = Environment.GetFolderPath(folder);
                    break;
                case Environment.SpecialFolder.Cookies:
                    path = Environment.GetFolderPath(folder);
                    break;
                case Environment.SpecialFolder.Desktop:
                    path = Environment.GetFolderPath(folder);
                    break;
                case Environment.SpecialFolder.DesktopDirectory:
                    path = Environment.GetFolderPath(folder);
                    break;
                case Environment.SpecialFolder.Favorites:
                    path = Environment.GetFolderPath(folder);
                    break;
                case Environment.SpecialFolder.History:
                    path = Environment.GetFolderPath(folder);
                    break;
                case Environment.SpecialFolder.InternetCache:
                    path = Environment.GetFolderPath(folder);
                    break;
                case Environment.SpecialFolder.LocalApplicationData:
                    path = Environment.GetFolderPath(folder);
                    break;
                case Environment.SpecialFolder.MyComputer:
                    path = Environment.GetFolderPath(folder);
                    break;
                case Environment.SpecialFolder.Personal:
                    // On Unix-like systems Documents is appended to the Personal folder; the
                    // resulting folder is neither created nor checked.
                    if (IsNixRunning())
                        path = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + System.IO.Path.DirectorySeparatorChar + "Documents";
                    else
                        path = Environment.GetFolderPath(folder);
                    break;
                case Environment.SpecialFolder.MyMusic:
                    path = Environment.GetFolderPath(folder);
                    break;
                case Environment.SpecialFolder.MyPictures:
                    // Built the same way as Documents, under the Personal folder.
                    if (IsNixRunning())
                        path = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + System.IO.Path.DirectorySeparatorChar + "Pictures";
                    else
                        path = Environment.GetFolderPath(folder);
                    break;
                case Environment.SpecialFolder.ProgramFiles:
                    path = Environment.GetFolderPath(folder);
                    break;
                case Environment.SpecialFolder.Programs:
                    path = Environment.GetFolderPath(folder);
                    break;
                case Environment.SpecialFolder.Recent:
                    path = Environment.GetFolderPath(folder);
                    break;
                case Environment.SpecialFolder.SendTo:
                    path = Environment.GetFolderPath(folder);
                    break;
                case Environment.SpecialFolder.StartMenu:
                    path = Environment.GetFolderPath(folder);
                    break;
                case Environment.SpecialFolder.Startup:
                    path = Environment.GetFolderPath(folder);
                    break;
                case Environment.SpecialFolder.System:
                    path = Environment.GetFolderPath(folder);
                    break;
                case Environment.SpecialFolder.Templates:
                    path = Environment.GetFolderPath(folder);
                    break;
                // Const.USER is cast so a value outside the enum can be passed. It maps to
                // Personal unchanged, with no Documents suffix on Unix-like systems.
                case (Environment.SpecialFolder)Const.USER:
                    path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    break;
            }
            return path;
        }

        public static string MyPathCanonicalize(string path)
        {
            if (IsNixRunning()) return path;

            // 260 characters is the buffer size the shell API requires. The API resolves "." and
            // ".." segments, so C:\a\..\b gives C:\b, and on failure the input comes back
            // unchanged.
            StringBuilder sb = new StringBuilder(260);
            if (!WinNat.PathCanonicalize(sb, path))
                return path;
            else
                return sb.ToString();
        }

        public static Process GetDalvoniaProcess()
        {
            Process[] processes;
            // Returns null while _RunningPlatform is still PT_UNKNOWN, so InitPlatform must run
            // first.
            switch (_RunningPlatform)
            {
                case TYPE.PT_WINDOWS:
                case TYPE.PT_LINUX:
                    processes = Process.GetProcesses();
                    Console.WriteLine("Processes Collection was GOT");
                    foreach (Process actProcess in processes)
                    {
                        // Exact, case-sensitive match. The first match in enumeration order is
                        // returned, so with several instances any of them may come back.
                        if (actProcess.ProcessName == PROCESSNAME)
                        {
                            return actProcess;
                        }
                    }
                    break;
                case TYPE.PT_MAC:
                    processes = Process.GetProcesses();
                    foreach (Process actProcess in processes)
                    {
                    }
                    break;

            }
            return null;
        }




        public static Process GetDalvoniaRestoreProcess()
        {
            Process[] processes;
            // The same search as GetDalvoniaProcess, matched against RES_PROCESSNAME.
            switch (_RunningPlatform)
            {
                case TYPE.PT_WINDOWS:
                case TYPE.PT_LINUX:
                    processes = Process.GetProcesses();
                    Console.WriteLine("Processes Collection was GOT");
                    foreach (Process actProcess in processes)
                    {
                        if (actProcess.ProcessName == RES_PROCESSNAME)
                        {
                            return actProcess;
                        }
                    }
                    break;
                case TYPE.PT_MAC:
                    processes = Process.GetProcesses();
                    foreach (Process actProcess in processes)
                    {
                    }
                    break;

            }
            return null;
        }

        public static IconOverlayComm.ICOMWrapper CreateIconOverlayHandler(string sDumpFilePath)
        {
            // Windows gets the IconOverlayComm wrapper. Every other value, PT_UNKNOWN included,
            // gets the Platforms.IconOverlay one, and both receive the same dump file path.
            if (_RunningPlatform == TYPE.PT_WINDOWS) return new IconOverlayComm.CComWrapper(sDumpFilePath);
            return new Platforms.IconOverlay.CComWrapper(sDumpFilePath);
        }

        public static void HandleFormDrag(Form frm, Control ctl)
        {
            // Only Windows acts; Mac, Linux and an uninitialised platform leave the drag alone.
            switch (_RunningPlatform)
            {
                case TYPE.PT_WINDOWS:
                    // ReleaseCapture must come first so the pressed control lets go of the mouse.
                    // The message is then sent for frm's handle; ctl is not used.
                    ReleaseCapture();
                    DefWindowProc(frm.Handle, WM_SYSCOMMAND, (UIntPtr)MOUSE_MOVE, IntPtr.Zero);
                    break;
                case TYPE.PT_MAC:
                    break;
                case TYPE.PT_LINUX:
                default:
                    break;
            }

        }

        public static void FitPanelToView(Form frm, Panel panel)
        {
            // The panel is sized to the client area, which excludes borders and title bar.
            Size clientFormSize = frm.ClientSize;

            //Set to not-autoSize then set size explicitly
            panel.Size = clientFormSize;
            panel.AutoSize = false;

            //Panel size and location must be explicitly set in Mac and Linux
            panel.Left = frm.ClientRectangle.Left;
            panel.Top = frm.ClientRectangle.Top;
            //Must assign width explicitly in Mono cuz in Window the form decoration/border is a part of form height
            //and width, whereas in Mono these values DO NOT include form decaoration/border
            if (IsNixRunning())
            {
                // Both the form and the panel grow by the same amount, so the panel still spans
                // the client width. This runs on every call, so calling twice widens the form
                // twice.
                frm.Width += 122;
                panel.Width += 122;
            }
            Console.WriteLine(String.Format("Panel {0} size ({1},{2}) ", panel.Name, panel.Size.Width, panel.Size.Height));
        }

        public static bool SupportsUIAnimate()
        {
            // Only Mac is excluded; Linux and an uninitialised platform report true.
            if (_RunningPlatform == TYPE.PT_MAC) return false;
            return true;
        }

        public static bool IsRunningOnPC()
        {
            // Unix-like systems always count as a PC. On Windows a machine counts only when no
            // system battery is reported, so a laptop gives false.
            if (IsNixRunning())
                return true;
            else
                return SystemInformation.PowerStatus.BatteryChargeStatus == BatteryChargeStatus.NoSystemBattery;
        }

        public static int Execute(string exe, string args, out string output)
        {
            // The executable is started directly, not through the shell, so exe must be a path or
            // a name found on PATH, and args is passed as one string.
            ProcessStartInfo psiInfo = new ProcessStartInfo(exe, args);
            psiInfo.UseShellExecute = false;
            psiInfo.CreateNoWindow = true;
            psiInfo.RedirectStandardOutput = true;
            psiInfo.RedirectStandardError = true;
            StreamReader srReader = null;
            StreamReader srError = null;
            // Throws if exe cannot be started, and there is no catch here, so callers see the
            // exception.
            Process process = Process.Start(psiInfo);
            // Stderr is read on a separate thread while stdout is read here, and the process is
            // waited on afterwards. Only stdout is returned, and stderr is read and dropped.
            srError = process.StandardError;
            string strError = null;
            // Reading both pipes at once keeps the child from blocking on a full stderr pipe while
            // this thread waits for stdout to end.
            System.Threading.Thread errThread = new System.Threading.Thread(() => { strError = srError.ReadToEnd(); });
            errThread.Start();
            srReader = process.StandardOutput;
            string strOutput = srReader.ReadToEnd();
            errThread.Join();
            // Waiting only after both streams are drained ensures ExitCode can be read.
            process.WaitForExit();
            //Control is now back to the program
            int nCmdResult = process.ExitCode;
            process.Close();
            output = strOutput;
            return nCmdResult;

        }

        public static List<WifiInterface> GetAvailableWiFiConnections(List<string> savedWifiList)
        {
            // 10 is only the initial capacity; the list grows as needed.
            List<WifiInterface> apList = new List<WifiInterface>(10);

            // Every non-Mac system, Linux included, goes through the WLAN client API.
            if (!IsMacRunning())
            {
                WlanClient client = new WlanClient();
                foreach (WlanClient.WlanInterface wlanIface in client.Interfaces)
                {
                    // The flags also list networks that come from ad hoc and hidden manual
                    // profiles.
                    Wlan.WlanAvailableNetwork[] networks = wlanIface.GetAvailableNetworkList(Wlan.WlanGetAvailableNetworkFlags.IncludeAllAdhocProfiles | Wlan.WlanGetAvailableNetworkFlags.IncludeAllManualHiddenProfiles);
                    foreach (Wlan.WlanAvailableNetwork network in networks)
                    {
                        {
                            // The SSID buffer is fixed-size, so only SSIDLength bytes are decoded,
                            // and ASCII decoding turns bytes above 127 into '?'.
                            string ssid = new string(Encoding.ASCII.GetChars(network.dot11Ssid.SSID, 0, (int)network.dot11Ssid.SSIDLength));
                            // Selected is set when the SSID is in savedWifiList, by exact,
                            // case-sensitive match.
                            WifiInterface wifi = new WifiInterface() { IsSecure = network.securityEnabled, SignalStrengthPercentage = (int)network.wlanSignalQuality, SSID = ssid, Selected = savedWifiList.Contains(ssid) };
                            apList.Add(wifi);
                            Console.WriteLine(string.Format("Found WiFi: SSID: {0}\tQuality: {1}\tSecure: {2}", ssid, network.wlanSignalQuality, network.securityEnabled));
                        }
                    }
                }
            }
            //If the current executing platform is Mac we need to call the command line version of bash to get 
            //Wireless Interface Info
            else
            {
                string output = "";
                // The -s run lists nearby networks. A non-zero exit code gives null rather than an
                // empty list.
                int nCmndStatus = Execute("/System/Library/PrivateFrameworks/Apple80211.framework/Versions/Current/Resources/airport", "-s", out output);
                if (0 == nCmndStatus)// => SUCCESS
                {
                    string pattern = "\\sSSID:\\s*(.*)";
                    Regex reg = new Regex(pattern, RegexOptions.Compiled);
                    Match match = reg.Match(output);

                    List<WifiInterface> networks = new List<WifiInterface>();
                    if (match.Success)
                    {
                        Debug.Print("Current Wifi Connection SSID : {0}", match.Groups[1].Value);
                        throw new NotImplementedException("Jordan: Complete parsing this");
                    }

                    return networks;
                }
                else
                {
                    Debug.Print("* Failed Executing command to get current SSID");
                    return null;
                }
            }


            return apList;
        }

        public static string GetCurrentWiFiSSID()
        {
            if (!IsMacRunning())
            {
                WlanClient wClient = new WlanClient();
                // Returns the SSID of the first interface whose state is Connected; interfaces in
                // any other state are skipped.
                foreach (WlanClient.WlanInterface wlanIface in wClient.Interfaces)
                {
                    if (wlanIface.CurrentConnection.isState != Wlan.WlanInterfaceState.Connected)
                        continue;
                    Wlan.Dot11Ssid ssid = wlanIface.CurrentConnection.wlanAssociationAttributes.dot11Ssid;
                    return new string(Encoding.ASCII.GetChars(ssid.SSID, 0, (int)ssid.SSIDLength));
                }
            }
            //To deterine current Wifi Interface
            //If the current executing platform is Mac we need to call the command line version of bash to get 
            //current wifi Name 
            else
            {
                string output = "";
                // The -I run describes the current link. The pattern needs whitespace directly
                // before "SSID:", so a "BSSID:" line does not match, and group 1 takes the rest of
                // that line.
                int nCmndStatus = Execute("/System/Library/PrivateFrameworks/Apple80211.framework/Versions/Current/Resources/airport", "-I", out output);
                if (0 == nCmndStatus)// => SUCCESS
                {
                    string pattern = "\\sSSID:\\s*(.*)";
                    Regex reg = new Regex(pattern, RegexOptions.Compiled);
                    Match match = reg.Match(output);

                    if (match.Success)
                    {
                        Debug.Print("Current Wifi Connection SSID : {0}", match.Groups[1].Value);
                        return match.Groups[1].Value;
                    }
                }
                else
                {
                    Debug.Print("* Failed Executing command to get current SSID");
                    return string.Empty;
                }
            }

            // Reached when no WLAN interface is connected, or on Mac when the command succeeds but
            // prints no SSID line.
            return string.Empty;
        }

        //This depens on command line to get Wifi Connection State on Mac
        public static bool AreWeConnectedToWifi()
        {
            if (IsMacRunning())
            {
                string output = "";
                int nCmndStatus = Execute("/System/Library/PrivateFrameworks/Apple80211.framework/Versions/Current/Resources/airport", "-I", out output);
                if (0 == nCmndStatus)// => SUCCESS
                {
                    // Looks only for a "state: running" line in the -I output, not for any
                    // particular SSID.
                    string pattern = "\\s*state:\\s*running";
                    Regex reg = new Regex(pattern, RegexOptions.Compiled);
                    return reg.IsMatch(output);
                }
                else
                {
                    Debug.Print("* Failed Executing command to get current SSID");
                    return false;
                }
            }
            else
            {
                // Off the Mac, any 802.11 adapter whose operational status is Up counts as
                // connected.
                NetworkInterface[] nis = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface ni in nis)
                {
                    if (ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Runs networksetup with no platform check, so a start failure throws to the caller.
        /// </summary>
        public static Dictionary<string, ConnectionsTypeEnum> GetNetInterfaces()
        {
            Dictionary<string, ConnectionsTypeEnum> ifacesLookup = new Dictionary<string, ConnectionsTypeEnum>();
            string output = "";
            // The empty-name entry means the empty string from
            // GetCurrentConnectedNetworkInterfaceName, returned when no interface is found, maps
            // to Unknown.
            ifacesLookup[""] = ConnectionsTypeEnum.Unknown;
            int nCmndStatus = Execute("networksetup", "-listallhardwareports", out output);
            if (0 == nCmndStatus)// => SUCCESS
            {
                // Each match spans three labelled lines and gives the port, device and address.
                // For "Hardware Port: Wi-Fi", "Device: en0", the map gets en0 with WiFi.
                string pattern = @"Hardware Port:\s(.*)\sDevice:\s(.*)\sEthernet Address:\s(.*)\s*";
                Regex reg = new Regex(pattern, RegexOptions.Compiled);
                MatchCollection matches = reg.Matches(output);
                foreach (Match match in matches)
                {
                    string hardwarePort = match.Groups[1].Value;
                    string ifName = match.Groups[2].Value;
                    string ethAdd = match.Groups[3].Value;
                    Debug.Print("Current Harware Port : {0} => Interface Name : {1} --> Eth Add:D {2}", match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value);

                    ConnectionsTypeEnum ct = ConnectionsTypeEnum.Unknown;

                    // Only the exact port names Ethernet and Wi-Fi map directly. Other port names
                    // fall to the default, which tests the device name's prefix and otherwise
                    // leaves Unknown.
                    switch (hardwarePort)
                    {
                        case "Ethernet":
                            ct = ConnectionsTypeEnum.LAN;
                            break;
                        case "Wi-Fi":
                            ct = ConnectionsTypeEnum.WiFi;
                            break;
                        default:
                            Console.WriteLine("Case may be having more than one port of the same inteface type : {0}", ifName);
                            if (ifName.StartsWith("Ethernet")) { ct = ConnectionsTypeEnum.LAN; }
                            //Case port number changes for same type of interface
                            if (ifName.StartsWith("Wi-Fi")) ct = ConnectionsTypeEnum.WiFi;
                            break;
                    }
                    // Keyed by device name, so a repeated device overwrites the earlier entry.
                    ifacesLookup[ifName] = ct;
                }
            }
            return ifacesLookup;
        }

        public static string GetCurrentConnectedNetworkInterfaceName()
        {
            string output = "";
            //To get the up/connected interface
            int nCmndStatus = Execute("route", "get default", out output);
            if (0 == nCmndStatus)
            {
                string pattern = @"interface:\s(.*)\s*";
                Regex reg = new Regex(pattern, RegexOptions.Compiled);
                Match match = reg.Match(output);
                if (match.Success)
                {
                    Debug.Print("Current Up Interface is  : {0}", match.Groups[1].Value);
                    return match.Groups[1].Value;
                }
            }
            // Empty when the command fails or prints no interface line.
            return "";

        }

        public static List<ConnectionsTypeEnum> GetMachineAvailableNetworkInterfaces()
        {
            // Exactly one entry is added: the type of the interface carrying the default route, or
            // Unknown.
            List<ConnectionsTypeEnum> ifaceList = new List<ConnectionsTypeEnum>();

            Dictionary<string, ConnectionsTypeEnum> ifaceIndexedNames = GetNetInterfaces();
            string upIfName = GetCurrentConnectedNetworkInterfaceName();

            ConnectionsTypeEnum currHardwarePort;
            // TryGetValue covers devices that networksetup did not list.
            if (!ifaceIndexedNames.TryGetValue(upIfName, out currHardwarePort))
                currHardwarePort = ConnectionsTypeEnum.Unknown;
            Debug.Print("\n\n\nThe Current Up Hardware port is {0}", currHardwarePort);

            ifaceList.Add(currHardwarePort);
            return ifaceList;
        }

        public static string GetDefaultGatewayIP()
        {
            // Only the Mac runs the route command; other systems get an empty string.
            if (IsMacRunning())
            {
                string output = "";
                try
                {
                    int nCmndStatus = Execute("route", "get default", out output);
                    if (0 == nCmndStatus)
                    {
                        // Uses the shared compiled gateway pattern.
                        Match match = reg.Match(output);
                        if (match.Success)
                        {
                            Debug.Print("Default Gateway Address {0}", match.Groups[1].Value);
                            return match.Groups[1].Value;
                        }
                    }
                    else
                    {
                        Debug.Print("Failed to get route defaults !!! Command Result :{0}", nCmndStatus);
                        return "";
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions, such as route failing to start, are printed, and the method
                    // gives an empty string.
                    Debug.Print("--- Exception while trying to get default Gateway  : \n {0}", ex);
                }
                return "";
            }
            return "";
        }

        /// <summary>
        /// A plain record. GetAvailableWiFiConnections sets only SSID, SignalStrengthPercentage,
        /// IsSecure and Selected.
        /// </summary>
        public class WifiInterface
        {
            public string SSID;
            public string BSSID;
            /// <summary>
            /// Copied from the WLAN signal quality value.
            /// </summary>
            public int SignalStrengthPercentage;
            public bool HT;//802.11n

            public string CountryCode;
            public enum Security
            {
                NONE = 0,
                WPA = 1,
                WPA2 = 2
            }
            public Security securityType;
            public bool IsSecure;

            public bool Selected;
        }

        /// <summary>
        /// The base values are distinct powers of two, so they can be combined bitwise; each
        /// CONNECTTYPE_ name is an alias with the same value.
        /// </summary>
        public enum ConnectionsTypeEnum
        {
            LAN = 1,
            WiFi = 2,
            PPPoE_3G = 4,
            Unknown = 8,
            CONNECTTYPE_LAN = LAN, CONNECTTYPE_WIFI = WiFi, CONNECTTYPE_3G = PPPoE_3G, CONNECTTYPE_UNKNOWN = Unknown
        }

        /// <summary>
        /// PT_UNKNOWN is the value held until InitPlatform runs.
        /// </summary>
        public enum TYPE
        {
            PT_WINDOWS = 0,
            PT_MAC = 1,
            PT_LINUX = 2,
            PT_UNKNOWN = 3
        }
    }
}
