using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace Dalvonia.ThumbnailsManager
{
    /// <summary>
    /// Writes a JPEG thumbnail of an image that fits in nWidth x nHeight (aspect kept), turned
    /// upright by the EXIF orientation (1..8), at the given JPEG quality.
    /// </summary>
    class ThumbnailsGenerator
    {
        /// <summary>
        /// Height comes before width in the parameters; callers pass (height, width).
        /// </summary>
        public void vGenerateThumbnail(string sSourcePath, string sDestinationPath, int nHeight, int nWidth, long lQuality, object oOrientation)
        {
            using (Bitmap oSource = new Bitmap(sSourcePath))
            {
                int nOrientation;
                // Trailing nulls are trimmed and only the text before the first newline is parsed,
                // so "6\n..." gives 6. A value that is not an integer leaves the image unrotated.
                if (oOrientation != null && int.TryParse(oOrientation.ToString().Trim('\0').Split('\n')[0], out nOrientation))
                    oSource.RotateFlip(enumRotationOf(nOrientation));

                // Never enlarges (capped at 1.0) and uses the tighter axis. For example, 4000x3000
                // into 640 wide by 420 high gives min(0.16, 0.14) = 0.14, so 560x420.
                double dScale = Math.Min(1.0, Math.Min((double)nWidth / oSource.Width, (double)nHeight / oSource.Height));
                // Truncation could give 0 for a very thin image; the floor of 1 keeps the Bitmap
                // constructor valid.
                int nThumbWidth = Math.Max(1, (int)(oSource.Width * dScale));
                int nThumbHeight = Math.Max(1, (int)(oSource.Height * dScale));

                using (Bitmap oThumb = new Bitmap(nThumbWidth, nThumbHeight))
                {
                    using (Graphics oGraphics = Graphics.FromImage(oThumb))
                    {
                        oGraphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        oGraphics.DrawImage(oSource, 0, 0, nThumbWidth, nThumbHeight);
                    }

                    // First throws if no JPEG encoder is installed, and that exception goes to the
                    // caller.
                    ImageCodecInfo oJpegCodec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    EncoderParameters oParams = new EncoderParameters(1);
                    oParams.Param[0] = new EncoderParameter(Encoder.Quality, lQuality);
                    oThumb.Save(sDestinationPath, oJpegCodec, oParams);
                }
            }
        }

        /// <summary>
        /// Maps EXIF orientation values 2..8 to the RotateFlip that makes the image upright. A
        /// value of 1, or any unknown value, leaves it unchanged.
        /// </summary>
        private static RotateFlipType enumRotationOf(int nOrientation)
        {
            switch (nOrientation)
            {
                case 2: return RotateFlipType.RotateNoneFlipX;
                case 3: return RotateFlipType.Rotate180FlipNone;
                case 4: return RotateFlipType.RotateNoneFlipY;
                case 5: return RotateFlipType.Rotate90FlipX;
                case 6: return RotateFlipType.Rotate90FlipNone;
                case 7: return RotateFlipType.Rotate270FlipX;
                case 8: return RotateFlipType.Rotate270FlipNone;
                default: return RotateFlipType.RotateNoneFlipNone;
            }
        }
    }
}
