/*
 * Collects backup rules for the user's contact and mail stores: Windows Contacts, Windows Live
 * Contacts, Windows Live Mail or Windows Mail, and the Mail app package when EmailPathInfo.IsWin8
 * reports Windows 8. Each helper builds its own list from folders found on disk or store paths
 * read from the current user's registry. GetWindowsLiveRules concatenates these lists in that
 * order. The Contacts folder gets an include mask of contact file types, while the other stores
 * get an exclude mask with the same four entries, so matching files are filtered out of those
 * folders.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO;
using JalteTra;//generic tracing

/// <summary>
/// Windows Live and Windows Mail mailstore handling class
/// </summary>
namespace Platforms
{
    class WindowsLiveHandler
    {
        /// <summary>
        /// Replaced by a new list on each GetWindowsLiveRules call.
        /// </summary>
        private List<EmailPathInfo> _aWindowsLivePaths;

        /// <summary>
        /// Gets Windows live mail store rules (Windows Live Contacts, Windwos Contacts, Windows Mail, Windows Live Mail
        /// and, on Windows 8, the Mail app).
        /// </summary>
        /// <returns>List of EmailPathInfo rules</returns>
        public List<EmailPathInfo> GetWindowsLiveRules()
        {
            _aWindowsLivePaths = new List<EmailPathInfo>();

            List<EmailPathInfo> aWC = GetWindowsContactsRules();
            List<EmailPathInfo> aWLC = GetWindowsLiveContactsRules();
            List<EmailPathInfo> aWM = GetWindowsMailRules();

            List<EmailPathInfo> aW8M = null;
            if ( EmailPathInfo.IsWin8() )
                aW8M = GetWin8MailAppRules();

            // The first three helpers return an empty list rather than null when nothing is found,
            // so only their counts are checked here.
            if ( aWC.Count > 0) _aWindowsLivePaths.AddRange(aWC);
            if (aWLC.Count > 0) _aWindowsLivePaths.AddRange(aWLC);
            if (aWM.Count > 0) _aWindowsLivePaths.AddRange(aWM);
            
            if( EmailPathInfo.IsWin8() )
            {
                if( aWM != null && aW8M.Count > 0 )
                _aWindowsLivePaths.AddRange( aW8M );
            }

            return _aWindowsLivePaths;
        }

        /// <summary>
        /// Gets the Windows Contacts folders rules. 
        /// </summary>
        /// <returns>List of EmailPathInfo rules</returns>
        private List<EmailPathInfo> GetWindowsContactsRules()
        {
            List<EmailPathInfo> aWC = new List<EmailPathInfo>();
            // "Contacts" is appended directly to the parent of the desktop folder. This finds the
            // profile's Contacts folder only when GetParentPath ends with a separator.
            string stWindows = EmailPathInfo.GetParentPath(Platform.GetSpecialFolderPath(Environment.SpecialFolder.Desktop));
            stWindows += "Contacts";


            // The rule is added only when the folder exists. Its mask lists the file types to
            // include, such as .contact and .group.
            if (Directory.Exists(stWindows))
            {
                EmailPathInfo epi = new EmailPathInfo();
                epi.FullPath = Platform.AppendBS(stWindows);
                epi.maskType = EmailPathInfo.MaskType.MaskInclude;
                epi.Mask = ".contact;.log;.group;.WindowsLiveContact";
                epi.pathType = EmailPathInfo.PathType.TypeFolder;
                aWC.Add(epi);
            }

            return aWC;

        }

        /// <summary>
        /// Gets the Windows Live Contacts folders rules. 
        /// </summary>
        /// <returns>List of EmailPathInfo rules</returns>
        private List<EmailPathInfo> GetWindowsLiveContactsRules()
        {
            List<EmailPathInfo> aWLC = new List<EmailPathInfo>();

           // The "Windows Live Contacts" folder and the "Windows Live\Contacts" folder are checked
           // independently, so zero, one or two rules may be returned.
           string stLocalDisk = Platform.AppendBS(Platform.GetSpecialFolderPath(Environment.SpecialFolder.LocalApplicationData));
           string stWLC = stLocalDisk + "Microsoft\\Windows Live Contacts";

               if (Directory.Exists(stWLC))
               {
                   EmailPathInfo epi = new EmailPathInfo();
                   epi.FullPath = Platform.AppendBS(stWLC);
                   epi.Mask = ".jrs;.log;.chk;tmp.edb";
                   epi.maskType = EmailPathInfo.MaskType.MaskExclude;
                   epi.pathType = EmailPathInfo.PathType.TypeFolder;
                   aWLC.Add(epi);
               }
            
            string stWL = stLocalDisk + "Microsoft\\Windows Live\\Contacts";
            if (Directory.Exists(stWL))
            {
                EmailPathInfo epi = new EmailPathInfo();
                epi.FullPath = Platform.AppendBS(stWL);
                epi.Mask = ".jrs;.log;.chk;tmp.edb";
                epi.maskType = EmailPathInfo.MaskType.MaskExclude;
                epi.pathType = EmailPathInfo.PathType.TypeFolder;
                aWLC.Add(epi);
            }

            return aWLC;

        }

        /// <summary>
        /// Gets the Windws Mail/Windows Live Mail folders rules. 
        /// </summary>
        /// <returns>List of EmailPathInfo rules</returns>
        private List<EmailPathInfo> GetWindowsMailRules()
        {
            List<EmailPathInfo> aWM = new List<EmailPathInfo>();

            string stBasicPath = "";
            // The registry read is wrapped because a Store Root value that is not a string makes
            // the cast throw. The exception is swallowed, and whatever path was read so far is
            // kept.
            try
            {
                RegistryKey regCU = Registry.CurrentUser;

                //try for windows live mail
                RegistryKey regWM = regCU.OpenSubKey("Software\\Microsoft\\Windows Live Mail");
                if (regWM != null)
                {

                    stBasicPath = (string)regWM.GetValue("Store Root", "");
                }

                //try for windows mail
                if (string.IsNullOrEmpty(stBasicPath))
                {
                    // Windows Live Mail takes priority. Windows Mail is consulted only when the
                    // Windows Live Mail key is missing or its Store Root is empty.
                    if (regWM != null) regWM.Close();
                    regWM = regCU.OpenSubKey("Software\\Microsoft\\Windows Mail");
                    if (regWM != null)
                    {
                        stBasicPath = (string)regWM.GetValue("Store Root");
                    }
                }
                if (regWM != null) regWM.Close(); 
            }
            catch( Exception ex)
            {

            }

            // At most one mail rule is produced, and FullPath is the registry string as read.
            if (!string.IsNullOrEmpty(stBasicPath))
                {
                    
                    
                    EmailPathInfo epi = new EmailPathInfo();
                    epi.FullPath = stBasicPath;
                    epi.pathType = EmailPathInfo.PathType.TypeFolder;
                    epi.Mask = ".jrs;.log;.chk;tmp.edb";
                    epi.maskType = EmailPathInfo.MaskType.MaskExclude;
                    aWM.Add(epi);

                }


            return aWM;

        }

        /// <summary>
        /// Gets the Windws Mail App folders rules. 
        /// </summary>
        /// <returns>List of EmailPathInfo rules</returns>
        private List<EmailPathInfo> GetWin8MailAppRules()
        {
            List<EmailPathInfo> aW8Mail = new List<EmailPathInfo>();

            string stMailPath = string.Empty;
            string stWin8Mail = string.Empty;

            string stLDisk = Platform.GetSpecialFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Store apps keep per-package folders under Packages in local application data.
            stWin8Mail = stLDisk + "\\Packages";
            try
            {
                DirectoryInfo dirPackages = new DirectoryInfo(stWin8Mail);
                bool bFound = false;
                // If Packages is missing, GetDirectories throws and the catch returns an empty
                // list.
                foreach (DirectoryInfo dirMail in dirPackages.GetDirectories())
                {
                    // Compares only the leading characters against the package name prefix,
                    // case-sensitively, so a folder with that prefix followed by any suffix
                    // matches.
                    if( string.Compare(dirMail.Name, 0,
                        "microsoft.windowscommunicationsapps", 0,
                        "microsoft.windowscommunicationsapps".Length) == 0 )
                    {
                        stMailPath = Platform.AppendBS(dirMail.FullName) +
                            "LocalState\\Indexed\\LiveComm\\";
                        // The first matching package whose LocalState\Indexed\LiveComm folder
                        // exists is used. A match without that folder resets the path, and the
                        // search continues.
                        if (Directory.Exists(stMailPath))
                        {
                            bFound = true;
                            break;
                        }
                        else
                            stMailPath = string.Empty;
                             
                    }
                }

               if( bFound && !string.IsNullOrEmpty(stMailPath) )
                {
                    EmailPathInfo epi = new EmailPathInfo();
                    epi.FullPath = stMailPath;
                    epi.pathType = EmailPathInfo.PathType.TypeFolder;
                    epi.Mask = ".jrs;.log;.chk;tmp.edb";
                    epi.maskType = EmailPathInfo.MaskType.MaskExclude;
                    aW8Mail.Add(epi); 
                }
            }
            catch (Exception ex)
            {

            }
            return aW8Mail;
        }
    }
}
