using System;
using System.Diagnostics;
using System.Linq;

namespace Prilalio.Utils.Win32
{
    /// <summary>
    /// A top-level window and the process that owns it.
    /// </summary>
    public class WinProperty
    {
        static readonly string[] BrowserNames = { "chrome", "msedge", "firefox", "brave", "opera", "vivaldi" };
        const int SW_RESTORE = 9;

        public IntPtr Handle { get; private set; }

        public string ProcessName { get; private set; }

        public bool IsBrowser => BrowserNames.Contains(ProcessName, StringComparer.OrdinalIgnoreCase);

        public static WinProperty Get(IntPtr hwnd)
        {
            NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
            var name = CommonUtil.TryInvoke(() => Process.GetProcessById((int)pid).ProcessName);
            return new WinProperty { Handle = hwnd, ProcessName = name };
        }

        /// <summary>
        /// Restores the window if it is minimised and brings it to the front.
        /// </summary>
        public void Show()
        {
            if (NativeMethods.IsIconic(Handle))
            {
                NativeMethods.ShowWindow(Handle, SW_RESTORE);
            }
            NativeMethods.SetForegroundWindow(Handle);
        }
    }
}
