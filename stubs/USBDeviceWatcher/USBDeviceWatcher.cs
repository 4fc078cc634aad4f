// Stand-in for DordeLix.Monitor.USBDeviceWatcher, the device watcher that reports USB volumes being
// plugged in and out (a device; not available here). Only the type and its nested USBVolume are
// passed through by the program, so the stand-in carries the volume's fields and nothing else.
namespace DordeLix.Monitor
{
    public class USBDeviceWatcher
    {
        public class USBVolume
        {
            public string sDevicePath;
            public string sMountPath;
            public string sName;
            public string sSerial;
        }
    }
}
