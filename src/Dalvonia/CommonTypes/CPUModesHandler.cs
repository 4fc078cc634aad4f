using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Dalvonia.CommonTypes
{
    /// <summary>
    /// Class to handle the CPU mode switch between user defined to turbo while suspend encountered or idle happnes
    /// </summary>
    internal class CPUModesHandler
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            [MarshalAs(UnmanagedType.U4)]
            public Int32 cbSize;
            [MarshalAs(UnmanagedType.U4)]
            public Int32 dwTime;
            public static readonly Int32 SizeOf = Marshal.SizeOf(typeof(LASTINPUTINFO));
        }

        /// <summary>
        /// Returns the tick count of the last keyboard or mouse input in this session; cbSize must
        /// be set before the call or it fails.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool GetLastInputInfo(out LASTINPUTINFO plii);

        /// <summary>
        /// hold the user last cpu mode selection before the suspend.
        /// will be assigned back when resumed
        /// </summary>
        eunmCPUMode enumLastCPUModeBeforeSuspend;

        /// <summary>
        /// indictes if the idle event had been encountered or not
        /// </summary>
        bool bIdleTimeEncountered = false;
        /// <summary>
        /// Stops a second Resume from running while idle has not begun again, so the saved mode is
        /// restored once per idle period.
        /// </summary>
        bool bResumeCalled = false;
        System.Timers.Timer oIdleTimer;

        /// <summary>
        /// Create the events handler for user login/logout events (screen Lock/Unlock) and the idle timer
        /// </summary>
        public void vIntializeWindowsEventsListiners()
        {
            // Subscribes and builds the timer only on the first call, so calling this again after
            // a stop just re-enables the timer without doubling the handlers.
            if (oIdleTimer == null)
            {
                Microsoft.Win32.SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
                oIdleTimer = new System.Timers.Timer();
                oIdleTimer.Interval = 1000;
                oIdleTimer.Elapsed += new System.Timers.ElapsedEventHandler(oIdleTimer_Elapsed);
            }
            oIdleTimer.Enabled = true;
        }

        public void vStopWindowsEventsListiners()
        {
            // Stops only the idle timer; the SessionSwitch handler stays subscribed, so lock and
            // unlock still switch the mode.
            oIdleTimer.Stop();
        }

        bool bSessionLockedFired = false;
        bool bSessionUnLockedFired = false;
        /// <summary>
        /// Used for idle time calculation from the last user input
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void oIdleTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Off while the check runs so a slow tick cannot overlap the next one; it is turned
            // back on at the end.
            oIdleTimer.Enabled = false;
            int nIdleTime = 0;

            LASTINPUTINFO lastinputinfo = new LASTINPUTINFO();
            lastinputinfo.cbSize = (Marshal.SizeOf(lastinputinfo));
            lastinputinfo.dwTime = 0;

            if ((GetLastInputInfo(out lastinputinfo))) // Gets the latest user activity
            {
                int nLastInputTime = lastinputinfo.dwTime;
                int nCurrentTime = System.Environment.TickCount;
                // Both are millisecond tick counts, so their difference is the idle time, e.g.
                // TickCount 500000 and last input 430000 give 70000 ms, or 70 s.
                nIdleTime = nCurrentTime - nLastInputTime;
            }
            // A failed call leaves nIdleTime at 0, so that tick changes nothing.
            if (nIdleTime > 0)
            {
                int nIdlesecs = nIdleTime /1000;
                // The 60-second threshold together with bIdleTimeEncountered makes the switch to
                // turbo happen once per idle period, not on every tick.
                if (nIdlesecs >= 60 && !bIdleTimeEncountered)
                {
                    bIdleTimeEncountered = true;
                    // If the session lock already switched to turbo, a second Suspend would save
                    // TurboMode as the user mode and it would never be restored.
                    if (!bSessionLockedFired)
                        SystemEvents_PowerModeChanged(null, new PowerModeChangedEventArgs(PowerModes.Suspend));
                    bResumeCalled = false;
                    bSessionUnLockedFired = false;
                   
                    CoreStaticMembers.ologger.LogToFile(" IDLE TIME : ..... " + nIdlesecs.ToString(), JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Normal);
                }
                else if (nIdlesecs < 60 && bIdleTimeEncountered)
                {
                    nIdlesecs = nIdleTime;
                    bIdleTimeEncountered = false;
                    if (!bResumeCalled)
                    {
                        // After an unlock has already restored the mode, the first input must not
                        // restore it again.
                        if (!bSessionUnLockedFired)
                            SystemEvents_PowerModeChanged(null, new PowerModeChangedEventArgs(PowerModes.Resume));
                        bResumeCalled = true;
                    }
                }
            }
            oIdleTimer.Enabled = true;
        }

        /// <summary>
        /// handle session event which invokes the power modes event change function
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void SystemEvents_SessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
        {
            // Only lock and unlock are handled; other reasons such as logon or remote connect
            // leave the mode as it is.
            switch (e.Reason)
            {
                case Microsoft.Win32.SessionSwitchReason.SessionLock:
                    if (!bIdleTimeEncountered)
                        SystemEvents_PowerModeChanged(null, new PowerModeChangedEventArgs(PowerModes.Suspend));
                    bSessionLockedFired = true;
                    bSessionUnLockedFired = false;

                    CoreStaticMembers.ologger.LogToFile(" Session Lock : ..... ", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Normal);
                    break;
                case Microsoft.Win32.SessionSwitchReason.SessionUnlock:
                    SystemEvents_PowerModeChanged(null, new PowerModeChangedEventArgs(PowerModes.Resume));
                    bSessionUnLockedFired = true;
                    bSessionLockedFired = false;

                    CoreStaticMembers.ologger.LogToFile(" Session UnLock : ..... ", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Normal);
                    break;
            }
        }

        public void vSwitchModes()
        {

        }

       
        /// <summary>
        /// handle suspend and resume to switch the cpu mode between user defined and turbo
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // Suspend saves the current mode and then forces turbo; Resume puts back whatever was
            // saved last, so two Suspends in a row lose the user's mode.
            if (e.Mode == PowerModes.Suspend)
            {
                //Save User Mode CPU to switch it back while Resumed
                enumLastCPUModeBeforeSuspend = CoreStaticMembers.oSettings.CPUMode;
                CoreStaticMembers.oSettings.CPUMode = eunmCPUMode.TurboMode;
            }
            else if (e.Mode == PowerModes.Resume)
            {
                CoreStaticMembers.oSettings.CPUMode = enumLastCPUModeBeforeSuspend;
            }
        }
    }

}
