/*
 * Base for typed views over JSON. The constructor turns any object into a JToken with
 * JToken.FromObject, and subclass properties read values by key, with CallerMemberName supplying
 * the calling member's name as that key.
 */
using Prilalio.Utils.Extension;
using Newtonsoft.Json.Linq;
using System.Runtime.CompilerServices;
namespace TalbeTor
{
    #region wrapper
    public abstract class JTokenWrapper
    {
        public readonly JToken Obj;
        public JTokenWrapper(object obj) { Obj = JToken.FromObject(obj); }
        public T GetProperty<T>([CallerMemberName] string key = null)
        {
            var token = GetProperty(key);
            if (token == null)
            {
                return default;
            }
            return token.ToObject<T>();
        }


        /// <summary>
        /// Returns null when Obj is not a JObject or lacks the key, so GetProperty&lt;T&gt; yields
        /// default(T) for a missing key instead of throwing.
        /// </summary>
        public JToken GetProperty([CallerMemberName] string key = null)
        {
            if (Obj is JObject jObject)
            {
                if (!jObject.ContainsKey(key))
                {
                    return null;
                }
                return Obj[key];
            }
            return null;
        }

        public JToken GetPropertyLower([CallerMemberName] string key = null) => Obj[key.LowerFirstLetter()];

        public JToken ElementAt(int index) => Obj[index];



    }
    #endregion
}
