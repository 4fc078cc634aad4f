using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Dalvonia.ThumbnailsManager
{
    /// <summary>
    /// Reads the binary PPM (P6, maxval up to 65535) that the RAW converter writes for a
    /// thumbnail, as a 24-bit Bitmap.
    /// </summary>
    class PixelMap
    {
        public Bitmap BitMap { get; private set; }

        public PixelMap(string sPPMPath)
        {
            byte[] arrFile = File.ReadAllBytes(sPPMPath);
            int nPos = 0;
            if (sNextToken(arrFile, ref nPos) != "P6")
                throw new InvalidDataException("Not a binary PPM: " + sPPMPath);
            int nWidth = int.Parse(sNextToken(arrFile, ref nPos));
            int nHeight = int.Parse(sNextToken(arrFile, ref nPos));
            int nMaxVal = int.Parse(sNextToken(arrFile, ref nPos));
            nPos++; // the single white-space byte before the samples
            int nSampleBytes = nMaxVal > 255 ? 2 : 1;

            BitMap = new Bitmap(nWidth, nHeight, PixelFormat.Format24bppRgb);
            BitmapData oData = BitMap.LockBits(new Rectangle(0, 0, nWidth, nHeight), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            byte[] arrRow = new byte[oData.Stride];
            for (int y = 0; y < nHeight; y++)
            {
                for (int x = 0; x < nWidth; x++)
                {
                    // PPM is R,G,B; the bitmap row is B,G,R.
                    for (int c = 0; c < 3; c++)
                    {
                        int nSample = nSampleBytes == 1 ? arrFile[nPos] : (arrFile[nPos] << 8) | arrFile[nPos + 1];
                        nPos += nSampleBytes;
                        arrRow[x * 3 + 2 - c] = (byte)(nSample * 255 / nMaxVal);
                    }
                }
                Marshal.Copy(arrRow, 0, oData.Scan0 + y * oData.Stride, oData.Stride);
            }
            BitMap.UnlockBits(oData);
        }

        // Header tokens are separated by white space; '#' starts a comment to the end of the line.
        private static string sNextToken(byte[] arrFile, ref int nPos)
        {
            while (char.IsWhiteSpace((char)arrFile[nPos]) || arrFile[nPos] == '#')
            {
                if (arrFile[nPos] == '#')
                    while (arrFile[nPos] != '\n') nPos++;
                nPos++;
            }
            StringBuilder sbToken = new StringBuilder();
            while (!char.IsWhiteSpace((char)arrFile[nPos]))
                sbToken.Append((char)arrFile[nPos++]);
            return sbToken.ToString();
        }
    }
}
