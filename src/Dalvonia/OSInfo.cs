using System;

namespace Dalvonia
{
    /// <summary>
    /// Describes the running operating system for the activation request (WinVersion).
    /// </summary>
    public static class OSInfo
    {
        /// <summary>
        /// The OS name and version, for example "Unix 6.1.0.0".
        /// </summary>
        public static string Name
        {
            get { return Environment.OSVersion.VersionString; }
        }

        /// <summary>
        /// The platform family, for example "Unix" or "Win32NT".
        /// </summary>
        public static string Edition
        {
            get { return Environment.OSVersion.Platform.ToString(); }
        }

        /// <summary>
        /// 64 on a 64-bit operating system, else 32.
        /// </summary>
        public static int Bits
        {
            get { return Environment.Is64BitOperatingSystem ? 64 : 32; }
        }
    }
}
