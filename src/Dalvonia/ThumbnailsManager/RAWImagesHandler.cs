/*
 * Produces a JPEG-named thumbnail for a RAW image by running the dcraw executable configured in
 * Settings, then collecting the thumbnail file it left next to the output name. If a PPM was
 * written, it is loaded through PixelMap, saved under the ".thumb.jpg" name and deleted; an
 * existing ".thumb.jpg" is returned as it is. Failures are logged and reported as a null result
 * rather than thrown. A separate static helper inverts a bitmap's colours through a shared colour
 * matrix.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Dalvonia.ThumbnailsManager
{
    class RAWImagesHandler
    {
        /// <summary>
        /// GDI+ colour matrix that maps each of red, green and blue to 1 minus its value, using the
        /// last-row translation, and leaves alpha unchanged; for example a red channel of 0.2
        /// becomes 0.8, so 255 becomes 0.
        /// </summary>
        private static readonly System.Drawing.Imaging.ColorMatrix _inverseColorMatrix = new System.Drawing.Imaging.ColorMatrix(new float[][]
                    {
                        new float[] { -1f,  0f,  0f,  0f, 0f },
                        new float[] {  0f, -1f,  0f,  0f, 0f },
                        new float[] {  0f,  0f, -1f,  0f, 0f },
                        new float[] {  0f,  0f,  0f,  1f, 0f },
                        new float[] {  1f,  1f,  1f,  0f, 1f }
                    });

        /// <summary>
        /// Returns the thumbnail JPEG path, or null when dcraw exits with a nonzero code, when
        /// neither thumbnail file exists afterwards, or when any exception occurs.
        /// </summary>
        public string sGetRAWThumbnailAsJPEG(string sInputFileName, string sOutputFileName)
        {
            try
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("vGetRWAThumbnailAsJPG ... BEGIN Use DCRAW");
                Settings oSettings = Settings.GetInstance();
                ProcessStartInfo startInfo = new ProcessStartInfo(oSettings._DalvoniaPaths.dcRawExePath);
                // Both file names are wrapped in quotes so that paths containing spaces reach
                // dcraw as single arguments.
                startInfo.Arguments = @"-T -u """+sOutputFileName+@"""  -e """ + sInputFileName+ @""" ";
                startInfo.UseShellExecute = true;
                startInfo.RedirectStandardOutput = false;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.CreateNoWindow = true;
                startInfo.WorkingDirectory = oSettings._DalvoniaPaths.RootDirectory;

                Debug.Print("Now Will Execute DCRAW in Path {0} \n\twith Working Dir {1}\n\t\t and args {2}",
                    oSettings._DalvoniaPaths.dcRawExePath,
                    oSettings._DalvoniaPaths.RootDirectory,
                    startInfo.Arguments);
                Process process = System.Diagnostics.Process.Start(startInfo);
                if (process != null)
                {
                    // Blocks until dcraw finishes, so the thumbnail files are checked only after
                    // it has written them.
                    process.WaitForExit();
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("vGetRWAThumbnailAsJPG ...  DCRAW exited with Exit Code " + process.ExitCode);
                }
                if (process.ExitCode != 0)
                    return null;
                // For an output name "img", the code checks "img.thumb.ppm" first and then
                // "img.thumb.jpg".
                string sThumbPPMPipeName = sOutputFileName + ".thumb.ppm";
                string sThumbJPGName = sOutputFileName + ".thumb.jpg";
                if (System.IO.File.Exists(sThumbPPMPipeName))
                {
                    PixelMap oMap = new PixelMap(sThumbPPMPipeName);

                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("vGetRWAThumbnailAsJPG ... END Use DCRAW");
                    oMap.BitMap.Save(sThumbJPGName);
                    // The intermediate PPM is removed only after the JPEG-named copy is saved; if
                    // Save throws, the catch returns null and the PPM stays on disk.
                    System.IO.File.Delete(sThumbPPMPipeName);

                }
                else if (System.IO.File.Exists(sThumbJPGName))
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("vGetRWAThumbnailAsJPG ... END Use DCRAW");
                }
                else
                    sThumbJPGName = null;
                
                return sThumbJPGName;
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("vGetRWAThumbnailAsJPG ... Exeption Message ::: " + ex.Message);
                return null;
            }
        }

        public static Bitmap InverseImage(Bitmap source)
        {
            // Draws into a new bitmap of the same size, so the source is left unmodified and the
            // caller owns the returned image.
            Bitmap newBitmap = new Bitmap(source.Width, source.Height);

            using (Graphics gr = Graphics.FromImage(newBitmap))
            {
                ImageAttributes attributes = new ImageAttributes();
                attributes.SetColorMatrix(_inverseColorMatrix);
                gr.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height),
                            0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
            }
            return newBitmap;
        }
    }
}
