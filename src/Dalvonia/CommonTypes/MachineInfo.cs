/*
 * Holds one machine's account, identity and credential values and moves them to and from a secure
 * XML file whose root element is MachineInfo. The constructor takes the file paths from the
 * Settings singleton and, when onlinesetup.xml loads, takes the email and password from it.
 * bloadMachineInfoFromDisk fills the fields from the machine info file, or from the temp
 * credentials file if the machine info file is absent. vSaveMachineInfo writes every field back to
 * the machine info file, and vSaveEncryptionPassword rewrites one node in whichever of the two
 * files exists. All disk access goes through Settings.LoadSecureFile or SaveSecureFile with
 * oSettings._MK, inside a lock on Settings._machineInfoLock.
 */
using System;

namespace Dalvonia.CommonTypes
{
    public class MachineInfo
    {
        /// <summary>
        /// Each member has an explicit int value, so the numbers stay fixed if members are
        /// reordered.
        /// </summary>
        public enum ComputerType : int
        {
            Desktop = 0,
            Laptop = 1,
            Vault = 2,
            Mobile = 3,
            Services = 4
        }

        /// <summary>
        /// Each value is pinned to an int, and the numbering runs from 0 to 11 without gaps.
        /// </summary>
        public enum MachineStatus : int
        {
            Active = 0,
            Suspend = 1,
            Archive = 2,
            PendingActivate = 3,
            PendingDelete = 4,
            Deleted = 5,
            InstantVault = 6,
            ColdVault = 7,
            DropBox = 8,
            Box = 9,
            Facebook = 10,
            GCloud = 11,
        }

        /// <summary>
        /// Each member is its own bit, so several can be combined; for example IsServer | IsMac
        /// gives 0x0040 | 0x0100 = 0x0140, and HasFlag(IsMac) on that value is true.
        /// </summary>
        [Flags]
        public enum FlagsNumbers : int
        {
            None = 0,
            AllowCustomEncryption = 0x0001,
            IsCustomEncryption = 0x0002,
            IsSoftwarePolicy = 0x0004,
            IsPolicyUpdated = 0x0008,
            IsAccountUpdated = 0x0010,
            IsEnableStreaming = 0x0020,
            IsServer = 0x0040,
            IsHasDeleted = 0x0080,
            IsMac = 0x0100,
            HasMissingFiles = 0x0200,
            IsRemoteRestore = 0x0400,
            IsUploadServer = 0x800,
            IsAndroidDevice = 0x1000,
            IsiPhoneDevice = 0x2000
        }


        /// <summary>
        /// Target of vSaveMachineInfo and the first source tried by bloadMachineInfoFromDisk; it is
        /// set once in the constructor from MachineInfoPath.
        /// </summary>
        private String sMachineInfoDiskFileName;

        /// <summary>
        /// The shared Settings instance; its paths and _MK are used by every load and save.
        /// </summary>
        private Settings oSettings;


        /// <summary>
        /// Any exception is only printed, which skips the rest of the assignments, so
        /// SystemAccount, MachineName or IsPasswordPreHashed can stay unset.
        /// </summary>
        public MachineInfo()
        {
            try
            {
                oSettings = Settings.GetInstance();
                this.sMachineInfoDiskFileName = oSettings._DalvoniaPaths.MachineInfoPath;
                var folder = oSettings._DalvoniaPaths.RootDirectory;
                var _sep = System.IO.Path.DirectorySeparatorChar;
                // The file is looked for directly under RootDirectory; the path is built by
                // joining the folder and file name with the platform separator.
                if (System.IO.File.Exists(folder + _sep + "onlinesetup.xml"))
                {
                    // Email and Password are read only when the online setup file loads; otherwise
                    // AccountEmail and AccountPassWord keep their default null.
                    if (oSettings.LoadOnlineSetupXML())
                    {
                        sAccountEmail = (oSettings.GetValue("Email", Settings.SettingsType.OnlineSetup).ToString());
                        sAccountPassWord = (oSettings.GetValue("Password", Settings.SettingsType.OnlineSetup).ToString());
                        bIsOnlineSetupLoaded = true;
                    }
                    else
                    {
                        bIsOnlineSetupLoaded = false;
                    }
                }
                else
                {
                    bIsOnlineSetupLoaded = false;
                }
                // These defaults can later be replaced by the SystemAccount and MachineName values
                // read in bloadMachineInfoFromDisk.
                sSystemAccount = System.Environment.UserName;
                sMachineName = System.Environment.MachineName;

                IsPasswordPreHashed = false;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.Print("MachineInfo() Exception: " + ex.Message);
            }
        }


        /// <summary>
        /// bIsOnlineSetupLoaded records the constructor's result; bIsAuthenticationGUIDzCreated is
        /// set to true only by vGenerateAuthenticationGUIDz.
        /// </summary>
        public bool bIsOnlineSetupLoaded, bIsAuthenticationGUIDzCreated;

        private string sAccountPassWord, sFullName;

        public string AccountPassWord
        {
            get { return sAccountPassWord; }
            set { sAccountPassWord = value; }
        }

        public string FullName
        {
            get
            {
                return sFullName;
            }
            set
            {
                sFullName = value;
            }
        }

        private FlagsNumbers _flags;

        /// <summary>
        /// Stored as given; nothing in this class reads or saves these flags to disk.
        /// </summary>
        public FlagsNumbers Flags
        {
            get { return _flags; }
            set { _flags = value; }
        }

        private string sAccountEmail;

        public string AccountEmail
        {
            get { return sAccountEmail; }
            set { sAccountEmail = value; }
        }

        private string _activationCode;

        public string ActivationCode
        {
            get { return _activationCode; }
            set { _activationCode = value; }
        }

        private string sMachineGUID;

        public string MachineGUID
        {
            get { return sMachineGUID; }
            set { sMachineGUID = value; }
        }


        private string sEncryptionPassWord;

        public string EncryptionPassWord
        {
            get { return sEncryptionPassWord; }
            set { sEncryptionPassWord = value; }
        }


        private bool bIsCustomEncryption;

        public bool IsCustomEncryption
        {
            get { return bIsCustomEncryption; }
            set { bIsCustomEncryption = value; }
        }

        private bool _bIsHasPolicy;

        public bool bIsHasPolicy
        {
            get { return _bIsHasPolicy; }
            set { _bIsHasPolicy = value; }
        }

        /// <summary>
        /// Filled from the State node on load; vSaveMachineInfo does not write this value and
        /// writes Active in its place.
        /// </summary>
        Settings.ActivationState _ActState;

        public Settings.ActivationState ActState
        {
            get { return _ActState; }
            set { _ActState = value; }
        }


        private bool _IsBackupPaused;
        public bool IsBackupPaused
        {
            get { return _IsBackupPaused; }
            set { _IsBackupPaused = value; }
        }

        /// <summary>
        /// Flag to know from where is comming the stored hashed encrypted password
        /// in case it comming from the buildin credentials (temp.cred file) have to be hashed first so that to be used also to authenticate to the master or(online server)
        /// otherwise, means if it comming from machineinfo.cred (stored at the last end up of the backup has to be pushed exactly without hashing)
        /// </summary>
        public bool IsPasswordPreHashed { get; set; }

        /// <summary>
        /// this is the account per the machie name
        /// </summary>
        String sSystemAccount;
        public string SystemAccount
        {
            get
            {
                return sSystemAccount;
            }
            set
            {
                sSystemAccount = value;
            }
        }

        /// <summary>
        /// the machine logon names (computer name) used over the local network
        /// </summary>
        String sMachineName;
        public string MachineName
        {
            get
            {
                return sMachineName;
            }
            set
            {
                sMachineName = value;
            }
        }
        /// <summary>
        /// Builds a new identity in memory only; vSaveMachineInfo must be called afterwards to
        /// write it to disk.
        /// </summary>
        public void vGenerateAuthenticationGUIDz()
        {
            System.Diagnostics.Debug.Print("MachineInfo.vGenerateAuthenticationGUIDz Generate new MachineGUID.");
            System.Diagnostics.Debug.Print("MachineInfo.vGenerateAuthenticationGUIDz: CallStack\n{0}", System.Environment.StackTrace);
            // NewGuid().ToString() gives 36 characters in 8-4-4-4-12 form; removing the 4 hyphens
            // leaves 32 hex digits, which are then uppercased.
            sMachineGUID = System.Guid.NewGuid().ToString().Replace("-", "").ToUpper();
            // Clears any earlier encryption password and marks the machine as using custom
            // encryption.
            sEncryptionPassWord = "";
            bIsCustomEncryption = true;
            sSystemAccount = System.Environment.UserName;
            bIsAuthenticationGUIDzCreated = true;
            System.Diagnostics.Debug.Print("MachineInfo.vGenerateAuthenticationGUIDz Function Left.");
        }

        /// <summary>
        /// Changes only the EncryptionPassWord node of the stored file and leaves every other saved
        /// value as it is.
        /// </summary>
        public void vSaveEncryptionPassword(string password)
        {
            lock (Settings._machineInfoLock)
            {
                try
                {
                    System.Xml.XmlDocument oMXMloct = new System.Xml.XmlDocument();
                    string xmlData = string.Empty;
                    // Writes to the machine info file if it exists, otherwise to the temp
                    // credentials file, so the value goes back to the same file the data was read
                    // from.
                    var filePath = System.IO.File.Exists(oSettings._DalvoniaPaths.MachineInfoPath) ? oSettings._DalvoniaPaths.MachineInfoPath : oSettings._DalvoniaPaths.TempCredentialsPath;
                    lock (Settings._machineInfoLock)
                    {
                        Settings.LoadSecureFile(filePath, oSettings._MK, ref xmlData);
                    }
                    // An empty result counts as a failed load; the exception goes to the catch
                    // below and is rethrown to the caller.
                    if (string.IsNullOrEmpty(xmlData))
                    {
                        throw new Exception("Failed to load temp credential file");
                    }
                    oMXMloct.LoadXml(xmlData);
                    // If the node is missing, SelectSingleNode returns null, so the assignment on
                    // the next line throws and the exception is rethrown.
                    var oEncPassNode = oMXMloct.SelectSingleNode("MachineInfo/EncryptionPassWord");
                    oEncPassNode.InnerText = password;
                    // Saves the whole document back to the same path, under the same key it was
                    // loaded with.
                    Settings.SaveSecureFile(filePath, oSettings._MK, oMXMloct.InnerXml);
                }
                catch (Exception ex)
                {
                    // Unlike vSaveMachineInfo, this method rethrows, so callers see the failure.
                    System.Diagnostics.Debug.Print("vSaveEncryptionPassword Exception: " + ex.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// save machine info to the secure machine info file
        /// </summary>
        public void vSaveMachineInfo()
        {
            // Builds a new document from the in-memory fields instead of editing the existing
            // file, so any node not written here is lost from the file.
            lock (Settings._machineInfoLock)
            {
                try
                {
                    System.Xml.XmlDocument oMXMloct = new System.Xml.XmlDocument();
                    System.Xml.XmlNode oMXMxmlNode = oMXMloct.CreateNode(System.Xml.XmlNodeType.XmlDeclaration, "", "");
                    oMXMloct.AppendChild(oMXMxmlNode);

                    System.Xml.XmlElement oMXMxmlElem = oMXMloct.CreateElement("MachineInfo");
                    oMXMloct.AppendChild(oMXMxmlElem);

                    // craete <IsBackupPaused>
                    System.Xml.XmlElement oMXxmlBackupPausedElem = oMXMloct.CreateElement("IsBackupPaused");
                    // Booleans are stored as "1" or "0"; the loader turns any nonzero integer back
                    // into true.
                    oMXxmlBackupPausedElem.InnerText = Convert.ToInt32(IsBackupPaused).ToString();
                    oMXMxmlElem.AppendChild(oMXxmlBackupPausedElem);

                    // craete <IsHasPolicy>
                    System.Xml.XmlElement oMXxmlHasPolicy = oMXMloct.CreateElement("IsHasPolicy");
                    oMXxmlHasPolicy.InnerText = Convert.ToInt32(bIsHasPolicy).ToString();
                    System.Diagnostics.Debug.Print("vSaveMachineInfo : Has Policy to be saved as {0}..", bIsHasPolicy);
                    oMXMxmlElem.AppendChild(oMXxmlHasPolicy);


                    // The State node always holds the int value of Active, whatever ActState
                    // currently holds.
                    System.Xml.XmlElement oMXxmlStateElem = oMXMloct.CreateElement("State");
                    // always will be active state all the time, so no need to save the state in the machine file creation
                    oMXxmlStateElem.InnerText = Convert.ToInt32(Settings.ActivationState.Active).ToString();
                    oMXMxmlElem.AppendChild(oMXxmlStateElem);

                    // craete <MchiceGUID>
                    System.Xml.XmlElement oMXxmlMachGUIDElem = oMXMloct.CreateElement("MachineGUID");
                    oMXxmlMachGUIDElem.InnerText = MachineGUID;
                    oMXMxmlElem.AppendChild(oMXxmlMachGUIDElem);


                    System.Xml.XmlElement oMXxmlEncPassElem = oMXMloct.CreateElement("EncryptionPassWord");
                    oMXxmlEncPassElem.InnerText = EncryptionPassWord;
                    oMXMxmlElem.AppendChild(oMXxmlEncPassElem);


                    System.Xml.XmlElement oMXxmlAccPassElem = oMXMloct.CreateElement("AccountPassWord");
                    oMXxmlAccPassElem.InnerText = AccountPassWord;
                    oMXMxmlElem.AppendChild(oMXxmlAccPassElem);


                    System.Xml.XmlElement oMXxmlEmailAlem = oMXMloct.CreateElement("AccountEmail");
                    oMXxmlEmailAlem.InnerText = AccountEmail;
                    oMXMxmlElem.AppendChild(oMXxmlEmailAlem);

                    System.Xml.XmlElement oMXxmlsys = oMXMloct.CreateElement("SystemAccount");
                    oMXxmlsys.InnerText = sSystemAccount;
                    oMXMxmlElem.AppendChild(oMXxmlsys);


                    System.Xml.XmlElement oMXxmlmac = oMXMloct.CreateElement("MachineName");
                    oMXxmlmac.InnerText = MachineName;
                    oMXMxmlElem.AppendChild(oMXxmlmac);

                    System.Xml.XmlElement oMXxmlFullName = oMXMloct.CreateElement("FullName");
                    oMXxmlFullName.InnerText = FullName;
                    oMXMxmlElem.AppendChild(oMXxmlFullName);


                    System.Xml.XmlElement oMXxmlPasswordHashed = oMXMloct.CreateElement("IsPasswordHashed");
                    // Written as "1" or "0"; on load, only the exact text "1" gives true.
                    oMXxmlPasswordHashed.InnerText = (IsPasswordPreHashed == true) ? "1" : "0";
                    oMXMxmlElem.AppendChild(oMXxmlPasswordHashed);

                    // create activation code

                    try
                    {
                        // Any failure while adding this element is ignored, and the file is saved
                        // without an ActivationCode node; the loader treats that node as optional.
                        System.Xml.XmlElement oMXxmlAct = oMXMloct.CreateElement("ActivationCode");
                        oMXxmlAct.InnerText = _activationCode;
                        oMXMxmlElem.AppendChild(oMXxmlAct);
                    }
                    catch (Exception ex)
                    {
                    }
                    System.Diagnostics.Debug.Print("Now Will Save MachineInfo : {0}", sMachineInfoDiskFileName);
                    // Always writes to the machine info path, even when the data was first loaded
                    // from the temp credentials file; after this save, later loads read the
                    // machine info file.
                    Settings.SaveSecureFile(sMachineInfoDiskFileName, oSettings._MK, oMXMloct.InnerXml);

                }
                catch (Exception ex)
                {
                    // Errors are only printed and not returned or rethrown, so the caller cannot
                    // tell whether the save happened.
                    System.Diagnostics.Debug.Print("--- Exception while Saving Machine Info --> : {0}", ex);
                }
            }
        }

        /// <summary>
        /// load and set the class member variables from the machine info file, or from the temp credentials file when it doesn't exist
        /// </summary>
        /// <returns></returns>
        public bool bloadMachineInfoFromDisk()
        {
            try
            {
                System.Xml.XmlDocument oMXMLIact = new System.Xml.XmlDocument();

                System.Diagnostics.Debug.Print("bloadMachineInfoFromDisk ==> test whether Machine info file name <{0}> exists...", sMachineInfoDiskFileName);
                // The machine info file takes priority; the temp credentials file is read only
                // when it does not exist.
                if (System.IO.File.Exists(sMachineInfoDiskFileName))
                {

                    try
                    {
                        string xmlData = string.Empty;
                        lock (Settings._machineInfoLock)
                        {
                            // A failed or empty load here is caught just below, which leaves the
                            // document empty; the later reads of required nodes then throw and the
                            // method returns false.
                            Settings.LoadSecureFile(this.sMachineInfoDiskFileName, oSettings._MK, ref xmlData);
                        }
                        if (string.IsNullOrEmpty(xmlData))
                        {
                            throw new Exception("Failed to load main credential file");
                        }
                        oMXMLIact.LoadXml(xmlData);
                    }
                    catch (Exception ex)
                    {
                        // Only prints the error; the method carries on with an empty document.
                        System.Diagnostics.Debug.Print("GetUserFlags:: LoadMachineInfoFromDisk :: 1    EXCEPTUION " + ex.Message);
                    }
                }
                else
                {
                    // Unlike the branch above, a failure here goes straight to the outer catch,
                    // and the method returns false.
                    string xmlData = string.Empty;
                    lock (Settings._machineInfoLock)
                    {
                        Settings.LoadSecureFile(this.oSettings._DalvoniaPaths.TempCredentialsPath, oSettings._MK, ref xmlData);
                    }
                    if (string.IsNullOrEmpty(xmlData))
                    {
                        throw new Exception("Failed to load temp credential file");
                    }
                    oMXMLIact.LoadXml(xmlData);
                }

                try
                {
                    // A missing or non-numeric State node falls back to Active instead of failing
                    // the load.
                    ActState = (Settings.ActivationState)Convert.ToInt32(oMXMLIact.SelectSingleNode("MachineInfo/State").InnerText);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.Print("bLoadMachineInfoFromDisk  4 . Exception : " + ex.Message);
                    ActState = Settings.ActivationState.Active;
                }

                // IsHasPolicy and IsBackupPaused are required: a missing node gives a null
                // reference, and non-numeric text gives a format error, and either makes the
                // method return false. "0" gives false, and any other integer such as "2" gives
                // true.
                this.bIsHasPolicy = (Convert.ToInt32(oMXMLIact.SelectSingleNode("MachineInfo/IsHasPolicy").InnerText) == 0) ? false : true;
                System.Diagnostics.Debug.Print("bLoadMachineInfoFromDisk :  Has Policy read as {0} ", bIsHasPolicy);
                this.IsBackupPaused = (Convert.ToInt32(oMXMLIact.SelectSingleNode("MachineInfo/IsBackupPaused").InnerText) == 0) ? false : true;

                // These six nodes are also required; if any is missing, the load stops at that
                // point with earlier fields already overwritten, and the method returns false.
                sMachineGUID = oMXMLIact.SelectSingleNode("MachineInfo/MachineGUID").InnerText;
                sEncryptionPassWord = oMXMLIact.SelectSingleNode("MachineInfo/EncryptionPassWord").InnerText;
                sAccountPassWord = oMXMLIact.SelectSingleNode("MachineInfo/AccountPassWord").InnerText;
                sAccountEmail = oMXMLIact.SelectSingleNode("MachineInfo/AccountEmail").InnerText;
                sSystemAccount = oMXMLIact.SelectSingleNode("MachineInfo/SystemAccount").InnerText;
                sMachineName = oMXMLIact.SelectSingleNode("MachineInfo/MachineName").InnerText;

                // ActivationCode, IsPasswordHashed and FullName are optional; when a node is
                // absent, the current value of that field is kept.
                try
                {
                    System.Xml.XmlNode oAct = oMXMLIact.SelectSingleNode("MachineInfo/ActivationCode");
                    if (oAct != null)
                        _activationCode = oAct.InnerText;
                }
                catch (Exception ex)
                {
                }
                try
                {
                    // Only the exact text "1" sets true; "0", "true" or any other text sets false.
                    System.Xml.XmlNode oPassHash = oMXMLIact.SelectSingleNode("MachineInfo/IsPasswordHashed");
                    if (oPassHash != null)
                        this.IsPasswordPreHashed = (oPassHash.InnerText == "1");
                }
                catch (Exception ex)
                {
                    IsPasswordPreHashed = false;
                }
                try
                {
                    // get full name
                    System.Xml.XmlNode name = oMXMLIact.SelectSingleNode("MachineInfo/FullName");
                    if (name != null)
                        sFullName = name.InnerText;
                }
                catch { }
                // A true result means all required nodes were read; it does not say which of the
                // two files they came from.
                return true;
            }
            catch (Exception ex)
            {
                // Any failure comes back as false, and fields read before the error keep their new
                // values.
                System.Diagnostics.Debug.Print("bloadMachineInfoFromDisk Exception: " + ex.Message);
                return false;
            }
        }
    }
}
