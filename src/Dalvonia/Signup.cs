/*
 * Sends a SignupAndActivate request to the online service through the inherited oBririRo object
 * and relays the result or error through this handler's events. vSendOnlineHandlerRequest
 * subscribes to oBririRo's completion and error events, then passes a settings document followed
 * by the action document to vPrepareActions. The action document's ClientXml holds the account
 * email, password and name, reseller data, time zone offset, build number, network identity,
 * server mode, folder paths and an encoded OS version. Platform.IsNixRunning selects a Mac field
 * set, whose paths get an HD prefix, or a Windows field set with public media folders.
 */
using System;
using System.Xml;
using System.Text;
using LanreNor;
using System.Reflection;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using Dalvonia.CommonTypes;
using System.IO;
using Platforms;

using System.Linq;
using BririRo;
using System.Windows.Forms;
namespace Dalvonia
{
    internal class Signup : OnlineHandlerBase
    {
        /// <summary>
        /// Each call subscribes again, so repeated calls on one instance deliver every later event
        /// once per call.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;
            List<XmlDocument> _xdocs = new List<XmlDocument>();
            _xdocs.Add(xDocCreateSettingsXMLforOMCall());
            _xdocs.Add(xDocCreateActivateActionXML(oMachineInfo));
            oBririRo.vPrepareActions(_xdocs.ToArray(), true);
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotSupportedException();
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            // No null check precedes Invoke; listeners must be attached to the error and
            // completion events before the request is sent.
            OnlineHandlerErrorEvent.Invoke(errorCode, errorMessage);
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent.Invoke(sMetaActionResult);
        }

        public override bool bCheckStatus(string sLockFilePath)
        {
            // Gives true when no file exists at sLockFilePath and false when one does.
            if (!File.Exists(sLockFilePath))
                return true;

            return false;
        }

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;


        /// <summary>
        /// Hashes the UTF-8 bytes of the password with SHA-256 and returns 64 uppercase hex digits.
        /// </summary>
        private String GetPWHash(String password)
        {

            string PWHash = String.Empty;
            string sNoPad = String.Empty;
            byte[] hashValue;

            UTF8Encoding ByteConverter = new UTF8Encoding();
            byte[] PWBytes = ByteConverter.GetBytes(password);

            SHA256 sha256 = SHA256Managed.Create();
            hashValue = sha256.ComputeHash(PWBytes);
            foreach (byte btHashDigit in hashValue) {
                // ToString("X") drops a leading zero, so one-digit results are padded: byte 0x0A
                // gives A and then 0A, while 0xFF stays FF.
                sNoPad = btHashDigit.ToString("X");
                PWHash += (sNoPad.Length == 1 ? "0" : "") + sNoPad;
            }

            return PWHash;
        }

        private XmlDocument xDocCreateActivateActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xdoc = null;
            try
            {
                string xGuid = Guid.NewGuid().ToString();
                xdoc = xmlDocBuildActionHeader("MetaFunction", 1);

                Settings setting = Settings.GetInstance();
                string build = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                XmlElement elementMetaAction = (XmlElement)xdoc.SelectSingleNode("OnlineApi/Action");
                XmlElement settingNode = xdoc.CreateElement("ClientXml");

                StringBuilder XMLsettings = new StringBuilder();
                // ResellerID comes from the branding settings; a null or empty value marks the
                // request as not from a reseller.
                String strReseller = Settings.GetInstance()._brandingVars.ResellerID;
                // Only the whole-hour part of the offset at DateTime.Now is used, in minutes, so
                // daylight saving then in effect counts: UTC-08:00 gives -480 and UTC+05:30 gives
                // 300.
                int offset = (TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).Hours) * 60; // convert hour offset to min
                try
                {
                    // Writes the assembly version to the console; a failure there is printed and
                    // does not stop the request.
                    System.Console.WriteLine("GetUserFlags:: Executing Assembly Version : {0}", build);
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("-- Exception while Trying to get assembly inside GetUserFlags.cs --> {0}", ex);
                }

                XMLsettings.Append("<Root><Settings>");
                XMLsettings.Append("<Action>SignupAndActivate</Action>");
                XMLsettings.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                XMLsettings.Append("<Email><![CDATA[" + oMachineInfo.AccountEmail + "]]></Email>");
                XMLsettings.Append("<Password><![CDATA[" + oMachineInfo.AccountPassWord + "]]></Password>");
                XMLsettings.Append("<Name><![CDATA[" + oMachineInfo.FullName + "]]></Name>");
                // bool.ToString gives True or False with a capital letter, e.g. a non-empty
                // reseller id gives True.
                XMLsettings.Append("<IsReseller><![CDATA[" + (!string.IsNullOrEmpty(strReseller)).ToString() + "]]></IsReseller>");
                XMLsettings.Append("<ResellerID><![CDATA[" + strReseller + "]]></ResellerID>");
                XMLsettings.Append("<TimeZone><![CDATA[" + offset.ToString() + "]]></TimeZone>");
                XMLsettings.Append("<SystemAccount><![CDATA[" + oMachineInfo.SystemAccount + "]]></SystemAccount>");
                // BuildNumber is the executing assembly's four-part version, such as 1.0.0.0.
                XMLsettings.Append("<BuildNumber><![CDATA[" + build + "]]></BuildNumber>");
                XMLsettings.Append("<MACAddress><![CDATA[" + GetMacAddress() + "]]></MACAddress>");
                XMLsettings.Append("<Proxy><![CDATA[" + GetIPAddress() + "]]></Proxy>");
                XMLsettings.Append("<Flags>0</Flags>");
                XMLsettings.Append("<IsServer><![CDATA[" + (setting.IsServerMode() ? "1" : "0") + "]]></IsServer>");

                if (Platform.IsNixRunning())
                {
                    // TrimEnd leaves HD, which is prefixed to every Mac path, so a desktop at
                    // /Users/me/Desktop is sent as HD/Users/me/Desktop.
                    String specialPrefix = @"HD/".TrimEnd('/');
                    // Getting Software version:
                    String swVersion = Environment.OSVersion.VersionString;
                    try
                    {
                        // On success, the sw_vers output replaces the runtime's OS version string
                        // held in swVersion.
                        Int32 nExitCode = Policy.Execute("sw_vers", "-productVersion", out swVersion); // Run command to get software info
                    }
                    catch (Exception)
                    {
                        // Debug.Print only runs in builds with DEBUG defined, so in other builds
                        // this failure passes silently and the runtime's version string is kept.
                        Debug.Print(@"--- Exception while signing Up (Get OS Version) : {0}", swVersion);
                    }


                    XMLsettings.Append("<IsMac>Mac</IsMac>");
                    XMLsettings.Append("<DesktopPath><![CDATA[" + specialPrefix + Platform.GetSpecialFolderPath(Environment.SpecialFolder.Desktop) + "]]></DesktopPath>");
                    XMLsettings.Append("<DocumentsPath><![CDATA[" + specialPrefix + Platform.GetSpecialFolderPath(Environment.SpecialFolder.Personal) + "]]></DocumentsPath>");
                    XMLsettings.Append("<PicturesPath><![CDATA[" + specialPrefix + Platform.GetSpecialFolderPath(Environment.SpecialFolder.MyPictures) + "]]></PicturesPath>");
                    // [:] For Mac, videos path is very ad-hoc, we will use .net method to find our path (on the disk drive, which we call HD)
                    XMLsettings.Append("<VideosPath><![CDATA[" + specialPrefix + System.IO.Path.Combine(Platform.GetSpecialFolderPath((Environment.SpecialFolder)Const.USER), "Movies") + "]]></VideosPath>");
                    XMLsettings.Append("<MusicPath><![CDATA[" + specialPrefix + Platform.GetSpecialFolderPath(Environment.SpecialFolder.MyMusic) + "]]></MusicPath>");
                    XMLsettings.Append("<ProgramDataPath><![CDATA[" + specialPrefix + Platform.GetSpecialFolderPath(Environment.SpecialFolder.CommonApplicationData) + "]]></ProgramDataPath>");
                    XMLsettings.Append("<ProgramFilesX86Path><![CDATA[" + specialPrefix + Platform.GetSpecialFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX86Path>");
                    XMLsettings.Append("<ProgramFilesX64Path><![CDATA[" + specialPrefix + Platform.GetSpecialFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX64Path>");
                    XMLsettings.Append("<WindowsPath><![CDATA[" + specialPrefix + Platform.GetSpecialFolderPath(Environment.SpecialFolder.System) + "]]></WindowsPath>");

                    XMLsettings.Append("<ComputerName><![CDATA[" + Environment.MachineName + "]]></ComputerName>");
                    // The version text is Base64 encoded, e.g. 10.15 is sent as MTAuMTU=.
                    XMLsettings.Append("<WinVersion><![CDATA[" + sEncodeTo64(swVersion) + "]]></WinVersion>");
                    // Always 0, since nGetMachineTypeLaptoporDesktop returns a constant.
                    XMLsettings.Append("<ComputerType><![CDATA[" + nGetMachineTypeLaptoporDesktop() + "]]></ComputerType>");
                }
                else
                {
                    // The Windows field set carries no HD prefix and adds the public media folders
                    // and UserProfilePath.
                    XMLsettings.Append("<DesktopPath><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.Desktop) + "]]></DesktopPath>");
                    XMLsettings.Append("<DocumentsPath><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.Personal) + "]]></DocumentsPath>");
                    XMLsettings.Append("<PicturesPath><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.MyPictures) + "]]></PicturesPath>");
                    // The videos folder is looked up in SmartSelectionData by id instead of
                    // through a SpecialFolder value.
                    string strSmartVideos = SmartSelectionData.GetFolderPathById((int)SmartFolderID.VIDEO_FOLDER);
                    XMLsettings.Append("<VideosPath><![CDATA[" + strSmartVideos + "]]></VideosPath>");
                    XMLsettings.Append("<MusicPath><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.MyMusic) + "]]></MusicPath>");
                    XMLsettings.Append("<ProgramDataPath><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.CommonApplicationData) + "]]></ProgramDataPath>");
                    XMLsettings.Append("<ProgramFilesX86Path><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX86Path>");
                    XMLsettings.Append("<ProgramFilesX64Path><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX64Path>");
                    XMLsettings.Append("<WindowsPath><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.System) + "]]></WindowsPath>");
                    XMLsettings.Append("<PublicMusicPath><![CDATA[" + SmartSelectionData.GetFolderPathById((int)SmartFolderID.PUBLIC_MUSIC) + "]]></PublicMusicPath>");
                    XMLsettings.Append("<PublicPicturesPath><![CDATA[" + SmartSelectionData.GetFolderPathById((int)SmartFolderID.PUBLIC_IMAGES) + "]]></PublicPicturesPath>");
                    XMLsettings.Append("<PublicVideosPath><![CDATA[" + SmartSelectionData.GetFolderPathById((int)SmartFolderID.PUBLIC_VIDEOS) + "]]></PublicVideosPath>");
                    XMLsettings.Append("<UserProfilePath><![CDATA[" + Platform.GetUserProfilePath() + "]]></UserProfilePath>");
                    XMLsettings.Append("<ComputerName><![CDATA[" + Environment.MachineName + "]]></ComputerName>");

                    try
                    {
                        // The text is Name (Edition) Bits-bit before encoding, e.g. Windows 10,
                        // Pro and 64 give Windows 10 (Pro) 64-bit.
                        XMLsettings.Append("<WinVersion><![CDATA[" + sEncodeTo64(OSInfo.Name + " (" + OSInfo.Edition + ") " + OSInfo.Bits + "-bit") + "]]></WinVersion>");
                    }
                    catch (Exception)
                    {
                        // If OSInfo throws, an empty WinVersion element without CDATA keeps the
                        // element in the payload.
                        XMLsettings.Append("<WinVersion>" + "</WinVersion>");
                    }
                    XMLsettings.Append("<ComputerType><![CDATA[" + nGetMachineTypeLaptoporDesktop() + "]]></ComputerType>");
                }

                XMLsettings.Append("</Settings></Root>");

                // The whole string is parsed as one XML fragment here; a value containing ]]> ends
                // its CDATA section early, the parse throws into the catch, and ClientXml is not
                // appended.
                settingNode.InnerXml = XMLsettings.ToString();
                elementMetaAction.AppendChild(settingNode);
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Activate --- sCreateActivateActionXML Exception ::: " + ex.Message);
            }
            // Returns null if the header could not be built, otherwise the header with or without
            // ClientXml; failures are only logged.
            return xdoc;
        }

        private int nGetMachineTypeLaptoporDesktop()
        {
            return 0;
        }

        //Encode data base64
        private String sEncodeTo64(String toEncode)
        {
            // UTF-8 bytes are packed three at a time into four Base64 characters, with = padding
            // the last group.
            byte[] toEncodeAsBytes = System.Text.Encoding.UTF8.GetBytes(toEncode);
            return System.Convert.ToBase64String(toEncodeAsBytes);
        }

        private string GetMacAddress()
        {
            string mac = string.Empty;
            try
            {
                // The first adapter in enumeration order that is up and is Ethernet or
                // Wireless80211 is used; other types and adapters that are not up are skipped.
                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface adapter in nics)
                {
                    if ((adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet && adapter.OperationalStatus == OperationalStatus.Up) ||
                        (adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && adapter.OperationalStatus == OperationalStatus.Up)) //Only return NIC of type Ethernet(LAN) or Wireless
                    {
                        mac = ConvertToMAC(adapter.GetPhysicalAddress());
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // A failure while enumerating adapters gives an empty string, the same result as
                // when no adapter matches.
                mac = "";
            }

            return mac;
        }

        string ConvertToMAC(PhysicalAddress address)
        {
            string sTempMAC = string.Empty;
            // A null address gives Not Available instead of an empty string.
            if (address != null)
            {
                byte[] bytes = address.GetAddressBytes();
                for (int i = 0; i < bytes.Length; i++)
                {
                    // Two uppercase hex digits per byte joined by dashes, e.g. 00 1A 2B 3C 4D 5E
                    // becomes 00-1A-2B-3C-4D-5E.
                    sTempMAC += bytes[i].ToString("X2");
                    if (i != bytes.Length - 1)
                        sTempMAC += "-";
                }
            }
            else
                sTempMAC = "Not Available";
            return sTempMAC;
        }

        private string GetIPAddress()
        {
            string IPAddress = string.Empty;
            try
            {
                // Looks up this host's own name in DNS and keeps the first IPv4 (InterNetwork)
                // address, skipping IPv6 entries.
                System.Net.IPAddress[] addresslist = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList;
                foreach (System.Net.IPAddress theaddress in addresslist)
                {
                    if (theaddress.AddressFamily.ToString() == "InterNetwork")
                    {
                        IPAddress = theaddress.ToString();
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // A DNS failure gives an empty string, as does a result with no IPv4 address.
                IPAddress = "";
            }

            return IPAddress;
        }
    }
}
