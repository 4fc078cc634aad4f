using Platforms;

namespace LanreNor
{
    using System;
    using System.IO;

    /// <summary>
    /// Provides Helping methods for Path, files, and directories in .Net.
    /// </summary>
    public static class PathHelper
    {
        #region Paths

        /// <summary>
        /// Adds a backslash (OS specific) to the end of the directory path if not exists.
        /// </summary>
        /// <param name="stPath">Directory path</param>
        /// <returns>A copy of stPath for OS specific style with a back slash at the end if not.</returns>
        public static string AddBS(this string stPath)
        {
            // Null or empty input comes back as given, so no separator is added to a missing path.
            if (string.IsNullOrEmpty(stPath))
                return stPath;

            // Forward slashes become the OS separator first, so "C:/data" ends up as "C:\data\" on
            // Windows and the end check sees one style only.
            string bsPath = stPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar); // change to OS style
            if (!bsPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                bsPath += Path.DirectorySeparatorChar; // only if not already exists
            return bsPath;
        }
        /// <summary>
        /// Returns the given path unchanged.
        /// </summary>
        public static string GetWindowsPhysicalPath(string path)
        {
                // Callers always get the input back unchanged, including null.
                return path;
        }
        /// <summary>
        /// Removes the backslash from the end of the directory path if exists.
        /// </summary>
        /// <param name="Path">Directory path</param>
        /// <returns>A copy of Path without back slashes at the end.</returns>
        public static string RemoveBS(string Path)
        {
            // remove one or more backslash chars
            while (Path.EndsWith("\\") || Path.EndsWith("/"))
                Path = Path.TrimEnd(new[] { '\\', '/' });
            // TrimEnd strips every trailing slash or backslash, so "C:\data\\/" becomes "C:\data";
            // a path of only separators comes back empty.
            return Path;
        }

        /// <summary>
        /// To empty a directory without deleting the directory itself.
        /// </summary>
        /// <param name="DirectoryPath">path to the targeted directory path.</param>
        public static void EmptyDirectory(string DirectoryPath)
        {
            // A missing directory is a no-op, not an error.
            if (!Directory.Exists(DirectoryPath))
                return;

            DirectoryInfo DirInfo = new DirectoryInfo(DirectoryPath);

            // Each file is deleted on its own, so one locked file is logged and the rest are still
            // removed.
            foreach (FileInfo file in DirInfo.GetFiles())
            {
                bool isDeleted = false;
                int sleepyTime = 0;
                try
                {
                    file.Delete();
                    isDeleted = true;
                }
                catch (Exception e)
                {
                    isDeleted = false;
                    Console.WriteLine("Failed Deleting file: " + file.Name);
                    Console.WriteLine("Exception: {0}", e);
                }
            }

            // Subdirectories are deleted recursively after the files; a failure is logged and
            // skipped, so the directory may be left partly emptied.
            foreach (DirectoryInfo directory in DirInfo.GetDirectories())
            {
                try
                {
                    directory.Delete(true);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed Deleting Directory: " + directory.Name);
                    Console.WriteLine("Exception: {0}", e);
                }
            }
        }

        /// <summary>
        /// Calculates the size of the directory's content
        /// </summary>
        /// <param name="sDir">Directory's path</param>
        /// <returns>Size in bytes</returns>
        public static ulong DirSize(string sDir)
        {
            DirectoryInfo dir = null;
            try
            {
                dir = new DirectoryInfo(sDir);
            }
            catch (Exception)
            {
                // An invalid path gives 0, but access errors from GetFiles or GetDirectories below
                // are not caught and reach the caller.
                return 0;
            }
            ulong size = 0;
            FileInfo[] fis = dir.GetFiles();
            foreach (FileInfo fi in fis)
            {
                // File.Length is never negative, so the cast to ulong keeps the value.
                size += (ulong)fi.Length;
            }

            DirectoryInfo[] dis = dir.GetDirectories();
            foreach (DirectoryInfo di in dis)
            {
                // Recursion sums the whole subtree, so a 10-byte file plus a subfolder holding 5
                // bytes gives 15.
                size += DirSize(di.FullName);
            }
            return size;
        }

        #endregion Paths
    }
}
