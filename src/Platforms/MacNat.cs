using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Platforms
{
    /// <summary>
    /// libc calls used by Platform on Mac and Linux.
    /// </summary>
    public static class MacNat
    {
        [DllImport("libc")]
        public static extern int uname(IntPtr buf);

        [DllImport("libc")]
        public static extern int readlink(string path, StringBuilder buf, uint bufsiz);

        [DllImport("libc")]
        public static extern int readlink(string path, byte[] buf, uint bufsiz);
    }
}
