/*
 * Loads an XML list of Item entries once, at construction, and then decides for each file path
 * whether it falls under a cold-storage entry and should be excluded. Cold-storage items go into a
 * dictionary keyed by path. Other items become FileFilter records with an optional lowercased
 * extension list. IsColdStorageFile first resolves junctions, then checks the path against each
 * cold-storage entry, and lets a file under a cold-storage folder through only if a FileFilter
 * covers it. If the XML is missing or fails to load, both collections stay null and every path is
 * reported as not cold storage.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;

using LanviTo.OCR;
using Platforms;

namespace LanreNor
{
    /// <summary>
    /// One item from the XML that is not cold storage. Mask is null when the item had no usable
    /// mask, which means every file under a folder filter matches. The validator never sets bIsOCR
    /// or OCRlanguage.
    /// </summary>
    public class FileFilter
    {
        public string Path = string.Empty;
        public bool bIsFolder = false;
        public bool bIsOCR = false;
        public Languages.LanguagesEnum OCRlanguage = Languages.LanguagesEnum.Unknown;
        public List<string> Mask = new List<string>();
    }
    public class ColdStorageValidator
    {
        #region members

        /// <summary>
        /// The value is true for a folder entry, which is matched by path prefix, and false for a
        /// file entry, which needs an exact path match.
        /// </summary>
        private Dictionary<string, bool> _ColdStorageDataEntries;
        /// <summary>
        /// Consulted only when a path lies under a cold-storage folder entry.
        /// </summary>
        private List<FileFilter> _SingleDataFiles;
        #endregion

        #region C'tor

        public ColdStorageValidator(string DataXmlPath)
        {
            // A null, empty or missing path leaves both collections null.
            if (String.IsNullOrEmpty(DataXmlPath) || !File.Exists(DataXmlPath))
                return;

            XmlDocument xml = new XmlDocument();
            // With no resolver, external resources such as DTDs are not fetched while loading.
            xml.XmlResolver = null;
            try
            {
                xml.Load(DataXmlPath);
            }
            catch (Exception)
            {
                // A load failure also leaves both collections null.
                return;
            }
            _ColdStorageDataEntries = new Dictionary<string, bool>();
            _SingleDataFiles = new List<FileFilter>();

            XmlNodeList nodes = xml.GetElementsByTagName("Item");

           foreach (XmlNode node in nodes)
            {
                XmlAttribute attributeExclude = node.Attributes["exclude"];
                XmlAttribute attributemMaskingtype = node.Attributes["masktype"];
                // An item with exclude="1" is skipped only when masktype is 0 or absent; an
                // excluded item with a nonzero masktype is still processed. A non-numeric
                // attribute makes Convert.ToInt32 throw out of the constructor.
                if (attributeExclude != null)
                {
                    int mt = 0;
                    if (attributemMaskingtype != null)
                    {
                        mt = Convert.ToInt32(attributemMaskingtype.Value);
                    }

                    if ((Convert.ToInt32(attributeExclude.Value) == 1) && (mt == 0))
                    {
                        continue;
                    }
                }

                // The "type" and "path" attributes are required: if either is missing, the
                // dereference throws. Type 1 marks a folder.
                bool bFolderType = Convert.ToInt32(node.Attributes["type"].Value) == 1 ? true : false;
                bool bIsColdStorage = false;

                if ( null != node.Attributes["IsColdStorage"])
                {
                    bIsColdStorage = Convert.ToInt32(node.Attributes["IsColdStorage"].Value) == 1 ? true : false;
                }

                string sMask = string.Empty;
                XmlAttribute AttributeMaskType = node.Attributes["masktype"];
                if (AttributeMaskType != null)
                {
                    // A mask is read only when masktype is present and equals 0; otherwise sMask
                    // stays empty and the filter's Mask becomes null.
                    if (Convert.ToInt32(AttributeMaskType.Value) == 0)
                    {
                        XmlAttribute nodeattr = node.Attributes["mask"];
                        if (nodeattr != null)
                        {
                            sMask = nodeattr.Value;
                            sMask = sMask.Trim();
                        }
                    }
                }

				string stPath = node.Attributes["path"].Value;
				if ( bFolderType)
					stPath = Platforms.Platform.AppendBS( stPath);
                if (bIsColdStorage)
                {
                    // A duplicate path keeps its first entry, and key comparison is
                    // case-sensitive.
                    if (!_ColdStorageDataEntries.ContainsKey(stPath))
                        _ColdStorageDataEntries.Add(stPath, bFolderType);
                }
                else//we need to filter file by filter mask
                {
                    FileFilter ff = new FileFilter();
                    ff.Path = stPath;
                    ff.bIsFolder = bFolderType;
                    ff.Mask = GenerateExtensionsList(sMask);
                    _SingleDataFiles.Add(ff);
                }
                
            }
        }

        #endregion

        #region utilities

        /// <summary>
        /// Example: "*.DOC; *.txt;" loses its asterisks and spaces to give ".DOC;.txt;", then its
        /// trailing semicolon to give ".DOC;.txt", and splits to [".doc", ".txt"]. Empty pieces
        /// such as those from ";;" stay in the list and are skipped when matching.
        /// </summary>
        private List<string> GenerateExtensionsList(string stPattern)
        {
            if (String.IsNullOrEmpty(stPattern))
                return null;
            
            stPattern = stPattern.Replace("*", "").Replace(" ", "");
            stPattern = TrimTrailingSemiColon(stPattern);
            string[] exarr = stPattern.ToLower().Split(';');
            List<string> listExt = new List<string>(exarr.Length);
            listExt.AddRange(exarr);
            return listExt;
        }

        /// <summary>
        /// Counts ';' and ' ' characters back from the end and stops at the first other character,
        /// so "a;; " becomes "a" and ";;;" becomes an empty string.
        /// </summary>
        private string TrimTrailingSemiColon(string value)
        {

            int trimLength = 0;
            for (int i = value.Length - 1; i >= 0; i--)
            {
                char c = value[i];
                if (c == ';' || c == ' ')
                {
                    ++trimLength;
                }
                else if(c != ' ')
                {
                    break;
                }
            }

            if (trimLength > 0)
            {
                return value.Substring(0, value.Length - trimLength);
            }

            return value;
        }

        #endregion

        #region API
        /// <summary>
        /// Returns true when the path should be excluded as cold storage.
        /// </summary>
        public bool IsColdStorageFile(string originalFilePath)//we use full path of each file no matter if it is recurring or not
        {
            string stPath = string.Empty;
            // A path returned for a junction target replaces the original path; an empty result
            // falls back to the original.
            bool bIsJunctionTarget = Platforms.JunctionPoint.IsJunctionTarget(originalFilePath, ref stPath);
            if (bIsJunctionTarget)
            {
                if (string.IsNullOrEmpty(stPath))
                {
                    stPath = originalFilePath;
                }
            }
            else
            {
                stPath = originalFilePath;
            } 

            bool bExclude = false;

            if (_ColdStorageDataEntries == null)
                return bExclude;

            foreach (KeyValuePair<string, bool> keyval in _ColdStorageDataEntries)
            {
                // File entries need an exact, case-sensitive path match.
                if (keyval.Value == false)
                {
                    if (String.Compare(keyval.Key, stPath, false) == 0)
                    { 
                        bExclude = true;
                        break;
                    }
                }
                else
                {
                    // Folder entries match by prefix over the key's length, so key "D:\Data\"
                    // matches "D:\Data\a\b.doc".
                    if (String.Compare(keyval.Key, 0, stPath, 0, keyval.Key.Length, false) == 0)
                    {
                        bool bShouldBackmeUp = false;
                        // A file under a cold-storage folder is kept if any filter covers it:
                        // either a folder filter whose path prefixes the file and that has no mask
                        // or lists the file's extension, or a file filter with the same path.
                        foreach (FileFilter ff in _SingleDataFiles)
                        {
                            if (ff.bIsFolder)
                            {
                                if (String.Compare(ff.Path, 0, stPath, 0, ff.Path.Length, false) == 0)
                                {
                                    if (ff.Mask != null && ff.Mask.Count > 0)
                                    {
                                        foreach (string ext in ff.Mask)
                                        {
                                            if (String.IsNullOrEmpty(ext))
                                            {
                                                continue;
                                            }

                                            string stFileExt = Path.GetExtension(stPath);
                                            // GetExtension keeps the leading dot, so only mask
                                            // entries written with a dot, such as ".doc", can
                                            // match; the comparison ignores case.
                                            if (String.Compare(ext, stFileExt, true) == 0)
                                            {
                                                bShouldBackmeUp = true;
                                                break;
                                            }
                                        }
                                     
                                    }
                                    else
                                    {
                                        bShouldBackmeUp = true;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                if (String.Compare(ff.Path, stPath, false) == 0)
                                {
                                    bShouldBackmeUp = true;
                                    break;
                                }
                            }
                        }

                        // Once set, bExclude is never reset, although the outer loop keeps
                        // checking the remaining entries.
                        if (!bShouldBackmeUp)
                                bExclude =  true;
                    }
            }
            }

            return bExclude;
        }
        #endregion
    }
}
