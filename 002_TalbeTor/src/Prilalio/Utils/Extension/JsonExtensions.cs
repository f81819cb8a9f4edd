/*
 * Turns objects into JSON text and back with Newtonsoft.Json. Reading is lenient, and a failed
 * read gives default(T) instead of an exception.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Prilalio.Utils.Extension
{
    public static class JsonExtensions
    {
        public static string ToJson(this object obj, bool indented = false, bool camel = false)
        {
            var settings = new JsonSerializerSettings();
            if (camel)
            {
                // Property names are written camel-cased, so UserName becomes userName.
                settings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            }
            return JsonConvert.SerializeObject(obj, indented ? Formatting.Indented : Formatting.None, settings);
        }

        /// <summary>
        /// A lenient read: members that fail are skipped, and unreadable text gives default(T).
        /// </summary>
        public static T TryJsonToObject<T>(this string json)
        {
            try
            {
                // Each error is marked handled, so the serializer skips the bad member and carries
                // on with the rest.
                return JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings
                {
                    Error = (sender, args) => args.ErrorContext.Handled = true
                });
            }
            catch
            {
                return default(T);
            }
        }
    }
}
