using System;
using System.Text;

using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;

using System.Management;

namespace Platforms
{
    public class NotificationStateCheck
    {
        public enum UserNotificationState
        {
            NotPresent                  = 1,                       
            Busy                        = 2,       
            RunningDirect3dFullScreen   = 3,
            PresentationMode            = 4,       
            AcceptsNotifications        = 5,
            QuietTime                   = 6
        }

        /// <summary>
        /// Used to determine if any of the windows displayed fills all of the
        /// screen real estate (meaning other notifications should be delayed.)
        /// </summary>
        public static bool IsFullScreenAppRunning()
        {
            // On a non-Windows platform nothing is checked, so the method always reports false
            // there.
            if (Platform.IsNixRunning()) {}
            else
            {
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    //Vista and later can query the system
                    UserNotificationState status = GetWin7NotificationState();

                    // Only these three states count as full screen; QuietTime and the rest
                    // report false.
                    if (status == NotificationStateCheck.UserNotificationState.PresentationMode ||
                        status == NotificationStateCheck.UserNotificationState.Busy ||
                        status == NotificationStateCheck.UserNotificationState.RunningDirect3dFullScreen)
                        return true;
                }
                else
                {
                    //Older Windows must test individual screens to see if the
                    //foreground app occupies its "real estate"
                    Screen[] screens = Screen.AllScreens;

                    // One covered screen is enough to report true.
                    foreach (Screen screen in screens)
                    {
                        if (IsForegroundFullScreen(screen))
                            return true;
                    }
                }
            }

            return false;
        }

        static UserNotificationState GetWin7NotificationState()
        {
            UserNotificationState pquns;
    
            int hr = WinNat.SHQueryUserNotificationState(
                    out pquns
            );

            return pquns;
        }

        static bool IsForegroundFullScreen()
        {
            return IsForegroundFullScreen(null);
        }

        static bool IsForegroundFullScreen(Screen screen)
        {
            // A null screen means the primary screen.
            if (screen == null)
            {
                screen = Screen.PrimaryScreen;
            }

            IntPtr hWnd = Platform.RetreiveForegroundWindow();

            if (hWnd == IntPtr.Zero)// Foreground window can be null in some cases.
                return false;       // In this case err on the side of caution and say it's not fullscreen.

            bool visible = WinNat.IsWindowVisible(hWnd);
            bool minimized = WinNat.IsIconic(hWnd);

            // A hidden or minimized window is never treated as covering a screen, whatever its
            // rectangle says.
            if (!visible || minimized)
                return false;

            // Get window rectangle dimensions
            WinNat.RECT appBounds;
            appBounds = new WinNat.RECT();
            // Only the size of this rectangle is compared with the screen, not its position. On a
            // 1920x1080 screen, any window at least 1920x1080 passes, including a maximized one
            // whose borders overhang.
            WinNat.GetWindowRect(new HandleRef(null, hWnd), ref appBounds);

            //See what class this window belongs to
            int count;
            // Class names of 100 characters or more come back truncated.
            StringBuilder ClassName = new StringBuilder(100);
            count = WinNat.GetClassName(hWnd, ClassName, ClassName.Capacity);

            //Build a rectangle for the top window
            Rectangle AppRect = new Rectangle(appBounds.left, appBounds.top,
                appBounds.right - appBounds.left, appBounds.bottom - appBounds.top);

            //Check to see whether current screen is covered entirely
            if (screen.Bounds.Width <= AppRect.Width && screen.Bounds.Height <= AppRect.Height)
            {
                // The desktop window also spans the screen, so its Progman and WorkerW classes
                // must not count.
                if (String.Compare(ClassName.ToString(), "Progman") == 0 ||
                    String.Compare(ClassName.ToString(), "WorkerW") == 0)
                {
                    //Progman is the desktop - get out of here!
                    return false;
                }
                else
                {
                        return true;
                }
            }
            else
                return false;
        }
    }
}
