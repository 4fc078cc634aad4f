/*
 * Bridges native mount and USB notifications into managed callbacks. RegisterMountEventCB stores
 * the caller's handler and gives the native library a static wrapper. That wrapper records each
 * mount path in a USB list or a network-share list, then forwards the event. RegisterUSBEventCB
 * passes its handler straight to the native library. Both lists are public static and shared
 * across the process.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections.Generic;

namespace Platforms.OSEventsHandler
{
    public class MacUSBDriveDetector
    {
        public delegate void OnMountEvent(string sBSDDev, string sMountPath, bool bIsUSB, bool inserted);
        public delegate void Virtual_OnUSBEvent(string USBDevPath, string USBMntPath, string USBRegName, string USBSerialNumber, bool inserted);
        static OnMountEvent userEventFunc;

        [DllImport("libUSBNotifier", EntryPoint = "RegisterVirtualOnUSBEvent")]
        public static extern void RegisterVirtualOnUSBEvent(Virtual_OnUSBEvent onUSBEvent);

        [DllImport("libMountNotifier_d", EntryPoint = "RegisterMountNotifyEvent")]
        public static extern void RegisterMountNotifyEvent(OnMountEvent onUSBEvent);

        public static void RegisterUSBEventCB(Virtual_OnUSBEvent evtFunc)
        {
            Debug.Print("\n\nPlatforms.OSEventsHandler.MacUSBDriveDetector.RegisterUSBEventCB... \n\n");
            MacUSBDriveDetector.RegisterVirtualOnUSBEvent(evtFunc);
        }

        public static List<String> lstMappedNetwork = new List<string>();
        public static List<String> lstInsertedUSB = new List<string>();
        public static void RegisterMountEventCB(OnMountEvent evtFunc)
        {
            Debug.Print("\n\nPlatforms.OSEventsHandler.MacUSBDriveDetector.RegisterMountEventCB... \n\n");
            userEventFunc = evtFunc;
            MacUSBDriveDetector.RegisterMountNotifyEvent(myMountEventFunc);
        }

        /// <summary>
        /// Kept in a static readonly field so the delegate handed to native code stays reachable; a
        /// temporary delegate could be garbage-collected while native code still calls it.
        /// </summary>
        static readonly OnMountEvent myMountEventFunc = OnMyMountEvent;

        static void OnMyMountEvent(string sBSDDev, string sMountPath, bool bIsUSB, bool inserted)
        {
            
            try {
                // Duplicate inserts add the path again, and a removal drops only the first
                // matching entry.
                List<string> sellectedList = bIsUSB ? lstInsertedUSB : lstMappedNetwork;
                if (inserted)
                {                    
                    sellectedList.Add(sMountPath);
                    Debug.Print("* {0} was added to {1} List ", sMountPath, bIsUSB ? " USB " : " Mapped/Mounted Network Share");
                }
                    
                else
                {
                    sellectedList.Remove(sMountPath);
                    Debug.Print("* {0} was removed from {1} List ", sMountPath, bIsUSB ? " USB " : " Mapped/Mounted Network Share");
                }
                    
                
                // A null handler throws here, but only after the list was already updated.
                userEventFunc(sBSDDev, sMountPath, bIsUSB, inserted);
                
            }
            catch (Exception e)
            {
                // Exceptions are logged, not rethrown, so none reach the native caller.
                Debug.Print("\n\n--- Exception in Platforms.OSEventsHandler.MacUSBDriveDetector.OnMyMountEvent : while trying to {0} {1} to/from {2} List.\n{3} ", inserted ? "Add" : "Remove", sMountPath, bIsUSB ? " USB " : " Mapped/Mounted Network Share", e);
            }
        }
    }
}
