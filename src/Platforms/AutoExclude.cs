/*
 * Turns an auto-exclude template into a flat Data document of Item elements and writes it over the
 * file named by neededPaths.AutoExcludeXMLPath. The template is an XML node whose inner XML is one
 * AutoExclude element holding Item children. Each output Item has path, type, an optional mask,
 * includeSub, exclude and Desc attributes. GenerateAutoExcludeXML uses Platform.IsNixRunning to
 * choose between the Unix-like generator and the Windows one. Both read each Item's first child as
 * a path and its optional second child as a description, then expand $$...$$ tokens into real
 * folders, drives and user folders, so one template item can give many output items. The static
 * neededPaths must be filled before any call, and OSX_User_Library_Path is filled lazily by the
 * first Unix-like run.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Management;
using System.Diagnostics;

namespace Platforms
{
    public class AutoExclude
    {
        #region Members
        /// <summary>
        /// Values the generators take from their caller: the two zone folders are substituted into
        /// Windows templates, and AutoExcludeXMLPath is the file both generators overwrite with
        /// their result.
        /// </summary>
        public struct NeededPaths
        {
            public string NoBackupZone;
            public string NoDalvoniaZone;
            public string AutoExcludeXMLPath;
        }
        /// <summary>
        /// Static and shared by every caller, so it must be filled before GenerateAutoExcludeXML
        /// runs; a null AutoExcludeXMLPath makes the StreamWriter constructor throw after all the
        /// work is done.
        /// </summary>
        public static NeededPaths neededPaths;
        /// <summary>
        /// Cached user Library folder for Unix-like runs; empty until the first
        /// GenerateAutoExcludeXMLNix call computes it, then reused for the $$CACHES$$ and
        /// $$USER_LIBRARY$$ tokens.
        /// </summary>
        public static string OSX_User_Library_Path;

        #endregion

        #region Methods

        /// <summary>
        /// True only when all three fields hold non-empty text; a null or empty value in any one of
        /// them gives false.
        /// </summary>
        private static bool IsNeededPathsValid(NeededPaths pathsToCheck)
        {
            if (string.IsNullOrEmpty(pathsToCheck.AutoExcludeXMLPath)
                || string.IsNullOrEmpty(pathsToCheck.NoBackupZone)
                || string.IsNullOrEmpty(pathsToCheck.NoDalvoniaZone))
                return false;

            return true;
        }

        /// <summary>
        /// excludeXmlPath matters only to the Windows generator, which returns false when it is
        /// empty; the Unix-like generator ignores it. Both return false for a null template and
        /// true after writing the file, and XML parse or file errors propagate as exceptions.
        /// </summary>
        public static bool GenerateAutoExcludeXML(XmlNode xml, String excludeXmlPath)
        {
            if (Platform.IsNixRunning())
            {
                return GenerateAutoExcludeXMLNix(xml);
            }
            else
            {
                return GenerateAutoExcludeXMLWin(xml, excludeXmlPath);
            }
        }

        /// <summary>
        /// Unlike the Windows generator, this one does no text substitution on the raw template; it
        /// looks for tokens inside each parsed item's path instead.
        /// </summary>
        private static bool GenerateAutoExcludeXMLNix(XmlNode xml)
        {
            string s_Slash;
            // The platform separator is used, so on these systems a folder entry is a path ending
            // in '/'.
            s_Slash = Path.DirectorySeparatorChar.ToString();
            // The user Library path is computed once and kept in a static. It is the parent of the
            // InternetCache folder, so for example ~/Library/Caches gives ~/Library. Linux names no
            // InternetCache folder, so its cache folder ~/.cache stands in and gives the home folder.
            if (string.IsNullOrEmpty(OSX_User_Library_Path))
            {
                string path;
                path = Path.Combine(Platform.GetUserProfilePath(), ".cache", Platform.GetSpecialFolderPath(Environment.SpecialFolder.InternetCache));
                OSX_User_Library_Path = Path.GetDirectoryName(path);
                // Debug.Print is conditional on DEBUG, so this trace exists only in debug builds.
                Debug.Print("OSX User's Library Path : {0}", OSX_User_Library_Path);
            }
            // A null template writes nothing and returns false, but the Library path above has
            // already been cached by then.
            if (xml != null)
            {
                // Read straight from Environment and used only by the $$P_APPDATA$$ branch.
                string sAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                string sHomeFolder = Platform.GetUserProfilePath();
                string sUsersFolder = string.Empty;
                if (!string.IsNullOrEmpty(sHomeFolder))
                {
                    // The users folder is the parent of the home folder, so /Users/me gives
                    // /Users; if that parent yields an empty FullName, the home folder itself is
                    // listed instead.
                    sUsersFolder = Directory.GetParent(sHomeFolder).FullName;
                    if (String.IsNullOrEmpty(sUsersFolder))
                    {
                        sUsersFolder = sHomeFolder; //fall back
                    }
                }

                // Every direct subfolder of the users folder is a candidate for the
                // $$ALL_USERS_EX_CURRENT_AND_ALL$$ expansion below.
                string[] arrUsersFolders = Directory.GetDirectories(sUsersFolder);
                // This folder is left out of the per-user expansion, as is the current home
                // folder.
                string sAllUsersFolder = SmartSelectionData.GetAllUsersFolder();

                XmlDocument xTemplateDoc = new XmlDocument();
                // The node's inner XML is reloaded as a document of its own so that the
                // AutoExclude/Item query resolves from the document root. The inner XML must
                // therefore be a single AutoExclude element.
                xTemplateDoc.LoadXml(xml.InnerXml);
                XmlDocument xDoc = new XmlDocument();
                // Output root; every generated Item is appended here in template order.
                XmlNode rootElem = xDoc.CreateElement("Data");
                xDoc.AppendChild(rootElem);


                foreach (XmlNode node in xTemplateDoc.SelectNodes("AutoExclude/Item"))
                {

                    // The first child holds the path and the second the description. XmlNodeList's
                    // indexer returns null past the end, so an item with only a path gets an empty
                    // description.
                    string path = Platform.MyPathCanonicalize(node.ChildNodes[0].InnerText);
                    string descr = string.Empty;
                    if (node.ChildNodes[1] != null)
                        descr = node.ChildNodes[1].InnerText;

                    int type = 0;

                    // A trailing separator marks a folder (type 1), and anything else is written
                    // as type 0. Only the final else branch uses this value, because each token
                    // branch writes type 1.
                    if (path.EndsWith(s_Slash))
                    {
                        type = 1; //folder
                    }

                    // This test runs first, so it wins over the other tokens, and the rest of the
                    // path text is discarded. Example: with home /Users/me and subfolders me,
                    // other and the all-users folder under /Users, the only item written is
                    // /Users/other/.
                    if (path.Contains("$$ALL_USERS_EX_CURRENT_AND_ALL$$"))
                    {
                        foreach (string sUserFolder in arrUsersFolders)
                        {
                            // This is an exact string comparison, so a home or all-users path that
                            // differs only in case or by a trailing separator is not skipped.
                            if (sUserFolder != sHomeFolder && sUserFolder != sAllUsersFolder)
                            {
                                // Each output Item carries path, type (1 folder, 0 file),
                                // includeSub, exclude (always 1 in this generator) and Desc copied
                                // from the template item.
                                XmlElement newItem = xDoc.CreateElement("Item");

                                XmlAttribute xApplyTo = xDoc.CreateAttribute("path");
                                xApplyTo.Value = sUserFolder + s_Slash;
                                newItem.Attributes.Append(xApplyTo);

                                XmlAttribute xType = xDoc.CreateAttribute("type");
                                xType.Value = "1";
                                newItem.Attributes.Append(xType);

                                XmlAttribute xIncludeSub = xDoc.CreateAttribute("includeSub");
                                xIncludeSub.Value = "1";
                                newItem.Attributes.Append(xIncludeSub);

                                XmlAttribute xExclude = xDoc.CreateAttribute("exclude");
                                xExclude.Value = "1";
                                newItem.Attributes.Append(xExclude);

                                XmlAttribute xDesc = xDoc.CreateAttribute("Desc");
                                xDesc.Value = descr;
                                newItem.Attributes.Append(xDesc);

                                rootElem.AppendChild(newItem);
                            }
                        }

                    }
                    else if (path.Contains("$$P_APPDATA$$"))
                    {
                        // The one-element array keeps the same loop shape as the other token
                        // branches. The item becomes the ApplicationData folder plus a separator,
                        // and any text after the token is dropped.
                        string[] itemsArray = {sAppDataFolder};
                        foreach (string item in itemsArray)
                        {

                            XmlElement newItem = xDoc.CreateElement("Item");

                            XmlAttribute xApplyTo = xDoc.CreateAttribute("path");
                            xApplyTo.Value = item+s_Slash;
                            newItem.Attributes.Append(xApplyTo);

                            XmlAttribute xType = xDoc.CreateAttribute("type");
                            xType.Value = "1";
                            newItem.Attributes.Append(xType);

                            XmlAttribute xIncludeSub = xDoc.CreateAttribute("includeSub");
                            xIncludeSub.Value = "1";
                            newItem.Attributes.Append(xIncludeSub);

                            XmlAttribute xExclude = xDoc.CreateAttribute("exclude");
                            xExclude.Value = "1";
                            newItem.Attributes.Append(xExclude);

                            XmlAttribute xDesc = xDoc.CreateAttribute("Desc");
                            xDesc.Value = descr;
                            newItem.Attributes.Append(xDesc);

                            rootElem.AppendChild(newItem);
                        }
                        
                    }
                    else if (path.Contains("$$CACHES$$"))
                    {
                        // Built under the cached Library folder, which the lazy step at the top of
                        // the method has always filled before this point.
                        string sPath_Caches = System.IO.Path.Combine(OSX_User_Library_Path, "Caches");
                        string[] arrCaches = {sPath_Caches};
                        foreach (string cache in arrCaches)
                        {
                            XmlElement newItem = xDoc.CreateElement("Item");

                            XmlAttribute xApplyTo = xDoc.CreateAttribute("path");
                            xApplyTo.Value = cache + s_Slash;
                            newItem.Attributes.Append(xApplyTo);

                            XmlAttribute xType = xDoc.CreateAttribute("type");
                            xType.Value = "1";
                            newItem.Attributes.Append(xType);

                            XmlAttribute xIncludeSub = xDoc.CreateAttribute("includeSub");
                            xIncludeSub.Value = "1";
                            newItem.Attributes.Append(xIncludeSub);

                            XmlAttribute xExclude = xDoc.CreateAttribute("exclude");
                            xExclude.Value = "1";
                            newItem.Attributes.Append(xExclude);

                            XmlAttribute xDesc = xDoc.CreateAttribute("Desc");
                            xDesc.Value = descr;
                            newItem.Attributes.Append(xDesc);

                            rootElem.AppendChild(newItem);
                        }
                    }
                    else
                    {
                        // Plain items keep their path text, with only these two tokens replaced in
                        // place. For example, $$USER_LIBRARY$$/Logs/ becomes the Library folder
                        // followed by /Logs/, with type 1 because of the trailing separator.
                        path = path.Replace("$$CACHE_DIR$$", Path.Combine(Platform.GetUserProfilePath(), ".cache", Environment.GetFolderPath(Environment.SpecialFolder.InternetCache)));
                        path = path.Replace("$$USER_LIBRARY$$", OSX_User_Library_Path);
                        
                        XmlElement newItem = xDoc.CreateElement("Item");

                        XmlAttribute xApplyTo = xDoc.CreateAttribute("path");
                        xApplyTo.Value = path;
                        newItem.Attributes.Append(xApplyTo);

                        XmlAttribute xType = xDoc.CreateAttribute("type");
                        xType.Value = type.ToString();
                        newItem.Attributes.Append(xType);

                        XmlAttribute xIncludeSub = xDoc.CreateAttribute("includeSub");
                        xIncludeSub.Value = "1";
                        newItem.Attributes.Append(xIncludeSub);

                        XmlAttribute xExclude = xDoc.CreateAttribute("exclude");
                        xExclude.Value = "1";
                        newItem.Attributes.Append(xExclude);

                        XmlAttribute xDesc = xDoc.CreateAttribute("Desc");
                        xDesc.Value = descr;
                        newItem.Attributes.Append(xDesc);

                        rootElem.AppendChild(newItem);

                    }

                }

                // The second argument false makes this overwrite rather than append, and the whole
                // document is written as one line.
                TextWriter Fs = new StreamWriter(neededPaths.AutoExcludeXMLPath, false);
                Fs.WriteLine(xDoc.OuterXml);
                Fs.Close();
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Works in two stages. First, the raw template text has its tokens replaced by
        /// CDATA-wrapped folder paths, and some entries are rewritten. Then the parsed items are
        /// expanded per user folder, per fixed drive or by file mask.
        /// </summary>
        private static bool GenerateAutoExcludeXMLWin(XmlNode xml, String excludeXmlPath)
        {
            // An empty excludeXmlPath returns false here, before any template, folder or drive is
            // read.
            if (string.IsNullOrEmpty(excludeXmlPath))
                return false;

            string sAutoExcludeXML;
            string s_Slash;
            s_Slash = Path.DirectorySeparatorChar.ToString();
            if (xml != null)
            {
                sAutoExcludeXML = xml.InnerXml;

                // Each substitution is wrapped in CDATA so that characters such as & or < in a
                // folder path cannot break the later parse, and InnerText then yields the raw
                // path. The replacements run over the whole text, so a token is replaced
                // everywhere, descriptions included.
                sAutoExcludeXML = sAutoExcludeXML.Replace("$$P_DESKTOP$$", "<![CDATA["
                            + Platform.GetSpecialFolderPath(Environment.SpecialFolder.Desktop) + "]]>");
                

                // The two zone values come from neededPaths, so an unset zone gives an empty CDATA
                // section where the token was.
                sAutoExcludeXML = sAutoExcludeXML.Replace("$$NO_BACKUP_ZONE$$", "<![CDATA["
                            + neededPaths.NoBackupZone + "]]>");

                sAutoExcludeXML = sAutoExcludeXML.Replace("$$NO_DALVONIA_ZONE$$", "<![CDATA["
                            + neededPaths.NoDalvoniaZone + "]]>");

                sAutoExcludeXML = sAutoExcludeXML.Replace("$$P_STARTMENU$$", "<![CDATA["
                            + Platform.GetSpecialFolderPath(Environment.SpecialFolder.StartMenu) + "]]>");

                sAutoExcludeXML = sAutoExcludeXML.Replace("$$P_WIN$$", "<![CDATA["
                            + Platform.GetWinPath() + "]]>");

                sAutoExcludeXML = sAutoExcludeXML.Replace("$$P_COMMON_APPDATA$$", "<![CDATA["
                            + Platform.GetSpecialFolderPath(Environment.SpecialFolder.CommonApplicationData) + "]]>");

                sAutoExcludeXML = sAutoExcludeXML.Replace("$$P_PROGRAM_FILES$$", "<![CDATA["
                            + Platform.GetSpecialFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]>");

                sAutoExcludeXML = sAutoExcludeXML.Replace("$$P_LOCAL_APPDATA$$", "<![CDATA["
                            + Platform.GetSpecialFolderPath(Environment.SpecialFolder.LocalApplicationData) + "]]>");

                sAutoExcludeXML = sAutoExcludeXML.Replace("$$P_APPDATA$$", "<![CDATA["
                            + Platform.GetSpecialFolderPath(Environment.SpecialFolder.ApplicationData) + "]]>");

                // Users folder is derived the same way as in the Unix-like generator, so
                // C:\Users\me gives C:\Users.
                string sHomeFolder = Platform.GetUserProfilePath();
                string sUsersFolder = string.Empty;
                if (!string.IsNullOrEmpty(sHomeFolder))
                {
                    sUsersFolder = Directory.GetParent(sHomeFolder).FullName;
                    if (String.IsNullOrEmpty(sUsersFolder))
                    {
                        sUsersFolder = sHomeFolder; //fall back
                    }
                }

                string[] arrUsersFolders = Directory.GetDirectories(sUsersFolder);
                string sAllUsersFolder = SmartSelectionData.GetAllUsersFolder();
                
                
                string sCookies = Platform.GetSpecialFolderPath(Environment.SpecialFolder.Cookies);
                string sInternetCaches = Platform.GetSpecialFolderPath(Environment.SpecialFolder.InternetCache);
                string sPictures = Platform.GetSpecialFolderPath(Environment.SpecialFolder.MyPictures);
                // Videos are looked up by shell folder id through SmartSelectionData, not through
                // Environment.SpecialFolder.
                string sVideos = SmartSelectionData.GetFolderPathById(Const.CSIDL_VIDS);
                string sMusic = Platform.GetSpecialFolderPath(Environment.SpecialFolder.MyMusic);
                string sWinTemp = Path.GetTempPath();

                // Every drive reported as Fixed is kept, with no readiness check. Their names,
                // such as C:\, replace $$ALLDRIVES$$ further down.
                List<DriveInfo> fixedDrives = new List<DriveInfo>();
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    if (d.DriveType == DriveType.Fixed)
                        fixedDrives.Add(d);
                    
                }

                string winpath = Platform.GetWinPath();
                // The root of the Windows folder, such as C:\, is the fallback folder for a mask
                // entry that has no backslash.
                string rootPath = Path.GetPathRoot(winpath);

                sAutoExcludeXML = sAutoExcludeXML.Replace("$$P_COOKIES$$", "<![CDATA["
                            + sCookies + "]]>");
                sAutoExcludeXML = sAutoExcludeXML.Replace("$$P_WINTEMP$$", "<![CDATA["
                            + sWinTemp + "]]>");
                sAutoExcludeXML = sAutoExcludeXML.Replace("$$P_MYMUSIC$$", "<![CDATA["
                            + sMusic + "]]>");
                sAutoExcludeXML = sAutoExcludeXML.Replace("$$P_MYVIDEOS$$", "<![CDATA["
                            + sVideos + "]]>");
                sAutoExcludeXML = sAutoExcludeXML.Replace("$$P_MYPICTURES$$", "<![CDATA["
                            + sPictures + "]]>");
                sAutoExcludeXML = sAutoExcludeXML.Replace("$$P_INTERNET_CACHE$$", "<![CDATA["
                            + sInternetCaches + "]]>");

                //start convertion crmlog and hiberfile/pagefile in the autoExclude to new pattern. aug. 2010
                sAutoExcludeXML = sAutoExcludeXML.Replace("-->", "");
                // Together with the previous step, this removes XML comment markers so that items
                // written inside comments in the template become live Item elements. The next step
                // then strips a fixed note sentence that would otherwise remain as stray text. All
                // of this must happen before LoadXml.
                sAutoExcludeXML = sAutoExcludeXML.Replace("<!--", "");
                sAutoExcludeXML = sAutoExcludeXML.Replace("$$ALLDRIVES$$ is only valid in AutoEx file,","");
                // Rewrites root-relative entries into the all-drives form. For example,
                // \pagefile.sys becomes $$ALLDRIVES$$\pagefile.sys, which the drive loop below
                // turns into C:\pagefile.sys, D:\pagefile.sys and so on.
                sAutoExcludeXML = sAutoExcludeXML.Replace("\\*.crmlog","$$ALLDRIVES$$\\*.crmlog");
                sAutoExcludeXML = sAutoExcludeXML.Replace("\\hiberfil.sys","$$ALLDRIVES$$\\hiberfil.sys");
                sAutoExcludeXML = sAutoExcludeXML.Replace("\\pagefile.sys","$$ALLDRIVES$$\\pagefile.sys");
                //end convertion


                XmlDocument xTemplateDoc = new XmlDocument();
                // Throws XmlException if the edited text is not well-formed; because the file is
                // written only at the end, nothing is written in that case.
                xTemplateDoc.LoadXml(sAutoExcludeXML);
                XmlDocument xDoc = new XmlDocument();
               
                XmlNode rootElem = xDoc.CreateElement("Data");
                xDoc.AppendChild(rootElem);


                // Same root-relative query as in the Unix-like generator, so the template must
                // again have a single AutoExclude root.
                foreach (XmlNode node in xTemplateDoc.SelectNodes("AutoExclude/Item"))
                {

                    string path = Platform.MyPathCanonicalize(node.ChildNodes[0].InnerText);
                    string descr = string.Empty;
                    if (node.ChildNodes[1] != null)
                        descr = node.ChildNodes[1].InnerText;

                    // Paths that still begin with a backslash after canonicalising are dropped
                    // without producing any output.
                    if (path.StartsWith("\\"))
                        continue;

                    int type = 0;

                    if (path.EndsWith("\\"))
                    {
                        type = 1; //folder
                    }

                    // The order of the tests matters: the users token is checked before a mask,
                    // and a mask before $$ALLDRIVES$$, so an all-drives mask entry is handled
                    // inside the mask branch.
                    if (path.Contains("$$ALL_USERS_EX_CURRENT_AND_ALL$$"))
                    {
                        foreach (string sUserFolder in arrUsersFolders)
                        {
                            if (sUserFolder != sHomeFolder && sUserFolder != sAllUsersFolder)
                            {
                                XmlElement newItem = xDoc.CreateElement("Item");

                                XmlAttribute xApplyTo = xDoc.CreateAttribute("path");
                                xApplyTo.Value = sUserFolder + s_Slash;
                                newItem.Attributes.Append(xApplyTo);

                                XmlAttribute xType = xDoc.CreateAttribute("type");
                                xType.Value = "1";
                                newItem.Attributes.Append(xType);

                                XmlAttribute xIncludeSub = xDoc.CreateAttribute("includeSub");
                                xIncludeSub.Value = "1";
                                newItem.Attributes.Append(xIncludeSub);

                                XmlAttribute xExclude = xDoc.CreateAttribute("exclude");
                                xExclude.Value = "1";
                                newItem.Attributes.Append(xExclude);

                                XmlAttribute xDesc = xDoc.CreateAttribute("Desc");
                                xDesc.Value = descr;
                                newItem.Attributes.Append(xDesc);

                                rootElem.AppendChild(newItem);
                            }
                        }

                    }
                    else if (path.Contains("*."))
                    {
                        if (path.Contains("$$ALLDRIVES$$"))
                        {
                            foreach (DriveInfo drv in fixedDrives)
                            {
                                XmlElement newItem = xDoc.CreateElement("Item");
                                // Splits at the last backslash. For $$ALLDRIVES$$\*.crmlog the
                                // index is 13, so the folder part $$ALLDRIVES$$ becomes the drive
                                // name, such as C:\, and the mask becomes *.crmlog.
                                int slashInd = path.LastIndexOf(@"\");

                                XmlAttribute xApplyTo = xDoc.CreateAttribute("path");
                                xApplyTo.Value = path.Substring(0,slashInd).Replace("$$ALLDRIVES$$", drv.Name).TrimStart();
                                newItem.Attributes.Append(xApplyTo);

                                XmlAttribute xType = xDoc.CreateAttribute("type");
                                xType.Value = "1";
                                newItem.Attributes.Append(xType);

                                XmlAttribute xFileMask = xDoc.CreateAttribute("mask");
                                xFileMask.Value = path.Substring(slashInd+1);
                                newItem.Attributes.Append(xFileMask);

                                XmlAttribute xIncludeSub = xDoc.CreateAttribute("includeSub");
                                // Mask items use includeSub 0, so the mask applies to that folder
                                // only and not to its subfolders.
                                xIncludeSub.Value = "0";
                                newItem.Attributes.Append(xIncludeSub);

                                XmlAttribute xExclude = xDoc.CreateAttribute("exclude");
                                xExclude.Value = "1";
                                newItem.Attributes.Append(xExclude);

                                XmlAttribute xDesc = xDoc.CreateAttribute("Desc");
                                xDesc.Value = descr;
                                newItem.Attributes.Append(xDesc);

                                rootElem.AppendChild(newItem);
                            }
                        }
                        else
                        {
                            XmlElement newItem = xDoc.CreateElement("Item");
                            // Example: C:\Temp\*.tmp gives folder C:\Temp\ and mask *.tmp. With no
                            // backslash, *.bak gives an index of -1, so the folder part is empty
                            // and falls back to the Windows root, and the mask is *.bak.
                            int blashInd = path.LastIndexOf(@"\");

                            XmlAttribute xApplyTo = xDoc.CreateAttribute("path");
                            string xvalue = path.Substring(0, blashInd + 1);
                            if (xvalue == "")
                            {
                                xvalue = rootPath;
                            }
                            xApplyTo.Value = xvalue;
                            newItem.Attributes.Append(xApplyTo);

                            XmlAttribute xType = xDoc.CreateAttribute("type");
                            xType.Value = "1";
                            newItem.Attributes.Append(xType);

                            XmlAttribute xFileMask = xDoc.CreateAttribute("mask");
                            xFileMask.Value = path.Substring(blashInd + 1);
                            newItem.Attributes.Append(xFileMask);

                            XmlAttribute xIncludeSub = xDoc.CreateAttribute("includeSub");
                            xIncludeSub.Value = "0";
                            newItem.Attributes.Append(xIncludeSub);

                            XmlAttribute xExclude = xDoc.CreateAttribute("exclude");
                            xExclude.Value = "1";
                            newItem.Attributes.Append(xExclude);

                            XmlAttribute xDesc = xDoc.CreateAttribute("Desc");
                            xDesc.Value = descr;
                            newItem.Attributes.Append(xDesc);

                            rootElem.AppendChild(newItem);
                        }
                    }
                    else if (path.Contains("$$ALLDRIVES$$"))
                    {
                        // The same trailing-backslash test runs again. A folder such as
                        // $$ALLDRIVES$$\Temp\ gets type 1 with subfolders included, and a file
                        // such as $$ALLDRIVES$$\pagefile.sys gets type 0 with includeSub 0.
                        type = 0;
                        if (path.EndsWith("\\"))
                        {
                            type = 1; //folder
                        }
                        foreach (DriveInfo drv in fixedDrives)
                        {
                            XmlElement newItem = xDoc.CreateElement("Item");

                            XmlAttribute xApplyTo = xDoc.CreateAttribute("path");
                            // The token is replaced together with its backslash because drive
                            // names already end in one, so $$ALLDRIVES$$\pagefile.sys with drive
                            // C:\ becomes C:\pagefile.sys. With no fixed drives, no items are
                            // produced.
                            xApplyTo.Value = path.Replace("$$ALLDRIVES$$\\", drv.Name).TrimStart();
                            newItem.Attributes.Append(xApplyTo);

                            XmlAttribute xType = xDoc.CreateAttribute("type");
                            xType.Value = type.ToString();
                            newItem.Attributes.Append(xType);

                            XmlAttribute xIncludeSub = xDoc.CreateAttribute("includeSub");
                            xIncludeSub.Value = (type.ToString() == "1" ? "1" : "0");
                            newItem.Attributes.Append(xIncludeSub);

                            XmlAttribute xExclude = xDoc.CreateAttribute("exclude");
                            xExclude.Value = "1";
                            newItem.Attributes.Append(xExclude);

                            XmlAttribute xDesc = xDoc.CreateAttribute("Desc");
                            xDesc.Value = descr;
                            newItem.Attributes.Append(xDesc);

                            rootElem.AppendChild(newItem);
                        }
                    }
                    else
                    {
                        // Any other path is written as given, with subfolders included and its
                        // type taken from the trailing-backslash test.
                        XmlElement newItem = xDoc.CreateElement("Item");

                        XmlAttribute xApplyTo = xDoc.CreateAttribute("path");
                        xApplyTo.Value = path;
                        newItem.Attributes.Append(xApplyTo);

                        XmlAttribute xType = xDoc.CreateAttribute("type");
                        xType.Value = type.ToString();
                        newItem.Attributes.Append(xType);

                        XmlAttribute xIncludeSub = xDoc.CreateAttribute("includeSub");
                        xIncludeSub.Value = "1";
                        newItem.Attributes.Append(xIncludeSub);

                        XmlAttribute xExclude = xDoc.CreateAttribute("exclude");
                        xExclude.Value = "1";
                        newItem.Attributes.Append(xExclude);

                        XmlAttribute xDesc = xDoc.CreateAttribute("Desc");
                        xDesc.Value = descr;
                        newItem.Attributes.Append(xDesc);

                        rootElem.AppendChild(newItem);

                    }

                }

                // Written to neededPaths.AutoExcludeXMLPath, the same destination the Unix-like
                // generator uses, and any earlier file there is overwritten.
                TextWriter Fs = new StreamWriter(neededPaths.AutoExcludeXMLPath, false);
                Fs.WriteLine(xDoc.OuterXml);
                Fs.Close();
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion
    }
}
