using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    /// <summary>
    /// Applies the group policy that the server sends: its Settings reach the configuration, and
    /// the shell-side switches (backup markers, context menu, pass code, uninstall lock) are kept
    /// in the registry, which Mono emulates under ~/.mono/registry. Also runs helper commands.
    /// </summary>
    public class Policy
    {
        private const string sRegistryPath = "Software\\Dalvonia";

        /// <summary>
        /// Saves the policy as the job's Policy.xml, then applies its settings.
        /// </summary>
        public void ApplyPolicy(XmlDocument xPolicyDoc)
        {
            Settings oSettings = Settings.GetInstance();
            Settings.SaveXml(xPolicyDoc, oSettings._DalvoniaPaths.PolicyXMLPath);
            ApplySettingsonPolicy();
        }

        /// <summary>
        /// Loads Policy.xml. Its Policy/Settings element is loaded as the server settings XML; a
        /// policy without one leaves the local configuration (Config.xml, else the Features
        /// defaults) in force.
        /// </summary>
        public void ApplySettingsonPolicy()
        {
            Settings oSettings = Settings.GetInstance();
            XmlDocument xPolicyDoc = new XmlDocument();
            xPolicyDoc.Load(oSettings._DalvoniaPaths.PolicyXMLPath);

            XmlNode xSettingsNode = xPolicyDoc.SelectSingleNode("Policy/Settings");
            if (xSettingsNode != null)
                oSettings.LoadConfigXML(xSettingsNode.OuterXml, true);
            else
                oSettings.LoadConfigXML();
        }

        /// <summary>
        /// Writes the auto-exclude list generated from the AutoExclude template to sAutoExcludeXMLPath.
        /// </summary>
        public bool GenerateAutoExcludeXML(XmlDocument xTemplateDoc, string sAutoExcludeXMLPath)
        {
            Platforms.AutoExclude.neededPaths.AutoExcludeXMLPath = sAutoExcludeXMLPath;
            return Platforms.AutoExclude.GenerateAutoExcludeXML(xTemplateDoc, sAutoExcludeXMLPath);
        }

        /// <summary>
        /// Regenerates the job's Data.xml from Policy.xml. The flag is not read; the only caller
        /// passes false.
        /// </summary>
        public static bool vGenerateDataXML(bool bForce)
        {
            DataXMLGenerator oGenerator = new DataXMLGenerator();
            oGenerator.vParsePolicy();
            return oGenerator.vGenerateDataXML(Settings.GetInstance()._DalvoniaPaths.DataXMLPath);
        }

        /// <summary>
        /// Runs sCommand with sArguments and waits for it; returns its exit code and its standard
        /// output in sOutput. A command that cannot be started throws.
        /// </summary>
        public static int Execute(string sCommand, string sArguments, out string sOutput)
        {
            ProcessStartInfo oStartInfo = new ProcessStartInfo(sCommand, sArguments);
            oStartInfo.UseShellExecute = false;
            oStartInfo.RedirectStandardOutput = true;
            oStartInfo.CreateNoWindow = true;
            using (Process oProcess = Process.Start(oStartInfo))
            {
                sOutput = oProcess.StandardOutput.ReadToEnd().Trim();
                oProcess.WaitForExit();
                return oProcess.ExitCode;
            }
        }

        /// <summary>
        /// Stores the backup-marker and context-menu switches for the shell side.
        /// </summary>
        public static void ApplyOnRegistry(bool bAllowBackupMarkers, bool bEnableContextMenu)
        {
            if (CreateRegistryKey(Registry.CurrentUser, sRegistryPath))
            {
                WriteToRegistry(Registry.CurrentUser, sRegistryPath, "AllowBackupMarkers", bAllowBackupMarkers ? "1" : "0");
                WriteToRegistry(Registry.CurrentUser, sRegistryPath, "EnableContextMenu", bEnableContextMenu ? "1" : "0");
            }
        }

        public static void CreatePassCodeEntry(string sPassCode)
        {
            if (CreateRegistryKey(Registry.CurrentUser, sRegistryPath))
                WriteToRegistry(Registry.CurrentUser, sRegistryPath, "PassCode", Settings.GetSHA(sPassCode));
        }

        public static void RemovePassCodeEntry()
        {
            DeleteRegistryValue(Registry.CurrentUser, sRegistryPath, "PassCode");
        }

        /// <summary>
        /// Marks that the policy forbids uninstalling; the uninstaller reads the UninstallLock value.
        /// </summary>
        public static void CreateUninstallLock()
        {
            if (CreateRegistryKey(Registry.CurrentUser, sRegistryPath))
                WriteToRegistry(Registry.CurrentUser, sRegistryPath, "UninstallLock", "1");
        }

        public static void RemoveUninstallLock()
        {
            DeleteRegistryValue(Registry.CurrentUser, sRegistryPath, "UninstallLock");
        }

        /// <summary>
        /// Returns the value as text, or an empty string when the key or the value is missing or
        /// cannot be read.
        /// </summary>
        public static string ReadRegistery(RegistryKey oRoot, string sKeyPath, string sValueName)
        {
            try
            {
                using (RegistryKey oKey = oRoot.OpenSubKey(sKeyPath))
                {
                    object oValue = oKey == null ? null : oKey.GetValue(sValueName);
                    return oValue == null ? string.Empty : oValue.ToString();
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Policy::ReadRegistery " + ex.Message, ex);
                return string.Empty;
            }
        }

        public static bool CreateRegistryKey(RegistryKey oRoot, string sKeyPath)
        {
            try
            {
                using (RegistryKey oKey = oRoot.CreateSubKey(sKeyPath))
                {
                    return oKey != null;
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Policy::CreateRegistryKey " + ex.Message, ex);
                return false;
            }
        }

        public static bool WriteToRegistry(RegistryKey oRoot, string sKeyPath, string sValueName, string sValue)
        {
            try
            {
                using (RegistryKey oKey = oRoot.OpenSubKey(sKeyPath, true))
                {
                    if (oKey == null)
                        return false;
                    oKey.SetValue(sValueName, sValue);
                    return true;
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Policy::WriteToRegistry " + ex.Message, ex);
                return false;
            }
        }

        private static void DeleteRegistryValue(RegistryKey oRoot, string sKeyPath, string sValueName)
        {
            try
            {
                using (RegistryKey oKey = oRoot.OpenSubKey(sKeyPath, true))
                {
                    if (oKey != null)
                        oKey.DeleteValue(sValueName, false);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Policy::DeleteRegistryValue " + ex.Message, ex);
            }
        }
    }
}
