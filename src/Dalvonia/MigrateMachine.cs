/*
 * Sends a MigrateMachine request in which OldMachineGUID is reported as GUID and the supplied
 * MachineInfo's GUID as NewGUID, and relays the service's answer through this handler's events.
 * vSendOnlineHandlerRequest hooks oBririRo's completion and error events, then queues a settings
 * document followed by the action document. The action builder fills a ClientXml element with
 * account data, network identity, server mode, folder paths and an OS version string.
 * Platform.IsNixRunning chooses between a Mac-style and a Windows-style set of fields.
 * OldMachineGUID has to be set before the request is sent.
 */
using System;
using System.Xml;
using System.Text;
using LanreNor;
using System.Reflection;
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
    /// <summary>
    /// Class to migrate machine guid
    /// </summary>
    public class MigrateMachine : OnlineHandlerBase
    {

        /// <summary>
        /// Old Machine GUID
        /// </summary>
        public String OldMachineGUID { get; set; }

        /// <summary>
        /// Subscriptions are added on every call, so a second call on the same instance relays each
        /// later event twice.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;
            List<XmlDocument> _xdocs = new List<XmlDocument>();
            _xdocs.Add(xDocCreateSettingsXMLforOMCall());
            _xdocs.Add(xDocCreateMigrateMachineActionXML(oMachineInfo));
            oBririRo.vPrepareActions(_xdocs.ToArray(), true);
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotSupportedException();
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            // Invoke has no null check; listeners must be attached to the error and completion
            // events before vSendOnlineHandlerRequest runs.
            OnlineHandlerErrorEvent.Invoke(errorCode, errorMessage);
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent.Invoke(sMetaActionResult);
        }

        public override bool bCheckStatus(string sLockFilePath)
        {
            // True means no file exists at sLockFilePath; an existing file gives false.
            if (!File.Exists(sLockFilePath))
                return true;

            return false;
        }

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        private XmlDocument xDocCreateMigrateMachineActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xdoc = null;
            try
            {
                // A null or empty OldMachineGUID throws before the header is built, so the catch
                // below logs it and the method returns null.
                if (string.IsNullOrEmpty(OldMachineGUID))
                {
                    throw new Exception("New Machine GUID is null or not specified\nA new GUID must be specified before calling the MigrateMachine API");
                }

                xdoc = xmlDocBuildActionHeader("MetaFunction", 1);
                Settings setting = Settings.GetInstance();
                string build = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                XmlElement elementMetaAction = (XmlElement)xdoc.SelectSingleNode("OnlineApi/Action");
                XmlElement settingNode = xdoc.CreateElement("ClientXml");

                StringBuilder XMLsettings = new StringBuilder();
                XMLsettings.Append("<Root><Settings>");
                XMLsettings.Append("<Action>MigrateMachine</Action>");
                // The previous identity goes in GUID and the current machine's GUID in NewGUID.
                XMLsettings.Append("<GUID><![CDATA[" + OldMachineGUID + "]]></GUID>");
                XMLsettings.Append("<NewGUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></NewGUID>");
                XMLsettings.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                XMLsettings.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                XMLsettings.Append("<SystemAccount><![CDATA[" + oMachineInfo.SystemAccount + "]]></SystemAccount>");
                XMLsettings.Append("<BuildNumber><![CDATA[1.0.0.0]]></BuildNumber>");
                // The MAC of the first active Ethernet or wireless adapter, or an empty string
                // when none is found.
                XMLsettings.Append("<MACAddress><![CDATA[" + GetMacAddress() + "]]></MACAddress>");
                // Proxy carries the first IPv4 address of this host, or an empty string when none
                // is found.
                XMLsettings.Append("<Proxy><![CDATA[" + GetIPAddress() + "]]></Proxy>");
                XMLsettings.Append("<Flags>0</Flags>");
                // IsServer is sent as the text 1 or 0 taken from the Settings singleton.
                XMLsettings.Append("<IsServer><![CDATA[" + (setting.IsServerMode() ? "1" : "0") + "]]></IsServer>");

                // The branches emit different element sets: the first adds IsMac and reads the OS
                // version from sw_vers, the second adds the public media folders and
                // UserProfilePath and reads the version from OSInfo.
                if (Platform.IsNixRunning())
                {
                    // Getting Software version:
                    String swVersion = Environment.OSVersion.VersionString;
                    // swVersion starts as the runtime's OS version string so that a failed sw_vers
                    // call still leaves text to send; the exception is swallowed without logging.
                    try
                    {
                        Int32 nExitCode = Policy.Execute("sw_vers", "-productVersion", out swVersion); // Run command to get software info
                    }
                    catch (Exception)
                    {
                        // Just caught the exception - dont need to log that
                    }


                    XMLsettings.Append("<IsMac>Mac</IsMac>");
                    XMLsettings.Append("<DesktopPath><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.Desktop) + "]]></DesktopPath>");
                    XMLsettings.Append("<DocumentsPath><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.Personal) + "]]></DocumentsPath>");
                    XMLsettings.Append("<PicturesPath><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.MyPictures) + "]]></PicturesPath>");
                    // [:] For Mac, videos path is very ad-hoc, we will use .net method to find our path
                    XMLsettings.Append("<VideosPath><![CDATA[" + System.IO.Path.Combine(Platform.GetSpecialFolderPath((Environment.SpecialFolder)Const.USER), @"Movies") + "]]></VideosPath>");
                    XMLsettings.Append("<MusicPath><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.MyMusic) + "]]></MusicPath>");
                    XMLsettings.Append("<ProgramDataPath><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.CommonApplicationData) + "]]></ProgramDataPath>");
                    // Both program-files elements are filled from the same ProgramFiles folder.
                    XMLsettings.Append("<ProgramFilesX86Path><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX86Path>");
                    XMLsettings.Append("<ProgramFilesX64Path><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX64Path>");
                    XMLsettings.Append("<WindowsPath><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.System) + "]]></WindowsPath>");
                    XMLsettings.Append("<ComputerName><![CDATA[" + Environment.MachineName + "]]></ComputerName>");
                    // The version text is Base64 encoded, e.g. a version string of 10.15 is sent
                    // as MTAuMTU=.
                    XMLsettings.Append("<WinVersion><![CDATA[" + sEncodeTo64(swVersion) + "]]></WinVersion>");
                    // ComputerType is always 0 because nGetMachineTypeLaptoporDesktop returns a
                    // constant.
                    XMLsettings.Append("<ComputerType><![CDATA[" + nGetMachineTypeLaptoporDesktop() + "]]></ComputerType>");
                }
                else
                {
                    XMLsettings.Append("<DesktopPath><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.Desktop) + "]]></DesktopPath>");
                    XMLsettings.Append("<DocumentsPath><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.Personal) + "]]></DocumentsPath>");
                    XMLsettings.Append("<PicturesPath><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.MyPictures) + "]]></PicturesPath>");
                    // The Windows videos folder comes from SmartSelectionData by id rather than
                    // from a SpecialFolder value.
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
                        // The text is built as Name (Edition) Bits-bit before encoding, e.g.
                        // Windows 10, Pro and 64 give Windows 10 (Pro) 64-bit.
                        XMLsettings.Append("<WinVersion><![CDATA[" + sEncodeTo64(OSInfo.Name + " (" + OSInfo.Edition + ") " + OSInfo.Bits + "-bit") + "]]></WinVersion>");
                    }
                    catch (Exception)
                    {
                        // If reading OSInfo throws, an empty WinVersion element without CDATA is
                        // written so the element is still present.
                        XMLsettings.Append("<WinVersion>" + "</WinVersion>");
                    }
                    XMLsettings.Append("<ComputerType><![CDATA[" + nGetMachineTypeLaptoporDesktop() + "]]></ComputerType>");
                }


                XMLsettings.Append("</Settings></Root>");

                // All appended text is parsed here as one XML fragment; a value containing ]]>
                // breaks a CDATA section, the parse throws into the catch, and ClientXml is left
                // out of the returned document.
                settingNode.InnerXml = XMLsettings.ToString();
                elementMetaAction.AppendChild(settingNode);
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Activate --- sCreateActivateActionXML Exception ::: " + ex.Message);
            }
            // May return null, or a header without ClientXml, after a logged failure; callers
            // receive no exception.
            return xdoc;
        }

        private int nGetMachineTypeLaptoporDesktop()
        {
            return 0;
        }

        //Encode data base64
        private String sEncodeTo64(String toEncode)
        {
            // Each character becomes one to four UTF-8 bytes, then Base64 packs every three bytes
            // into four characters, padding the last group with =.
            byte[] toEncodeAsBytes = System.Text.Encoding.UTF8.GetBytes(toEncode);
            return System.Convert.ToBase64String(toEncodeAsBytes);
        }

        private string GetMacAddress()
        {
            string mac = string.Empty;
            try
            {
                // The first adapter, in the order GetAllNetworkInterfaces returns, that is up and
                // is Ethernet or Wireless80211 wins; every other type, and any adapter that is not
                // up, is skipped.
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
                // Any failure while listing adapters yields an empty string, the same as when no
                // adapter matches.
                mac = "";
            }

            return mac;
        }

        string ConvertToMAC(PhysicalAddress address)
        {
            string sTempMAC = string.Empty;
            // A null address yields the text Not Available rather than an empty string.
            if (address != null)
            {
                byte[] bytes = address.GetAddressBytes();
                for (int i = 0; i < bytes.Length; i++)
                {
                    // Each byte becomes two uppercase hex digits with a dash between bytes, e.g.
                    // 00 1A 2B 3C 4D 5E gives 00-1A-2B-3C-4D-5E; an empty byte array gives an
                    // empty string.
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
                // Resolves this host's own name through DNS and takes the first address whose
                // family is InterNetwork, which is IPv4, passing over IPv6 entries.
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
                // A DNS failure gives an empty string, as does a list with no IPv4 address.
                IPAddress = "";
            }

            return IPAddress;
        }
    }
}
