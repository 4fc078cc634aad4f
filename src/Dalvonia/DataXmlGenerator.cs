/*
 * Turns the loaded policy XML into an in-memory list of backup rules, writes that list out as a
 * data XML, and edits the related exclude, queue and data XML files. vParsePolicy walks the first
 * Data, Filters, FiltersCS and OCRFilters elements and appends SingleRuleItem objects to m_rules
 * through AddSmartSelectionRule, AddColdSmartSelections, vAddCustomItemRules and
 * GetCustomPolicyFilter. vGenerateDataXML then serializes m_rules and skips manually excluded
 * paths. Policy tokens such as FOLDERID_ and LIBRARYID_ are resolved to real folders by
 * GetFilteredPath before rules are built. m_globallyExcludedExt is shared state that is copied
 * into smart-selection and custom folder rules when they are created, and isOCRAndBackup reads
 * m_rules, so both generate methods depend on vParsePolicy having run first.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Win32;
using Platforms;
using LanreNor;
using LanviTo.OCR;

namespace Dalvonia
{
    #region DataXMLGenerator class

    /// <summary>
    /// Each instance keeps its own rule list and exclude-extension list, so rules parsed by one
    /// instance are never seen by another.
    /// </summary>
    public class DataXMLGenerator
    {
        #region Data Members

        /// <summary>
        /// Rules in the order they were parsed. The parse methods only append to it and never clear
        /// it, so calling vParsePolicy twice on one instance adds every rule again. Every entry
        /// added in this class is a SingleRuleItem, and vGenerateDataXML and isOCRAndBackup rely on
        /// that when they cast.
        /// </summary>
        private List<RuleItem> m_rules;

        /// <summary>
        /// Policy document loaded by the constructor. It stays empty when the constructor is told
        /// not to load it, and then every GetElementsByTagName lookup below finds nothing.
        /// </summary>
        private XmlDocument m_policyXML;
        /// <summary>
        /// Extensions from the policy's GlobalExclude elements, split on ';'. They are copied into
        /// rules when the rules are created and are not applied afterwards, so where GlobalExclude
        /// sits among the Data children decides which rules receive them.
        /// </summary>
        private List<string> m_globallyExcludedExt;
        /// <summary>
        /// Shared settings singleton that supplies the policy, data, exclude and job file paths.
        /// </summary>
        private Settings oSettings;

        #endregion

        #region Constants

        /// <summary>
        /// GetFilteredPath maps each LIBRARYID_ token to one of these six identifiers and passes it
        /// to GetLibraryFolders.
        /// </summary>
        public const string GUID_DOCS_LIBRARY = "7B0DB17D-9CD2-4A93-9733-46CC89022E7C";

        public const string GUID_MUSIC_LIBRARY = "2112AB0A-C86A-4FFE-A368-0DE96E47012E";

        public const string GUID_PICTURES_LIBRARY = "A990AE9F-A03B-4E80-94BC-9912D7504104";

        public const string GUID_RECTV_LIBRARY = "1A6FDBA2-F42D-4358-A798-B74D745926C5";

        public const string GUID_SAVEDPICS_LIBRARY = "E25B5812-BE88-4bd9-94B0-29233477B6C3";

        public const string GUID_VIDEOS_LIBRARY = "491E922F-5643-4AF4-A7EB-4E7A138D8174";

        #endregion

        #region Constructor

        /// <summary>
        /// With bLoadPolicy true, the policy is loaded from the configured path, and a missing or
        /// malformed file makes the constructor throw because the Load call is not wrapped. With
        /// false, the instance can still write data XML from caller-supplied rules or edit the
        /// exclude and queue files.
        /// </summary>
        public DataXMLGenerator(bool bLoadPolicy = true)
        {
            oSettings = Settings.GetInstance();
            m_policyXML = new XmlDocument();
            if (bLoadPolicy)
                m_policyXML.Load(oSettings._DalvoniaPaths.PolicyXMLPath);
            m_rules = new List<RuleItem>();
            m_globallyExcludedExt = new List<string>();

        }

        #endregion

        #region Methods

        /// <summary>
        /// Collects OCR rules straight from the policy's first OCRFilters element and leaves
        /// m_rules untouched. It returns null when there is no OCRFilters element and an empty list
        /// when that element has no children. Because the catch swallows everything, an exception
        /// returns whatever was gathered before it.
        /// </summary>
        public List<SingleRuleItem> GetOCRRules()
        {
            List<SingleRuleItem> rules = null;
            try
            {
                XmlNodeList oOCRFiltersNodes = m_policyXML.GetElementsByTagName("OCRFilters");
                if (oOCRFiltersNodes.Count == 0)
                    return null;

                rules = new List<SingleRuleItem>();

                // Only the first OCRFilters element in document order is read, and later ones are
                // ignored.
                XmlNode node = oOCRFiltersNodes[0];
                if (node.ChildNodes.Count > 0)
                {
                    foreach (XmlNode childNode in node.ChildNodes)
                    {
                        // GetCustomPolicyFilter can return null (for "$ALL$", an unresolved path
                        // or an unreadable Path attribute). Such children add no rules and the
                        // loop goes on.
                        List<SingleRuleItem> childRules = GetCustomPolicyFilter(childNode, false, false, true) ?? new List<SingleRuleItem>();
                        rules.AddRange(childRules);                      
                    }
                }
            }
            catch (Exception)
            {
            }

            return rules;
        }

        /// <summary>
        /// Fills m_rules from the policy in four passes: the children of the first Data element,
        /// then the children of the first Filters, FiltersCS and OCRFilters elements, in that
        /// order. A failure in one Data child is logged and the loop moves on to the next sibling.
        /// A failure anywhere else reaches the outer handler, which ends the parse but keeps the
        /// rules already added.
        /// </summary>
        public void vParsePolicy()
        {
            Debug.Print("\n\n\n****************** DataXMLGenerator ==> vParsePolicy");
            try
            {
                // GetElementsByTagName searches the whole document, so a Data element at any depth
                // counts, and index 0 is the first one in document order.
                XmlNodeList oDataNode = m_policyXML.GetElementsByTagName("Data");

                //Set Profile Data Source
                ProfileDataSource dataSource = new XmlProfileDataSource(oSettings._DalvoniaPaths.SmartSelectionXMLPath, m_policyXML);
                // Profile.s_DataSource is set whether or not a Data element exists, and it is set
                // before the BlackBerry branch calls Profile.Create.
                Profile.s_DataSource = dataSource;
                Debug.Print(" \tvParsePolicy .... Data Nodes Count : {0}", oDataNode.Count);
                if (oDataNode.Count > 0)
                {
                    XmlNode opolicyNode = oDataNode[0];

                    if (opolicyNode.ChildNodes.Count > 0)
                    {
                        foreach (XmlNode childNode in opolicyNode.ChildNodes)
                        {
                            try
                            {
                                RuleItem newRule = null;

                                // Tag names are compared case-insensitively, so "Documents" and
                                // "documents" select the same branch.
                                string curTag = childNode.Name;
                                Debug.Print(" \tvParsePolicy ....Current Tag : {0} ", curTag);
                                if (curTag.Equals("GlobalExclude", StringComparison.OrdinalIgnoreCase))
                                {
                                    string innText = childNode.InnerText;
                                    // Example: "tmp;;.bak;" splits into "tmp" and ".bak", because
                                    // RemoveEmptyEntries drops the empty pieces. Entries are
                                    // stored exactly as written, with or without a leading dot.
                                    // Duplicates are kept, and later GlobalExclude elements add to
                                    // the same list.
                                    string[] extensions = innText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                    foreach (string ext in extensions)
                                    {
                                        if (string.IsNullOrEmpty(ext))
                                        {
                                            continue;
                                        }
                                        try
                                        {
                                            m_globallyExcludedExt.Add(ext);
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                }
                                else if (curTag.Equals("CSSS", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Convert.ToInt32 throws on text that is not a decimal integer
                                    // or is outside the Int32 range, and the empty catch then
                                    // drops the whole CSSS element without logging.
                                    try
                                    {
                                        // The text is a bit mask of smart-selection data types,
                                        // cast to DalvoniaData. Each set bit adds that category's
                                        // cold-storage rules in AddColdSmartSelections.
                                        if(!string.IsNullOrEmpty(childNode.InnerText))
                                            AddColdSmartSelections((DalvoniaDataManager.DalvoniaData)Convert.ToInt32(string.IsNullOrEmpty(childNode.InnerText) ? "0" : childNode.InnerText), false);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                else if (curTag.Equals("CustomItems", StringComparison.OrdinalIgnoreCase))
                                {
                                    try
                                    {
                                        // Only the first direct CSSS child is read here, and
                                        // vAddCustomItemRules skips CSSS children so they are not
                                        // also taken as custom paths.
                                        XmlNode innerNode = childNode.SelectSingleNode("CSSS");
                                        if (innerNode != null)
                                            AddColdSmartSelections((DalvoniaDataManager.DalvoniaData)Convert.ToInt32(string.IsNullOrEmpty(innerNode.InnerText) ? "0" : innerNode.InnerText), false);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    // This runs even when the CSSS part failed, since the try
                                    // above swallows its exception. Every custom item rule is
                                    // built with false for the exclude flag.
                                    vAddCustomItemRules(childNode, false);
                                }
                                else if (curTag.Equals("CustomExcludeItems", StringComparison.OrdinalIgnoreCase))
                                {
                                    // CustomExcludeItems adds nothing to m_rules.
                                    continue;
                                }
                                else
                                {
                                    // Every other tag works as an on/off switch. Its text is read
                                    // as a 16-bit integer, and any non-zero value such as "1" or
                                    // "-1" turns it on. Empty or non-numeric text throws, and the
                                    // per-child catch logs the error and moves to the next tag.
                                    bool bIncludedInPolicy = ((Convert.ToInt16(childNode.InnerText) != 0) ? true : false);
                                    if (!bIncludedInPolicy)
                                    {
                                        continue;
                                    }

                                    // "dr" and "iPhone" are accepted but add no rules.
                                    if (curTag.Equals("dr", StringComparison.OrdinalIgnoreCase))
                                    {

                                    }
                                    else if (curTag.Equals("desktop", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Each category tag adds the smart-selection rules for its
                                        // single data type as non-cold-storage rules. Those rules
                                        // carry only the global excludes read before this tag.
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Desktop);
                                    }
                                    else if (curTag.Equals("mail", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Email);
                                    }
                                    else if (curTag.Equals("documents", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Documents);
                                    }
                                    else if (curTag.Equals("bookmarks", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Bookmarks);
                                    }
                                    else if (curTag.Equals("Photos", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Photos);
                                    }
                                    else if (curTag.Equals("Music", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Music);
                                    }
                                    else if (curTag.Equals("Videos", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Videos);
                                    }
                                    else if (curTag.Equals("Office", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Office);
                                    }
                                    else if (curTag.Equals("Financial", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Financial);
                                    }
                                    else if (curTag.Equals("Books", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Books);
                                    }
                                    else if (curTag.Equals("Miscellaneous", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Misc);
                                    }
                                    else if (curTag.Equals("iPhone", StringComparison.OrdinalIgnoreCase))
                                    {
                                    }
                                    else if (curTag.Equals("BlackBerry", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // The created profile is not stored and no rule is added
                                        // for this tag.
                                        Profile oProfile = Profile.Create("Blackberry", false);
                                    }




                                }
                                if (newRule != null)
                                    m_rules.Add(newRule);

                            }
                            catch (Exception e)
                            {
                                // The message names the failing tag, which is the only trace a bad
                                // child leaves because processing continues with its siblings.
                                Settings.GetInstance().WriteLogException("DataXMLHandler --- parseplociy Exception when parsing curTag  ::: " + childNode.Name + "Exception Message ::: " + e.Message,e);
                            }
                        }
                    }
                }
                #region parsing the filters
                // Children of Filters become plain rules that are neither cold storage nor OCR.
                XmlNodeList filtersNodeList = m_policyXML.GetElementsByTagName("Filters");
                if (filtersNodeList.Count > 0)
                {

                    XmlNode filtersNode = filtersNodeList[0];
                    if (filtersNode.ChildNodes.Count > 0)
                    {
                        foreach (XmlNode filterNode in filtersNode.ChildNodes)
                        {
                            // A null result, from "$ALL$", an unresolved path or an unreadable
                            // Path attribute, adds nothing. OfType<RuleItem> only widens the
                            // element type for AddCustomPolicyFilters.
                            List<SingleRuleItem> rules = GetCustomPolicyFilter(filterNode, false);
                            if (rules != null)
                                AddCustomPolicyFilters(rules.OfType<RuleItem>().ToList());
                        }
                    }
                }
                #endregion
                #region parsing the CS filters
                XmlNodeList CSfiltersNodeList = m_policyXML.GetElementsByTagName("FiltersCS");
                if (CSfiltersNodeList.Count > 0)
                {
                    XmlNode filtersNode = CSfiltersNodeList[0];
                    if (filtersNode.ChildNodes.Count > 0)
                    {
                        foreach (XmlNode filterNode in filtersNode.ChildNodes)
                        {
                            // The third argument marks these rules as cold storage.
                            List<SingleRuleItem> rules = GetCustomPolicyFilter(filterNode, false, true);
                            if (rules != null)
                                AddCustomPolicyFilters(rules.OfType<RuleItem>().ToList());
                        }
                    }
                }
                #endregion
                #region parsing the OCR filters
                XmlNodeList OCRfiltersNodeList = m_policyXML.GetElementsByTagName("OCRFilters");
                if (OCRfiltersNodeList.Count > 0)
                {
                    XmlNode filtersNode = OCRfiltersNodeList[0];
                    if (filtersNode.ChildNodes.Count > 0)
                    {
                        foreach (XmlNode filterNode in filtersNode.ChildNodes)
                        {
                            // These are the same rules GetOCRRules returns, added to m_rules here
                            // so that vGenerateDataXML writes them as well.
                            List<SingleRuleItem> rules = GetCustomPolicyFilter(filterNode, false, false, true);
                            if (rules != null)
                                AddCustomPolicyFilters(rules.OfType<RuleItem>().ToList());
                        }
                    }
                }
                #endregion

            }
            catch (Exception e)
            {
                // This is reached when something outside the per-child try throws, such as
                // building a rule for a Filters, FiltersCS or OCRFilters child, and the remaining
                // filter elements are then not read.
                Settings.GetInstance().WriteLogException("DataXMLHandler --- parseplociy Exception ::: " + e.Message,e);
            }
        }

        /// <summary>
        /// Writes m_rules to sPathToSave under a single Data element, passing each rule to
        /// WriteToXML. It returns false and never reaches the save when an earlier step throws.
        /// Volumes are loaded first, and the non-local drive list is gathered once per call and
        /// shared by every rule.
        /// </summary>
        public bool vGenerateDataXML(string sPathToSave)
        {
            try
            {
                Debug.Print("DataXMLGenerator::vGenerateDataXML ==> Save into {0} with number of rules : {1}", sPathToSave, m_rules.Count);
                VolumesPopulator.Instance().LoadVolumes();
                // The list is fetched once and handed to every WriteToXML call below, while the
                // foreach only logs the drive letters.
                List<DiskDrive> nonLocalDrives = Platforms.LocalDrivesDetection.GetNonLocalDrives();
                Settings.GetInstance().WriteLog("Number of non local drives detected: " + nonLocalDrives.Count);

                foreach (DiskDrive drive in nonLocalDrives)
                {
                    Settings.GetInstance().WriteLog("Found non-local drive: " + drive.DriveLetter);
                }

            	XmlDocument xDataDoc = new XmlDocument();
            	XmlElement dataNode = xDataDoc.CreateElement("Data");

				// Holds the lowercased paths from the exclude file. An absent or unreadable file
				// gives an empty list, so every rule is written.
				List<string> manualExcludes = LoadManuallyExcludedFiles(); 

				foreach (RuleItem rItem in m_rules)
            	{
					// Computed for each rule against the whole of m_rules; see isOCRAndBackup.
					rItem.bBackupAndOCR = isOCRAndBackup((SingleRuleItem) rItem);
                   
               		string sItemPath = ((SingleRuleItem)rItem).m_sItemPath;

                    // Only paths that exist as folders at generation time get this treatment. A
                    // folder that does not exist keeps its policy form and is compared as written.
                    if (Directory.Exists(sItemPath))
                        sItemPath = PathHelper.AddBS(sItemPath);

					// The lookup uses sItemPath, with its trailing separator for folders,
					// lowercased. LoadManuallyExcludedFiles stores folders with a trailing
					// separator.
					if (manualExcludes.Contains(sItemPath.ToLowerInvariant()))
					{
                        // The log shows the rule path as stored, not the normalized form used for
                        // the lookup.
                        Settings.GetInstance().WriteLog("Skip adding path to DataXML as its manually excluded. Path: " + ((SingleRuleItem)rItem).m_sItemPath);
						continue;
					}

					// Every rule writes into the same Data element, with false as the exclude flag
					// and the drive list gathered above.
					rItem.WriteToXML(ref dataNode, false, nonLocalDrives);
          	  }
				// The root is attached only after the loop, so an exception inside the loop leaves
				// no partial document to save.
				xDataDoc.AppendChild(dataNode);
				Debug.Print("DataXMLGenerator::vGenerateDataXML ==> {0} childs added to XML ", dataNode.ChildNodes.Count);
				Settings.SaveXml(xDataDoc, sPathToSave);
                    
                return true;
            }
            catch (Exception e)
            {
                Settings.GetInstance().WriteLogException("DataXMLHandler --- GenerateDataXML Exception ::: " + e.Message,e);
                return false;
            }

        }

        /// <summary>
        /// Builds the lookup list used by vGenerateDataXML from the Data/Item elements of the
        /// exclude file. Items without a non-empty path or type are skipped. Type "1" marks a
        /// folder, and any other non-empty type is taken as a file path. A load or parse error is
        /// logged, and the items gathered before the error are returned.
        /// </summary>
        List<string> LoadManuallyExcludedFiles()
        {
            List<string> manualExcludes = new List<string>();
            try
            {
                if(!File.Exists(Settings.GetInstance()._DalvoniaPaths.AutoExcludeXMLPathEx))
                    return manualExcludes;

                XmlDocument doc = new XmlDocument();
                doc.Load(Settings.GetInstance()._DalvoniaPaths.AutoExcludeXMLPathEx);
                // The relative path Data/Item matches only Item children of a Data root, so a file
                // with any other root yields no nodes.
                XmlNodeList nodes = doc.SelectNodes("Data/Item");
                foreach (XmlNode node in nodes)
                {
                    if (node.Attributes == null || node.Attributes.Count == 0)
                        continue;

                    XmlAttribute pathAttribute = node.Attributes["path"];
                    XmlAttribute typeAttribute = node.Attributes["type"];
                    if (pathAttribute == null || string.IsNullOrEmpty(pathAttribute.Value))
                        continue;
                    if (typeAttribute == null || string.IsNullOrEmpty(typeAttribute.Value))
                        continue;

                    // Type "1" paths go through the same PathHelper.AddBS call that
                    // vGenerateDataXML applies to existing folders, so both sides of the lookup
                    // share one form before lowercasing.
                    string path = typeAttribute.Value == "1" ? PathHelper.AddBS(pathAttribute.Value) : pathAttribute.Value;

                    manualExcludes.Add(path.ToLowerInvariant());
                }
            }
            catch (Exception ex)
            {
				Settings.GetInstance().WriteLogException("DataXMLHandler --- LoadManuallyExcludedFiles Exception ::: " + ex.Message, ex);
            }

            return manualExcludes;
        }
        /// <summary>
        /// Writes a caller-supplied rule list instead of m_rules, without loading volumes or
        /// filtering manual excludes. The OCR-and-backup flag is still judged against this
        /// instance's m_rules, so on an instance that has not parsed a policy it is false for every
        /// rule. Any exception is logged and gives false.
        /// </summary>
        public bool vGenerateDataXMLEx(string sPathToSave, List<SingleRuleItem> rules)
        {
            try
            {
                XmlDocument xDataDoc = new XmlDocument();
                
                List<DiskDrive> nonLocalDrives = Platforms.LocalDrivesDetection.GetNonLocalDrives();
                XmlElement dataNode = xDataDoc.CreateElement("Data");
                
                foreach (SingleRuleItem rItem in rules)
                {
                    rItem.bBackupAndOCR = isOCRAndBackup(rItem);
                    rItem.WriteToXML(ref dataNode, false, nonLocalDrives);
                }

                xDataDoc.AppendChild(dataNode);
                Settings.SaveXml(xDataDoc, sPathToSave);
                return true;
            }
            catch (Exception e)
            {
                Settings.GetInstance().WriteLogException("DataXMLHandler --- GenerateDataXML Exception ::: " + e.Message,e);
                return false;
            }
        }
        

        /// <summary>
        /// Returns true only for an OCR rule whose path starts, case-insensitively, with the path
        /// of some non-OCR rule in m_rules. Example: a backup rule "C:\Docs\" gives a compare
        /// length of 8, and an OCR rule "C:\Docs\Scans\" matches in those 8 characters, so the
        /// result is true. An OCR rule "C:\Doc" has only 6 characters, so the compare is non-zero
        /// and the loop continues.
        /// </summary>
        private bool isOCRAndBackup(SingleRuleItem rule)
        {
            if (!rule.isOCRRule())
                return false;

            foreach (RuleItem curRule in m_rules)
            {
                SingleRuleItem currentRule = (SingleRuleItem)curRule;
                if (currentRule.isOCRRule())
                    continue;

                if (String.Compare(currentRule.m_sItemPath, 0, rule.m_sItemPath, 0, currentRule.m_sItemPath.Length, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.CompareOptions.IgnoreCase) == 0)
                {
                    return true;
                }


            }


            return false;
        }
        /// <summary>
        /// Adds each path to the exclude file as an exclude item unless an Item with the same path
        /// attribute is already there. When the file is missing, it is first created with an empty
        /// Data root and saved, and the whole file is saved again after the loop. An exception is
        /// logged, and the file stays as it was last saved.
        /// </summary>
        public void vAddExcludeFile(List<string> lstFilePaths)
        {
            try
            {
                VolumesPopulator.Instance().LoadVolumes();
                List<DiskDrive> nonLocalDrives = Platforms.LocalDrivesDetection.GetNonLocalDrives();
				XmlDocument xExcludeDoc = new XmlDocument();

				if (File.Exists(oSettings._DalvoniaPaths.AutoExcludeXMLPathEx))
				{
					xExcludeDoc.Load(oSettings._DalvoniaPaths.AutoExcludeXMLPathEx);
                }
                else
                {
                    XmlElement dataNode = xExcludeDoc.CreateElement("Data");
                    xExcludeDoc.AppendChild(dataNode);
                    Settings.SaveXml(xExcludeDoc, oSettings._DalvoniaPaths.AutoExcludeXMLPathEx);
                }

                foreach (string filePath in lstFilePaths)
                {
					// The loaded file's root element is passed to WriteToXML with the exclude flag
					// set to true.
					XmlElement dataNode = xExcludeDoc.DocumentElement;
                    RuleItem rule = new SingleRuleItem(filePath, true, DalvoniaDataManager.DalvoniaData.Data_None);
					// XPathLiteral builds the quoted literal for the query. The XPath equality is
					// case-sensitive, so "C:\A" and "c:\a" count as different items.
					XmlNode nodeCheck = xExcludeDoc.SelectSingleNode("/Data/Item[@path =  " + Settings.XPathLiteral(filePath) + "]  ");
					if(nodeCheck == null)
					{
                    rule.WriteToXML(ref dataNode, true, nonLocalDrives);
                }
                }
				Settings.SaveXml(xExcludeDoc, oSettings._DalvoniaPaths.AutoExcludeXMLPathEx);
            }
            catch (Exception e)
            {
                Settings.GetInstance().WriteLogException("DataXMLGenerator --------  vAddExcludeFile Exception ::: " + e.Message, e);
            }
        }

        /// <summary>
        /// Wraps a path in double quotes when it contains none, otherwise in single quotes when it
        /// contains none, and otherwise returns it unchanged. Example: C:\My Files becomes "C:\My
        /// Files", and a path containing both kinds of quote comes back as it was.
        /// </summary>
        string sCorrectPathtoSave(string sPathToSave)
        {
            if (!sPathToSave.Contains("\""))
            {
                return "\"" + sPathToSave + "\"";
            }

            if (!sPathToSave.Contains("'"))
            {
                return "'" + sPathToSave + "'";
            }

            return sPathToSave;
        }

        /// <summary>
        /// removes excluded file from excludedXML
        /// </summary>
        /// <param name="sFilePath"></param>
        public void vRemoveExcludeFile(string sFilePath)
        {
            // Reads the file at AutoExcludeXMLPath with no try block, so a missing or malformed
            // file throws to the caller. Only the first Item whose path matches exactly is
            // removed, and the file is rewritten only when such a match exists.
            XmlDocument xExcludeDoc = new XmlDocument();
            xExcludeDoc.Load(oSettings._DalvoniaPaths.AutoExcludeXMLPath);
            XmlElement dataNode = xExcludeDoc.DocumentElement;
			RuleItem rule = new SingleRuleItem(sFilePath, true, DalvoniaDataManager.DalvoniaData.Data_None);
			XmlNode node = xExcludeDoc.SelectSingleNode("/Data/Item[@path = " + Settings.XPathLiteral(sFilePath) + "]");
          if (node != null)
          {
              node.ParentNode.RemoveChild(node);
              Settings.SaveXml(xExcludeDoc, oSettings._DalvoniaPaths.AutoExcludeXMLPath);
          }
        }

		/// <summary>
		/// Records a rename or exclusion in the job folder's QueueGUI.xml. An Item already present
		/// for oldPath gets newPath as its path and, when bExclude is true, an exclude="1"
		/// attribute. Otherwise a new Item is appended with type 1 or 0, includeSub="1" for
		/// folders, path set to newPath and an optional exclude. An empty newPath or oldPath makes
		/// the call do nothing.
		/// </summary>
		public void UpdateQueueGUIXML(string newPath, string oldPath, bool bExclude, bool isFolder)
		{
			if (string.IsNullOrEmpty(newPath) || string.IsNullOrEmpty(oldPath))
				return;

			Settings oS = Settings.GetInstance();

			string jobinfoFilename = Path.Combine(oS._DalvoniaPaths.JobFolder,
			                                      "QueueGUI.xml");
			XmlDocument xDoc = new XmlDocument();
			bool bExist = File.Exists(jobinfoFilename);

			if (bExist)
			{
				try
				{
					// A file that cannot be parsed is replaced by an empty document, and the root
					// lookup below then fails, so the file is rebuilt from scratch.
					xDoc.Load(jobinfoFilename);
				}
				catch (Exception)
				{
					xDoc = new XmlDocument();
				}
				
				String filterString = Settings.XPathLiteral(oldPath);
				// The lookup matches the path attribute exactly, including case.
				XmlNode node = xDoc.SelectSingleNode("Data/Item[@path=" + filterString + "]");
				if (node == null)
				{
					XmlNode rootnode = xDoc.SelectSingleNode("Data");
					if (rootnode == null)
					{
						// With bExist now false, this document is still saved below, and the block
						// after it then builds a fresh Data root and saves over that file.
						bExist = false;
					}
					else
					{
                    XmlElement itemNode = xDoc.CreateElement("Item");

                    XmlAttribute typeAttribute = xDoc.CreateAttribute("type");
					// Type "1" marks a folder and "0" a file, which is the same convention
					// LoadManuallyExcludedFiles reads.
					typeAttribute.InnerText = isFolder ? "1" : "0";
                    itemNode.Attributes.Append(typeAttribute);

						if (isFolder)
						{
							XmlAttribute subfAttribute = xDoc.CreateAttribute("includeSub");
							subfAttribute.InnerText = "1";
							itemNode.Attributes.Append(subfAttribute);
				}

                    XmlAttribute pathAttribute = xDoc.CreateAttribute("path");
					pathAttribute.InnerText = newPath;
                    itemNode.Attributes.Append(pathAttribute);

						if (bExclude)
						{
							XmlAttribute excludeAttribute = xDoc.CreateAttribute("exclude");
							excludeAttribute.InnerText = "1";
                    itemNode.Attributes.Append(excludeAttribute);
				}
						rootnode.AppendChild(itemNode);
					}
						
				}
				else
				{
					//modify node
					if (bExclude)
					{
						// XmlAttributeCollection.Append replaces an attribute of the same name, so
						// repeated exclusions do not stack. A false bExclude leaves any existing
						// exclude attribute in place.
						XmlAttribute excludeAttribute = xDoc.CreateAttribute("exclude");
						excludeAttribute.InnerText = "1";
						if (node.Attributes != null)
							node.Attributes.Append(excludeAttribute);
					}
					if (node.Attributes != null)
					{
						// The XPath match above guarantees that the matched node has a path
						// attribute.
						XmlAttribute pathAttribute = node.Attributes["path"];
						pathAttribute.Value = newPath;
					}
				}
				Settings.SaveXml(xDoc, jobinfoFilename);
			}

			if(!bExist)
			{
                // Builds a Data root holding a single Item with the same attributes as the append
                // branch above.
                XmlNode rootnode = xDoc.CreateElement("Data");
				xDoc.AppendChild(rootnode);

                XmlElement itemNode = xDoc.CreateElement("Item");

                XmlAttribute typeAttribute = xDoc.CreateAttribute("type");
				typeAttribute.InnerText = isFolder ? "1" : "0";
                itemNode.Attributes.Append(typeAttribute);

				if (isFolder)
				{
                    XmlAttribute subfAttribute = xDoc.CreateAttribute("includeSub");
					subfAttribute.InnerText = "1";
                    itemNode.Attributes.Append(subfAttribute);
				}

                XmlAttribute pathAttribute = xDoc.CreateAttribute("path");
				pathAttribute.InnerText = newPath;
                itemNode.Attributes.Append(pathAttribute);

				if (bExclude)
				{
					XmlAttribute excludeAttribute = xDoc.CreateAttribute("exclude");
					excludeAttribute.InnerText = "1";
                itemNode.Attributes.Append(excludeAttribute);
				}
				rootnode.AppendChild(itemNode);
				Settings.SaveXml(xDoc, jobinfoFilename);
			}
		}

        /// <summary>
        /// Changes the path attribute of the first Item in the data XML whose path equals
        /// sOldFilePath exactly. Nothing is saved when no item matches, and a missing or malformed
        /// data file throws to the caller.
        /// </summary>
        public void vUpdateDataXML(string sNewFilePath, string sOldFilePath, bool bExclude)
        {
            XmlDocument xDataDoc = new XmlDocument();
            xDataDoc.Load(oSettings._DalvoniaPaths.DataXMLPath);
            XmlElement dataNode = xDataDoc.DocumentElement;
            RuleItem rule = new SingleRuleItem(sNewFilePath, bExclude, DalvoniaDataManager.DalvoniaData.Data_None);

            XmlNode node = xDataDoc.SelectSingleNode("/Data/Item[@path = " + Settings.XPathLiteral(sOldFilePath) + "]");
            if (node != null)
            {
                node.Attributes["path"].InnerText = sNewFilePath;
                Settings.SaveXml(xDataDoc, oSettings._DalvoniaPaths.DataXMLPath);
            }
        }
        /// <summary>
        /// Strips all trailing backslashes and forward slashes, and one TrimEnd pass already
        /// removes them all, so the loop body runs at most once. Example: "C:\Data\/" gives
        /// "C:\Data", and "\\" gives the empty string. A null Path throws.
        /// </summary>
        public static string RemoveBS(string Path)
        {
            while (Path.EndsWith("\\") || Path.EndsWith("/"))
                Path = Path.TrimEnd(new char[] { '\\', '/' });
            return Path;
        }

        /// <summary>
        /// Looks up the volume key for the drive root of path. The text up to and including the
        /// first ':' is lowercased and tried first against the loaded volumes, then, with a
        /// separator added, against the mapped drives table. Example: "D:\Work\a.txt" tries "d:"
        /// and then "d:\", using this class's AddBS. It returns an empty string when
        /// Platform.IsMacRunning is true, for paths with no ':' such as UNC paths, and when neither
        /// table holds the root.
        /// </summary>
        public static string GetVolumeID(string path, bool forceLoadVolumes = false)
        {
            if (Platform.IsMacRunning())
                return "";

            //the root must be found, so we break the path first.
            int volindex = path.IndexOf(':');
            if (volindex == -1)
                return "";
            if (forceLoadVolumes)
                VolumesPopulator.Instance().LoadVolumes();
            Dictionary<string, string> volDict = VolumesPopulator.Instance().GetVolumesLetterKey();
            Dictionary<string, string> mappedDrivesDict = Platforms.LocalDrivesDetection.GetMappedDrivesWithPaths();
            string sRoot = path.Substring(0, volindex + 1);
            string sRootBS = AddBS(sRoot);
            if (volDict.ContainsKey(sRoot.ToLower()))
            {
                return volDict[sRoot.ToLower()];
            }
            else if (mappedDrivesDict.ContainsKey(sRootBS.ToLower()))
            {
                return mappedDrivesDict[sRootBS.ToLower()];
            }
            else
                return "";
        }
        /// <summary>
        /// Converts alternate separators to the platform separator and appends one at the end when
        /// it is absent, and returns null or empty input unchanged. Example on Windows: "C:/Data"
        /// becomes "C:\Data\", and "C:\Data\" is returned as is.
        /// </summary>
        public static string AddBS(string stPath)
        {
            if (string.IsNullOrEmpty(stPath))
                return stPath;
            string sPath = stPath;
            sPath = sPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            if (!sPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {


                sPath += Path.DirectorySeparatorChar.ToString();
            }
            return sPath;
        }

        /// <summary>
        /// Collects library locations by adding the text of the url element that follows each
        /// simpleLocation element, in document order. Any exception is logged with the library id,
        /// and the list is cleared, so the caller gets either every entry or none.
        /// </summary>
        public static List<string> GetLibraryFolders(string libGUID)
        {
            List<string> list = new List<string>();

            try
            {
                IntPtr allPtr = default(IntPtr);

                string onlyPath = null;
                onlyPath = Marshal.PtrToStringUni(allPtr);
                Marshal.FreeCoTaskMem(allPtr);

                using (XmlReader reader = XmlReader.Create(onlyPath))
                {

                    while (reader.ReadToFollowing("simpleLocation"))
                    {
                        reader.ReadToFollowing("url");
                        list.Add(reader.ReadElementContentAsString());

                    }
                }

                // Entries that name a known folder are rewritten in place.
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].Contains("knownfolder"))
                    {
                        list[i] = list[i].Replace("knownfolder:{", "");
                        list[i] = list[i].Replace("}", "");

                        list[i] = Marshal.PtrToStringUni(allPtr);
                        Marshal.FreeCoTaskMem(allPtr);
                    }
                }
            }
            catch (Exception e)
            {
                // On failure the list is cleared, so the caller gets an empty list and no
                // folder rules.
                Settings.GetInstance().WriteLogException("Failed loading paths for library: " + libGUID, e);
				list.Clear();
            }

            return list;
        }

        /// <summary>
        /// Returns path unchanged when the OS version is 6.1 or later. On older versions, each
        /// LIBRARYID_ token is swapped for the matching FOLDERID_ token, and the recorded-TV and
        /// saved-pictures tokens become an empty string. Example: "LIBRARYID_MUSIC" on version 5.1
        /// becomes "FOLDERID_Music". Any other string passes through unchanged.
        /// </summary>
        private static string CheckConvertLibraryPath(string path)
        {
			if(Environment.OSVersion.Version.Major > 6 || (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor >= 1))
				return path;

			//for xp
			if(path.CompareTo("LIBRARYID_DOCUMENTS") == 0)
				return "FOLDERID_Documents";
			if(path.CompareTo("LIBRARYID_MUSIC") == 0)
				return "FOLDERID_Music";
			if(path.CompareTo("LIBRARYID_PICTURES") == 0)
				return "FOLDERID_Pictures";
			// An empty result matches neither prefix in GetFilteredPath and comes back as a list
			// holding one empty string.
			if(path.CompareTo("LIBRARYID_RECTV") == 0)
				return "";
			if(path.CompareTo("LIBRARYID_SAVEDPICS") == 0)
				return "";
			if(path.CompareTo("LIBRARYID_VIDEOS") == 0)
				return "FOLDERID_Videos";


			return path;
        }

        /// <summary>
        /// Resolves one policy path to concrete paths. A FOLDERID_ prefix is replaced by the
        /// matching special folder path, and any text after the token is kept. A bare LIBRARYID_
        /// token is expanded into that library's folders, and any other string is returned alone in
        /// the list. An empty list means the folder could not be resolved or has no folders, and
        /// GetCustomPolicyFilter then makes no rule.
        /// </summary>
        public static List<string> GetFilteredPath(string sFilter)
        {
            List<string> list = new List<string>();
            sFilter = CheckConvertLibraryPath(sFilter);

            #region fix paths
            // The branches test StartsWith in order, and a FOLDERID_ token that matches none of
            // them, such as FOLDERID_Links, is returned unchanged.
            if (sFilter.StartsWith("FOLDERID_"))
            {
                //SpecialFolders Path
                if (sFilter.StartsWith("FOLDERID_Contacts"))
                {
                    // Contacts is derived from the parent path of the Desktop folder with
                    // "Contacts" appended and a separator added.
                    string stOutput = EmailPathInfo.GetParentPath(Platform.GetSpecialFolderPath(Environment.SpecialFolder.Desktop));
                    stOutput = stOutput + "Contacts";
                    stOutput = Platform.AppendBS(stOutput);
                    sFilter = sFilter.Replace("FOLDERID_Contacts", stOutput);
                }
                else if (sFilter.StartsWith("FOLDERID_Documents"))
                {
                    string stOutput = Platform.GetSpecialFolderPath(Environment.SpecialFolder.Personal);
                    stOutput = Platform.AppendBS(stOutput);
                    sFilter = sFilter.Replace("FOLDERID_Documents", stOutput);
                }
                else if (sFilter.StartsWith("FOLDERID_Desktop"))
                {
                    string stOutput = Platform.GetSpecialFolderPath(Environment.SpecialFolder.Desktop);
                    stOutput = Platform.AppendBS(stOutput);
                    sFilter = sFilter.Replace("FOLDERID_Desktop", stOutput);
                }
					else if (sFilter.StartsWith("FOLDERID_Downloads"))
                {

					// Major version 5 or lower yields an empty list, so no rule is made.
					if (Environment.OSVersion.Version.Major <= 5) //downloads is available from vista
					{
						return list; 
					}
                   
					#region insert correct path to the folder downloads
					Guid KNOWNFOLDERID_Downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
					string sDownloadsPath = string.Empty;
					// A return value of 0 from the native lookup counts as success, and any other
					// value yields an empty list.
					if (Platforms.SmartSelectionData.GetKnownFolderPath(KNOWNFOLDERID_Downloads, out sDownloadsPath) == 0) // try native call
					{
						string stOutput = Platform.AppendBS(sDownloadsPath);
						if (string.IsNullOrEmpty(stOutput))
						{
							return list;
						}
						sFilter = sFilter.Replace("FOLDERID_Downloads", stOutput);
					}
					else
					{
						return list;
					}
					#endregion

                    // Collapses doubled forward slashes left after the replacement, while doubled
                    // backslashes are left as they are.
                    sFilter = sFilter.Replace("//", "/");
                    
                }
                else if (sFilter.StartsWith("FOLDERID_Favorites"))
                {
                    string stOutput = Platform.GetSpecialFolderPath(Environment.SpecialFolder.Favorites);
                    stOutput = Platform.AppendBS(stOutput);
                    sFilter = sFilter.Replace("FOLDERID_Favorites", stOutput);
                }
                else if (sFilter.StartsWith("FOLDERID_USERPROFILE"))
                {

                    // When the profile path is empty, the FOLDERID_USERPROFILE token stays in the
                    // string and is returned as written.
                    string stOutput = Platform.GetUserProfilePath();
                    if (!String.IsNullOrEmpty(stOutput))
                    {
                        stOutput = Platform.AppendBS(stOutput);
                        sFilter = sFilter.Replace("FOLDERID_USERPROFILE", stOutput);
                    }
                }
                else if (sFilter.StartsWith("FOLDERID_Music"))
                {
                    string stOutput = Platform.GetSpecialFolderPath(Environment.SpecialFolder.MyMusic);
                    stOutput = Platform.AppendBS(stOutput);
                    sFilter = sFilter.Replace("FOLDERID_Music", stOutput);
                }
                else if (sFilter.StartsWith("FOLDERID_Pictures"))
                {
                    string stOutput = Platform.GetSpecialFolderPath(Environment.SpecialFolder.MyPictures);
                    stOutput = Platform.AppendBS(stOutput);
                    sFilter = sFilter.Replace("FOLDERID_Pictures", stOutput);
                }
                else if (sFilter.StartsWith("FOLDERID_Videos"))
                {                   
                    string sOutput = string.Empty;
                    try
                    {
                        // Videos uses the CSIDL lookup and adds no separator. An exception or an
                        // empty result yields an empty list.
                        sOutput = SmartSelectionData.GetFolderPathById(Const.CSIDL_VIDS);
                    }
                    catch (System.Exception)
                    {
                        return list; 
                    }

                    if (string.IsNullOrEmpty(sOutput))
                    {
                        return list;
                    }

                    sFilter = sFilter.Replace("FOLDERID_Videos", sOutput);
                }

            }
            #endregion
            #region Libraries


            else if (sFilter.StartsWith("LIBRARYID_"))
            {
                // Each CompareTo tests the whole string case-sensitively. Only a bare token such
                // as "LIBRARYID_MUSIC" selects a library, and a token with trailing text or an
                // unknown name returns an empty list.
                string guid = "";
                if (sFilter.CompareTo("LIBRARYID_DOCUMENTS") == 0)
                    guid = DataXMLGenerator.GUID_DOCS_LIBRARY;
                if (sFilter.CompareTo("LIBRARYID_MUSIC") == 0)
                    guid = DataXMLGenerator.GUID_MUSIC_LIBRARY;
                if (sFilter.CompareTo("LIBRARYID_PICTURES") == 0)
                    guid = DataXMLGenerator.GUID_PICTURES_LIBRARY;
                if (sFilter.CompareTo("LIBRARYID_RECTV") == 0)
                    guid = DataXMLGenerator.GUID_RECTV_LIBRARY;
                if (sFilter.CompareTo("LIBRARYID_SAVEDPICS") == 0)
                    guid = DataXMLGenerator.GUID_SAVEDPICS_LIBRARY;
                if (sFilter.CompareTo("LIBRARYID_VIDEOS") == 0)
                    guid = DataXMLGenerator.GUID_VIDEOS_LIBRARY;
                if (string.IsNullOrEmpty(guid))
                    return list;

                Settings.GetInstance().WriteLog("Populating folders list for library: " + sFilter + " libGUID: " + guid);
                return GetLibraryFolders(guid);

            }
            #endregion

            list.Add(sFilter);
            return list;
        }

        /// <summary>
        /// Appends to m_rules, and a null or empty list leaves it unchanged.
        /// </summary>
        private void AddCustomPolicyFilters(List<RuleItem> rules)
        {
            if (rules == null || rules.Count == 0)
                return;

            m_rules.AddRange(rules);

        }

        /// <summary>
        /// Turns one filter element into rules, one per path that GetFilteredPath yields, so a
        /// library token can produce several rules. It returns null for a Path of "$ALL$", a
        /// missing Path attribute, or a path that resolves to nothing. A Type attribute of "1"
        /// makes folder rules with a trailing separator, and any other or missing Type makes file
        /// rules. Every rule is built with false as the exclude flag.
        /// </summary>
        private List<SingleRuleItem> GetCustomPolicyFilter(XmlNode xNodeFilter, bool bExcludeRule, bool isColdStorage = false, bool isOCR = false)
        {


            SingleRuleItem filter = null;
            List<string> filterPaths = new List<string>();
            bool isLibrary = false;
            string strLibpath = "";
            #region read path attr
            try
            {
                string sPath = string.Empty;
                // Attribute names are case-sensitive, so a filter with "path" instead of "Path"
                // gets a null attribute here, and the resulting exception is logged and becomes a
                // null return.
                sPath = xNodeFilter.Attributes["Path"].Value;
                if (sPath == "$ALL$")
                {
                    //no one liner filter - because we have dynamic libs
                    return null;
                }

                // Library rules keep the token as written in strLibpath, so every folder rule it
                // expands to still carries its library id.
                if (sPath.StartsWith("LIBRARYID_"))
                {
                    isLibrary = true;
                    strLibpath = sPath;
                }


                // Example on Windows: "FOLDERID_Documents/Work" becomes "FOLDERID_Documents\Work"
                // before it is resolved.
                sPath = sPath.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
                sPath = sPath.Replace("//", @"/");
                filterPaths = GetFilteredPath(sPath);
                if (filterPaths.Count == 0)
                    return null;

                for (int i = 0; i < filterPaths.Count; i++)
                {
                    filterPaths[i] = filterPaths[i].Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
                    // The log shows the unresolved policy path once for each resolved path.
                    Settings.GetInstance().WriteLog("Adding Item: " + sPath);
                }
            }
            catch (System.Exception e)
            {
                Settings.GetInstance().WriteLogException("Failed to read Path from filters node", e);
                return null;
            }
            #endregion
            #region read type attr
            bool bIsDir = false;
            try
            {
                // Only the exact string "1" means a folder.
                bIsDir = xNodeFilter.Attributes["Type"].Value == "1";
            }
            catch (System.Exception e)
            {
                Settings.GetInstance().WriteLogException("Failed to read item type from filters node, assuming file", e);
                // if item has no type attribute, we assume item is a file
                bIsDir = false;
            }

            if (bIsDir)
            {
                for (int i = 0; i < filterPaths.Count; i++)
                {
                    filterPaths[i] = Platform.AppendBS(filterPaths[i]);
                    Settings.GetInstance().WriteLog("Adding Item: " + filterPaths[i]);
                }
            }
            #endregion
            #region read language attr
            // Language is read only for OCR filters, and a missing or non-numeric Language
            // attribute leaves LANG_NONE.
            LanviTo.OCR.Languages.LanguagesEnum lang = LanviTo.OCR.Languages.LanguagesEnum.LANG_NONE;
            if (isOCR)
            {
                try
                {
                    lang = (LanviTo.OCR.Languages.LanguagesEnum)Convert.ToInt32(xNodeFilter.Attributes["Language"].Value);
                }
                catch (System.Exception)
                {
                }
            }
            #endregion




            List<SingleRuleItem> rules = new List<SingleRuleItem>();
            for (int i = 0; i < filterPaths.Count; i++)
            {
                filter = new SingleRuleItem(filterPaths[i], false, DalvoniaDataManager.DalvoniaData.Data_None, isLibrary, strLibpath, bIsDir ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile, isColdStorage,isOCR,lang);
                rules.Add(filter);
            }
            return rules;
        }


        /// <summary>
        /// Adds a cold-storage rule for each child of the given node, using the child's text as the
        /// path. A path that ends in a separator after normalization, or that names an existing
        /// directory, becomes a folder rule with the global excludes copied in. Anything else
        /// becomes a file rule. Both rules are built from the raw inner text, not from the
        /// normalized sPath.
        /// </summary>
        private void vAddColdStorageRules(XmlNode xColdStorageNode)
        {
            RuleItem rule = null;
            bool bIsColdStorage = false;
            foreach (XmlNode filterNode in xColdStorageNode.ChildNodes)
            {
                string sPath = filterNode.InnerText.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);

                Settings.GetInstance().WriteLog("Adding Item: " + sPath);

                bIsColdStorage = true;

                if (sPath.EndsWith(Path.DirectorySeparatorChar.ToString()) ||
                    Directory.Exists(filterNode.InnerText))
                {
                    rule = new SingleRuleItem(filterNode.InnerText, false, DalvoniaDataManager.DalvoniaData.Data_None, false,"",
                                              RuleItem.RuleType.TypeFolder, bIsColdStorage);
                    foreach (string ext in m_globallyExcludedExt)
                    {
                        rule.AddExcludedExtension(ext);
                    }
                    m_rules.Add(rule);
                }
                else
                {
                    rule = new SingleRuleItem(filterNode.InnerText, false, DalvoniaDataManager.DalvoniaData.Data_None, false,"",
                                              RuleItem.RuleType.TypeFile, bIsColdStorage);
                    m_rules.Add(rule);
                }
            }
        }
        /// <summary>
        /// Adds cold-storage rules for every smart-selection category whose flag is set in
        /// dataTypes, in the fixed order bookmarks, books, desktop, documents, email, financial,
        /// music, office, photos and videos, whatever the bit order. Each path of each data object
        /// becomes a rule whose folder or file type follows bIncludeSub, with the object's mask
        /// added as an include or exclude extension. No global excludes are copied in and
        /// bSkipWatch is not carried over. Example: a value with only the Documents and Music flags
        /// set adds the documents rules and then the music rules.
        /// </summary>
        private void AddColdSmartSelections(DalvoniaDataManager.DalvoniaData dataTypes, bool bExcludeRule)
        {
            DalvoniaDataManager dataManager = new DalvoniaDataManager();
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Bookmarks) == DalvoniaDataManager.DalvoniaData.Data_Bookmarks)
            {
                List<SmartSelectionData.ZDataObj> dataSet = dataManager.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Bookmarks, null);
                foreach (SmartSelectionData.ZDataObj dataObj in dataSet)
                {
                    foreach (SmartSelectionData.ZDataObj.ZPath zPath in dataObj.DataPaths)
                    {
                        // Bookmark rules are always built with false as the exclude flag, while
                        // the other categories below take the flag from the mask type.
                        SingleRuleItem rule = new SingleRuleItem(zPath.stPath, false, DalvoniaDataManager.DalvoniaData.Data_Bookmarks, zPath.IsLibrary,zPath.LibraryID, (zPath.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile),true);
                        if (dataObj.Mask.type == SmartSelectionData.ZDataObj.ZMask.MaskType.MaskType_Include)
                        {
                            rule.AddIncludeExtension(dataObj.Mask.stMask);
                        }
                        else
                        {
                            rule.AddExcludedExtension(dataObj.Mask.stMask);
                        }

                        m_rules.Add(rule);
                    }
                }
            }
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Books) == DalvoniaDataManager.DalvoniaData.Data_Books)
            {                  
                List<SmartSelectionData.ZDataObj> dataSet = dataManager.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Books, null);
                foreach (SmartSelectionData.ZDataObj dataObj in dataSet)
                {
                    foreach (SmartSelectionData.ZDataObj.ZPath zPath in dataObj.DataPaths)
                    {
                        // An exclude mask makes the whole rule an exclude rule and also adds the
                        // mask as an excluded extension.
                        SingleRuleItem rule = new SingleRuleItem(zPath.stPath, dataObj.Mask.type == SmartSelectionData.ZDataObj.ZMask.MaskType.MaskType_Exclude, DalvoniaDataManager.DalvoniaData.Data_Books, zPath.IsLibrary, zPath.LibraryID, (zPath.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile), true);
                        if (dataObj.Mask.type == SmartSelectionData.ZDataObj.ZMask.MaskType.MaskType_Include)
                        {
                            rule.AddIncludeExtension(dataObj.Mask.stMask);
                        }
                        else
                        {
                            rule.AddExcludedExtension(dataObj.Mask.stMask);
                        }

                        m_rules.Add(rule);
                    }
                }
            }
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Desktop) == DalvoniaDataManager.DalvoniaData.Data_Desktop)
            {          
                List<SmartSelectionData.ZDataObj> dataSet = dataManager.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Desktop, null);
                foreach (SmartSelectionData.ZDataObj dataObj in dataSet)
                {
                    foreach (SmartSelectionData.ZDataObj.ZPath zPath in dataObj.DataPaths)
                    {
                        SingleRuleItem rule = new SingleRuleItem(zPath.stPath, dataObj.Mask.type == SmartSelectionData.ZDataObj.ZMask.MaskType.MaskType_Exclude, DalvoniaDataManager.DalvoniaData.Data_Desktop,zPath.IsLibrary, zPath.LibraryID, (zPath.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile) ,true);
                        if (dataObj.Mask.type == SmartSelectionData.ZDataObj.ZMask.MaskType.MaskType_Include)
                        {
                            rule.AddIncludeExtension(dataObj.Mask.stMask);
                        }
                        else
                        {
                            rule.AddExcludedExtension(dataObj.Mask.stMask);
                        }

                        m_rules.Add(rule);
                    }
                }
            }
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Documents) == DalvoniaDataManager.DalvoniaData.Data_Documents)
            {              
                List<SmartSelectionData.ZDataObj> dataSet = dataManager.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Documents, null);
                foreach (SmartSelectionData.ZDataObj dataObj in dataSet)
                {
                    foreach (SmartSelectionData.ZDataObj.ZPath zPath in dataObj.DataPaths)
                    {
                        SingleRuleItem rule = new SingleRuleItem(zPath.stPath, dataObj.Mask.type == SmartSelectionData.ZDataObj.ZMask.MaskType.MaskType_Exclude, DalvoniaDataManager.DalvoniaData.Data_Documents,zPath.IsLibrary, zPath.LibraryID, (zPath.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile) ,true);
                        if (dataObj.Mask.type == SmartSelectionData.ZDataObj.ZMask.MaskType.MaskType_Include)
                        {
                            rule.AddIncludeExtension(dataObj.Mask.stMask);
                        }
                        else
                        {
                            rule.AddExcludedExtension(dataObj.Mask.stMask);
                        }

                        m_rules.Add(rule);
                    }
                }
            }
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Email) == DalvoniaDataManager.DalvoniaData.Data_Email)
            {                
                List<SmartSelectionData.ZDataObj> dataSet = dataManager.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Email, null);
                foreach (SmartSelectionData.ZDataObj dataObj in dataSet)
                {
                    foreach (SmartSelectionData.ZDataObj.ZPath zPath in dataObj.DataPaths)
                    {
                        SingleRuleItem rule = new SingleRuleItem(zPath.stPath, dataObj.Mask.type == SmartSelectionData.ZDataObj.ZMask.MaskType.MaskType_Exclude, DalvoniaDataManager.DalvoniaData.Data_Email,zPath.IsLibrary, zPath.LibraryID, (zPath.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile) ,true);
                        if (dataObj.Mask.type == SmartSelectionData.ZDataObj.ZMask.MaskType.MaskType_Include)
                        {
                            rule.AddIncludeExtension(dataObj.Mask.stMask);
                        }
                        else
                        {
                            rule.AddExcludedExtension(dataObj.Mask.stMask);
                        }

                        m_rules.Add(rule);
                    }
                }
            }
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Financial) == DalvoniaDataManager.DalvoniaData.Data_Financial)
            {             
                List<SmartSelectionData.ZDataObj> dataSet = dataManager.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Financial, null);
                foreach (SmartSelectionData.ZDataObj dataObj in dataSet)
                {
                    foreach (SmartSelectionData.ZDataObj.ZPath zPath in dataObj.DataPaths)
                    {
                        SingleRuleItem rule = new SingleRuleItem(zPath.stPath, dataObj.Mask.type == SmartSelectionData.ZDataObj.ZMask.MaskType.MaskType_Exclude, DalvoniaDataManager.DalvoniaData.Data_Financial,zPath.IsLibrary, zPath.LibraryID, (zPath.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile) ,true);
                        if (dataObj.Mask.type == SmartSelectionData.ZDataObj.ZMask.MaskType.MaskType_Include)
                        {
                            rule.AddIncludeExtension(dataObj.Mask.stMask);
                        }
                        else
                        {
                            rule.AddExcludedExtension(dataObj.Mask.stMask);
                        }

                        m_rules.Add(rule);
                    }
                }
            }
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Music) == DalvoniaDataManager.DalvoniaData.Data_Music)
            {             
                List<SmartSelectionData.ZDataObj> dataSet = dataManager.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Music, null);
                foreach (SmartSelectionData.ZDataObj dataObj in dataSet)
                {
                    foreach (SmartSelectionData.ZDataObj.ZPath zPath in dataObj.DataPaths)
                    {
                        SingleRuleItem rule = new SingleRuleItem(zPath.stPath, dataObj.Mask.type == SmartSelectionData.ZDataObj.ZMask.MaskType.MaskType_Exclude, DalvoniaDataManager.DalvoniaData.Data_Music, zPath.IsLibrary, zPath.LibraryID, (zPath.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile), true);
                        if (dataObj.Mask.type == SmartSelectionData.ZDataObj.ZMask.MaskType.MaskType_Include)
                        {
                            rule.AddIncludeExtension(dataObj.Mask.stMask);
                        }
                        else
                        {
                            rule.AddExcludedExtension(dataObj.Mask.stMask);
                        }
                        m_rules.Add(rule);
                    }
                }
            }
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Office) == DalvoniaDataManager.DalvoniaData.Data_Office)
            {
                List<SmartSelectionData.ZDataObj> dataSet = dataManager.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Office, null);
                foreach (SmartSelectionData.ZDataObj dataObj in dataSet)
                {
                    foreach (SmartSelectionData.ZDataObj.ZPath zPath in dataObj.DataPaths)
                    {
                        SingleRuleItem rule = new SingleRuleItem(zPath.stPath, dataObj.Mask.type == SmartSelectionData.ZDataObj.ZMask.MaskType.MaskType_Exclude, DalvoniaDataManager.DalvoniaData.Data_Office, zPath.IsLibrary, zPath.LibraryID, (zPath.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile), true);
                        if (dataObj.Mask.type == SmartSelectionData.ZDataObj.ZMask.MaskType.MaskType_Include)
                        {
                            rule.AddIncludeExtension(dataObj.Mask.stMask);
                        }
                        else
                        {
                            rule.AddExcludedExtension(dataObj.Mask.stMask);
                        }

                        m_rules.Add(rule);
                    }
                }
            }
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Photos) == DalvoniaDataManager.DalvoniaData.Data_Photos)
            {
                List<SmartSelectionData.ZDataObj> dataSet = dataManager.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Photos, null);
                foreach (SmartSelectionData.ZDataObj dataObj in dataSet)
                {
                    foreach (SmartSelectionData.ZDataObj.ZPath zPath in dataObj.DataPaths)
                    {
                        SingleRuleItem rule = new SingleRuleItem(zPath.stPath, dataObj.Mask.type == SmartSelectionData.ZDataObj.ZMask.MaskType.MaskType_Exclude, DalvoniaDataManager.DalvoniaData.Data_Photos, zPath.IsLibrary, zPath.LibraryID, (zPath.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile), true);
                        if (dataObj.Mask.type == SmartSelectionData.ZDataObj.ZMask.MaskType.MaskType_Include)
                        {
                            rule.AddIncludeExtension(dataObj.Mask.stMask);
                        }
                        else
                        {
                            rule.AddExcludedExtension(dataObj.Mask.stMask);
                        }
                        m_rules.Add(rule);
                    }
                }
            }
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Videos) == DalvoniaDataManager.DalvoniaData.Data_Videos)
            {
                List<SmartSelectionData.ZDataObj> dataSet = dataManager.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Videos, null);
                foreach (SmartSelectionData.ZDataObj dataObj in dataSet)
                {
                    foreach (SmartSelectionData.ZDataObj.ZPath zPath in dataObj.DataPaths)
                    {
                        SingleRuleItem rule = new SingleRuleItem(zPath.stPath, dataObj.Mask.type == SmartSelectionData.ZDataObj.ZMask.MaskType.MaskType_Exclude, DalvoniaDataManager.DalvoniaData.Data_Videos, zPath.IsLibrary, zPath.LibraryID, (zPath.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile), true);
                        if (dataObj.Mask.type == SmartSelectionData.ZDataObj.ZMask.MaskType.MaskType_Include)
                        {
                            rule.AddIncludeExtension(dataObj.Mask.stMask);
                        }
                        else
                        {
                            rule.AddExcludedExtension(dataObj.Mask.stMask);
                        }
                        m_rules.Add(rule);
                    }
                }
            }
           
        }

        // This function adds new custom item rule 
        private void vAddCustomItemRules(XmlNode xNodeCustomItem, bool bExcludeRule)
        {
            // Adds one rule for each child of the custom items node except CSSS children. A child
            // named itemOCR becomes an OCR rule with its language attribute, itemCS marks cold
            // storage, and any other name gives a plain rule. The folder decision starts from a
            // trailing separator, can be overridden by the type of a matching Item in the data
            // XML, and is forced true when the directory exists on disk. An exception from reading
            // the language escapes to vParsePolicy, which logs it and skips the remaining children
            // of this node.
            Debug.Print("DataXMLGenerator.vAddCustomItemRules ==> Add Custom item . exclude ? {0}", bExcludeRule);
            RuleItem rule = null;
            // bIsColdStorage is reset for each child, so only "itemCS" children are built as
            // cold storage.
            bool bIsColdStorage = false;
            foreach (XmlNode filterNode in xNodeCustomItem.ChildNodes)
            {
                bIsColdStorage = false;

                if(filterNode.Name == "CSSS")
                    continue;

                bool isOCR = ((filterNode.Name == "itemOCR") ? true : false);
                LanviTo.OCR.Languages.LanguagesEnum lang = LanviTo.OCR.Languages.LanguagesEnum.LANG_NONE;
                if (isOCR)
                {
                    // When the element has any attributes, "language" must be one of them and
                    // numeric, or Int32.Parse or the null attribute throws. With no attributes at
                    // all, the language stays LANG_NONE.
                    if (filterNode.Attributes != null && filterNode.Attributes.Count > 0)
                        lang = (LanviTo.OCR.Languages.LanguagesEnum)Int32.Parse(filterNode.Attributes["language"].Value);

                }
                string sPath = filterNode.InnerText.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);

                Settings.GetInstance().WriteLog("Adding Item: " + sPath);
                
                // Example on Windows: "C:\Data\" is a folder at this point, and "C:\Data" is not
                // until one of the checks below says so.
                bool bIsDir = sPath.EndsWith(Path.DirectorySeparatorChar.ToString());

                  
                XmlDocument xDoc = new XmlDocument();

                try
                {
                    // The data XML is loaded once for each child. A missing or unreadable file is
                    // ignored by the empty catch, which keeps the separator-based guess.
                    xDoc.Load(oSettings._DalvoniaPaths.DataXMLPath);
                    sPath = Settings.XPathLiteral(sPath);

                    if (xDoc.HasChildNodes && ((xDoc.SelectSingleNode("Data/Item[@path=" + sPath +"]") != null)  || 
                        (xDoc.SelectSingleNode("Data/Item[@path='" + sPath + Path.DirectorySeparatorChar + "']")  != null )))
                    {

                        if (xDoc.SelectSingleNode("Data/Item[@path=" + sPath + "]") != null)
                        {
                            XmlNode node = xDoc.SelectSingleNode("Data/Item[@path=" + sPath + "]");
                            // A type of "0" means file, and any other value means folder.
                            if(node!=null)
                                bIsDir = (node.Attributes["type"].Value != "0");
                        }
                        else
                        {
                            bIsDir = (xDoc.SelectSingleNode("Data/Item[@path=" + sPath + Path.DirectorySeparatorChar + "]").Attributes["type"].Value != "0");
                        }
                    }
                }
                catch
                {
                }
                #region Creating Rule Item
				// With IntelligentAndOCR on, itemOCR children become OCR rules that are never cold
				// storage. With it off, every child becomes a non-OCR rule with LANG_NONE, even
				// one tagged itemOCR.
				if (Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
                {

					if (filterNode.Name == "itemCS")
						bIsColdStorage = true;

					// Directory.Exists uses the raw inner text, so a folder written without a
					// trailing separator still gets a folder rule when it exists at parse time.
					if (bIsDir || Directory.Exists(filterNode.InnerText)) //this will handle folders that do not end with "/"
					{
						rule = new SingleRuleItem(filterNode.InnerText, bExcludeRule, DalvoniaDataManager.DalvoniaData.Data_None, false,"",
												  RuleItem.RuleType.TypeFolder, bIsColdStorage && !isOCR, isOCR, lang);
						foreach (string ext in m_globallyExcludedExt)
						{
							rule.AddExcludedExtension(ext);
                        }

                        // OCR folder rules get the include extensions from the settings in
                        // addition to the global excludes.
                        if (isOCR)
                        {
						foreach (string ext in Settings.GetInstance()._OnlineSettings.OCRExtensions)
						{
							rule.AddIncludeExtension(ext);
                            }
						}
						m_rules.Add(rule);
					}
					else
					{
						// File rules get neither the global excludes nor the OCR extensions.
						rule = new SingleRuleItem(filterNode.InnerText, bExcludeRule, DalvoniaDataManager.DalvoniaData.Data_None, false, "",
												  RuleItem.RuleType.TypeFile, bIsColdStorage && !isOCR, isOCR, lang);
						m_rules.Add(rule);
					}
                }
                else
                {
                    if (filterNode.Name == "itemCS")
                        bIsColdStorage = true;

                    if (bIsDir || Directory.Exists(filterNode.InnerText)) //this will handle folders that do not end with "/"
                    {
                        Debug.Print("DataXMLGenerator.vAddCustomItemRules ==> Add Rule for Directory {0}", filterNode.InnerText);
                        rule = new SingleRuleItem(filterNode.InnerText, bExcludeRule, DalvoniaDataManager.DalvoniaData.Data_None,false,"",
                                                  RuleItem.RuleType.TypeFolder, bIsColdStorage,false, LanviTo.OCR.Languages.LanguagesEnum.LANG_NONE);
                        foreach (string ext in m_globallyExcludedExt)
                        {
                            rule.AddExcludedExtension(ext);
                        }
                        m_rules.Add(rule);
                    }
                    else
                    {
                        Debug.Print("DataXMLGenerator.vAddCustomItemRules ==> Add File Rule for {0}", filterNode.InnerText);
                        rule = new SingleRuleItem(filterNode.InnerText, bExcludeRule, DalvoniaDataManager.DalvoniaData.Data_None, false, "",
                                                  RuleItem.RuleType.TypeFile, bIsColdStorage,false, LanviTo.OCR.Languages.LanguagesEnum.LANG_NONE);
                        m_rules.Add(rule);
                    }
                }
                #endregion
            }
        }




        /// <summary>
        /// Looks for the OUTLOOK.EXE App Paths key in the current user's hive, in both the normal
        /// and the Wow6432Node location. It returns true when either key has a string default
        /// value.
        /// </summary>
        private bool IsOutlookInstalled()
        {
            #region WIN32

            if(ReadRegistery(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE", "") != null ||
                ReadRegistery(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE", "") != null)
			{
				return true;
			}
			else
			{
				return false;
			}

            #endregion
        }

        /// <summary>
        /// Copies each element into m_rules in order, and the cast in the foreach throws if an
        /// element is not a SingleRuleItem.
        /// </summary>
        private void AddMultiRules(ArrayList multiRules)
        {
            Debug.Print("DataXMLGenerator.AddMultiRules");

            foreach (SingleRuleItem singleRule in multiRules)
            {
                m_rules.Add(singleRule);
            }
        }

        /// <summary>
        /// Adds the rules for one smart-selection category, marked cold storage only when
        /// ColdStorage is true. Each path of each data object becomes a rule of undefined type that
        /// carries the object's mask as an include or exclude extension, every global exclude read
        /// so far, and the path's skip-watch flag. The rules are gathered first and then appended
        /// together through AddMultiRules.
        /// </summary>
        private void AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData DataType, bool ColdStorage = false)
        {
            ArrayList arlRulesForData = new ArrayList();
            RuleItem rule;
            DalvoniaDataManager dataManager = new DalvoniaDataManager();
            List<SmartSelectionData.ZDataObj> dataRecords = dataManager.GetDataObject(DataType, null);
            foreach (SmartSelectionData.ZDataObj dataObj in dataRecords)
            {
                foreach (SmartSelectionData.ZDataObj.ZPath zPath in dataObj.DataPaths)
                {
                    // Every rule here has false as its exclude flag, so an exclude mask only adds
                    // an excluded extension.
                    rule = new SingleRuleItem(zPath.stPath, false, DataType, zPath.IsLibrary, zPath.LibraryID, RuleItem.RuleType.TypeUndefined, ColdStorage);
                    if (dataObj.Mask.type == SmartSelectionData.ZDataObj.ZMask.MaskType.MaskType_Include)
                    {
                        rule.AddIncludeExtension(dataObj.Mask.stMask);
                    }
                    else
                    {
                        rule.AddExcludedExtension(dataObj.Mask.stMask);
                    }
                    foreach (string ext in m_globallyExcludedExt)
                    {
                       rule.AddExcludedExtension(ext);
                    }
                    
                    // bSkipWatch is only ever set to true here and is never cleared.
                    if(zPath.bIsSkipWatch)
                        rule.bSkipWatch = true;
                    arlRulesForData.Add(rule);
                }
            }
            AddMultiRules(arlRulesForData);
          
        }

        /// <summary>
        /// Opens Application under HKEY_CURRENT_USER and returns the named value as a string. The
        /// name is uppercased first, and an empty name reads the key's default value. A missing key
        /// gives null, and a value that is not a string makes the cast throw, which is caught and
        /// also gives null.
        /// </summary>
        private string ReadRegistery(string Application, string KeyName)
        {
            RegistryKey rk = Registry.CurrentUser;
            RegistryKey subKey = rk.OpenSubKey(Application);
            if (subKey == null)
            {
                return null;
            }

            try
            {
                return (string)subKey.GetValue(KeyName.ToUpper());
            }
            catch (Exception)
            {
                return null;
            }
        }


        #endregion
    }

    #endregion
}
