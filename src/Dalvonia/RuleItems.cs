/*
 * Models backup rules and writes them as Item elements into a rules XML document. RuleItem is the
 * shared base holding exclusion, extension, cold storage and OCR state. SingleRuleItem covers one
 * file or folder path with its own include and exclude extension lists, and ProfileRuleItem turns
 * a Profile into one folder Item per profile location. Both WriteToXML overrides swallow
 * exceptions, so a single-path rule that fails part-way adds nothing. The Query methods let
 * callers read back locations and extensions, some of them as references to the rule's own lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using static LanviTo.OCR.Languages;
using System.Text.RegularExpressions;

namespace Dalvonia
{
    public abstract partial class RuleItem
    {
        /// <summary>
        /// SingleRuleItem reports this through IsLocationExcluded and writes it as exclude="1".
        /// </summary>
        protected bool m_bExclude;
        ///<summary>
        /// flags
        /// bit 0: skip watching
        /// </summary>
        protected ushort m_flags;
        protected List<string> m_excludedExtensions;
        protected List<string> m_IncludeExtensions;
        protected bool m_isColdStorage;
        protected bool m_isOCR;
        protected LanguagesEnum m_OCRLanguage;
        /// <summary>
        /// Holds a RuleType value as an int; SingleRuleItem sets it in its constructor and may
        /// change it in WriteToXML after checking the disk.
        /// </summary>
        protected int m_type;
        /// <summary>
        /// Public switches read by SingleRuleItem.WriteToXML: bSkipWatch writes skipwatch="1", and
        /// bBackupAndOCR adds ocrb="1" only when the rule is also an OCR rule.
        /// </summary>
        public bool bSkipWatch = false;
        public bool bBackupAndOCR = false;
        

        /// <summary>
        /// Written as the Item type attribute, so a folder writes type="1"; TypeUndefined tells the
        /// SingleRuleItem constructor to check the disk instead.
        /// </summary>
        public enum RuleType
        {
            TypeFile = 0,
            TypeFolder = 1,
            TypeUndefined = 2
        }

        /// <summary>
        /// The base versions ignore the extension; SingleRuleItem overrides both to store it, while
        /// ProfileRuleItem keeps these no-ops.
        /// </summary>
        public virtual void AddExcludedExtension(string ext)
        {
        }

        public virtual void AddIncludeExtension(String ext)
        {
        }

        public abstract void WriteToXML(ref XmlElement items, bool bManualExcludeRule = false, List<Platforms.DiskDrive> drivesList = null);

        public abstract void QueryLocations(ref List<string> locations);

        /// <summary>
        /// Defaults to not excluded; ProfileRuleItem keeps this default.
        /// </summary>
        public virtual bool IsLocationExcluded()
        {
            return false;
        }

        public abstract void QueryExcludedExtensions(ref List<string> extensions);
        public abstract void QueryIncludedExtensions(ref List<string> extensions);
    }

    /// <summary>
    /// A rule for one path. Its extension lists start empty and are its own, and WriteToXML turns
    /// them into mask attributes.
    /// </summary>
    public class SingleRuleItem : RuleItem
    {
        /// <summary>
        /// Specifies the item is excluded or included
        /// </summary>
        public string m_sItemPath;
        public bool m_IsLibrary;
        public string m_LibID;
        private DalvoniaDataManager.DalvoniaData m_DataType;

        /// <summary>
        /// profile is the data category written as the DataType attribute. With TypeUndefined the
        /// type comes from the path's attributes on disk; any other value is stored as given.
        /// </summary>
        public SingleRuleItem(string itemPath, bool excluded, DalvoniaDataManager.DalvoniaData profile, bool IsLibrary = false,
            string LibID = "", RuleType ruleType = RuleType.TypeUndefined,
            bool isColdStorage = false,
            bool isOCR = false, LanguagesEnum OCRLanguage = LanguagesEnum.English)
        {
            m_sItemPath = itemPath;
            
            
            m_bExclude = excluded;
            m_isColdStorage = isColdStorage;
            m_excludedExtensions = new List<string>(20);
            m_IncludeExtensions = new List<string>(20);
            m_isOCR = isOCR;
            m_OCRLanguage = OCRLanguage;
            m_IsLibrary = IsLibrary;
            m_LibID = LibID;
            m_DataType = profile;

            /// when the rule type is not given, the item is checked on disk to know
            /// whether it is a file or a folder
            if (ruleType == RuleType.TypeUndefined)
            {
                FileAttributes f = new FileInfo(m_sItemPath).Attributes;
                if ((f & FileAttributes.Directory) > 0)
                {
                    m_type = (int)RuleType.TypeFolder;
                }
                else
                {
                    m_type = (int)RuleType.TypeFile;
                }
            }
            else
            {
                m_type = (int)ruleType;
            }
        }


        public bool isDirectory()
        {
            return (m_type == (int)RuleType.TypeFolder);
        }

        public bool isOCRRule()
        {
            return m_isOCR;
        }

        /// <summary>
        /// Stored exactly as given; unlike included extensions, no leading dot is added.
        /// </summary>
        public override void AddExcludedExtension(string ext)
        {
            if (!String.IsNullOrEmpty(ext))
                m_excludedExtensions.Add(ext);
        }

        public override void AddIncludeExtension(string ext)
        {
            // Make sure that the extension has the pattern "(.)...extension"
            if (!String.IsNullOrEmpty(ext) && !ext.StartsWith(".") && ext.Length >= 1)
                ext = ext.Insert(0, ".");

            // So "pdf" is stored as ".pdf" and ".pdf" stays unchanged, while null or empty input
            // is ignored.
            if (!String.IsNullOrEmpty(ext))
                m_IncludeExtensions.Add(ext);
        }

        /// <summary>
        /// Some rules include paths with special characters such as $. We can't save such paths without quotes.
        /// Also quotes are not added during the runtime.
        /// This method adds quotes to the path when it does not contain them already.
        /// 
        /// </summary>
        /// <param name="sPathToSave"></param>
        /// <returns></returns>
        private string sCorrectPathtoSave(string sPathToSave)
        {
            if (!sPathToSave.Contains("\""))
            {
                return "\"" + sPathToSave + "\"";
            }
            else if (!sPathToSave.Contains("'"))
            {
                return "'" + sPathToSave + "'";
            }
            return sPathToSave;
        }

        public override void WriteToXML(ref XmlElement items, bool bManualExcludeRule = false, List<Platforms.DiskDrive> drives = null)
        {
            try
            {
                try
                {
                    // The disk is checked again on each write. An existing folder becomes
                    // TypeFolder, an existing file becomes TypeFile, and a path that is neither
                    // keeps the constructor's type. The change stays in m_type, so later
                    // isDirectory calls see it.
                    bool isFolder = Directory.Exists(m_sItemPath);
                    if (isFolder)
                    {
                        m_type = (int)(RuleType.TypeFolder);
                    }
                    else
                    {
                        bool isFile = File.Exists(m_sItemPath);
                        if (isFile)
                        {
                            m_type = (int)(RuleType.TypeFile);
                        }
                    }
                }
                catch (Exception)
                {
                }
                try
                {
                    // The validated result replaces the field; if validation throws, the previous
                    // value stays.
                    m_isColdStorage = Settings.ValidateColdStorageitem(m_isColdStorage);
                }
                catch (Exception) { }

               
                // Created from the owner document of items so that it can be appended there.
                XmlElement item = items.OwnerDocument.CreateElement("Item");
                item.SetAttribute("type", m_type.ToString());
                item.SetAttribute("path", m_sItemPath);

                if (m_isColdStorage)
                    item.SetAttribute("IsColdStorage", "1");

                // Folders always include their subfolders.
                if (m_type == (int)(RuleType.TypeFolder))
                {
                    item.SetAttribute("includeSub", "1");
                }
                
                if (m_bExclude)
                    item.SetAttribute("exclude", "1");

                if (m_excludedExtensions.Count > 0)
                {
                    item.SetAttribute("masktype", "2");
                    item.SetAttribute("mask", string.Join(";", m_excludedExtensions.ToArray()));
                }

                // When both lists are non-empty, these writes overwrite the exclude attributes.
                // For example, excluded [".tmp"] with included [".doc", ".pdf"] ends as
                // masktype="0" and mask=".doc;.pdf".
                if (m_IncludeExtensions.Count > 0)
                {
                    item.SetAttribute("masktype", "0");
                    item.SetAttribute("mask", string.Join(";", m_IncludeExtensions.ToArray()));
                }

                if (m_isOCR)
                {
                    item.SetAttribute("ocr", "1");
                    // lang holds the numeric LanguagesEnum value, not its name.
                    item.SetAttribute("lang", ((int)m_OCRLanguage).ToString());
                    if (bBackupAndOCR)
                    {
                        item.SetAttribute("ocrb", "1");
                    }
                }

                if (bSkipWatch)
                    item.SetAttribute("skipwatch", "1");


                // Written as the category's integer, so Data_Photos gives "8".
                item.SetAttribute("DataType", ((int)m_DataType).ToString());

                if (m_IsLibrary)
                {
                    item.SetAttribute("IsLib", "1");
                    item.SetAttribute("LibID", m_LibID);
                }

                // Volume lookup runs only when a drive list is given and the platform check
                // reports that the code is not running on Mac.
                if (drives != null && !Platforms.Platform.IsMacRunning())
                {
                    // Takes everything up to and including the first colon: "D:\Data" gives "D:".
                    // A path without a colon gives an empty string, because IndexOf returns -1.
                    string driveLetter = m_sItemPath.Substring(0, m_sItemPath.IndexOf(':') + 1);

                    var externalVolumes = Platforms.VolumesPopulator.Instance().GetVolumesLetterKey();

                    foreach (var vol in externalVolumes)
                        Settings.GetInstance().WriteLog("Volume found: " + vol);

                    var mappedDrives = Platforms.LocalDrivesDetection.GetMappedDrivesWithPaths();

                    foreach (var map in mappedDrives)
                        Settings.GetInstance().WriteLog("mapped drive found: " + map);

                    string driveLetterBS = driveLetter;

                    driveLetterBS = Platforms.Platform.AppendBS(driveLetterBS);

                    // Only drives present in the supplied list get a Volume, matched by
                    // case-sensitive ordinal comparison against the letter after AppendBS.
                    if (drives.Any(diskDrive => string.Compare(diskDrive.DriveLetter, driveLetterBS, StringComparison.Ordinal) == 0))
                    {
                        // External volumes are looked up by the lower-cased letter without a
                        // separator and take priority. Mapped drives are looked up by the
                        // lower-cased form after AppendBS. Either way the stored Volume is
                        // lower-cased.
                        if (externalVolumes.ContainsKey(driveLetter.ToLower()))
                        {
                            Settings.GetInstance().WriteLog("Drive: " + driveLetterBS + " is external. With volumeID: " + externalVolumes[driveLetter.ToLower()].ToLower());
                            item.SetAttribute("Volume", externalVolumes[driveLetter.ToLower()].ToLower());
                        }
                        else if (mappedDrives.ContainsKey(driveLetterBS.ToLower()))  
                        {
                            Settings.GetInstance().WriteLog("Drive: " + driveLetterBS + " is mapped. With volumeID: " + mappedDrives[driveLetterBS.ToLower()].ToLower());
                            item.SetAttribute("Volume", mappedDrives[driveLetterBS.ToLower()].ToLower());
                        }
                    }
                }
                
                // Appended last, so an exception at any earlier step leaves items unchanged.
                items.AppendChild(item);
            }
            catch (Exception)
            {
            }
        }

        public override void QueryLocations(ref List<string> locations)
        {
            // Replaces whatever the caller's list held with this single path.
            locations.Clear();
            locations.Add(m_sItemPath);
        }

        public override bool IsLocationExcluded()
        {
            return m_bExclude;
        }

        public override void QueryExcludedExtensions(ref List<string> extensions)
        {
            // Returns the rule's own list, not a copy, so later AddExcludedExtension calls show up
            // in it and changes by the caller alter the rule.
            extensions = m_excludedExtensions;
        }

        public override void QueryIncludedExtensions(ref List<string> extensions)
        {
            // Also the rule's own list, shared the same way.
            extensions = m_IncludeExtensions;
        }

        /// <summary>
        /// Helper to verify that a file name doesn't have invalid chars names
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="platformIndependent">whether or not we should know all directiors as valid</param>
        /// <returns></returns>
        public static bool IsValidFileName(string expression, bool platformIndependent = true)
        {    
            // Used only when platformIndependent is false. It rejects reserved device names such
            // as CON, NUL, COM1 or LPT1 (with or without an extension) and names starting with a
            // dot. It also rejects names containing control characters or any of \ ? * : " ; | /.
            string pattern = @"^(?!^(PRN|AUX|CLOCK\$|NUL|CON|COM\d|LPT\d|\..*)(\..+)?$)[^\x00-\x1f\\?*:\"";|/]+$";

            if (platformIndependent)
            {
                // The default path form: an optional C:\ or \\ prefix, then backslash-separated
                // segments (. and .. allowed). A segment may not start or end with a dot or a
                // space, nor contain / : * ? " | < >.
                pattern = @"^(([a-zA-Z]:|\\)\\)?(((\.)|(\.\.)|([^\\/:\*\?""\|<>\. ](([^\\/:\*\?""\|<>\. ])|([^\\/:\*\?""\|<>]*[^\\/:\*\?""\|<>\. ]))?))\\)*[^\\/:\*\?""\|<>\. ](([^\\/:\*\?""\|<>\. ])|([^\\/:\*\?""\|<>]*[^\\/:\*\?""\|<>\. ]))?$";
            }

            return Regex.IsMatch(expression, pattern, RegexOptions.CultureInvariant);
        }

    }

    /// <summary>
    /// Wraps a Profile so it can be written as rule items; it has no exclusion and no excluded
    /// extensions of its own.
    /// </summary>
    internal class ProfileRuleItem : RuleItem
    {
        private Profile m_profile;

        public ProfileRuleItem(Profile p)
        {
            m_profile = p;
        }

        public override void WriteToXML(ref XmlElement items, bool bManualExcludeRule = false, List<Platforms.DiskDrive> drives = null)
        {
            try
            {
                List<string> locs = new List<string>();
                // Writes one Item per profile location. Each is a folder with subfolders and
                // masktype 0, carrying the profile's comma-joined masks, the plugin name and id,
                // and the flags value.
                m_profile.QueryLocations(ref locs);
                foreach (string loc in locs) // normally there will be only ONE loc
                {
                    XmlElement item = items.OwnerDocument.CreateElement("Item");
                    item.SetAttribute("type", ((int)(RuleType.TypeFolder)).ToString());
                    item.SetAttribute("path", loc);
                    item.SetAttribute("pluginName", this.m_profile.m_PluginName);
                    item.SetAttribute("pluginId", this.m_profile.m_id.ToString());
                    item.SetAttribute("additionalInfo", "");
                    item.SetAttribute("includeSub", "1");
                    item.SetAttribute("masktype", "0");
                    item.SetAttribute("mask", this.m_profile.GetMasksString());
                    item.SetAttribute("flags", this.m_flags.ToString());
                    if (drives != null)
                    {
                        throw new Exception("Dev: Make sure to adapt this to Mac Volumes instead of drive letter");
                    }
                    items.AppendChild(item);
                }
            }
            catch (Exception)
            {
            }
        }

        public override void QueryLocations(ref List<string> locations)
        {
            // The caller's list is emptied first, then the ref variable is pointed at the
            // profile's own list. The emptied list is left behind, and later changes through the
            // variable alter the profile.
            locations.Clear();
            m_profile.QueryLocations(ref locations);
        }

        public override void QueryExcludedExtensions(ref List<string> extensions)
        {
            // Profiles carry no excluded extensions.
            extensions.Clear();
        }

        public override void QueryIncludedExtensions(ref List<string> extensions)
        {
            // Splits the comma-joined masks back into entries and appends them without clearing
            // the caller's list first, so masks "*.jpg,*.png" add "*.jpg" and "*.png".
            string includedMask = this.m_profile.GetMasksString();
            string[] masks = includedMask.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string maskItem in masks)
            {
                try
                {
                    extensions.Add(maskItem);

                }
                catch (Exception)
                {
                }
            }
        }
    }
}
