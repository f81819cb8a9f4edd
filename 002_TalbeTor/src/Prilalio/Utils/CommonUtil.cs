using System;
using System.Diagnostics;

namespace Prilalio.Utils
{
    public static class CommonUtil
    {
        /// <summary>
        /// Opens a file, folder, URL or quicker: URI with the shell; a failure is swallowed.
        /// </summary>
        public static void TryOpenFileOrUrl(string path, string args = "")
        {
            try
            {
                Process.Start(new ProcessStartInfo(path, args) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        public static T TryInvoke<T>(Func<T> func)
        {
            try
            {
                return func();
            }
            catch
            {
                return default(T);
            }
        }
    }
}
