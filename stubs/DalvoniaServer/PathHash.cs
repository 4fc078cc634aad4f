// Stand-in for the online backup service: the checks it repeats the way the client computes them — the SH1 password
// value (TCPHttpRequest.SH1's algorithm) and the MurmurHash64 path hashes (the project's native MurmurHash64 library).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace DalvoniaServer
{
    public static class PathHash
    {
        private const uint S_SEED = 4919;

        [DllImport("MurmurHash64")]
        private static extern ulong MurmurHash3_x86_64_Ret(byte[] bytes, uint size, uint seed);

        /// <summary>Base64(HMACSHA1(key = UTF8(Base64(SHA256(UTF8(password)))), UTF8(user + "\n" + timeStamp))).</summary>
        public static string SH1(string sUserName, string sPassword, string sTimeStamp)
        {
            using (SHA256 oSha256 = SHA256.Create())
            {
                byte[] arrKey = Encoding.UTF8.GetBytes(Convert.ToBase64String(oSha256.ComputeHash(Encoding.UTF8.GetBytes(sPassword ?? ""))));
                using (HMACSHA1 oHmac = new HMACSHA1(arrKey))
                {
                    return Convert.ToBase64String(oHmac.ComputeHash(Encoding.UTF8.GetBytes((sUserName ?? "") + "\n" + (sTimeStamp ?? ""))));
                }
            }
        }

        /// <summary>MurmurFuncs.Murmur: MurmurHash3 (first 64 bits) of the UTF-16 bytes, seed 4919.</summary>
        public static ulong Murmur(string sText, bool bMakeLower)
        {
            if (bMakeLower)
                sText = sText.ToLower();
            byte[] arrData = Encoding.Unicode.GetBytes(sText);
            return MurmurHash3_x86_64_Ret(arrData, (uint)arrData.Length, S_SEED);
        }

        /// <summary>
        /// The hashes the client may have sent for a stored path: its written forms ('\' or '/', with or without the
        /// drive colon and the leading '/') hashed as they are and lower-cased (the client lower-cases on Windows).
        /// </summary>
        public static HashSet<string> setPathHashes(string sOriginalPath, string sNormalPath)
        {
            HashSet<string> setForms = new HashSet<string>();
            foreach (string sPath in new[] { sOriginalPath ?? "", sNormalPath ?? "" })
            {
                string sSlashed = sPath.Replace('\\', '/');
                setForms.Add(sPath);
                setForms.Add(sSlashed);
                setForms.Add(sSlashed.TrimStart('/'));
                setForms.Add("/" + sSlashed.TrimStart('/'));
                setForms.Add(sSlashed.Replace(":", ""));
                setForms.Add(sSlashed.Replace(":", "").TrimStart('/'));
                setForms.Add(sPath.Replace('/', '\\'));
            }
            HashSet<string> setHashes = new HashSet<string>();
            foreach (string sForm in setForms)
            {
                if (sForm.Length == 0)
                    continue;
                setHashes.Add(Murmur(sForm, false).ToString());
                setHashes.Add(Murmur(sForm, true).ToString());
            }
            return setHashes;
        }
    }
}
