/*
 * Holds compile-time constants shared across the platform layer: shell folder ids, a folder GUID
 * string, folder and file names for Windows and Unix-like systems, volume roots, registry class
 * keys and a scheduled task name. Because they are const, their values are copied into calling
 * code at compile time, so changing one means rebuilding every assembly that uses it.
 */
using System;

namespace Platforms
{
    public class Const
    {
        /// <summary>
        /// Numeric shell folder ids; CSIDL_VIDS is the id AutoExclude passes to
        /// SmartSelectionData.GetFolderPathById for the videos folder.
        /// </summary>
        public const int CSIDL_COMMON_PICTURES = 54;
        public const int CSIDL_COMMON_MUSIC = 53;
        public const int CSIDL_COMMON_VIDEO = 55;
        public const int CSIDL_COMMON_DESKTOPDIRECTORY = 25;
        public const int CSIDL_VIDS = 14;
        public const System.String DOWNLOADS_GUID = "374DE290-123F-4565-9164-39C4925E467B";
        public const System.String NIX_DOWNLOAD_FOLDER_NAME = "Downloads";
        public const System.String NIX_VIDEOS_FOLDER_NAME = "Movies";
        public const System.String NIX_MAIL_FOLDER_NAME = "Library/Mail";
        public const System.String NIX_DOCUMENTS_FOLDER_NAME = "Documents";
        public const System.String NIX_PICTURES_FOLDER_NAME = "Pictures";
        public const System.Int32 USER = -1;
        public const System.String NIX_ROOT_PREFIX = "HD/";
        public const System.String MAC_VOL_PATH = "/Volumes";
        public const System.String LINUX_VOL_PATH = "/media";
        public const System.String NIX_TMP_SCHDLR_FILE = "/tmp/zoolzcrontab.txt";
        public const System.String NIX_DALVONIA_EXE_NAME = "Dalvonia.exe";
        public const System.String NIX_ALLUSERS_PATH = "/Shared";
        /// <summary>
        /// These browser data paths begin with a separator, so they must be joined to a base folder
        /// by string concatenation. Path.Combine would treat such a rooted piece as absolute and
        /// drop the base.
        /// </summary>
        public const System.String WIN_CHROME_BKMS_FILE = "\\Google\\Chrome\\User Data\\Default\\Bookmarks";
        public const System.String WIN_FIREFOX_PATH = "\\Mozilla\\Firefox\\";
        public const System.String WIN_FIREFOX_INI_FILE = "profiles.ini";
        public const System.String WIN_FIREFOX_BKMS_FILE = "\\places.sqlite";
        public const System.String WIN_SAFARI_BKMS_FILE = "\\Apple Computer\\Safari\\Bookmarks.plist";
        public const System.String WIN_OPERA_BKMS_FILE = "\\Opera\\Opera\\bookmarks.adr";
        public const System.String NIX_CHROME_BKMS_FILE = "/Application Support/Google/Chrome/Default/Bookmarks";
        public const System.String NIX_FIREFOX_PATH = "/Application Support/Firefox/";
        public const System.String NIX_FIREFOX_INI_FILE = "profiles.ini";
        public const System.String NIX_FIREFOX_BKMS_FILE = "/places.sqlite";
        public const System.String NIX_SAFARI_BKMS_FILE = "/Safari/Bookmarks.plist";
        public const System.String NIX_OPERA_BKMS_FILE = "/Opera/bookmarks.adr";


        /// <summary>
        /// Verbatim strings keep the single backslash as a registry path separator between CLSID
        /// and the braced class id.
        /// </summary>
        public const System.String OVERLAY_SHELL_EXT_GUID = @"CLSID\{9DB6687B-FDB2-4284-AF2A-4562D4EB371D}";
        public const System.String CONTEXT_MENU_SHEL_EXT_GUID = @"CLSID\{88DE42CC-760E-4BF4-B305-0B0B9374A7E3}";
        
        public const String RUN_AT_STARTUP_TASK_NAME = "Dalvonia Run At Startup";
    }
}
