// Stand-in for the Managed Wifi API (NativeWifi, wlanapi.dll), which is not served here.
// Only the types and fields that Platforms.Platform reads.
using System;

namespace NativeWifi
{
    public static class Wlan
    {
        [Flags]
        public enum WlanGetAvailableNetworkFlags
        {
            IncludeAllAdhocProfiles = 0x00000001,
            IncludeAllManualHiddenProfiles = 0x00000002
        }

        public enum WlanInterfaceState
        {
            NotReady = 0,
            Connected = 1,
            AdHocNetworkFormed = 2,
            Disconnecting = 3,
            Disconnected = 4,
            Associating = 5,
            Discovering = 6,
            Authenticating = 7
        }

        public struct Dot11Ssid
        {
            public uint SSIDLength;
            public byte[] SSID;
        }

        public struct WlanAvailableNetwork
        {
            public Dot11Ssid dot11Ssid;
            public bool securityEnabled;
            public uint wlanSignalQuality;
        }

        public struct WlanAssociationAttributes
        {
            public Dot11Ssid dot11Ssid;
        }

        public struct WlanConnectionAttributes
        {
            public WlanInterfaceState isState;
            public WlanAssociationAttributes wlanAssociationAttributes;
        }
    }
}
