/*
 * Imports the user32 calls that read the foreground window, find the process that owns a window,
 * and restore and activate a window.
 */
using System;
using System.Runtime.InteropServices;

namespace Prilalio.Utils.Win32
{
    public static class NativeMethods
    {
        /// <summary>
        /// This import is private, so other code reaches it through GetForegroundWindowHandle.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// The return value is the thread id, and the process id comes back through processId.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll")]
        internal static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        internal static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        public static IntPtr GetForegroundWindowHandle()
        {
            return GetForegroundWindow();
        }
    }
}
