/*
 * Builds backup profiles from the smart selections definition file. XmlProfileDataSource finds a
 * data element by name or plugin name, takes its id and display name, and fills the profile's
 * masks and folder locations from DalvoniaDataManager.GetDataObject. Profile.Create goes through
 * the static s_DataSource, which has to be assigned before any call. Constructing an
 * XmlProfileDataSource also rebuilds a static map from alias names such as FOLDERID_Documents to
 * this machine's actual folder paths, and every instance shares that map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Dalvonia
{
    /// <summary>
    /// Holds one profile's identity plus its mask and location lists; within this class the lists
    /// are only appended to.
    /// </summary>
    internal class Profile
    {
        /// <summary>
        /// CreateProfile passes empty strings for vpath and rootpath.
        /// </summary>
        public Profile(int id, string name, string vpath, string sGUIName, string rootpath, string sPluginName)
        {
            m_id = id;
            m_name = name;
            m_vpath = vpath;
            m_GUIName = sGUIName;
            m_rootpath = rootpath;
            m_PluginName = sPluginName;
            m_masks = new List<string>(10);
            m_profileLocations = new List<string>(5);
        }

        public int m_id;
        /// <summary>
        /// Really unique name for the profile
        /// </summary>
        public string m_name;
        /// <summary>
        /// Name for Virtual
        /// </summary>
        public string m_vpath;
        /// <summary>
        /// Descriptive name for the profile
        /// </summary>
        public string m_GUIName;

        public string m_rootpath;
        /// <summary>
        /// Place holder for plugin name.
        /// </summary>
        public string m_PluginName;

        private List<string> m_masks;
        private List<string> m_profileLocations;

        /// <summary>
        /// Shared by every Profile. Create dereferences it without a check, so a null source makes
        /// Create throw a NullReferenceException.
        /// </summary>
        public static ProfileDataSource s_DataSource;

        public void AddMask(string mask)
        {
            m_masks.Add(mask);
        }

        public void AddLocation(string location)
        {
            m_profileLocations.Add(location);
        }

        /// <summary>
        /// Appends rather than replaces, so calling it once per data object accumulates masks,
        /// duplicates included. For example, "*.jpg; *.png,*.gif" adds three entries; a null string
        /// throws.
        /// </summary>
        public void SetMasksString(string sMasks)
        {
            // try to split by space, comma, or semi colon ;
            string[] sSplittedMasks = sMasks.Split(new char[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string sMask in sSplittedMasks)
            {
                m_masks.Add(sMask);
            }
        }

        /// <summary>
        /// Gets all the masks as single string seperated by comma ','
        /// </summary>
        /// <returns></returns>
        public string GetMasksString()
        {
            // Each mask gets a trailing comma and the last comma is cut off, so ["*.jpg", "*.png"]
            // gives "*.jpg,*.png" and an empty list gives "".
            StringBuilder sMasks = new StringBuilder();

            this.m_masks.ForEach(delegate(string mask)
            {
                sMasks.Append(mask).Append(",");
            });
            // remove last coma and return
            if (sMasks.Length > 0)
                sMasks.Remove(sMasks.Length - 1, 1);
            return sMasks.ToString();
        }

        public void QueryLocations(ref List<string> locations)
        {
            // Hands back the profile's own list rather than a copy, so the caller's variable then
            // refers to it and any change made through that variable alters the profile.
            locations = this.m_profileLocations;
        }

        public static Profile Create(string name, bool bUsePluginName)
        {
            // bUsePluginName chooses whether the name is matched against the pluginname attribute
            // or the name attribute.
            return s_DataSource.CreateProfile(name, bUsePluginName);
        }
    }

    /// <summary>
    /// Keeps Profile.Create independent of where profile definitions come from; subclasses supply
    /// CreateProfile.
    /// </summary>
    internal abstract class ProfileDataSource
    {
        protected System.Xml.XmlDocument m_policyXML;

        /// <summary>
        /// Create profile instance by name from the data source
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public abstract Profile CreateProfile(string name, bool bUsePluginName);
    }

    internal partial class XmlProfileDataSource : ProfileDataSource
    {
        private XmlDocument m_SmartSelectionsXML;
        /// <summary>
        /// Static and replaced wholesale by each constructor call, so the most recently built
        /// source decides the alias paths that every reader sees.
        /// </summary>
        public static Dictionary<string, string> m_mapLocAliasToActual;

        public XmlProfileDataSource(string smartSelectionsDefFile, XmlDocument xDocPolicy)
        {
            m_SmartSelectionsXML = new XmlDocument();
            // Load throws on a missing or malformed file, so the constructor fails before the
            // alias map is rebuilt.
            m_SmartSelectionsXML.Load(smartSelectionsDefFile);
            m_policyXML = xDocPolicy;
            InitLocationValues();
        }

        private void InitLocationValues()
        {
            m_mapLocAliasToActual = new Dictionary<string, string>(12);

            // During a system backup the map stays empty, so no alias resolves.
            if (Settings.GetInstance().IsSystemBackup())
                return;

            m_mapLocAliasToActual["FOLDERID_Documents"] = Platforms.Platform.GetSpecialFolderPath(System.Environment.SpecialFolder.Personal);
            m_mapLocAliasToActual["FOLDERID_Desktop"] = Platforms.Platform.GetSpecialFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
            m_mapLocAliasToActual["FOLDERID_Pictures"] = Platforms.Platform.GetSpecialFolderPath(System.Environment.SpecialFolder.MyPictures);
            m_mapLocAliasToActual["FOLDERID_Music"] = Platforms.Platform.GetSpecialFolderPath(System.Environment.SpecialFolder.MyMusic);

            try
            {
                m_mapLocAliasToActual["FOLDERID_Downloads"] = Path.Combine(Directory.GetParent(Platforms.Platform.GetSpecialFolderPath(System.Environment.SpecialFolder.Personal)).FullName, "Downloads");
            }
            catch (Exception)
            {
                m_mapLocAliasToActual["FOLDERID_Downloads"] = string.Empty;
            }

            // The empty default is kept when the lookup throws, so the Videos key is still
            // present.
            string sVideosPath = string.Empty;
            try
            {
                sVideosPath = Platforms.SmartSelectionData.GetFolderPathById(14); // CSIDL_MYVIDEO
            }
            catch (Exception)
            {
            }
            m_mapLocAliasToActual["FOLDERID_Videos"] = sVideosPath;

            // Unlike the Downloads and Videos entries, the lookups from here on are not guarded,
            // so a failure in any of them escapes the constructor.
            m_mapLocAliasToActual["FOLDERID_RoamingAppData"] = Platforms.Platform.GetSpecialFolderPath(System.Environment.SpecialFolder.ApplicationData);
            // The public folders and ProgramData pass through Platforms.Platform.AppendBS, while
            // the per-user entries above are stored exactly as returned.
            m_mapLocAliasToActual["FOLDERID_PublicPictures"] = Platforms.Platform.AppendBS(Platforms.SmartSelectionData.GetFolderPathById(54)); // CSIDL_COMMON_PICTURES
            m_mapLocAliasToActual["FOLDERID_USERPROFILE"] = Platforms.Platform.GetSpecialFolderPath(System.Environment.SpecialFolder.UserProfile);
            m_mapLocAliasToActual["FOLDERID_PublicMusic"] = Platforms.Platform.AppendBS(Platforms.SmartSelectionData.GetFolderPathById(53)); // CSIDL_COMMON_MUSIC
            m_mapLocAliasToActual["FOLDERID_PublicVideos"] = Platforms.Platform.AppendBS(Platforms.SmartSelectionData.GetFolderPathById(55)); // CSIDL_COMMON_VIDEO
            m_mapLocAliasToActual["FOLDERID_ProgramData"] = Platforms.Platform.AppendBS(Platforms.Platform.GetSpecialFolderPath(System.Environment.SpecialFolder.CommonApplicationData));
        }
        
        private string AddBS(string stPath)
        {
            if (string.IsNullOrEmpty(stPath))
                return stPath;
            
            string tmp = stPath;

            tmp = tmp.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

            if (!tmp.EndsWith(Path.DirectorySeparatorChar.ToString()))
                tmp = tmp + Path.DirectorySeparatorChar;

            return tmp;
        }

        /// <summary>
        /// Returns null on any failure: no matching element, a non-numeric sid, a missing item or
        /// name element, or a name that is not a DalvoniaData member. When bUsePluginName is true,
        /// that same string still has to parse as a DalvoniaData member name.
        /// </summary>
        public override Profile CreateProfile(string sProfileUniqueName, bool bUsePluginName)
        {
         
            string sQuery = string.Empty;

            if (bUsePluginName)
                sQuery = "/smartdata/data[@pluginname='";
            else
                sQuery = "/smartdata/data[@name='";

            sQuery += Settings.XPathLiteral(sProfileUniqueName);
            sQuery += "']";

            try
            {
                // If several data elements share the attribute value, only the first match is
                // used.
                XmlElement eProfile = (XmlElement)m_SmartSelectionsXML.SelectSingleNode(sQuery);
                // get the id of the profile
                string sProfileID = eProfile.GetAttribute("sid");
                int id = int.Parse(sProfileID);
                // get the GUI name of the profile
                XmlElement eProfileItem = (XmlElement)eProfile.GetElementsByTagName("item")[0];

                // The GUI name is the text of the first name element under the first item element.
                string sGUIName = eProfileItem.GetElementsByTagName("name")[0].InnerText;
                string sPluginName = eProfile.GetAttribute("pluginname");
                Profile profile = new Profile(id, sProfileUniqueName, "", sGUIName, "", sPluginName);

                // Built without a policy document, so the policy flag it passes to
                // SmartSelectionData is never true.
                DalvoniaDataManager zoolzdatamanager = new DalvoniaDataManager();
                // Enum.Parse requires the unique name to be a DalvoniaData member name such as
                // "Data_Photos"; any other name throws and the method returns null.
                List<Platforms.SmartSelectionData.ZDataObj> zDataObjs = zoolzdatamanager.GetDataObject((DalvoniaDataManager.DalvoniaData)Enum.Parse(typeof(DalvoniaDataManager.DalvoniaData), sProfileUniqueName));
                // now add masks amd locations into the profile
                foreach (Platforms.SmartSelectionData.ZDataObj dataobj in zDataObjs)
                {
                    profile.SetMasksString(dataobj.Mask.stMask);
                    foreach (Platforms.SmartSelectionData.ZDataObj.ZPath locObj in dataobj.DataPaths)
                    {
                        profile.AddLocation(locObj.stPath);
                    }
                }
                return profile;
            }
            catch (Exception)
            {

            }
            return null;
        }        
    }
}
