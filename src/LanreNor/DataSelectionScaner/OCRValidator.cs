/*
 * Loads OCR selection entries from an XML file of Item elements and answers whether a given file
 * path falls under one of them, and in which language. The constructor fills a dictionary keyed by
 * lowercased path and skips excluded items, items without an ocr or lang attribute, and repeated
 * paths. ISOCRFile first swaps the path for its junction target when one is reported, then matches
 * file entries exactly and directory entries by prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Platforms;
using static LanviTo.OCR.Languages;

namespace LanreNor.DataSelectionScaner
{
    public class OCRValidator
    {
        /// <summary>
        /// Stays null when the XML path is empty, the file is missing or it fails to load;
        /// ISOCRFile then returns false for every path.
        /// </summary>
        private Dictionary<string, OCRDataItem> _ocrDataItems = null;

        public OCRValidator(string DataXmlPath)
        {
            if (string.IsNullOrEmpty(DataXmlPath) == true || File.Exists(DataXmlPath) == false)
                return;

            XmlDocument oXmlDoc = new XmlDocument();
            // With no resolver, external DTDs and entities named in the file are not fetched while
            // loading.
            oXmlDoc.XmlResolver = null;
            try
            {
                oXmlDoc.Load(DataXmlPath);
            }
            catch (Exception)
            {
                return;
            }

            _ocrDataItems = new Dictionary<string, OCRDataItem>();

            XmlNodeList oDataNodes = oXmlDoc.GetElementsByTagName("Item");

            foreach (XmlNode selectedNode in oDataNodes)
            {
                if (selectedNode.Attributes == null)
                    continue;

                XmlAttribute xmlAttrExclude = selectedNode.Attributes["exclude"];
                XmlAttribute xmlAttrMasktype = selectedNode.Attributes["masktype"];
                // An Item is skipped only when exclude is 1 and masktype is 0 or absent; for
                // example exclude=1 with masktype=2 is still kept.
                if (xmlAttrExclude != null)
                {
                    var selectedMasktype = 0;
                    if (xmlAttrMasktype != null)
                    {
                        selectedMasktype = Convert.ToInt32(xmlAttrMasktype.Value);
                    }
                    if (Convert.ToInt32(xmlAttrExclude.Value) == 1 &&
                        selectedMasktype == 0)
                        continue;
                }

                // A type attribute equal to 1 marks the Item as a directory; any other number
                // marks a file.
                var itemIsDirectory = (1 == Convert.ToInt32(selectedNode.Attributes["type"].Value));
                XmlAttribute xmlAttrOcr = selectedNode.Attributes["ocr"];
                if (xmlAttrOcr == null)
                    continue;
                LanguagesEnum language = LanguagesEnum.Unknown;
                XmlAttribute xmlAttrLanguage = selectedNode.Attributes["lang"];
                if (xmlAttrLanguage == null)
                    continue;
                // The lang attribute holds the enum's integer value, cast directly to
                // LanguagesEnum.
                language = (LanguagesEnum) Convert.ToInt32(xmlAttrLanguage.Value);
                var path = selectedNode.Attributes["path"].Value.ToLower();
                if (itemIsDirectory)
                    path = Platform.AppendBS(path);
                // The first Item for a given path wins, and later Items with the same lowercased
                // path are ignored.
                if (_ocrDataItems.ContainsKey(path.ToLower()))
                    continue;
                OCRDataItem item = new OCRDataItem() {Path = path, Directory = itemIsDirectory, Language = language};
                _ocrDataItems.Add(path.ToLower(), item);
            }
        }

        /// <summary>
        /// Returns true and sets language from the first matching entry in dictionary enumeration
        /// order; on no match, language stays Unknown and the result is false.
        /// </summary>
        public bool ISOCRFile(string originalFilePath, out LanguagesEnum language)
        {
            var targetPath = string.Empty;
            language = LanguagesEnum.Unknown;
            if (_ocrDataItems == null)
                return false;
            // When the junction check succeeds but yields no target, the original path is used,
            // the same as for a path that is not a junction target.
            if (JunctionPoint.IsJunctionTarget(originalFilePath , ref targetPath))
            {
                if (string.IsNullOrEmpty(targetPath))
                {
                    targetPath = originalFilePath;
                }
            }
            else
            {
                targetPath = originalFilePath;
            }
            var ret = false;
            foreach(var lstKeyValue in _ocrDataItems)
            {
                // File entries match only when the whole path equals the key, ignoring case.
                if (lstKeyValue.Value.Directory == false)
                {
                    if(string.Compare(lstKeyValue.Key, targetPath.ToLower(),StringComparison.OrdinalIgnoreCase) != 0)
                            continue;
                    ret = true;
                    language = lstKeyValue.Value.Language;
                    break;
                }
                // Directory entries match any path that begins with the key, compared without case
                // over the key's length; for example a key c:\data\ matches c:\data\scans\a.tif.
                if(string.Compare(lstKeyValue.Key, 0, targetPath.ToLower(), 0, lstKeyValue.Key.Length,true) == 0)
                {
                    ret = true;
                    language = lstKeyValue.Value.Language;
                    break;
                }
            }
            return ret;
        }
    }
} 
