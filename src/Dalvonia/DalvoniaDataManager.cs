/*
 * Maps a DalvoniaData category to a list of smart-selection data objects by delegating to
 * Platforms.SmartSelectionData. Most categories also receive the held policy document, a policy
 * flag and the editable smart selections XML path, which is an empty string when that file does
 * not exist. The policy flag is true only when a policy document is held and the stored machine
 * info reports IsHasPolicy as 1. The nested enum carries the category bits plus alias names that
 * share those bits. ColdStorageDataObject groups data objects with a category, name and path.
 */
using System;
using System.Collections.Generic;
using Platforms;
using System.Xml;
using System.IO;


namespace Dalvonia
{
    public class DalvoniaDataManager
    {

        /// <summary>
        /// Keeps the given document for IsWebPolicy and the policy-aware SmartSelectionData calls;
        /// passing null behaves like the parameterless constructor.
        /// </summary>
        public DalvoniaDataManager(XmlDocument Policy)
        {
            _SPolicy = Policy;
        }

        /// <summary>
        /// Leaves _SPolicy null, so IsWebPolicy cannot return true until SetPolicy supplies a
        /// document.
        /// </summary>
        public DalvoniaDataManager()
        {
        }

        private XmlDocument _SPolicy = null;



        /// <summary>
        /// Gets or sets the policy for the web policy user
        /// </summary>
        /// <param name="sPolicy"></param>
        public void SetPolicy(XmlDocument sPolicy)
        {
            // Replaces the held policy; it applies to every later GetDataObject call on this
            // instance.
            _SPolicy = sPolicy;
        }



        /// <summary>
        /// The values are bits so categories can be combined, but GetDataObject switches on exact
        /// values. A combination such as Data_Photos | Data_Videos (0x18) matches no case and
        /// yields an empty list.
        /// </summary>
        [FlagsAttribute]
        public enum DalvoniaData
        {
            Data_None = 0,
            Data_Desktop = 0x1,
            Data_Documents = 0x2,
            Data_Email = 0x4,
            Data_Photos = 0x8,
            Data_Videos = 0x10,
            Data_Music = 0x20,
            Data_Office = 0x40,
            Data_Bookmarks = 0x80,
            Data_Financial = 0x100,
            Data_iPhone = 0x200,
            Data_Misc = 0x400,
            Data_Books = 0x800,
            Data_FilesFolders = 0x1000,
            Data_OCR = 0x2000,
            // Names DataSelectionScanerManager uses for the same categories; the CSS names are the
            // cold-storage smart selections of each category (same bits).
            None = Data_None,
            Desktop = Data_Desktop,
            Documents = Data_Documents,
            Email = Data_Email,
            Pictures = Data_Photos,
            Videos = Data_Videos,
            Music = Data_Music,
            Office = Data_Office,
            Bookmarks = Data_Bookmarks,
            Financial = Data_Financial,
            Books = Data_Books,
            /// <summary>
            /// ColdStorage is the only alias with a bit of its own (0x4000). Every other alias
            /// equals a Data_ value, so Pictures and CSSPictures both reach the Data_Photos case in
            /// GetDataObject.
            /// </summary>
            ColdStorage = 0x4000,
            CSSDesktop = Data_Desktop,
            CSSDocuments = Data_Documents,
            CSSEmail = Data_Email,
            CSSPictures = Data_Photos,
            CSSVideos = Data_Videos,
            CSSMusic = Data_Music,
            CSSOffice = Data_Office,
            CSSBookmarks = Data_Bookmarks,
            CSSFinancial = Data_Financial,
            CSSiPhone = Data_iPhone,
            CSSMisc = Data_Misc,
            CSSBooks = Data_Books
        }


        /// <summary>
        /// Groups the data objects of one category under a name and path; the constructor creates
        /// the list empty so callers can add to it directly.
        /// </summary>
        public class ColdStorageDataObject
        {
            public List<Platforms.SmartSelectionData.ZDataObj> dataObj;

            public DalvoniaDataManager.DalvoniaData dataType;

            public string Name { get; set; }
            public string Path { get; set; }

            public ColdStorageDataObject()
            {
                dataObj = new List<SmartSelectionData.ZDataObj>();
            }
        }

        /// <summary>
        /// Gets the smart selection data objects (paths and masks) for the given data type,
        /// using the editable smart selections xml and the policy when present.
        /// </summary>
        /// <param name="DataType"></param>
        /// <param name="sForceMask"></param>
        /// <returns></returns>
        public List<SmartSelectionData.ZDataObj> GetDataObject(DalvoniaData DataType, string sForceMask = null)
        {
            // Starts as an empty list, so values without a case (Data_None, Data_OCR, ColdStorage
            // or combined flags) return an empty list rather than null.
            List<Platforms.SmartSelectionData.ZDataObj> ls = new List<Platforms.SmartSelectionData.ZDataObj>();
            // Only the policy-aware cases use this; an empty string means the editable smart
            // selections file is absent.
            string sPath = getSmartSelectionXmlPath();
            switch (DataType)
            {
                // Desktop, documents, email and bookmarks come from fixed platform lookups that
                // take neither the policy nor the xml path.
                case DalvoniaData.Data_Desktop:
                    ls = Platforms.SmartSelectionData.GetDesktopData();
                    break;
                case DalvoniaData.Data_Documents:
                    ls = Platforms.SmartSelectionData.GetDocumentsData();
                    break;
                case DalvoniaData.Data_Email:
                    ls = Platforms.SmartSelectionData.GetEmailData();
                    break;
                // IsWebPolicy reads the machine info file each time it is called, so these
                // branches throw when that file cannot be loaded; sForceMask is passed through
                // unchanged.
                case DalvoniaData.Data_Photos:
                    ls = Platforms.SmartSelectionData.GetPhotosData(IsWebPolicy(), _SPolicy, sPath, sForceMask);
                    break;
                case DalvoniaData.Data_Videos:
                    ls = Platforms.SmartSelectionData.GetVideosData(IsWebPolicy(), _SPolicy, sPath, sForceMask);
                    break;
                case DalvoniaData.Data_Music:
                    ls = Platforms.SmartSelectionData.GetMusicData(IsWebPolicy(), _SPolicy, sPath, sForceMask);
                    break;
                case DalvoniaData.Data_Office:
                    ls = Platforms.SmartSelectionData.GetOfficeData(IsWebPolicy(), _SPolicy, sPath, sForceMask);
                    break;
                case DalvoniaData.Data_Bookmarks:
                    ls = Platforms.SmartSelectionData.GetBookmarksData();
                    break;
                case DalvoniaData.Data_Financial:
                    ls = Platforms.SmartSelectionData.GetFinancialData(IsWebPolicy(), _SPolicy, sPath, sForceMask);
                    break;
                // The iPhone lookup gets the policy and path, but neither the policy flag nor the
                // forced mask.
                case DalvoniaData.Data_iPhone:
                    ls = Platforms.SmartSelectionData.GetiPhoneData(_SPolicy, sPath);
                    break;
                case DalvoniaData.Data_Misc:
                    ls = Platforms.SmartSelectionData.GetMiscData(IsWebPolicy(), _SPolicy, sPath, sForceMask);
                    break;
                case DalvoniaData.Data_Books:
                    ls = Platforms.SmartSelectionData.GetBooksData(IsWebPolicy(), _SPolicy, sPath, sForceMask);
                    break;
                // Files and folders take only the forced mask.
                case DalvoniaData.Data_FilesFolders:
                    ls = Platforms.SmartSelectionData.GetFilesFoldersData(sForceMask);
                    break;
            }

            return ls;
        }


        /// <summary>
        /// IshasPolicy is evaluated first, so the machine info file is read, and its load failures
        /// are thrown, on every call even when _SPolicy is null.
        /// </summary>
        private bool IsWebPolicy()
        {
            if (IshasPolicy() && _SPolicy != null)
            {
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Prefers the machine info file and reads the temporary credentials file only when the
        /// machine info file does not exist. Both are loaded through Settings.LoadSecureFile with
        /// _MK while holding Settings._machineInfoLock, and an empty result from either throws.
        /// </summary>
        private bool IshasPolicy()
        {
            XmlDocument xDocMachineInfo = new XmlDocument();
            Settings _settings = Settings.GetInstance();

            if (System.IO.File.Exists(_settings._DalvoniaPaths.MachineInfoPath))
            {
                string sMachineInfo = string.Empty;
                lock (Settings._machineInfoLock)
                {
                    Settings.LoadSecureFile(_settings._DalvoniaPaths.MachineInfoPath, _settings._MK, ref sMachineInfo);
                }
                if (string.IsNullOrEmpty(sMachineInfo))
                {
                    throw new Exception("Failed to load temp credential file");
                }
                xDocMachineInfo.LoadXml(sMachineInfo);
            }
            else
            {
                string sMachineInfo = string.Empty;
                lock (Settings._machineInfoLock)
                {
                    Settings.LoadSecureFile(_settings._DalvoniaPaths.TempCredentialsPath, _settings._MK, ref sMachineInfo);
                }
                if (string.IsNullOrEmpty(sMachineInfo))
                {
                    throw new Exception("Failed to load temp credential file");
                }
                xDocMachineInfo.LoadXml(sMachineInfo);
            }
            // Only the exact text "1" counts as having a policy; "0", "true" or text with
            // surrounding whitespace all give false.
            XmlNode xNodeHasPolicy = xDocMachineInfo.SelectSingleNode("MachineInfo/IsHasPolicy");

            return xNodeHasPolicy.InnerText == "1" ? true : false;
        }

        public string getSmartSelectionXmlPath()
        {
            Settings _Settings = Settings.GetInstance();
            string sSmartSelectionXmlPath = _Settings._DalvoniaPaths.Editable_SmartSelectionXMLPath;
            // A missing file yields an empty string instead of the path, and the
            // SmartSelectionData calls receive that as sPath.
            if (!File.Exists(sSmartSelectionXmlPath))
            {
                return string.Empty;
            }
            return sSmartSelectionXmlPath;
        }
    }
}
