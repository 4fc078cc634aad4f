using JalteTra;
using Dalvonia.CommonTypes;
using Dalvonia.Versioning;

namespace Dalvonia.CommonTypes
{
    /// <summary>
    ///  this class contains common memeber shared across diferent objects within the core, so that they can share data and 
    ///  interfaces for events
    /// </summary>
    public static class CoreStaticMembers
    {
        /// <summary>
        /// Read-only so every caller sees the same limit of 250 characters; change _MaxPath to move
        /// it for all of them.
        /// </summary>
        public static int MAX_PATH { get { return _MaxPath; } }
        public static string LONG_PATH_FOLDER_NAME { get { return _LongPath; } }
        /// <summary>
        /// this is the interface with the dockapp to get current status of backup manager
        /// </summary>
        public static BackupManagerStatus oCurrentBackupManagerState;
        /// <summary>
        /// this is the only Logger object that will be used in the BackupManagerProject
        /// </summary>
        public static JalteTra.Logger ologger;

        /// <summary>
        /// global object. contains info like current folder pathes and configurations
        /// </summary>
        public static GlobalSettings oSettings;

        /// <summary>
        /// Shared static references like this one are null until startup code assigns them, so any
        /// access earlier throws.
        /// </summary>
        public static Dalvonia.Versioning.VersioningManager oVersioningManager;

        /// <summary>
        /// An instance of custom iconform response for icon and context menu calls
        /// </summary>
        public static IconOverlyHandler oIconOverlayhandler;

        public static ShellNotifyHandler oShellNotifyHandler;


        /// <summary>
        /// Backs MAX_PATH and LONG_PATH_FOLDER_NAME; both are fixed for the life of the process
        /// because nothing assigns them again.
        /// </summary>
        private static int _MaxPath = 250;
        private static string _LongPath = "Long_Path";
    }

}
