/*
 * Turns an object into a name-to-value dictionary by reading its public properties through
 * reflection, and can rename each key with a function the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prilalio.Utils.Extension
{
    public static class ObjectExt
    {
        public static IDictionary<string, object> ToParamDict(this object obj)
        {
            if (obj == null) return new Dictionary<string, object>();
            if (obj is IDictionary<string, object> dict) return dict;
            return obj.GetType().GetProperties().ToDictionary(x => x.Name, x => x.GetValue(obj));
        }
        public static Dictionary<string, object> ToParamDict(this object obj, Func<string, string> nameFunc)
        {
            if (obj == null) return new Dictionary<string, object>();
            // Unlike the overload above, an existing dictionary is not passed through here.
            // ToDictionary throws if nameFunc maps two property names to the same key.
            return obj.GetType().GetProperties().ToDictionary(x => nameFunc.Invoke(x.Name),x => x.GetValue(obj));
        }
    }
}
