/*
 * Turns the backup policy, Rules.xml, the Data.xml selections, the auto-exclude and filter files
 * and the current settings into in-memory tables, then merges the selections into one search entry
 * per folder. The constructor loads the policy document, and each public loader fills its own
 * collection: file-category extensions, stream and thumbnail extensions, sharing-violation paths
 * and extensions, special scheduling intervals, rule items or global exclude rules. MergeRules
 * consumes m_rules and _autoExcludeAndFiltersPaths, so vGenerateRulesFromDataXMl and
 * vReadAutoExcludeAndFiltersXMLz must run before it. Most collections are only appended to, and
 * the stream-rule loaders use Dictionary.Add, so they expect their keys to be absent when they
 * start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using Dalvonia.CommonTypes;
using Dalvonia.BackupManager;
using JalteTra;
using DordeLix;
using Dalvonia.Versioning;
using Platforms;
using static Dalvonia.Scanner;
namespace Dalvonia.DataXMlHandler
{
    /// <summary>
    /// One instance carries state across its loader calls. On reload, _autoExcludeAndFiltersPaths
    /// is cleared and zDataobjs is replaced. The rule list, the search-directory map and the
    /// extension dictionaries keep whatever earlier calls added.
    /// </summary>
    class DataXMLHandler
    {
        #region Data Members

        //for loading the main policy xml file
        private XmlDocument m_policyXML;

        private List<Profile> m_activeProfiles;
        /// <summary>
        /// Filled by vGenerateRulesFromDataXMl and vAddCustomFolderRules and read by MergeRules. It
        /// is never cleared here, so a second load appends the same items again.
        /// </summary>
        private List<RuleItem> m_rules;

        /// <summary>
        /// Keyed by the exact path string with the default case-sensitive comparer, so "C:\Docs"
        /// and "c:\docs" become two entries. MergeRules fills it, and GetSearchDirs hands out this
        /// same object.
        /// </summary>
        public Dictionary<string, SearchDir> m_searchDirectories;
        /// <summary>
        /// Filled by LoadSharingViolationRules with lowercased extensions that keep their leading
        /// dot, e.g. ".tmp".
        /// </summary>
        public List<string> DicSharingViolationExtensions = new List<string>();
        /// <summary>
        /// Normalised backslash paths expanded from the SharingViolation Path nodes; each
        /// LoadSharingViolationRules call appends to it.
        /// </summary>
        public List<string> SharingViolationPaths = new List<string>();
        /// <summary>
        /// Every extension here is added as an excluded extension to each rule that
        /// vAddCustomFolderRules creates.
        /// </summary>
        private List<string> m_globallyExcludedExt;


        /// <summary>
        /// Passed to each new SearchDir that MergeRules creates.
        /// </summary>
        private BackupList m_pBackupList;
        /// <summary>
        /// One entry per file category from the policy's Extensions element; when a category
        /// appears twice, its first node wins.
        /// </summary>
        public Dictionary<FilesExtensionsTypes, FilesExtensions> DicFilesTypesExtensions;
        /// <summary>
        /// Stream, thumbnail and RAW-image extension sets from settings and Rules.xml, keyed by
        /// category; LoadThumbsRules fills the GenerateThumbs and RAWImage entries.
        /// </summary>
        public Dictionary<FilesExtensionsTypes, FilesExtensions> DicStreamRulesExtensions;

        /// <summary>
        /// Settings singleton captured at construction. Paths and configuration are read through it
        /// on each call, so the current values are used rather than those at construction.
        /// </summary>
        Settings oSettings;

        /// <summary>
        /// One ZDataObj per Item parsed by vGenerateRulesFromDataXMl, each holding a single path
        /// with subfolders included; rebuilt on every call.
        /// </summary>
        private List<SmartSelectionData.ZDataObj> zDataobjs;
        /// <summary>
        /// Null until ReadOCRFilters runs while IntelligentAndOCR returns true.
        /// </summary>
        public List<string> _OcrList;


        /// <summary>
        /// Global exclude and filter rules, in the order vReadAutoExcludeAndFiltersXMLz adds them;
        /// MergeRules passes the whole list to the shared ScanOptions.
        /// </summary>
        public List<GlobalRuleObj> _autoExcludeAndFiltersPaths = new List<GlobalRuleObj>();
        #endregion //Data Members

        #region Public Interface
        /// <summary>
        /// Loads the policy document at once, so a missing or malformed file throws from the
        /// constructor. Every other source is read only when its loader is called.
        /// </summary>
        public DataXMLHandler(string sPolicyXMLPath, BackupList bl)
        {
            m_policyXML = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the document are not
            // fetched. Every XmlDocument in this class is set up the same way.
            m_policyXML.XmlResolver = null;
            m_policyXML.Load(sPolicyXMLPath);
            m_rules = new List<RuleItem>();
            m_searchDirectories = new Dictionary<string, SearchDir>();
            m_globallyExcludedExt = new List<string>();
            m_pBackupList = bl;
            DicFilesTypesExtensions = new Dictionary<FilesExtensionsTypes, FilesExtensions>();
            DicStreamRulesExtensions = new Dictionary<FilesExtensionsTypes, FilesExtensions>();
            oSettings = Settings.GetInstance();
        }

        /// <summary>
        /// Load Extension Rules From Policy.XML :  Office, Financial and Photo
        /// </summary>
        public void vReadExtenstionsFromDataXML()
        {
            // Only the first Extensions element is read. Each of its children must be an element
            // with a Name attribute; any other child throws out of the method.
            XmlNodeList oExtensionNodes = m_policyXML.GetElementsByTagName("Extensions");
            FilesExtensions oExts;
            if (oExtensionNodes.Count != 0)
            {
                foreach (XmlNode ExtNode in oExtensionNodes[0].ChildNodes)
                {
                    //alocate a files extension struct/class on each loop
                    oExts = new FilesExtensions();

                    // The Name match is case-insensitive, so "Office" and "OFFICE" both map to
                    // OfficeFiles. The cases differ only in the category they set, plus the
                    // thumbnail flag for photo.
                    switch (ExtNode.Attributes["Name"].Value.ToLower())
                    {
                        case "office":
                            {
                                oExts.enumExtensiontype = FilesExtensionsTypes.OfficeFiles;
                                // Entries are separated by semicolons, and empty ones are dropped.
                                // For example, "doc;docx;;pdf" gives doc, docx and pdf, which
                                // reach vAddExtension as written, without trimming or lowercasing.
                                string[] ext = ExtNode.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                for (int i = 0; i < ext.Length; ++i)
                                {
                                    string word = ext[i];
                                    oExts.vAddExtension(word);
                                }
                                break;
                            }
                        case "financial":
                            {
                                oExts.enumExtensiontype = FilesExtensionsTypes.FinancialFiles;
                                string[] ext = ExtNode.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                for (int i = 0; i < ext.Length; ++i)
                                {
                                    string word = ext[i];
                                    oExts.vAddExtension(word);
                                }
                                break;
                            }
                        case "photo":
                            {
                                oExts.enumExtensiontype = FilesExtensionsTypes.Photoes;

                                //only photo should has thumbnail enabled for the moment.
                                oExts.bGenerateThumbnail = true;

                                string[] ext = ExtNode.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                for (int i = 0; i < ext.Length; ++i)
                                {
                                    string word = ext[i];
                                    oExts.vAddExtension(word);
                                }
                                break;
                            }
                        case "music":
                            {
                                oExts.enumExtensiontype = FilesExtensionsTypes.Music;
                                string[] ext = ExtNode.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                for (int i = 0; i < ext.Length; ++i)
                                {
                                    string word = ext[i];
                                    oExts.vAddExtension(word);
                                }
                                break;
                            }
                        case "video":
                            {
                                oExts.enumExtensiontype = FilesExtensionsTypes.Videos;
                                string[] ext = ExtNode.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                for (int i = 0; i < ext.Length; ++i)
                                {
                                    string word = ext[i];
                                    oExts.vAddExtension(word);
                                }
                                break;
                            }
                        case "misc":
                            {
                                oExts.enumExtensiontype = FilesExtensionsTypes.Misc;
                                string[] ext = ExtNode.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                for (int i = 0; i < ext.Length; ++i)
                                {
                                    string word = ext[i];
                                    oExts.vAddExtension(word);
                                }
                                break;
                            }

                        case "custom":
                            {
                                oExts.enumExtensiontype = FilesExtensionsTypes.Custom;

                                string[] ext = ExtNode.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                for (int i = 0; i < ext.Length; ++i)
                                {
                                    string word = ext[i];
                                    oExts.vAddExtension(word);
                                }
                                break;
                            }
                        // An unknown Name is logged, and its category stays NotSet, which keeps it
                        // out of the dictionary below.
                        default:
                            {
                                oExts.enumExtensiontype = FilesExtensionsTypes.NotSet;
                                CoreStaticMembers.ologger.LogToFile("Invalid Name specified: " + ExtNode.Attributes["Name"].Value, LogActionStatus.Failed, LogActionType.Debug);
                                break;
                            }
                    }

                    if (oExts.enumExtensiontype != FilesExtensionsTypes.NotSet)
                    {
                        try
                        {
                            // Add throws when the category is already present. The catch drops the
                            // later node, so the first node of each Name keeps its extensions.
                            DicFilesTypesExtensions.Add(oExts.enumExtensiontype, oExts);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Reads the SharingViolation section of Rules.xml into SharingViolationPaths and
        /// DicSharingViolationExtensions, appending to whatever an earlier call left there. A
        /// missing section leaves both untouched.
        /// </summary>
        public void LoadSharingViolationRules()
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.Load(oSettings._DalvoniaPaths.RulesXMLPath);
            XmlNode SharingViolation = document.SelectSingleNode("Rulesxml/Root/SharingViolation");
            if (SharingViolation == null) return;
            string ext = "";
            List<string> paths = new List<string>();

            // Empty nodes are skipped. Every Path node is kept, but each Ext node overwrites ext,
            // so only the last non-empty Ext is used.
            foreach (XmlNode node in SharingViolation.ChildNodes)
            {
                if (string.IsNullOrEmpty(node.InnerText))
                    continue;

                if (node.Name.CompareTo("Path") == 0)
                    paths.Add(node.InnerText);
                else if (node.Name.CompareTo("Ext") == 0)
                {
                    ext = node.InnerText;
                }
            }

            foreach (string item in paths)
            {
                // Each configured path can expand to several filtered paths, and each one is
                // normalised and stored.
                List<string> filtered = DataXMLGenerator.GetFilteredPath(item);
                foreach (string filteredPath in filtered)
                {
                    string path = filteredPath.Replace("//", "/");
                    path = path.Replace("/", "\\");
                    path = path.Replace("\\\\", "\\");
                    if (!string.IsNullOrEmpty(path))
                    {
                        SharingViolationPaths.Add(path);
                    }
                }
            }

            if (!string.IsNullOrEmpty(ext))
            {
                // Stars and spaces are stripped and the text lowercased before splitting. For
                // example, "*.TMP; *.lck" becomes ".tmp;.lck" and then the entries ".tmp" and
                // ".lck".
                ext = ext.Replace("*", "").ToLower();
                ext = ext.Replace(" ", "").ToLower();

                string[] exts = ext.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                DicSharingViolationExtensions.AddRange(exts);
            }
        }
        /// <summary>
        /// Builds one streamable extension set for a category, marked to skip compression and to
        /// generate no thumbnail, and adds it to DicStreamRulesExtensions. Add throws if the
        /// category is already there, and the caller's catch absorbs that.
        /// </summary>
        private void AddSmartStreamRules(string ruleSet, FilesExtensionsTypes type, bool streamable = true)
        {
            // Commas and semicolons both separate entries. Each piece is trimmed, lowercased and
            // stripped of leading dots, so "Zip, .RAR;;7z" yields zip, rar and 7z, and pieces that
            // end up empty are skipped.
            string[] ruleExts = ruleSet.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            FilesExtensions oExts = new FilesExtensions
            {
                bIsStreamable = streamable,
                enumExtensiontype = type,
                bGenerateThumbnail = false,
                bSkipCompression = true
            };
            foreach (string ext in ruleExts)
            {
                string cleanedExt = ext.Trim().ToLower().TrimStart('.');
                if (string.IsNullOrEmpty(cleanedExt))
                    continue;
                oExts.vAddExtension(cleanedExt);
            }

            DicStreamRulesExtensions.Add(type, oExts);
        }

        /// <summary>
        /// Answers whether an extension is in the GenerateThumbs set. It returns false when
        /// Settings reports IsIntelli, when the extension is empty, and when the set was never
        /// loaded or is empty.
        /// </summary>
        public bool isGenerateThumbExtension(string extension)
        {
            if (Settings.GetInstance().IsIntelli())
                return false;

            // Normalised the same way LoadThumbsRules treats entries before vAddExtension: ".JPG"
            // becomes "jpg", while "." alone becomes empty and returns false.
            string cleanedExt = extension.TrimStart('.').ToLower();
            if (string.IsNullOrEmpty(cleanedExt))
                return false;

            try
            {
                // A missing GenerateThumbs key throws KeyNotFoundException, which the catch turns
                // into false.
                FilesExtensions extList = DicStreamRulesExtensions[FilesExtensionsTypes.GenerateThumbs];
                if (extList == null || extList.lstExtensions.Count == 0)
                    return false;

                return extList.lstExtensions.Contains(cleanedExt);
            }

            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Re-reads Rules.xml on every call. The Add call throws if GenerateThumbs already
        /// exists, so this may run only once per cleared dictionary.
        /// </summary>
        private void LoadThumbsRules()
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.Load(oSettings._DalvoniaPaths.RulesXMLPath);
            XmlNode imagesNode = document.SelectSingleNode("Rulesxml/Root/StreamRules/Images");
            XmlNode rawImagesNode = document.SelectSingleNode("Rulesxml/Root/StreamRules/RawImages");

            // oThumbExt gathers both the Images and the RawImages extensions, so RAW files also
            // count as thumbnail sources; oRawImg holds the RAW ones alone.
            FilesExtensions oThumbExt = new FilesExtensions
            {
                bForceCompress = false,
                bGenerateThumbnail = true,
                bIsStreamable = true,
                enumExtensiontype = FilesExtensionsTypes.GenerateThumbs
            };

            if (imagesNode != null && !string.IsNullOrEmpty(imagesNode.InnerText))
            {
                string[] exts = imagesNode.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string ext in exts)
                {
                    oThumbExt.vAddExtension(ext.TrimStart('.').ToLower());
                }
            }
            if (rawImagesNode != null && !string.IsNullOrEmpty(rawImagesNode.InnerText))
            {
                FilesExtensions oRawImg = new FilesExtensions
                {
                    bForceCompress = false,
                    bGenerateThumbnail = true,
                    bIsStreamable = true,
                    enumExtensiontype = FilesExtensionsTypes.RAWImage
                };
                string[] exts = rawImagesNode.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string ext in exts)
                {
                    oThumbExt.vAddExtension(ext.TrimStart('.').ToLower());
                    oRawImg.vAddExtension(ext.TrimStart('.').ToLower());
                    // The settings list receives the token exactly as written, with any dot and
                    // case kept, unlike the two sets above.
                    oSettings.lstRWAImagesExtensions.Add(ext);
                }

                // The RawImages rule may already have put the RAW set in; it is replaced, so the
                // thumbnail set below is still added.
                if (oRawImg.lstExtensions.Count > 0)
                    DicStreamRulesExtensions[oRawImg.enumExtensiontype] = oRawImg;
            }


            // GenerateThumbs is added only when some extension was found, so empty sections leave
            // isGenerateThumbExtension returning false.
            if (oThumbExt.lstExtensions.Count > 0)
                DicStreamRulesExtensions.Add(oThumbExt.enumExtensiontype, oThumbExt);
        }

        /// <summary>
        /// Fills DicStreamRulesExtensions in two stages: first the category sets from the
        /// non-compression settings plus the thumbnail sets, then, unless IsIntelli, the
        /// StreamRules children of Rules.xml. Any exception ends the method silently and keeps
        /// whatever was added up to that point.
        /// </summary>
        public void vLoadStreamRules()
        {
            // The RAW extension list in settings is rebuilt from scratch on each call, while the
            // dictionary itself is not cleared.
            oSettings.lstRWAImagesExtensions = new List<string>();
            try
            {
                // Settings-based category sets exist only when the non-compression extensions
                // load. They are added before the Rules.xml pass, so in that pass those categories
                // keep the settings values, Photoes aside.
                if (oSettings.LoadNonCompressionExtensions())
                {
                    AddSmartStreamRules(oSettings._Configurations.NonCompArchives, FilesExtensionsTypes.Misc);
                    AddSmartStreamRules(oSettings._Configurations.NonCompAudio, FilesExtensionsTypes.Music);
                    AddSmartStreamRules(oSettings._Configurations.NonCompDocuments, FilesExtensionsTypes.OfficeFiles);
                    AddSmartStreamRules(oSettings._Configurations.NonCompImages, FilesExtensionsTypes.Photoes);
                    AddSmartStreamRules(oSettings._Configurations.NonCompVideo, FilesExtensionsTypes.Videos);
                    LoadThumbsRules();

                }
                // When IsIntelli is set, the Rules.xml pass is skipped, so only the sets from the
                // first stage exist.
                if (!Settings.GetInstance().IsIntelli())
                {
                    XmlDocument document = new XmlDocument();
                    document.XmlResolver = null;
                    document.Load(oSettings._DalvoniaPaths.RulesXMLPath);
                    XmlNode StreamRules = document.SelectSingleNode("Rulesxml/Root/StreamRules");
                    string nonCompExts = string.Empty;
                    FilesExtensions oExts;
                    // A missing StreamRules node makes this loop throw, which ends the method
                    // through the outer catch.
                    foreach (XmlNode typeRules in StreamRules.ChildNodes)
                    {
                        oExts = new FilesExtensions
                        {
                            bIsStreamable = true,
                            bForceCompress = false
                        };

                        switch (typeRules.Name.ToLower())
                        {
                            #region images | Photoes
                            case "images":
                                {
                                    oExts.enumExtensiontype = FilesExtensionsTypes.Photoes;
                                    // Image thumbnails are generated only when the online settings
                                    // do not mark the archive as an intelligent archive.
                                    oExts.bGenerateThumbnail = (!oSettings._OnlineSettings.IsIntelligentArchive);

                                    string[] ext = typeRules.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                    for (int i = 0; i < ext.Length; ++i)
                                    {
                                        string word = ext[i];
                                        oExts.vAddExtension(word.TrimStart('.').ToLower());
                                    }
                                    break;
                                }
                            #endregion

                            #region music | Music
                            case "music":
                                {
                                    oExts.enumExtensiontype = FilesExtensionsTypes.Music;
                                    string[] ext = typeRules.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                    for (int i = 0; i < ext.Length; ++i)
                                    {
                                        string word = ext[i];
                                        oExts.vAddExtension(word.TrimStart('.').ToLower());
                                    }
                                    break;
                                }
                            #endregion

                            #region videos | Videos
                            case "videos":
                                {
                                    oExts.enumExtensiontype = FilesExtensionsTypes.Videos;
                                    string[] ext = typeRules.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                    for (int i = 0; i < ext.Length; ++i)
                                    {
                                        string word = ext[i];
                                        oExts.vAddExtension(word.TrimStart('.').ToLower());
                                    }
                                    break;
                                }
                            #endregion

                            case "rawimages":
                                {
                                    oExts.enumExtensiontype = FilesExtensionsTypes.RAWImage;
                                    oExts.bGenerateThumbnail = true;

                                    string[] exts = typeRules.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                    for (int i = 0; i < exts.Length; ++i)
                                    {
                                        string cleanedExt = exts[i].TrimStart('.').ToLower();
                                        oExts.vAddExtension(cleanedExt);
                                        // As in LoadThumbsRules, the untrimmed token goes into the
                                        // settings list, so the same token can be listed more than
                                        // once across the passes.
                                        oSettings.lstRWAImagesExtensions.Add(exts[i]);
                                    }
                                    break;
                                }
                            // Unknown element names map to NotSet. The first such element is added
                            // under NotSet with an empty set, and later ones are dropped.
                            default:
                                {
                                    oExts.enumExtensiontype = FilesExtensionsTypes.NotSet;
                                    break;
                                }
                        }

                        // The first set added for a category stays, except for Photoes: its
                        // Rules.xml Images set replaces any earlier one, including the
                        // settings-based one.
                        if (!DicStreamRulesExtensions.ContainsKey(oExts.enumExtensiontype))
                            DicStreamRulesExtensions.Add(oExts.enumExtensiontype, oExts);
                        else
                        {
                            if (oExts.enumExtensiontype == FilesExtensionsTypes.Photoes)//in case of photoes need to override
                            {
                                DicStreamRulesExtensions[oExts.enumExtensiontype] = oExts;
                            }
                        }
                    }

                    // LoadThumbsRules may already have run in the non-compression branch above. If
                    // it added GenerateThumbs, the Add call here throws a duplicate-key error,
                    // which is swallowed by the outer catch.
                    LoadThumbsRules();
                }
            }
            catch (Exception)
            {
            }
            return;
        }
        /// <summary>
        /// Load Special Rules From Rules.XML
        /// </summary>
        public void vFillSpecialRulesExtensions(string sRulesXMLFilePath)
        {
            //set special rules for backup scheduling
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.Load(sRulesXMLFilePath);
            // Every Rule element anywhere in the document is visited; those lacking attributes or
            // an ext attribute are skipped.
            XmlNodeList xPSTNodeList = document.GetElementsByTagName("Rule");
            foreach (XmlNode xNode in xPSTNodeList)
            {
                if (xNode.Attributes == null)
                    continue;

                //scheduling rules for office files are to be ignored from Rules.XML
                if (xNode.Attributes["ext"] == null)
                    continue;

                // ".pst" rules are skipped whatever their case. Other extensions keep their
                // original case as the dictionary key, so ".DOC" and ".doc" become separate
                // entries.
                if (xNode.Attributes["ext"].Value.ToLower() == ".pst")
                {
                    continue;
                }

                BackupInterval strctBackInterval;
                strctBackInterval = new BackupInterval();
                // freq and ft are required here. A missing attribute or a non-numeric freq throws
                // out of the method, and rules after it are not read.
                strctBackInterval.nInterval = Convert.ToInt32(xNode.Attributes["freq"].Value);
                string sFreqType = xNode.Attributes["ft"].Value;

                // Only the exact lowercase "hours" selects hours; any other ft, including "Hours",
                // means minutes. For example, freq="2" ft="hours" gives a two-hour interval.
                if (sFreqType == "hours")
                    strctBackInterval.enumIntervalDesc = IntervalDescription.Hours;
                else
                    strctBackInterval.enumIntervalDesc = IntervalDescription.Minutes;

                try
                {
                    // Add throws on an extension already present, and the catch keeps the first
                    // interval read for it.
                    CoreStaticMembers.oVersioningManager.DicSpecialRulesExetinsions.Add(xNode.Attributes["ext"].Value, strctBackInterval);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Regenerates the selection data through Policy.vGenerateDataXML(false). It does not
        /// reload the rules or search directories held by this instance.
        /// </summary>
        public void ReparseDataXML()
        {
            // On Windows, regeneration runs only on Windows 7 / Server 2008 R2 (version 6.1) or
            // later; on older Windows it returns without doing anything. On Unix the OS version is
            // the kernel's, so it is not checked.
            if (!Platforms.Platform.IsNixRunning() && (System.Environment.OSVersion.Version.Major < 6 || (System.Environment.OSVersion.Version.Major == 6 && System.Environment.OSVersion.Version.Minor < 1)))
                return;
            Policy.vGenerateDataXML(false);
        }
        /// <summary>
        /// Generates the rules from DataXML : Backup Selections (Folders)
        /// </summary>
        public void vGenerateRulesFromDataXMl()
        {
            // There are two levels of catch. A failure loading the document is logged once and
            // nothing is added, while a failure in one Item is logged and only that Item is
            // skipped.
            try
            {
                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;
                document.Load(oSettings._DalvoniaPaths.DataXMLPath);
                XmlNodeList nodes = document.GetElementsByTagName("Item");
                RuleItem item = null;

                #region Initialize DataObjects List
                ProfileDataSource ds;
                // As a side effect of loading the rules, sets the static Profile.s_DataSource from
                // the policy and smart-selection paths, which affects every Profile.
                ds = new XmlProfileDataSource(CoreStaticMembers.oSettings.PolicyXMLFilePath, CoreStaticMembers.oSettings.SmartSelectionsFilePath);
                Profile.s_DataSource = ds;
                List<string> desktopPaths = new List<string>();
                string UserLogged = string.Empty;
                // zDataobjs is replaced on each call, while m_rules below keeps growing.
                zDataobjs = new List<SmartSelectionData.ZDataObj>();
                #endregion
                foreach (XmlNode node in nodes)
                {
                    try
                    {
                        SmartSelectionData.ZDataObj dataObj = new SmartSelectionData.ZDataObj();
                        List<SmartSelectionData.ZDataObj.ZPath> zPaths = new List<SmartSelectionData.ZDataObj.ZPath>();
                        bool isExcluded = false;

                        // Only exclude="1" marks the item excluded; a missing attribute or any
                        // other value leaves it included.
                        if (node.Attributes["exclude"] == null)
                            isExcluded = false;
                        else
                            isExcluded = node.Attributes["exclude"].Value == "1" ? true : false;

                        string path = node.Attributes["path"].Value;
                        // A path that VolumesPopulator recognises as a volume path is replaced by
                        // the path it maps to before the rule is built, and the change is logged.
                        if (VolumesPopulator.Instance().IsVolumePath(path))
                        {
                            string gPath = VolumesPopulator.Instance().GetPath(path);
                            CoreStaticMembers.ologger.LogToFile(string.Format("Path converted from: \"{0}\" to \"{1}\"", path, gPath));
                            path = gPath;
                        }

                        item = new SignleDirRuleItem(path, isExcluded);

                        #region Mask type
                        // Without a masktype attribute, no extensions are added and
                        // bIncludeAllExtensions is not set. masktype 1 or 2 turns mask into
                        // excluded extensions. Any other value turns it into included extensions,
                        // or into include-all when mask is empty. A masktype without a mask
                        // attribute throws and skips the Item.
                        int maskType = 0;
                        if (node.Attributes["masktype"] != null)
                        {
                            maskType = Convert.ToInt32(node.Attributes["masktype"].Value);
                            if (maskType == 1 || maskType == 2)
                            {
                                string masks = node.Attributes["mask"].Value;
                                // mask="*.tmp;*.bak" gives two entries, passed as written with the
                                // star and dot kept.
                                foreach (string mask in masks.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    item.AddExcludedExtension(mask);
                                }
                            }
                            else
                            {
                                string masks = node.Attributes["mask"].Value;
                                if (masks == string.Empty)
                                    item.bIncludeAllExtensions = true;
                                else
                                {
                                    foreach (string mask in masks.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                                    {
                                        item.AddIncludeExtension(mask);
                                    }
                                }
                            }
                        }
                        #endregion maskType

                        #region Selection types
                        int type = 0;
                        if (node.Attributes["type"] != null)
                        {
                            // A non-numeric type throws and skips the Item; the number is cast
                            // straight to PathType.
                            type = Convert.ToInt32(node.Attributes["type"].Value);
                        }
                        #endregion sype

                        // The attribute's presence alone turns backup-with-OCR on; its value, even
                        // "0", is not read.
                        item.bIsBackupAndOCR = (node.Attributes["ocrb"] != null);

                        SmartSelectionData.ZDataObj.ZPath singlePath = new SmartSelectionData.ZDataObj.ZPath();
                        singlePath.stPath = path;
                        singlePath.type = (SmartSelectionData.ZDataObj.ZPath.PathType)type;
                        // Each Item becomes its own ZDataObj holding this single path, with
                        // subfolders always included.
                        singlePath.bIncludeSub = true;
                        //Every zPath.type have a seperated dataobj
                        zPaths.Add(singlePath);
                        dataObj.DataPaths = zPaths;
                        zDataobjs.Add(dataObj);
                        m_rules.Add(item);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("DataXMLHandler --- vGenerateRulesFromDataXMl Exception on one of the DataXML Tags ::: " + ex.Message, LogActionStatus.Failed, LogActionType.Exception);
                    }
                }

            }
            catch (Exception Ex)
            {
                CoreStaticMembers.ologger.LogToFile("DataXMLHandler --- vGenerateRulesFromDataXMl Exception ::: " + Ex.Message, LogActionStatus.Failed, LogActionType.Exception);
            }
        }

        /// <summary>
        /// Copies the OCR extensions from the online settings when IntelligentAndOCR is true;
        /// otherwise _OcrList keeps its previous value, possibly null.
        /// </summary>
        public void ReadOCRFilters()
        {
            if (oSettings._OnlineSettings.IntelligentAndOCR())
            {
                _OcrList = new List<string>(oSettings._OnlineSettings.OCRExtensions);
            }

        }
        /// <summary>
        /// Rebuilds _autoExcludeAndFiltersPaths from up to five sources, in this order: the
        /// auto-exclude file, the extra auto-exclude file, the filters file, the hybrid backup
        /// folder and the cache folder's parent. A malformed file, or a node lacking its path or
        /// type attribute, throws out of the method, and entries added before the failure stay in
        /// the list.
        /// </summary>
        public void vReadAutoExcludeAndFiltersXMLz()
        {
            _autoExcludeAndFiltersPaths.Clear();
            // The first file is read only when auto-exclude is enabled in configuration and the
            // file exists.
            if (oSettings._Configurations.EnableAutoExclude && File.Exists(oSettings._DalvoniaPaths.AutoExcludeXMLPath))
            {
                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;
                document.Load(oSettings._DalvoniaPaths.AutoExcludeXMLPath);
                foreach (XmlNode node in document.SelectNodes("Data/Item"))
                {
                    GlobalRuleObj GlRule = new GlobalRuleObj();
                    string path = node.Attributes["path"].Value;
                    // An empty path skips the node, and volume paths are mapped as in
                    // vGenerateRulesFromDataXMl.
                    if (string.IsNullOrEmpty(path))
                        continue;

                    if (VolumesPopulator.Instance().IsVolumePath(path))
                    {
                        string vPath = VolumesPopulator.Instance().GetPath(path);
                        CoreStaticMembers.ologger.LogToFile(string.Format("Path converted from: \"{0}\" to \"{1}\"", path, vPath));
                        path = vPath;
                    }

                    GlRule.Path = path;

                    // Only includeSub="1" includes subfolders. An absent attribute or any other
                    // number leaves them out, and a non-numeric value throws.
                    if (node.Attributes["includeSub"] != null)
                        GlRule.IncludeSubDir = Convert.ToInt32(node.Attributes["includeSub"].Value) == 1 ? true : false;
                    else
                        GlRule.IncludeSubDir = false;
                    // A type of 0 is a file rule and any other number a folder rule. A missing type
                    // attribute throws and ends the whole method.
                    GlRule.RuleType = Convert.ToInt32(node.Attributes["type"].Value) == 0 ? ExcludeRule.File : ExcludeRule.Folder;
                    // If UpdateMask throws, the catch ignores it and the rule is still added,
                    // without a mask.
                    try
                    {
                        if (node.Attributes["mask"] != null)
                        {
                            if (!string.IsNullOrEmpty(node.Attributes["mask"].Value))
                            {
                                GlRule.UpdateMask(node.Attributes["mask"].Value, false);
                            }
                        }
                    }
                    catch
                    {
                        ;
                    }

                    _autoExcludeAndFiltersPaths.Add(GlRule);
                }
            }

            // Unlike in the first file, paths here are used as written, with no volume mapping.
            // This file is read whether or not auto-exclude is enabled.
            if (File.Exists(oSettings._DalvoniaPaths.AutoExcludeXMLPathEx))
            {
                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;
                document.Load(oSettings._DalvoniaPaths.AutoExcludeXMLPathEx);
                foreach (XmlNode node in document.SelectNodes("Data/Item"))
                {
                    GlobalRuleObj GlRule = new GlobalRuleObj();
                    string path = node.Attributes["path"].Value;

                    if (string.IsNullOrEmpty(path))
                        continue;
                    GlRule.Path = path;

                    if (node.Attributes["includeSub"] != null)
                        GlRule.IncludeSubDir = Convert.ToInt32(node.Attributes["includeSub"].Value) == 1 ? true : false;
                    else
                        GlRule.IncludeSubDir = false;
                    GlRule.RuleType = Convert.ToInt32(node.Attributes["type"].Value) == 0 ? ExcludeRule.File : ExcludeRule.Folder;
                    try
                    {
                        if (node.Attributes["mask"] != null)
                        {
                            if (!string.IsNullOrEmpty(node.Attributes["mask"].Value))
                            {
                                GlRule.UpdateMask(node.Attributes["mask"].Value, false);
                            }
                        }
                    }
                    catch
                    {
                        ;
                    }

                    _autoExcludeAndFiltersPaths.Add(GlRule);
                }
            }



            // Each Filter becomes a folder rule with subfolders included, optionally narrowed by a
            // mask, mask type, size and date.
            if (File.Exists(oSettings._DalvoniaPaths.FiltersPath))
            {
                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;
                document.Load(oSettings._DalvoniaPaths.FiltersPath);
                foreach (XmlNode node in document.SelectNodes("Filters/Filter"))
                {
                    GlobalRuleObj FilteredPath = new GlobalRuleObj();

                    string Mask = string.Empty;
                    string MaskType = string.Empty;
                    bool isRegEx = false;
                    string MaxFileSize = string.Empty;
                    DateTime MinDate = DateTime.MinValue;

                    // Path is read before the try, so a Filter without it throws out of the
                    // method, while an empty Path only skips that Filter.
                    string path = node.Attributes["Path"].Value;

                    // Only the Date parse can fail in this block. It is read last, so the mask,
                    // mask type, regex flag and size read before it are kept when the date is
                    // dropped.
                    try
                    {
                        if (node.Attributes["Mask"] != null) Mask = node.Attributes["Mask"].Value;
                        if (node.Attributes["MaskType"] != null) MaskType = node.Attributes["MaskType"].Value;
                        // Any isRegEx value other than "0" turns regex matching on.
                        if (node.Attributes["isRegEx"] != null) isRegEx = node.Attributes["isRegEx"].Value == "0" ? false : true;
                        if (node.Attributes["Size"] != null && node.Attributes["Size"].Value != "0") MaxFileSize = node.Attributes["Size"].Value;
                        // Date holds a Windows FILETIME count, converted to local time. "0" or a
                        // missing attribute means no date rule.
                        if (node.Attributes["Date"] != null && node.Attributes["Date"].Value != "0") MinDate = DateTime.FromFileTime(long.Parse(node.Attributes["Date"].Value));
                    }
                    catch
                    {
                        ;
                    }

                    if (string.IsNullOrEmpty(path))
                        continue;

                    if (VolumesPopulator.Instance().IsVolumePath(path))
                    {
                        string vPath = VolumesPopulator.Instance().GetPath(path);
                        CoreStaticMembers.ologger.LogToFile(string.Format("Path converted from: \"{0}\" to \"{1}\"", path, vPath));
                        path = vPath;
                    }

                    FilteredPath.Path = path;
                    FilteredPath.IncludeSubDir = true;
                    FilteredPath.RuleType = ExcludeRule.Folder;

                    if (!string.IsNullOrEmpty(Mask))
                    {
                        FilteredPath.UpdateMask(Mask, isRegEx);
                    }

                    if (!string.IsNullOrEmpty(MaskType))
                    {
                        // MaskType "0" excludes matches, and any other non-empty value includes
                        // them. With no MaskType, the rule keeps its default mask type.
                        FilteredPath.maskType = MaskType == "0" ? Scanner.MaskType.MaskExclude : Scanner.MaskType.MaskInclude;
                    }

                    if (!string.IsNullOrEmpty(MaxFileSize))
                    {
                        // Size is parsed here, outside the try, so a non-numeric Size throws out
                        // of the method. The number is stored as written, with no unit conversion.
                        FilteredPath.SizeRule = long.Parse(MaxFileSize);
                    }

                    if (MinDate > DateTime.MinValue)
                    {
                        FilteredPath.TimeRule = MinDate;
                    }

                    _autoExcludeAndFiltersPaths.Add(FilteredPath);
                }
            }

            // When hybrid backup is enabled and its folder is set, that folder is excluded with
            // all its subfolders.
            if (oSettings._Configurations.EnbaleHybridBackup && !string.IsNullOrEmpty(oSettings._Configurations.HybridBackupFolder))
            {
                GlobalRuleObj HybridBackupFolder = new GlobalRuleObj();

                string path = oSettings._Configurations.HybridBackupFolder;

                HybridBackupFolder.Path = path;
                HybridBackupFolder.IncludeSubDir = true;
                HybridBackupFolder.RuleType = ExcludeRule.Folder;
                _autoExcludeAndFiltersPaths.Add(HybridBackupFolder);
            }

            // Add CacheFolder of Dalvonia to Filters.xml .
            if (!string.IsNullOrEmpty(oSettings._Configurations.CacheFolder))
            {
                GlobalRuleObj GlObj = new GlobalRuleObj();
                string pathToCache = oSettings._Configurations.CacheFolder;
                // Cuts the cache path at its last separator, so its parent is excluded. On
                // Windows, "D:\Cache\Dalvonia" gives "D:\Cache", while "D:\Cache\" gives
                // "D:\Cache" itself. A value with no separator makes LastIndexOf return -1, and
                // Remove then throws.
                pathToCache = pathToCache.Remove(pathToCache.LastIndexOf(Path.DirectorySeparatorChar));
                GlObj.Path = pathToCache;
                GlObj.IncludeSubDir = true;
                GlObj.RuleType = ExcludeRule.Folder;
                _autoExcludeAndFiltersPaths.Add(GlObj);
            }

        }

        /// <summary>
        /// Converts a size in the named unit to bytes using powers of 1024. For example, 5 with
        /// "MB" gives 5 * 1024 * 1024 = 5,242,880. Unit names match case-sensitively, and an
        /// unknown unit returns the size unchanged.
        /// </summary>
        private long GetSizeinBytes(long size, string sizeType)
        {
            switch (sizeType)
            {
                case "Byte":
                    {
                        return size;
                    }
                case "KB":
                    {
                        return size * 1024L;
                    }
                case "MB":
                    {
                        return size * 1024L * 1024L;
                    }
                case "GB":
                    {
                        return size * 1024L * 1024L * 1024L;
                    }
            }
            return size;
        }

        #region Loading rules and merge them
        private void vAddCustomFolderRules(XmlNode xNodeCustomFolder, bool bExcludeRule)
        {
            RuleItem oRuleItem = null;
            foreach (XmlNode xNode in xNodeCustomFolder.ChildNodes)
            {
                // Entries that name neither an existing folder nor an existing file are skipped;
                // existence is checked at load time.
                if (!Directory.Exists(xNode.InnerText) && !File.Exists(xNode.InnerText))
                    continue;

                oRuleItem = new SignleDirRuleItem(xNode.InnerText, bExcludeRule);

                // Each custom-folder rule inherits every globally excluded extension.
                foreach (string extension in m_globallyExcludedExt)
                {
                    oRuleItem.AddExcludedExtension(extension);
                }

                m_rules.Add(oRuleItem);
            }
        }

        /// <summary>
        /// direct reference to the merged rules
        /// </summary>
        public Dictionary<string, SearchDir> GetSearchDirs()
        {
            return m_searchDirectories;
        }

        private bool IncludeDir(string path) { return true; }
        private bool IncludeExt(string starDotExt) { return true; }

        private bool ExcludeDir(string path) { return true; }
        private bool ExludeExt(string starDotExt) { return true; }

        private bool IsIncluded(string path) { return true; }

        private bool IsExluded(string path) { return true; }
        public static int nPopulatedCount = 0;

        #region Skype Merge

        /// <summary>
        /// Turns the rule items into one SearchDir per location and returns how many search
        /// directories the map holds, or -99 if anything throws. On -99 the map may still hold
        /// entries added before the failure. All SearchDirs touched in one call share one
        /// ScanOptions carrying the global rules.
        /// </summary>
        public int MergeRules()
        {
            try
            {
                List<string> m_currentlyProcessedPaths = new List<string>(); // previous paths, in case of path exceptions

                ////////////// filtering by dirs ////////////
                ScanOptions oScanOptions = new ScanOptions();

                // The excluded-path list is created before any global rule is added. Auto-exclude
                // and filter rules go in first, and excluded Data.xml items follow them.
                oScanOptions.CreateExcludedPathsList();

                oScanOptions.AddGlobalRules(_autoExcludeAndFiltersPaths);
                // Whether non-local drives may be scanned is taken from the online settings at
                // merge time.
                oScanOptions.m_bAllowNonLocalDrives = Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;

                List<string> wholeDrivePath = new List<string>();

                foreach (RuleItem oItem in m_rules)
                {
                    List<string> pathList = new List<string>(5);
                    oItem.QueryLocations(ref pathList);
                    // An excluded Data.xml item is a rule for the walk, not a folder to walk.
                    if (oItem.IsLocationExcluded())
                    {
                        // Each excluded location becomes a folder rule if it is a directory at
                        // this moment, otherwise a file rule, including when it does not exist.
                        foreach (string path in pathList)
                            oScanOptions.AddGlobalRule(new GlobalRuleObj { Path = path, RuleType = Directory.Exists(path) ? ExcludeRule.Folder : ExcludeRule.File });
                        continue;
                    }

                    foreach (string path in pathList)
                    {

                        // Fresh lists are made for every location and filled from the item each
                        // time.
                        List<string> nonGlobalExts = new List<string>(10);
                        List<string> nonGlobalIncludes = new List<string>(10);

                        oItem.QueryExcludedExtensions(ref nonGlobalExts);
                        oItem.QueryIncludedExtensions(ref nonGlobalIncludes);

                        // Items that include every extension are remembered here, so their include
                        // lists can be cleared after all merges.
                        if (oItem.bIncludeAllExtensions)
                            wholeDrivePath.Add(path);

                        SearchDir oSrcdir = null;

                        // A location already seen gains this item's excluded extensions. Included
                        // extensions are merged only if the existing entry already has some: new
                        // includes are added, or an item with none clears the entry's includes. If
                        // the existing entry has no includes, this item's includes are not added.
                        if (m_searchDirectories.TryGetValue(path, out oSrcdir))
                        {
                            oSrcdir.AddExcludedExtensions(ref nonGlobalExts);
                            if (oSrcdir.HasIncludedExtensions())
                            {
                                if (nonGlobalIncludes.Count > 0)
                                {
                                    oSrcdir.AddIncludedExtensions(ref nonGlobalIncludes);
                                }
                                else
                                {
                                    // the new included now folder now combines with the other folder's file types

                                    // i.e. the old found item has only a category like "!office", but this item
                                    // has a extension like ".pdf", then the old one will now become include: "!office" and "*.pdf"
                                    oSrcdir.RemoveIncludedExtensions();
                                }
                            }

                            // When several items share a location, the last item's OCR flag wins.
                            oSrcdir.isBackupAndOCR = oItem.bIsBackupAndOCR;
                        }
                        else
                        {
                            oSrcdir = new SearchDir(path, m_pBackupList);
                            oSrcdir.AddExcludedExtensions(ref nonGlobalExts);
                            oSrcdir.AddIncludedExtensions(ref nonGlobalIncludes);
                            oSrcdir.isBackupAndOCR = oItem.bIsBackupAndOCR;
                            oSrcdir.oScanOption = oScanOptions;

                            m_searchDirectories.Add(path, oSrcdir);
                        }
                        // An entry from an earlier MergeRules call gets the new ScanOptions when
                        // its path reappears; other old entries keep their previous ScanOptions.
                        oSrcdir.oScanOption = oScanOptions;

                    }
                }

                // Applied after the loop, so a later item with includes cannot narrow a location
                // that some item wanted whole. Every path here is in the map because the loop
                // above added it.
                foreach (string path in wholeDrivePath)
                    m_searchDirectories[path].RemoveIncludedExtensions();

                // Counts every entry in the map, including ones left from earlier calls.
                return m_searchDirectories.Count;

            }
            catch (Exception Ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("DataXMLHandler --- MergeRules Exception ::: " + Ex.Message, LogActionStatus.Failed, LogActionType.Exception);
                return -99;
            }
        }

        #endregion Skype

        #endregion

        #endregion //Public Interface
    }
}
