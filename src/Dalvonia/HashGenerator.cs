using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Murmur3_64;
using Platforms;

namespace Dalvonia
{
    /// <summary>
    /// Hashes of path strings (64-bit Murmur3 through MurmurFuncs, used as database keys and file
    /// names) and, as an instance, digests of streams through a given HashAlgorithm.
    /// </summary>
    public class HashGenerator
    {
        private HashAlgorithm oHashAlgorithm;
        private byte[] arrLastHash;

        public HashGenerator(HashAlgorithm oAlgorithm)
        {
            oHashAlgorithm = oAlgorithm;
        }

        /// <summary>
        /// Hash of a path as this machine keys it: a Unix machine registers as a Mac machine
        /// (IsMac), so its paths keep their case; Windows paths are lowercased.
        /// </summary>
        public static ulong sComputeHashForString(string sText)
        {
            return sComputeHashForString(sText, Platform.IsNixRunning());
        }

        /// <summary>
        /// Hash of a path of a machine of the given kind: Mac paths are hashed as given, Windows
        /// paths lowercased, so a path differing only in case gives the same Windows hash.
        /// </summary>
        public static ulong sComputeHashForString(string sText, bool bIsMac)
        {
            return MurmurFuncs.Murmur(sText, !bIsMac);
        }

        /// <summary>
        /// Hash of the string exactly as given (callers lowercase first where case must not count).
        /// </summary>
        public static ulong uComputeHashForString(string sText)
        {
            return MurmurFuncs.Murmur(sText, false);
        }

        /// <summary>
        /// Digest of the stream from its current position to its end; ToString() then gives it as
        /// lowercase hex.
        /// </summary>
        public byte[] byteArrComputeHash(Stream oStream)
        {
            arrLastHash = oHashAlgorithm.ComputeHash(oStream);
            return arrLastHash;
        }

        public override string ToString()
        {
            if (arrLastHash == null)
                return string.Empty;
            StringBuilder sbHex = new StringBuilder(arrLastHash.Length * 2);
            foreach (byte bValue in arrLastHash)
                sbHex.Append(bValue.ToString("x2"));
            return sbHex.ToString();
        }
    }
}
