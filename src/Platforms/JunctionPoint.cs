using System;
using System.IO;
using System.Text;

namespace Platforms
{
    /// <summary>
    /// Links in the file system: on Windows these are junction points, here symbolic links,
    /// read with readlink. A path that is not a link has the target "".
    /// </summary>
    public static class JunctionPoint
    {
        /// <summary>
        /// The absolute target of the link at sPath, or "" when sPath is not a link. With
        /// bThrowOnError false a failure also gives "".
        /// </summary>
        public static string GetTarget(string sPath, bool bThrowOnError)
        {
            try
            {
                byte[] arrTarget = new byte[4096];
                int nLength = MacNat.readlink(sPath.TrimEnd(Path.DirectorySeparatorChar), arrTarget, (uint)arrTarget.Length);
                if (nLength <= 0)
                    return string.Empty;
                string sTarget = Encoding.UTF8.GetString(arrTarget, 0, nLength);
                return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(sPath.TrimEnd(Path.DirectorySeparatorChar)), sTarget));
            }
            catch (Exception)
            {
                if (bThrowOnError)
                    throw;
                return string.Empty;
            }
        }

        /// <summary>
        /// False only for a link whose target is gone.
        /// </summary>
        public static bool IsReparsePointAccessible(string sPath)
        {
            string sTarget = GetTarget(sPath, false);
            return sTarget == string.Empty || Directory.Exists(sTarget) || File.Exists(sTarget);
        }

        /// <summary>
        /// True when sPath is a link; sTargetPath then holds its target.
        /// </summary>
        public static bool IsJunctionTarget(string sPath, ref string sTargetPath)
        {
            string sTarget = GetTarget(sPath, false);
            if (sTarget == string.Empty)
                return false;
            sTargetPath = sTarget;
            return true;
        }
    }
}
