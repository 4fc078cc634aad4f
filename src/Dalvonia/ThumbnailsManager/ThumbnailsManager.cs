/*
 * Builds a small and a large thumbnail for one image file, hashes each thumbnail file with MD5,
 * and saves an XML descriptor next to each one. vGenerateThumbs checks the file extension to
 * decide whether the file is RAW. A RAW file is first converted to a temporary JPEG, and only when
 * settings enable RAW processing. Either way, vGenerateBitMapThumb loads the bitmap, reads EXIF,
 * picks sizes by width and calls sGenerateImageThumbnail twice, which writes, hashes and describes
 * each thumbnail through vGenerateThumbnailGSXML. Callers read the two public hash fields after
 * vGenerateThumbs returns; failures are logged and swallowed rather than thrown.
 */
using System;
using System.IO;
using Goheer.EXIF;
using System.Linq;
using System.Xml;
using System.Drawing;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using System.Diagnostics;
using BririRo;

namespace Dalvonia.ThumbnailsManager
{
    class ThumbnailsManager
    {
        /// <summary>
        /// EXIF text longer than this is cut to exifFieldLimit - 1 characters, so a 1500-character
        /// description keeps 1023 characters; a value of exactly 1024 characters is kept whole.
        /// </summary>
        private const int exifFieldLimit = 1024;
        /// <summary>
        /// Passed unchanged as the compression argument of ThumbnailsGenerator.vGenerateThumbnail:
        /// 40 for the ".Sgsthumb" small thumbnail and 60 for the ".Lgsthumb" large one.
        /// </summary>
        private const long SMALL_THUMB_COMPRESSION = 40L;
        private const long LARGE_THUMB_COMPRESSION = 60L;

        /// <summary>
        /// Path of the image being processed; it is also hashed to name both thumbnail files and is
        /// written, with separators rewritten, as the XML DestinationPath.
        /// </summary>
        private String _sOriginalImagePath;

        /// <summary>
        /// Kept as a field because EXIFextractor takes it by ref; it is disposed in the finally of
        /// vGenerateBitMapThumb, so the XML step opens its own bitmap.
        /// </summary>
        private System.Drawing.Bitmap myBitmap = null;

        /// <summary>
        /// Temporary JPEG made from a RAW file; vGenerateThumbnailGSXML reloads it for EXIF, which
        /// works because the file is deleted only after vGenerateBitMapThumb returns.
        /// </summary>
        private string sRAWThumbPath;
        private HashGenerator oHashGenerator;

      
        private ThumbnailsGenerator oThumbsGenerator;
        private RAWImagesHandler oRAWHandler;


        /// <summary>
        /// Built from the bitmap being thumbnailed (for RAW files, the temporary JPEG), and its
        /// "Orientation" entry is passed to the thumbnail generator; if construction throws, the
        /// field keeps its previous value, null on a fresh instance.
        /// </summary>
        public EXIFextractor oExifExtractor;
        /// <summary>
        /// MD5 text of the written large thumbnail file; empty when generating or hashing it
        /// failed, and left unset when the bitmap could not be loaded or RAW processing is off.
        /// </summary>
        public String sLargeThumbHash;
        public String sSmallThumbHash;

        /// <summary>
        /// Only stores the path and creates the helpers; no file is read or written until
        /// vGenerateThumbs is called.
        /// </summary>
        public ThumbnailsManager(String sOriginalImagePath)
        {
            _sOriginalImagePath = sOriginalImagePath;

            oRAWHandler = new RAWImagesHandler();

            oThumbsGenerator = new ThumbnailsGenerator();
        }

        public void vGenerateThumbs()
        {

            // The extension is lowercased before the lookup, so it matches only list entries
            // written in lowercase.
            bool bIsRawImage = Settings.GetInstance().lstRWAImagesExtensions.Contains(Path.GetExtension(_sOriginalImagePath).ToLower());
            Debug.Print("vGenerateThumbs : bIsRawImage {0}", bIsRawImage);
            if (!bIsRawImage)
                vGenerateBitMapThumb(_sOriginalImagePath);
            else
            {
                // With RAW processing disabled, no thumbnail or XML is produced and both hash
                // fields stay untouched.
                if (Settings.GetInstance()._Configurations.EnableRAWProcessing)
                {
                    vGenerateRAWThmb();
                
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile("RAW Images will not be processed because it is disabled by settings ");
                   
                }

            }
           

        }

        private void vGenerateRAWThmb()
        {
            Debug.Print("vGenerateRAWThmb Entered ...");

            // The target path is plain string concatenation of the cache folder and the file name
            // without extension, so the folder setting needs its trailing separator; a null result
            // means conversion failed and nothing further happens.
            String sResultFilePath = oRAWHandler.sGetRAWThumbnailAsJPEG(_sOriginalImagePath, Settings.GetInstance()._DalvoniaPaths.RAWImagesCach + Path.GetFileNameWithoutExtension(_sOriginalImagePath));
            if (sResultFilePath != null)
            {
                Debug.Print("sResultFilePath after Getting Thumbnail as JPG is {0}", sResultFilePath);

                // Must be set before vGenerateBitMapThumb, because the XML step for the small
                // thumbnail reads it.
                sRAWThumbPath = sResultFilePath;

                vGenerateBitMapThumb(sResultFilePath);


                Debug.Print("After Generating Bitmap Thumb");
                try
                {
                    // Deleting here, after both thumbnails and their XML files exist, keeps the
                    // file available for the EXIF re-read; a failed delete is only logged.
                    File.Delete(sResultFilePath);

                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Error on Deleting RAW  thumbs for the file ::: " + sResultFilePath + "Ex Message : " + ex.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Error);
                }

            }
        }


        private void vGenerateBitMapThumb(string sOriganlFilePath)
        {

            try
            {
                Console.WriteLine("Generating Thumb for Bitmap : {0}", sOriganlFilePath);

                // Any load failure jumps to the outer catch, so neither thumbnail is generated for
                // this file.
                myBitmap = new System.Drawing.Bitmap(sOriganlFilePath);

                Console.WriteLine("Extract Exif for Bitmap : {0}", sOriganlFilePath);
                Debug.Print("Now Will Apply EXIFExtreactor on {0} , ", sOriganlFilePath);
            

                try
                {
                    // EXIF failure is not fatal: thumbnails are still made, with a null
                    // orientation.
                    oExifExtractor = new EXIFextractor(ref myBitmap, "\n");
                }
                catch
                {
                    Debug.Print("--- Exception happing in EXIFextractor");
                }



                // Arguments go height first, then width. A 100-wide image gives both thumbnails at
                // original size; 400 wide by 300 high gives a 90x90 small and a 300x400 large;
                // 2000 wide gives 90x90 and 420 high by 640 wide.
                if (myBitmap.Width > 120)
                {
                    if (myBitmap.Width < 600)
                    {
                        sSmallThumbHash = sGenerateImageThumbnail(sOriganlFilePath, 90, 90, ".Sgsthumb");
                        sLargeThumbHash = sGenerateImageThumbnail(sOriganlFilePath, myBitmap.Height, myBitmap.Width, ".Lgsthumb");

                    }
                    else
                    {
                        sSmallThumbHash = sGenerateImageThumbnail(sOriganlFilePath, 90, 90, ".Sgsthumb");
                        sLargeThumbHash = sGenerateImageThumbnail(sOriganlFilePath, 420, 640, ".Lgsthumb");

                    }
                }

                else
                {
                    sSmallThumbHash = sGenerateImageThumbnail(sOriganlFilePath, myBitmap.Height, myBitmap.Width, ".Sgsthumb");
                    sLargeThumbHash = sGenerateImageThumbnail(sOriganlFilePath, myBitmap.Height, myBitmap.Width, ".Lgsthumb");
                }

            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Error on generating  thumbs for the file :::  " + sOriganlFilePath
                    + "Exception Message " + ex.Message + ".. skipping and continue upload the original file",
                    JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Error);
            }
            finally
            {
                if (myBitmap != null)
                    myBitmap.Dispose();
            }

        }
        /// <summary>
        /// Returns the MD5 text of the written thumbnail, or an empty string on any failure. The
        /// file name is the hash of the original path, then the original extension, then the
        /// suffix, for example "&lt;hash&gt;.jpg.Sgsthumb", so for RAW input it follows the RAW
        /// file and not the temporary JPEG.
        /// </summary>
        private String sGenerateImageThumbnail(string sLocalImagePath, int nHight, int nWidth, String sThumbExtension)
        {
            String sGeneratedThumbFileHash = string.Empty;

            try
            {
                String sThumbPath = Path.Combine(CoreStaticMembers.oSettings.ThumbnailsCacheFolder,
                    HashGenerator.sComputeHashForString(_sOriginalImagePath) + Path.GetExtension(_sOriginalImagePath) + sThumbExtension);

                // The suffix string alone selects the compression here and the small/large flag in
                // the XML, so it must be exactly ".Sgsthumb" for a small thumbnail.
                if (sThumbExtension == ".Sgsthumb")
                {
                    oThumbsGenerator.vGenerateThumbnail(sLocalImagePath, sThumbPath, nHight, nWidth, SMALL_THUMB_COMPRESSION,
                         oExifExtractor == null ? null : oExifExtractor["Orientation"]);
                }
                else
                {

                    oThumbsGenerator.vGenerateThumbnail(sLocalImagePath, sThumbPath, nHight, nWidth, LARGE_THUMB_COMPRESSION, 
                        oExifExtractor == null ? null : oExifExtractor["Orientation"]);
                }


                // FileMode.Open throws if the generator did not create the file; the outer catch
                // then returns an empty string and no XML is written.
                FileStream oFileStream = new FileStream(sThumbPath, FileMode.Open);
                try
                {
                    try
                    {
                        // If hashing fails, the error is logged and the XML is still written, with
                        // an empty FileHash.
                        oHashGenerator = new HashGenerator(new System.Security.Cryptography.MD5CryptoServiceProvider());
                        oHashGenerator.byteArrComputeHash(oFileStream);
                        sGeneratedThumbFileHash = oHashGenerator.ToString();
                    }
                    catch (Exception)
                    {
                        CoreStaticMembers.ologger.LogToFile("sGenerateImageThumbnail --- Exception while tryingto generate hash for the image :  " + sThumbPath,
                          JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Error);
                    }
                }
                finally
                {
                    // The stream is closed before the XML step, which reads this file's length.
                    oFileStream.Close();
                }

                // The original image path is what gets passed as sDestination.
                vGenerateThumbnailGSXML(sThumbPath, _sOriginalImagePath, sGeneratedThumbFileHash, sThumbExtension == ".Sgsthumb" ? true : false);

                return sGeneratedThumbFileHash;
            }
            catch (Exception ex)
            {
                Debug.Print("---sGenerateImageThumbnail Exception : {0}", ex.Message);
                return string.Empty;
            }
        }
        /// <summary>
        /// Writes "&lt;thumbnail path&gt;.gsxml" with an OnlineApi root holding one element named
        /// by GlobalDefs.GSXML. Only small thumbnails get an ExifData section; any exception before
        /// SaveXml means no file is written.
        /// </summary>
        private void vGenerateThumbnailGSXML(string sSource, string sDestination,
            String sFileHash, bool bSmallThumb)
        {
            CoreStaticMembers.ologger.LogToFile("BEGIN oGenerateThumbnailGSXML FUNCITON", JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Error);
            try
            {
                Debug.Print("vGenerateThumbnailGSXML, Source: {0} \n \t\tDestination: {1}\n\t\tFileHash:{2}", sSource, sDestination, sFileHash);
                //Generate Outer xml.
                var doc = new XmlDocument();
                var declaration = doc.CreateNode(XmlNodeType.XmlDeclaration, "", "");
                doc.AppendChild(declaration);

                var root = doc.CreateElement("OnlineApi");
                doc.AppendChild(root);

                var data = doc.CreateElement(GlobalDefs.GSXML);
                root.AppendChild(data);

                XmlElement node = null;

                node = doc.CreateElement("SourcePath");
                node.InnerText = sSource;
                data.AppendChild(node);

                // Backslashes become slashes and colons are dropped, so "C:\Photos\a.jpg" becomes
                // "C/Photos/a.jpg".
                string sZOLZDir = sDestination.Replace('\\', '/').Replace(":", "");
                Debug.Print("vGenerateThumbnailGSXML, Path On Server Became : {0}", sZOLZDir);

                node = doc.CreateElement("DestinationPath");
                node.InnerText = sZOLZDir;
                Debug.Print("HD_TEST_NEW ==> Dalvonia.ThumbnailsMAnager.ThumbnailsManager : Now DestinationPath XML Became : {0}", sZOLZDir);
                data.AppendChild(node);

                node = doc.CreateElement("IsSystemFile");
                node.InnerText = "False";
                data.AppendChild(node);

                node = doc.CreateElement("IsThumbnail");
                node.InnerText = "True";
                data.AppendChild(node);

                node = doc.CreateElement("UploadSize");
                // UploadSize, UncompressedSize and CompressedSize all hold the thumbnail's byte
                // length, which matches the flags marking it as not compressed.
                node.InnerText = new FileInfo(sSource).Length.ToString();
                data.AppendChild(node);

                node = doc.CreateElement("UncompressedSize");
                node.InnerText = new FileInfo(sSource).Length.ToString();
                data.AppendChild(node);



                node = doc.CreateElement("CompressedSize");
                node.InnerText = new FileInfo(sSource).Length.ToString();
                data.AppendChild(node);

                node = doc.CreateElement("Flags");

                // Create the specific flags for encrypted, compressed.
                FileFlags flags = new FileFlags();
                // Exactly one of IsSmallThumb and IsLargeThumb is set, and the combined Flags
                // value is written as its ToString text.
                flags.IsCompressed = flags.IsEncrypted = false;
                flags.IsHybrid = false;


                flags.IsSmallThumb = bSmallThumb;
                flags.IsLargeThumb = !bSmallThumb;

                node.InnerText = flags.Flags.ToString();
                data.AppendChild(node);

                CoreStaticMembers.ologger.LogToFile(String.Format("Flags for file: {0} = {1}", sSource, node.InnerText));

                node = doc.CreateElement("FileHash");
                node.InnerText = sFileHash;
                data.AppendChild(node);

                // EXIF is re-read from a new bitmap because the one in vGenerateBitMapThumb has
                // already been disposed.
                if (bSmallThumb)

                {
                    Bitmap oExifBitmap = null;
                    try
                    {
                        // Same RAW test as vGenerateThumbs, so a RAW original is read through the
                        // temporary JPEG rather than the RAW file.
                        bool bIsRawImage = Settings.GetInstance().lstRWAImagesExtensions.Contains(Path.GetExtension(_sOriginalImagePath).ToLower());

                        if (!bIsRawImage)
                            oExifBitmap = new Bitmap(_sOriginalImagePath);
                        else
                            oExifBitmap = new Bitmap(sRAWThumbPath);

                        EXIFextractor oExif = new EXIFextractor(ref oExifBitmap, "\n");

                        XmlElement exifData = doc.CreateElement("ExifData");

                        XmlElement exifTimeStamp = doc.CreateElement("DateTaken");
                        // A value shaped "YYYY:MM:DD hh:mm:ss" has its first ten characters turned
                        // into "YYYY-MM-DD", and the part from the first space is appended, so
                        // DateTime.Parse gets "YYYY-MM-DD hh:mm:ss"; a value with no space makes
                        // Substring throw and takes the fallback.
                        if (oExif["Date Time"] != null)
                        {
                            try
                            {
                                String SDateUsed = oExif["Date Time"].ToString().Trim();
                                String sTime = SDateUsed.Substring(SDateUsed.IndexOf(" "), SDateUsed.Length - SDateUsed.IndexOf(" "));
                                String sDate = SDateUsed.Substring(0, 10);

                                sDate = sDate.Replace(":", "-");
                                SDateUsed = sDate + sTime;

                                DateTime dDateRedered = DateTime.Parse(SDateUsed);
                                // Stored as a Windows file time (100-nanosecond ticks since 1601),
                                // as are the fallback paths, so the element's format is the same
                                // whether or not parsing succeeded.
                                exifTimeStamp.InnerText = dDateRedered.ToFileTime().ToString();
                            }
                            catch (Exception)
                            {
                                exifTimeStamp.InnerText = DateTime.UtcNow.ToFileTime().ToString();
                            }
                        }
                        else
                        {
                            exifTimeStamp.InnerText = DateTime.UtcNow.ToFileTime().ToString();
                        }
                       
                        exifData.AppendChild(exifTimeStamp);


                        XmlElement xmlGPS = doc.CreateElement("GPSData");
                        // The extractor joins entries with "\n", so newlines are removed and
                        // trailing NUL characters trimmed before truncation; a missing entry gives
                        // an empty element.
                        String GPSData = oExif["Gps IFD"] == null ? string.Empty : oExif["Gps IFD"].ToString().Trim('\0').Replace("\n", "");
                        xmlGPS.InnerText = GPSData.Length > exifFieldLimit ? GPSData.Substring(0, exifFieldLimit - 1) : GPSData;
                        exifData.AppendChild(xmlGPS);


                        XmlElement xmlCameraType = doc.CreateElement("CameraType");
                        String CameraType = oExif["Equip Model"] == null ? string.Empty : oExif["Equip Model"].ToString().Trim('\0').Replace("\n", "");
                        xmlCameraType.InnerText = CameraType.Length > exifFieldLimit ? CameraType.Substring(0, exifFieldLimit - 1) : CameraType;
                        exifData.AppendChild(xmlCameraType);

                        XmlElement xmlImageDescription = doc.CreateElement("ImageDescription");
                        String ImageDes = oExif["Image Description"] == null ? string.Empty : oExif["Image Description"].ToString().Trim('\0').Replace("\n", "");
                        xmlImageDescription.InnerText = ImageDes.Length > exifFieldLimit ? ImageDes.Substring(0, exifFieldLimit - 1) : ImageDes;
                        exifData.AppendChild(xmlImageDescription);


                        XmlElement xmlImageTitle = doc.CreateElement("ImageTitle");
                        String ImageTitle = oExif["Image Title"] == null ? string.Empty : oExif["Image Title"].ToString().Trim('\0').Replace("\n", "");
                        xmlImageTitle.InnerText = ImageTitle.Length > exifFieldLimit ? ImageTitle.Substring(0, exifFieldLimit - 1) : ImageTitle;
                        exifData.AppendChild(xmlImageTitle);

                        XmlElement xmlOrientation = doc.CreateElement("Orientation");
                        // Unlike the other fields, Orientation keeps any newline characters; only
                        // NULs are trimmed.
                        String Orientation = oExif["Orientation"] == null ? string.Empty : oExif["Orientation"].ToString().Trim('\0');
                        xmlOrientation.InnerText = Orientation.Length > exifFieldLimit ? Orientation.Substring(0, exifFieldLimit - 1) : Orientation;
                        exifData.AppendChild(xmlOrientation);
                        data.AppendChild(exifData);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("EXCEPTION ON oGenerateThumbnailGSXML FUNCITON --- failed to gget exif data for image : " + sDestination +
                        "  Ex Message : " + ex.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Error);

                    }
                    finally
                    {
                        if (oExifBitmap != null)
                            oExifBitmap.Dispose();
                    }

                }




                // CallbackPath is the thumbnail path with "_CallbackPath" appended.
                XmlElement callbackNode = doc.CreateElement("CallbackPath");
                callbackNode.InnerText = sSource + "_CallbackPath" ;
                data.AppendChild(callbackNode);

                // Saved beside the thumbnail, for example "<hash>.jpg.Sgsthumb.gsxml".
                Settings.SaveXml(doc, sSource + ".gsxml");
                CoreStaticMembers.ologger.LogToFile("END oGenerateThumbnailGSXML FUNCITON", JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Error);
            }
            catch (Exception ex)
            {
                // On failure only the log records it; the thumbnail file remains, and
                // sGenerateImageThumbnail still returns its hash.
                CoreStaticMembers.ologger.LogToFile("EXCEPTION ON oGenerateThumbnailGSXML FUNCITON ex message ::: " + ex.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Error);

            }



        }
    }
}
