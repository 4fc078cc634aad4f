/*
 * Builds and sends an activation request and relays its outcome. vSendOnlineHandlerRequest hooks
 * oBririRo's completion and error events to forwarders that raise this handler's own events. It
 * then hands oBririRo two XML documents in order: the settings document from
 * xDocCreateSettingsXMLforOMCall and the action document from xDocCreateActivateActionXML. The
 * action document carries a ClientXml element whose Settings payload describes the account, this
 * build, the network identity and the machine's folder layout, with a Mac branch and a general
 * branch. Helpers supply the MAC and IPv4 addresses, Base64-encode the OS version and mask the
 * password before anything is logged.
 */
using System;
using Dalvonia.CommonTypes;
using LanreNor;
using System.Xml;
using System.Net;
using System.Net.NetworkInformation;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Platforms;


namespace Dalvonia
{
    class Activate : OnlineHandlerBase
    {
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// Handlers are attached before vPrepareActions runs, so no completion or error raised by
        /// oBririRo after preparation starts can be missed. The settings document comes first in
        /// the array and the activation action second, and the trailing true is passed through to
        /// vPrepareActions as is.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            this.oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            this.oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            oBririRo.vPrepareActions(new XmlDocument[]{ xDocCreateSettingsXMLforOMCall(null, false, false), xDocCreateActivateActionXML(oMachineInfo)},true);
        }

        /// <summary>
        /// Passes oBririRo's error code and message through unchanged to subscribers of
        /// OnlineHandlerErrorEvent.
        /// </summary>
        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        /// <summary>
        /// Forwards the meta action's result string, as received, to
        /// OnlineHandlerActionCompleteEvent.
        /// </summary>
        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }

        // Checks activation status by checking if the lock file exists
        public override bool bCheckStatus(string sLockFilePath)
        {
            // Returns true when no file exists at sLockFilePath and false when one does.
            // File.Exists also yields false for a null, empty or inaccessible path, so those cases
            // report true.
            if (false == File.Exists(sLockFilePath)) return true;
            return false;
        }

        #region CreateActivateActionXML
        /// <summary>
        /// Produces the header document from xmlDocBuildActionHeader and appends one ClientXml
        /// child under its OnlineApi/Action node. Values are concatenated into CDATA sections in a
        /// StringBuilder and parsed in a single InnerXml assignment, so the element is attached
        /// only after the whole payload is built. If any step throws, the exception and the masked
        /// partial payload are logged. The document is then returned as built so far: without
        /// ClientXml, or null if the header itself failed.
        /// </summary>
        private XmlDocument xDocCreateActivateActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument resultCollectionDoc = null;
            StringBuilder sbConfigInner = new StringBuilder();
            
            
            
            try
            {
                resultCollectionDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");
                Settings setting = Settings.GetInstance();
                string szAssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                #region code for revising assembly version of dalvonia
                
                try
                {
                    Console.WriteLine(@"GetUserFlags:: Executing Assembly Version : {0}",szAssemblyVersion);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("-- Exception while Trying to get assembly inside GetUserFlags.cs --> {0}", ex);
                }
                #endregion
                //insert at parent node appropriately
                XmlElement actionNode = (XmlElement)resultCollectionDoc.SelectSingleNode("OnlineApi/Action");
                XmlElement clientInnerXML = resultCollectionDoc.CreateElement("ClientXml");
                // Open tag of ClientXML
                sbConfigInner.Append("<Root><Settings>");

                sbConfigInner.Append("<Action>Activate</Action>");
                sbConfigInner.Append("<GUID><![CDATA["  + oMachineInfo.MachineGUID + "]]></GUID>");
                sbConfigInner.Append("<AccountEmail><![CDATA["  + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                sbConfigInner.Append("<AccountPassWord><![CDATA["  + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                sbConfigInner.Append("<SystemAccount><![CDATA[" + oMachineInfo.SystemAccount + "]]></SystemAccount>");
                sbConfigInner.Append("<BuildNumber><![CDATA[" + szAssemblyVersion + "]]></BuildNumber>");
                sbConfigInner.Append("<MACAddress><![CDATA[" + GetMacAddress() + "]]></MACAddress>");
                // The first IPv4 address of the local host, or an empty string, is what goes into
                // the Proxy element.
                sbConfigInner.Append("<Proxy><![CDATA[" + GetIPAddress() + "]]></Proxy>");
                //flags should be set=0 for new trial account.==========
                sbConfigInner.Append("<Flags>0</Flags>");
                // IsServer is sent as 1 in server mode and 0 otherwise.
                sbConfigInner.Append("<IsServer><![CDATA[" + (setting.IsServerMode() ? "1" : "0") + "]]></IsServer>");
                // On a Mac every folder path is prefixed with HD, which is what trimming the slash
                // from HD/ leaves, so a desktop at /Users/u/Desktop is sent as HD/Users/u/Desktop.
                // This branch also sends IsMac and omits the public-folder and user-profile
                // entries that the other branch writes.
                if(Platform.IsMacRunning())
                {
                    //NOTE: PATH STARTING WITH / IS PERCEIVED AS PATH, MAKING HD/ PATH TO MAC HD FOLDER
                    string HDStartPath = @"HD/".TrimEnd('/');
                    // winver starts as the runtime's OS version string and is passed to
                    // Policy.Execute as an out argument for the output of sw_vers -productVersion.
                    // Any exception from that call is swallowed, and whatever winver then holds is
                    // sent.
                    string winver = Environment.OSVersion.VersionString; 
                    try
                    {
                        int result = Policy.Execute(@"sw_vers", @"-productVersion", out winver);
                    }
                        catch{}
                    sbConfigInner.Append("<IsMac>" + "Mac" + "</IsMac>");
                    sbConfigInner.Append("<DesktopPath><![CDATA[" + HDStartPath + Platform.GetSpecialFolderPath(Environment.SpecialFolder.Desktop) + "]]></DesktopPath>");
                    sbConfigInner.Append("<DocumentsPath><![CDATA[" + HDStartPath + Platform.GetSpecialFolderPath(Environment.SpecialFolder.Personal) + "]]></DocumentsPath>");
                    sbConfigInner.Append("<PicturesPath><![CDATA[" + HDStartPath + Platform.GetSpecialFolderPath(Environment.SpecialFolder.MyPictures) + "]]></PicturesPath>");
                    // The video folder is built by joining Movies to the folder that Const.USER
                    // selects when cast to Environment.SpecialFolder.
                    sbConfigInner.Append("<VideosPath><![CDATA[" + HDStartPath + Path.Combine(Platform.GetSpecialFolderPath((Environment.SpecialFolder)Const.USER), @"Movies") + "]]></VideosPath>");
                    sbConfigInner.Append("<MusicPath><![CDATA[" + HDStartPath + Platform.GetSpecialFolderPath(Environment.SpecialFolder.MyMusic) + "]]></MusicPath>");
                    sbConfigInner.Append("<ProgramDataPath><![CDATA[" + HDStartPath + Platform.GetSpecialFolderPath(Environment.SpecialFolder.CommonApplicationData) + "]]></ProgramDataPath>");
                    sbConfigInner.Append("<ProgramFilesX86Path><![CDATA[" + HDStartPath + Platform.GetSpecialFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX86Path>");
                    sbConfigInner.Append("<ProgramFilesX64Path><![CDATA[" + HDStartPath +Platform.GetSpecialFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX64Path>");
                    sbConfigInner.Append("<WindowsPath><![CDATA[" + HDStartPath + Platform.GetSpecialFolderPath(Environment.SpecialFolder.System) + "]]></WindowsPath>");
                    sbConfigInner.Append("<ComputerName><![CDATA[" + Environment.MachineName + "]]></ComputerName>");
                    // WinVersion carries the Base64 of the UTF-8 text, so a value such as abc
                    // travels as YWJj.
                    sbConfigInner.Append("<WinVersion><![CDATA[" + sEncodeTo64(winver) + "]]></WinVersion>");
                    sbConfigInner.Append(@"<ComputerType><![CDATA[" + nGetMachineTypeLaptoporDesktop() + @"]]></ComputerType>");
                }
                else
                {

                    sbConfigInner.Append("<DesktopPath><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.Desktop) + "]]></DesktopPath>");
                    sbConfigInner.Append("<DocumentsPath><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.Personal) + "]]></DocumentsPath>");
                    sbConfigInner.Append("<PicturesPath><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.MyPictures) + "]]></PicturesPath>");
                    // On this branch the video folder and the public folders come from
                    // SmartSelectionData lookups by SmartFolderID rather than from
                    // Environment.SpecialFolder values.
                    string sVideoPath = SmartSelectionData.GetFolderPathById((int)SmartFolderID.VIDEO_FOLDER);
                    sbConfigInner.Append("<VideosPath><![CDATA[" + sVideoPath + "]]></VideosPath>");
                    sbConfigInner.Append("<MusicPath><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.MyMusic) + "]]></MusicPath>");
                    sbConfigInner.Append("<ProgramDataPath><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.CommonApplicationData) + "]]></ProgramDataPath>");
                    sbConfigInner.Append("<ProgramFilesX86Path><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX86Path>");
                    sbConfigInner.Append("<ProgramFilesX64Path><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX64Path>");
                    sbConfigInner.Append("<WindowsPath><![CDATA[" + Platform.GetSpecialFolderPath(Environment.SpecialFolder.System) + "]]></WindowsPath>");
                    sbConfigInner.Append("<PublicMusicPath><![CDATA[" + SmartSelectionData.GetFolderPathById((int)SmartFolderID.PUBLIC_MUSIC) + "]]></PublicMusicPath>");
                    sbConfigInner.Append("<PublicPicturesPath><![CDATA[" + SmartSelectionData.GetFolderPathById((int)SmartFolderID.PUBLIC_IMAGES) + "]]></PublicPicturesPath>");
                    sbConfigInner.Append("<PublicVideosPath><![CDATA[" + SmartSelectionData.GetFolderPathById((int)SmartFolderID.PUBLIC_VIDEOS) + "]]></PublicVideosPath>");
                    sbConfigInner.Append("<UserProfilePath><![CDATA[" + Platform.GetUserProfilePath() + "]]></UserProfilePath>");
                    sbConfigInner.Append("<ComputerName><![CDATA[" + Environment.MachineName + "]]></ComputerName>");
                    try
                    {
                        // The version text has the form Name (Edition) Bits-bit, built from OSInfo
                        // before encoding. If reading OSInfo throws, an empty WinVersion element
                        // is written instead and the payload continues.
                        sbConfigInner.Append("<WinVersion><![CDATA[" + sEncodeTo64(OSInfo.Name + " (" + OSInfo.Edition + ") " + OSInfo.Bits.ToString() + "-bit") + "]]></WinVersion>");
                    }
                    catch
                    {
                        sbConfigInner.Append("<WinVersion></WinVersion>");
                    }
                    sbConfigInner.Append(@"<ComputerType><![CDATA[" + nGetMachineTypeLaptoporDesktop() + @"]]></ComputerType>");
                }
                sbConfigInner.Append("</Settings></Root>");

                // Only the masked payload reaches Debug.Print; the unmasked text is what is parsed
                // into ClientXml.
                Debug.Print("Final ClientXML Text \n {0}", sMaskPassword(sbConfigInner.ToString()));
                // Assigning InnerXml parses the string, so a value that breaks the markup throws
                // here, the catch runs, and ClientXml is never appended.
                clientInnerXML.InnerXml = sbConfigInner.ToString();
                actionNode.AppendChild(clientInnerXML);
 
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Activate --- sCreateActivateActionXML Exception ::: ", ex);
                CoreStaticMembers.ologger.LogException("Xml so far: " + sMaskPassword(sbConfigInner.ToString()));
            }
           return resultCollectionDoc;
        }

        /// <summary>
        /// Replaces the content of every AccountPassWord CDATA section with four asterisks. The
        /// lazy .*? stops at the first closing tag, so each occurrence is masked separately, and
        /// Singleline lets a match span newlines. For example,
        /// &lt;AccountPassWord&gt;&lt;![CDATA[abc]]&gt;&lt;/AccountPassWord&gt; becomes
        /// &lt;AccountPassWord&gt;&lt;![CDATA[****]]&gt;&lt;/AccountPassWord&gt;.
        /// </summary>
        private static string sMaskPassword(string sXml)
        {
            return Regex.Replace(sXml, @"<AccountPassWord><!\[CDATA\[.*?\]\]></AccountPassWord>", "<AccountPassWord><![CDATA[****]]></AccountPassWord>", RegexOptions.Singleline);
        }

        int nGetMachineTypeLaptoporDesktop()
        {
            return 0;
        }
        
        /// <summary>
        /// Encodes the string's UTF-8 bytes as Base64; a null argument makes GetBytes throw.
        /// </summary>
        string sEncodeTo64(string toEncode)
        {
            byte[] bytToEncode = System.Text.Encoding.UTF8.GetBytes(toEncode);
            return System.Convert.ToBase64String(bytToEncode);
        }
        #endregion
        /// <summary>
        /// Returns the formatted address of the first adapter, in enumeration order, that is up and
        /// is either Ethernet or Wireless80211. The result is an empty string when no adapter
        /// qualifies or when enumeration throws.
        /// </summary>
        private string GetMacAddress()
        {
            string sMacAddresss = string.Empty;
            try
            {
                // Returns all installed network interface cards
                NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
                // Loop through all the found NIC's

                foreach (NetworkInterface adapter in adapters)
                {
                    // If we find an Up and running Ethernet or wireless connection we use it's MAC address
                    if ((adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet && adapter.OperationalStatus == OperationalStatus.Up) || (adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && adapter.OperationalStatus == OperationalStatus.Up))
                    {
                        // The break keeps the first qualifying adapter, so a machine with several
                        // active adapters reports only one.
                        sMacAddresss = ConvertToMAC(adapter.GetPhysicalAddress());
                        break;
                    }

                }
            }
            catch(Exception)
            {
                sMacAddresss = "";
            }

            return sMacAddresss;
        }

        /// <summary>
        /// Formats each address byte as two uppercase hex digits joined by hyphens, so bytes 00 1A
        /// 2B 3C 4D 5E become 00-1A-2B-3C-4D-5E. A null address yields Not Available and a
        /// zero-length one an empty string.
        /// </summary>
        private string ConvertToMAC(PhysicalAddress address)
        {
            string sMacAddress = string.Empty;

            if(address!=null)
            {
                byte[] bytes = address.GetAddressBytes();
                for (int i = 0; i < bytes.Length; i++)
                {
                    // Display the physical address in hexadecimal.
                    sMacAddress += bytes[i].ToString("X2");

                    // Insert a hyphen after each byte, unless we are at the end of the 
                    // address.
                    if (i != bytes.Length - 1) sMacAddress += "-";
                }
            }
            else sMacAddress = "Not Available";
            return sMacAddress;
        }

        /// <summary>
        /// Resolves the local host name through Dns and returns the first InterNetwork (IPv4)
        /// entry, passing over IPv6 ones. A resolution failure, or a list with no IPv4 address,
        /// gives an empty string.
        /// </summary>
        private string GetIPAddress()
        {
            string sIPAddress = string.Empty;
            try
            {
                IPHostEntry host;
                host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (IPAddress ip in host.AddressList)
                {
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        sIPAddress = ip.ToString();
                        break;
                    }
                }
            }
            catch (Exception)
            {
                sIPAddress = "";
            }
            return sIPAddress;

        }

        /// <summary>
        /// Policy comparison is not offered by this handler; every call throws
        /// NotSupportedException.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotSupportedException();
        }
    }
}
