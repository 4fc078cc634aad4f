using System.IO;
using System.Security.Cryptography;
using System.Text;
using Murmur3_64;
using Xunit;

namespace Dalvonia.Tests
{
    public class HashTests
    {
        [Fact]
        public void uComputeHashForString_OneValuePerPath_SameAsMurmur()
        {
            ulong uFirst = HashGenerator.uComputeHashForString("/home/u/Docs/a.txt");

            Assert.Equal(uFirst, HashGenerator.uComputeHashForString("/home/u/Docs/a.txt"));
            Assert.NotEqual(uFirst, HashGenerator.uComputeHashForString("/home/u/Docs/b.txt"));
            // The string overload applies no case folding: it returns plain Murmur of the path,
            // and the value is stable across calls.
            Assert.Equal(MurmurFuncs.Murmur("/home/u/Docs/a.txt"), uFirst);
        }

        [Fact]
        public void sComputeHashForString_WindowsPathsIgnoreCase_MacPathsKeepIt()
        {
            // Windows paths (false) are lowercased before hashing, so both spellings give one
            // value, and it equals Murmur of the lowercased path.
            Assert.Equal(HashGenerator.sComputeHashForString(@"C:\Docs\A.txt", false), HashGenerator.sComputeHashForString(@"c:\docs\a.txt", false));
            Assert.Equal(MurmurFuncs.Murmur(@"c:\docs\a.txt"), HashGenerator.sComputeHashForString(@"C:\Docs\A.txt", false));
            // With true the case is kept, so paths differing only in case hash apart; the default
            // for the second argument behaves like true.
            Assert.NotEqual(HashGenerator.sComputeHashForString("/Docs/A.txt", true), HashGenerator.sComputeHashForString("/docs/a.txt", true));
            Assert.Equal(HashGenerator.sComputeHashForString("/Docs/A.txt", true), HashGenerator.sComputeHashForString("/Docs/A.txt"));
        }

        [Fact]
        public void byteArrComputeHash_ToStringGivesHexDigest()
        {
            HashGenerator oHashGenerator = new HashGenerator(new MD5CryptoServiceProvider());

            oHashGenerator.byteArrComputeHash(new MemoryStream(Encoding.ASCII.GetBytes("abc")));

            // ToString gives the last digest as lowercase hex; this is the standard MD5 digest of
            // "abc".
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", oHashGenerator.ToString());
        }
    }
}
