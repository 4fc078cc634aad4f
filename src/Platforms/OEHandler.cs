using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Win32;
using JalteTra;//generic tracing

/// <summary>
/// Handles discovery of outlook express (OE) mailstores and Windows Address Book for Outlook Express 
/// </summary>
namespace Platforms
{
    class OEHandler
    {
        #region local variables 
        //gets the default GUID
        string defaultGUID = string.Empty;
        //a list of identities objects
        List<IdentityObj> IdentitiesList = new List<IdentityObj>();
        //stores the OE version number
        int _nOutlookVersion = 0;
        //'OE version' registry string 
        string _sOutlookRegPath = "";
        //'Store Root' folder path
        string _sOutlookStoreRoot = "";
        //disk path for the Folders.DBX file - stores OE mailstore information 
        string _sOEDbxFolders = "";
        string _sRegRules = "";
        //Not used anywhere currently : gives the file path for the file which stores all the BlockSenders (OE junk filtering)
        string _sOEBlockSenders = "";
        #endregion

        #region inner Identity class
        /// Identities object having name and GUID
        private class IdentityObj
        {
            public string Name;
            public string GUID;
        }
        #endregion

        #region public methods

        /// <summary>
        /// Main public method to retrieve OE List of mail store folders exclusion rules.
        /// This is the only outside acplication visible method.
        /// </summary>
        /// <returns>List of EmailPathInfo preferrably with Exclude filter type</returns>
        public List<EmailPathInfo> GetOutlookExpressRules()
        {
            List<EmailPathInfo> aOERules = new List<EmailPathInfo>();
            
            // Fills _sOutlookStoreRoot and _sOEDbxFolders as a side effect. When several
            // identities qualify, the last one read wins, so only one store root is turned into
            // rules.
            ReadIdentities();


            // An empty store root means no identity had Outlook Express 5 or later with a "Store
            // Root" value, so no mailstore rules are produced.
            if (!string.IsNullOrEmpty(_sOutlookStoreRoot))
            {
                //find the location of the OE Folders.DBX databse file
                EmailPathInfo epiDisk = new EmailPathInfo();
                // The whole store folder is emitted as an exclude rule. Folders.dbx is then listed
                // separately as a file.
                epiDisk.FullPath = Platform.AppendBS(_sOutlookStoreRoot);
                epiDisk.Mask = "";
                epiDisk.maskType = EmailPathInfo.MaskType.MaskExclude;
                epiDisk.pathType = EmailPathInfo.PathType.TypeFolder;
                aOERules.Add(epiDisk);

                EmailPathInfo epiDBX = new EmailPathInfo();
                epiDBX.FullPath = _sOEDbxFolders;
                epiDBX.Mask = "";
                epiDBX.maskType = EmailPathInfo.MaskType.MaskExclude;
                epiDBX.pathType = EmailPathInfo.PathType.TypeFile;
                aOERules.Add(epiDBX);    
            }

            //take care of Windows Address Book for Outlook Express

            string stWAB = GetWabLocation();
            // GetWabLocation expands an empty string when neither WAB key exists, so this guard is
            // what keeps a blank rule out of the list.
            if (!string.IsNullOrEmpty(stWAB))
            {
                EmailPathInfo epiWAB = new EmailPathInfo();
                epiWAB.FullPath = stWAB;
                epiWAB.Mask = "";
                epiWAB.maskType = EmailPathInfo.MaskType.MaskExclude;
                epiWAB.pathType = EmailPathInfo.PathType.TypeFile;
                aOERules.Add(epiWAB);
            }
            return aOERules;
        }

        #endregion
        #region private methods

        #region Get OE Rules logic
        /// <summary>
        /// Retreives all the Windows Users accounts having identities and then tries browsing 
        /// through all the relevant identities of a search. 
        /// </summary>
private void ReadIdentities()
        {
            
            string Key = "Identities";
            RegistryKey regCU = Registry.CurrentUser;
            // The key is opened read-only. A missing "Identities" key leaves the identity list
            // empty and the store root unset.
            RegistryKey regIdent = regCU.OpenSubKey(Key, false);

            if (regIdent != null)
            {
                // Null when the value is absent. Nothing else in this class reads it.
                defaultGUID = (string)regIdent.GetValue("Default User ID", null);

                string[] idents = null;
                idents = regIdent.GetSubKeyNames();

                if (idents != null && idents.Length > 0)
                {
                    foreach (string GUID in idents)
                    {
                        string sKeyName = Key;
                        sKeyName += "\\";
                        sKeyName += GUID;
                        // Each subkey under Identities is taken to be one identity GUID. A subkey
                        // that cannot be opened is skipped silently.
                        RegistryKey regID = regCU.OpenSubKey(sKeyName);
                        if (regID != null)
                        {
                            string ident = (string)regID.GetValue("Username", "");
                            IdentityObj idObj = new IdentityObj();
                            idObj.GUID = GUID;
                            idObj.Name = ident;

                            // An identity is kept only when ReadIdentityData finds a usable store.
                            // That call also overwrites the shared version and path fields.
                            if (ReadIdentityData(GUID))
                            {
                                IdentitiesList.Add(idObj);
                            }

                            regID.Close();
                        }
                    }
                }
                else
                {
                    // The Identities key is closed only on this branch. When subkeys exist,
                    // regIdent is left open.
                    regIdent.Close();
                }
            }
        }

        /// <summary>
        /// Reads OE store header from Windows registry for the specified identity.
        /// </summary>
        /// <param name="GUID">Identity UID</param>
        /// <returns>Success/Failure</returns>
        private bool ReadIdentityData(string GUID)
        {
            if (string.IsNullOrEmpty(GUID))
                return false;

            string Key;

            Key = "Identities";
            Key += "\\";
            Key += GUID;
            // Example for a GUID g: Identities\g\Software\Microsoft\Outlook Express, whose subkeys
            // are version numbers such as "5.0".
            Key += "\\Software\\Microsoft\\Outlook Express";

            RegistryKey regCU = Registry.CurrentUser;
            RegistryKey regValues = regCU.OpenSubKey(Key);
            bool bRes = false;

            if (regValues != null)
            {
                //get version data
                string[] Subkeys = regValues.GetSubKeyNames();
                // Reset for each identity, so the version reflects only the current identity's
                // subkeys.
                _nOutlookVersion = 0;

                string szDescStr = string.Empty;
                if (Subkeys != null && Subkeys.Length > 0)
                {
                    foreach (string szTemp in Subkeys)
                    {
                        string stDesc = szTemp;
                        int nFind = stDesc.IndexOf('.');
                        if (nFind != -1)
                        {
                            // Drops everything from the first dot, so "5.0" becomes "5" before the
                            // integer parse.
                            stDesc = stDesc.Remove(nFind, stDesc.Length - nFind);
                        }
                        int nPos = 0;
                        try
                        {
                            // Non-numeric subkey names throw here and are left at 0, which means
                            // they can never be chosen as the highest version.
                            nPos = Convert.ToInt32(stDesc);
                        }
                        catch
                        {
                        }
                        // Keeps the subkey with the highest major version. On a tie, the first one
                        // seen stays.
                        if (nPos > _nOutlookVersion)
                        {
                            szDescStr = szTemp;
                            _nOutlookVersion = nPos;
                        }
                    }
                    // Versions below 5, including the case where no subkey parsed, are treated as
                    // unsupported.
                    if (_nOutlookVersion < 5)
                    {
                        bRes = false;
                    }
                    else
                    {
                        Key += "\\";
                        Key += szDescStr;
                        _sOutlookRegPath = Key;

                        RegistryKey regVersion = regCU.OpenSubKey(_sOutlookRegPath);

                        if (regVersion != null)
                        {
                            // The cast yields null when the value is missing, and the check below
                            // turns that into failure.
                            _sOutlookStoreRoot = (string)regVersion.GetValue("Store Root");

                            if (!string.IsNullOrEmpty(_sOutlookStoreRoot))
                            {
                                bRes = true;
                            }
                            regVersion.Close();
                        }
                    }
                }
                regValues.Close();

            }
            if (bRes)
            {
                // Expansion happens only on success. A stored "%UserProfile%\..." becomes an
                // absolute path before Folders.dbx is appended.
                _sOutlookStoreRoot = System.Environment.ExpandEnvironmentVariables(_sOutlookStoreRoot);
                _sOEDbxFolders = _sOutlookStoreRoot;
                _sOEDbxFolders = Platform.AppendBS(_sOEDbxFolders);
                _sOEDbxFolders += "Folders.dbx";
            }
            return bRes;
        }

        
        #endregion

        /// <summary>
        /// Gets where the Windows address book is stored, as this is not handled anywhere else 
        /// </summary>
        /// <returns>disk path for WAB file</returns>
        private string GetWabLocation()
        {
            RegistryKey regCU = Registry.CurrentUser;
            string stWab = string.Empty;
            //try for Wab 5
            RegistryKey regWab = regCU.OpenSubKey("Software\\Microsoft\\WAB\\WAB5\\Wab File Name");


            if( regWab != null)
            {
                // Reads the key's default (unnamed) value. WAB5 takes precedence, and WAB4 is
                // tried only when the WAB5 key is absent.
                stWab = (string)regWab.GetValue("");
                regWab.Close();
            }
            else
            {
                //try for Wab 4
                regWab = regCU.OpenSubKey("Software\\Microsoft\\WAB\\WAB4\\Wab File Name");
                if (regWab != null)
                {
                    stWab = (string)regWab.GetValue("");
                    regWab.Close();
                }
            }
            // Expands environment variables such as %AppData% in the stored file name.
            stWab = System.Environment.ExpandEnvironmentVariables(stWab ?? string.Empty);
            return stWab;
        }

        #endregion
    }
}
