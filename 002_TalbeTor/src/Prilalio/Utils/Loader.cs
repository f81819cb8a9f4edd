/*
 * Reads an embedded resource of an assembly as UTF-8 text.
 */
using System.IO;
using System.Reflection;
using System.Text;

namespace Prilalio.Utils
{
    public static class Loader
    {
        /// <summary>
        /// Text of the embedded resource named exactly relativePath.
        /// </summary>
        public static string ReadText(string relativePath, Assembly assembly)
        {
            // A name that matches no manifest resource throws FileNotFoundException instead of
            // passing null on.
            var stream = assembly.GetManifestResourceStream(relativePath)
                ?? throw new FileNotFoundException("Resource not found: " + relativePath);
            // Disposing the reader also closes the resource stream.
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
