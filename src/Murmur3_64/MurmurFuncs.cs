/*
 * Computes 64-bit MurmurHash3 values through the native MurmurHash64 library, always passing the
 * shared seed S_SEED. Strings are optionally lowercased, then encoded as UTF-16 before hashing;
 * byte arrays are hashed as given.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Murmur3_64
{
    public static class MurmurFuncs
    {
        [DllImport("MurmurHash64")]
        static extern ulong MurmurHash3String(string str, int bIsAlreadyLower);

        [DllImport("MurmurHash64")]
        static extern void MurmurHash3_x86_64(byte[] bytes, UInt32 size, UInt32 seed,ref IntPtr ulResHash);

		[DllImport("MurmurHash64")]
		static extern ulong MurmurHash3_x86_64_Ret(byte[] bytes, UInt32 size, UInt32 seed);

        /// <summary>
        /// Public and mutable, so changing it changes every later hash from both overloads.
        /// </summary>
        public static UInt32 S_SEED = 4919;

        public static ulong Murmur(string str, bool bMakeLower = false)
        {
            Encoding encoder = Encoding.GetEncoding("UTF-16");
            if( encoder != null ) 
            {
                if ( bMakeLower )
                    str = str.ToLower();

                byte[] data = encoder.GetBytes(str);
                // The size is in bytes, so "ab" passes 4.
                return MurmurHash3_x86_64_Ret(data, (uint)data.Length, S_SEED);
            }

            throw new Exception("Could not create UTF-16 Encoder!!!");
        }
        /// <summary>
        /// bMakeLower has no effect here.
        /// </summary>
        public static ulong Murmur( byte[] data, bool bMakeLower = false)
        {
            return MurmurHash3_x86_64_Ret(data, (uint)data.Length, S_SEED);
        }
    }
}
