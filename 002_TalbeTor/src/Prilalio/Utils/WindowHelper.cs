using System;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using Prilalio.Utils.Win32;

namespace Prilalio.Utils
{
    public static class WindowHelper
    {
        /// <summary>
        /// The WPF window of this process with that handle, else null.
        /// </summary>
        public static Window GetWindow(IntPtr hwnd)
        {
            return Application.Current?.Windows.Cast<Window>().FirstOrDefault(x => new WindowInteropHelper(x).Handle == hwnd);
        }

        /// <summary>
        /// The foreground window when it is one of this process.
        /// </summary>
        public static Window GetWindow()
        {
            return GetWindow(GetForeGroundWindow());
        }

        public static T GetWindow<T>(IntPtr hwnd) where T : Window
        {
            return GetWindow(hwnd) as T;
        }

        public static Window TryGetWindow(IntPtr hwnd)
        {
            return CommonUtil.TryInvoke(() => GetWindow(hwnd));
        }

        public static IntPtr GetForeGroundWindow()
        {
            return NativeMethods.GetForegroundWindowHandle();
        }

        /// <summary>
        /// Runs the action now if the window is loaded, otherwise once on its first Loaded event.
        /// </summary>
        public static void DoActionOnLoaded(Window window, Action action)
        {
            if (window.IsLoaded)
            {
                action();
                return;
            }
            void OnLoaded(object sender, RoutedEventArgs e)
            {
                window.Loaded -= OnLoaded;
                action();
            }
            window.Loaded += OnLoaded;
        }
    }
}
