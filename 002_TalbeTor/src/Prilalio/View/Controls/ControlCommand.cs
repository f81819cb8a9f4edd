/*
 * Provides a shared command binding that opens the GoToPage command's string parameter through the
 * shell.
 */
using System.Diagnostics;
using System.Windows.Input;

namespace Prilalio.View.Controls
{
    public static class ControlCommand
    {
        public static CommandBinding ClickLink = 
            new CommandBinding(NavigationCommands.GoToPage, (s, e) => 
            {
                // The cast needs a string parameter. Disposing frees only the Process object, not
                // the program it started.
                using (var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        UseShellExecute = true,
                        FileName = (string)e.Parameter
                    }
                })
                {
                    process.Start();
                }
            });
    }
}
