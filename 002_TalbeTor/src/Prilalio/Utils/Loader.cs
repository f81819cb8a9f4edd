using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Prilalio.Utils
{
    public static class Loader
    {
        /// <summary>
        /// Text of the embedded resource named exactly relativePath, else of the one whose name
        /// ends with the path in dotted form.
        /// </summary>
        public static string ReadText(string relativePath, Assembly assembly)
        {
            var names = assembly.GetManifestResourceNames();
            var name = names.FirstOrDefault(x => x == relativePath)
                ?? names.FirstOrDefault(x => x.EndsWith("." + relativePath.Replace('/', '.')))
                ?? throw new FileNotFoundException("Resource not found: " + relativePath);
            using (var reader = new StreamReader(assembly.GetManifestResourceStream(name), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
