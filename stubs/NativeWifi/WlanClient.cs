// Stand-in for the Managed Wifi API (NativeWifi, wlanapi.dll), which is not served here.
// Only the members that Platforms.Platform calls. This machine has no WLAN service, so the
// client lists no interfaces.
using System;

namespace NativeWifi
{
    public class WlanClient
    {
        public WlanInterface[] Interfaces
        {
            get { return new WlanInterface[0]; }
        }

        public class WlanInterface
        {
            public Wlan.WlanConnectionAttributes CurrentConnection
            {
                get { return new Wlan.WlanConnectionAttributes(); }
            }

            public Wlan.WlanAvailableNetwork[] GetAvailableNetworkList(Wlan.WlanGetAvailableNetworkFlags flags)
            {
                return new Wlan.WlanAvailableNetwork[0];
            }
        }
    }
}
