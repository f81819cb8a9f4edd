/*
 * Thin clipboard wrapper. Reading swallows every exception and returns null, while writing turns
 * null into an empty string and lets clipboard errors reach the caller.
 */
using System.Windows;

namespace Quicker.PluginSdk.Host
{
    public static class QuickerClipboard
    {
        public static string GetText()
        {
            try
            {
                return Clipboard.GetText();
            }
            catch
            {
                return null;
            }
        }

        public static void SetText(string text)
        {
            Clipboard.SetText(text ?? string.Empty);
        }
    }
}
