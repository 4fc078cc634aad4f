/*
 * Decides whether a backup may run on the current network connection. The allowed-SSID list is
 * read from settings once, in the constructor, while IsSSIDAllowed rereads the allow-all flag and
 * the safelist text on each call. The checks run in order: a disallowed connection type denies;
 * allow-all or an empty safelist permits; a non-WiFi or undetectable connection permits; an
 * unreadable SSID permits. Otherwise the SSID must match a safelist entry, ignoring case.
 */
using System;
using System.Collections.Generic;
using Platforms;
using Dalvonia.CommonTypes;

namespace Dalvonia.WifiManager
{
    class WifiManager
    {
        /// <summary>
        /// Filled only by LoadSSIDList at construction; entries are trimmed and may include empty
        /// strings.
        /// </summary>
        readonly List<string> _ssids = new List<string>();

        public WifiManager()
        {
            LoadSSIDList();
        }

        void LoadSSIDList()
        {
            Settings settings = Settings.GetInstance();
            string configsSSIDs = settings._Configurations.WifiSafelist;
            if (string.IsNullOrEmpty(configsSSIDs))
                return;
            // Commas become semicolons and each entry is trimmed, so "Home, Office" and "Home;Office"
            // both split into "Home" and "Office". Empty entries such as from a trailing separator
            // are kept but never match, since an empty current SSID returns earlier.
            configsSSIDs = configsSSIDs.Replace(",", ";");
            string[] arrssids = configsSSIDs.Split(';');
            _ssids.AddRange(Array.ConvertAll(arrssids, s => s.Trim()));
        }

        bool IsWifi()
        {
            bool isWifi;
            try
            {
                isWifi = Platform.AreWeConnectedToWifi();
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed parsing connection type: " + e.Message);
                // A detection failure counts as not WiFi, which IsSSIDAllowed then treats as
                // allowed.
                isWifi = false;
            }
            return isWifi;
        }

        string GetWifiSSID()
        {
            return Platform.GetCurrentWiFiSSID();
        }

        public bool IsSSIDAllowed()
        {
            Settings settings = Settings.GetInstance();
            ConnectionsType current_type = new ConnectionsType();
            // This check comes first, so a disallowed connection type blocks backup even when
            // AllowAllWifi is set.
            if (!current_type.bIsConnectionTypeAllowed())
                return false;
            if (settings._Configurations.AllowAllWifi || string.IsNullOrEmpty(settings._Configurations.WifiSafelist))
                return true;
            if (!IsWifi())
            {
                System.Diagnostics.Debug.Print("IsSSIDAllowed ? not connected to WiFi");
                return true;
            }
            string connected_ssid = GetWifiSSID();

            if (string.IsNullOrEmpty(connected_ssid))
            {
                CoreStaticMembers.ologger.LogError("Failed getting network SSID, allowing connection");
                return true;
            }

            foreach (string ssid in _ssids)
            {
                // Case is ignored, so a safelist entry "office" matches a connected SSID "Office";
                // the first match returns.
                if (string.Compare(ssid, connected_ssid, true) == 0)
                {
                    CoreStaticMembers.ologger.LogToFile(string.Format("Backup is allowed for SSID: {0}",
                                                                      connected_ssid));
                    return true;
                }
            }
            CoreStaticMembers.ologger.LogToFile(string.Format("Backup is not allowed for SSID: {0}", connected_ssid));
            return false;
        }
    }
}
