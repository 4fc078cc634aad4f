/*
 * Finds the folders that hold Outlook PST files for the current user and turns them into include
 * rules. GetOutlookRules first calls FindVersion, which picks the highest Office version under the
 * user's Office registry key that also has an Outlook subkey. Only if that succeeds does it call
 * GetOutlookPSTPaths, which walks every mail profile and has ReadProfileData collect existing PST
 * file paths from each profile's subkeys. The version number decides which registry value holds
 * the path. The collected files are reduced to distinct parent folders, and each folder becomes
 * one rule with a .pst include mask.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using JalteTra;//generic tracing

/// <summary>
/// This class handles all operations related to finding Microsoft Outlook mailstores
/// </summary>
namespace Platforms
{
    class OutlookHandler
    {
        /// <summary>
        /// Replaced by a new list on every GetOutlookRules call, so a list returned earlier is not
        /// changed by a later call.
        /// </summary>
        private List<EmailPathInfo> _aOutlookRules;

        /// <summary>
        /// Gets the Outlook mail sotre (Exclusion) rules 
        /// </summary>
        /// <returns>List of EmailPathInfo rules</returns>
        public List<EmailPathInfo> GetOutlookRules()
        {
            _aOutlookRules = new List<EmailPathInfo>();

            int nVersion= 0;
            string stOLKey= "";

            // When no usable Office/Outlook version is found, the method returns an empty list
            // rather than null.
            if (FindVersion(ref nVersion, ref stOLKey))
            {
                List<string> aPSTPaths = GetOutlookPSTPaths(nVersion, stOLKey);
                List<string> aOptimumPaths = new List<string>();

                foreach (string pstPath in aPSTPaths)
                {
                    // Each entry is reduced to a folder. An existing file gives its parent
                    // directory, an existing directory is used as it is, and anything else is
                    // skipped.
                    string stPath = "";
                    if (System.IO.File.Exists(pstPath))
                    {
                        stPath = System.IO.Directory.GetParent(pstPath).ToString();
                    }
                    else if (System.IO.Directory.Exists(pstPath))
                    {
                        stPath = pstPath;
                    }
                    else
                        continue;

                    // Duplicates are detected on the lower-cased folder path. For example,
                    // C:\Mail\a.pst and c:\mail\b.pst produce a single rule, and FullPath keeps
                    // the first spelling seen, C:\Mail\.
                    if (!aOptimumPaths.Contains(stPath.ToLower()))
                    {
                        EmailPathInfo epi = new EmailPathInfo();
                        epi.FullPath = Platform.AppendBS(stPath);
                        epi.pathType = EmailPathInfo.PathType.TypeFolder;
                        // The rule covers the whole folder but includes only files matching the
                        // .pst mask.
                        epi.Mask = ".pst";
                        epi.maskType = EmailPathInfo.MaskType.MaskInclude;
                        aOptimumPaths.Add(stPath.ToLower());
                        _aOutlookRules.Add(epi);
                    }
                    
                }

            }

            return _aOutlookRules;
        }

        /// <summary>
        /// Get all the PST file paths for the specified Outlook version (based on the Outlook registry root key)
        /// </summary>
        /// <param name="nOLVersion">Integer outlook version (by years)</param>
        /// <param name="stOutlookKey">Outlook Registry root folder key</param>
        /// <returns>A list of string PST file disk paths</returns>
        private List<string> GetOutlookPSTPaths( int nOLVersion, string stOutlookKey )
        {
            List<string> aPSTPaths = new List<string>();

            // Profiles are listed under this key of the current user. If the key is missing,
            // aProfiles stays null and the result is an empty list.
            const string stWMessagingSubsys = "Software\\Microsoft\\Windows NT\\CurrentVersion\\Windows Messaging Subsystem\\Profiles";

            RegistryKey regCU = Registry.CurrentUser;
            RegistryKey regWMS = regCU.OpenSubKey(stWMessagingSubsys);

            string[] aProfiles = null;
            if( regWMS != null )
            {
                // The profile names are copied out before the key is closed. Each profile is then
                // reopened by its full path in ReadProfileData.
                aProfiles = regWMS.GetSubKeyNames();
                regWMS.Close();
            }

            //look at each profile key 
            if( aProfiles != null )
            {
                foreach( string profile in aProfiles )
                {
                    // Builds the full profile key from the base key and the profile name, for
                    // example "...\Profiles\" followed by the profile name.
                    string stProfileRegKey = Platform.AppendBS(stWMessagingSubsys);
                    stProfileRegKey += profile;
                    //read the profile data from "[...]/Windows Messaging Subsystem/Profiles/[OutlookProfile1]"
                    ReadProfileData(ref aPSTPaths, stProfileRegKey, nOLVersion);
                }
            }

            return aPSTPaths;
        }

        /// <summary>
        /// Gets the PST file paths stored in registry locations for the specified Outlook version and profile 
        /// </summary>
        /// <param name="aPSTPaths">List of strings (paths) into which to store the paths belonging to the profile</param>
        /// <param name="stProfileRegKey">Profile registry root key (will differ from Outlook Version to version)</param>
        /// <param name="nOLVersion">Outlook version year</param>
        private void ReadProfileData(ref List<string> aPSTPaths, string stProfileRegKey, int nOLVersion)
        {
            RegistryKey regCU = Registry.CurrentUser;
            RegistryKey regProfile = regCU.OpenSubKey(stProfileRegKey);
            string[] aSubProfileKeys;

            if( regProfile != null)
            {
                // Only the direct subkeys of the profile are searched. Each one is opened by its
                // full path and checked for the path value.
                aSubProfileKeys = regProfile.GetSubKeyNames();
                if( aSubProfileKeys != null)
                foreach( string stSubProfileKey in aSubProfileKeys )
                {
                    // An exception while handling one subkey is swallowed, and the loop moves on
                    // to the next subkey name.
                    try
                    {
                        string stPSTKeyPath = stProfileRegKey;
                        stPSTKeyPath = Platform.AppendBS(stPSTKeyPath);
                        stPSTKeyPath += stSubProfileKey;
                        stPSTKeyPath = Platform.AppendBS(stPSTKeyPath);

                        // Releases the key opened on the previous pass (the profile key on the
                        // first pass) before the variable is reused. The subkey names were already
                        // read, so closing it does not change the loop.
                        regProfile.Close();

                        regProfile = regCU.OpenSubKey(stPSTKeyPath);

                        if (regProfile != null)
                        {
                            // Versions up to 10 read the path from value 001e6700, and later
                            // versions read it from 001f6700. Both are binary values decoded as
                            // UTF-16.
                            if( nOLVersion <= 10)
                            {
                                //for older Outlook
                                string stFirstPath = "";
                                // If the value exists but is not binary, this cast throws and the
                                // catch below skips the subkey.
                                byte[] stBytePath = (byte[])regProfile.GetValue("001e6700");
                                if (stBytePath != null)
                                {
                                    stFirstPath = System.Text.Encoding.Unicode.GetString(stBytePath);
                                    if (!string.IsNullOrEmpty(stFirstPath))
                                    {
                                        // The decoded text can contain NUL characters, such as a
                                        // terminator. All of them are removed so File.Exists gets
                                        // a plain path.
                                        int nIndex = stFirstPath.IndexOf('\0');
                                        if (nIndex != -1)
                                        {
                                            stFirstPath = stFirstPath.Replace("\0", "");
                                        }

                                        // Only paths of files that exist now are collected, so
                                        // profile entries pointing to missing files are dropped.
                                        if( System.IO.File.Exists( stFirstPath)) 
                                            aPSTPaths.Add(stFirstPath);
                                    }
                                }
                            }
                            else
                            {
                                //for other Outlook versions				
                                string stSecondPath = "";
                                byte[] stBytePath = (byte[])regProfile.GetValue("001f6700");
                                if (stBytePath != null)
                                {
                                    stSecondPath = System.Text.Encoding.Unicode.GetString(stBytePath);
                                    if (!string.IsNullOrEmpty(stSecondPath))
                                    {
                                        int nIndex = stSecondPath.IndexOf('\0');
                                        if (nIndex != -1)
                                        {
                                            stSecondPath = stSecondPath.Replace("\0", "");
                                        }

                                        if (System.IO.File.Exists(stSecondPath))
                                            aPSTPaths.Add(stSecondPath);	//if pst file exists add to the path list					
                                    }
                                }
                            }
                            
                        }
                    }
                    catch(Exception ex)
                    {
                    }
                }
                // Closes whichever key was opened last.
                if (regProfile != null)
                {
                    regProfile.Close();
                }
            }
        }

        /// <summary>
        /// Finds the Outlook Registry root folder and version depending on the maximum found version
        /// </summary>
        /// <param name="nVersion">Integer version of Ourlook: by year</param>
        /// <param name="stOLKey">Outlook registry root folder path</param>
        /// <returns>Success / Failure</returns>
        private bool FindVersion(ref int nVersion, ref string stOLKey)
        {
            // The version is reset first, so on failure the caller sees 0 while stOLKey keeps its
            // incoming value.
            nVersion = 0;

            string stKey = "Software\\Microsoft\\Office";
            RegistryKey regCU = Registry.CurrentUser;
            RegistryKey regMSOffice = regCU.OpenSubKey(stKey);
        	
        	
            string[] aOfficeVersions = null;

        	if (regMSOffice != null)
        	{
        		aOfficeVersions = regMSOffice.GetSubKeyNames();
        	}
        	else
        	{
        		// The Wow6432Node path is tried only when the plain Office key cannot be opened.
        		// stKey keeps whichever path worked and is the base for the Outlook key.
        		stKey = @"SOFTWARE\Wow6432Node\Microsoft\Office";
        		regMSOffice = regCU.OpenSubKey(stKey);
        		if (regMSOffice != null)
        		{
        			aOfficeVersions = regMSOffice.GetSubKeyNames();
        		}        		
        	}
        	if(regMSOffice != null)
        		regMSOffice.Close();

        	// With no subkeys there is no Office version to test, so the search fails.
        	if (aOfficeVersions == null || aOfficeVersions.Length == 0)
            {
                return false;
            }

            string stOffice = string.Empty;
            if (aOfficeVersions.Length != 0)
            {
                //find the version
                stOffice = stKey;
                stOffice = Platform.AppendBS(stOffice);

                // Subkey names such as "12.0" or "16.0" are cut at the first dot and parsed. Names
                // that are not numbers, like "Common", throw in Convert.ToInt32 and are ignored.
                // For "12.0", "16.0" and "Common" the result is 16.
                foreach (string szTemp in aOfficeVersions)
                {
                    try
                    {
                        string stDesc = szTemp;
                        int nFind = stDesc.IndexOf('.');
                        if (nFind != -1)
                        {
                            stDesc = stDesc.Remove(nFind, stDesc.Length - nFind);
                        }
                        int nPos = 0;

                        nPos = Convert.ToInt32(stDesc);

                        if (nPos > nVersion)
                            nVersion = nPos;
                    }
                    catch 
                    {
                    }
                }

                //older Outlook version are not supported
                if (nVersion < 8)
                {
                    // Only versions 8 and up are handled, and the highest number found is below
                    // that.
                    return false;
                }

                //for different versions construct a different registry root folder path
                while(true)
                {
                    // Appends "<n>.0\Outlook" to the base Office path, for example
                    // Software\Microsoft\Office\16.0\Outlook.
                    switch (nVersion)
                    {
                        case 8:
                            stOffice += "8.0\\Outlook";
                            break;
                        case 9:
                            stOffice += "9.0\\Outlook";
                            break;
                        case 10:
                            stOffice += "10.0\\Outlook";
                            break;
                        case 11:
                            stOffice += "11.0\\Outlook";
                            break;
                        case 12:
                            stOffice += "12.0\\Outlook";
                            break;
                        case 13:
                            stOffice += "13.0\\Outlook";
                            break;
                        case 14:
                            stOffice += "14.0\\Outlook";
                            break;
                        case 15:
                            stOffice += "15.0\\Outlook";
                            break;
                        case 16:
                            stOffice += "16.0\\Outlook";
                            break;
                        default:
                            break;
                    }
                    //self-test if the key is ok
                    RegistryKey regOutlook = regCU.OpenSubKey(stOffice);

                    // If the Outlook key for this version is missing, the next lower version is
                    // tried with the base path restored. With 16.0 absent but 15.0 present, the
                    // loop ends at 15; once the version drops below 8 the search gives up.
                    if (regOutlook == null)
                    {
                        nVersion--;
                        if (nVersion < 8)
                        {
                            return false;
                        }
                        else 
                        {
                            stOffice = Platform.AppendBS(stKey);
                        }
                    }
                    else 
                        break;
                }

                
            }
            else
            {
                return false;
            }

            if (string.IsNullOrEmpty(stOffice))
            {
                return false;
            }

            // Returns the Outlook key path for the chosen version through stOLKey, and nVersion
            // holds that version.
            stOLKey = stOffice;

            return true;        
        }
    }
}
