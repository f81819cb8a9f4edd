/*
 * Turns any object into a name-to-value variable dictionary, and renders variable values as text:
 * string lists one item per line and dictionaries as JSON.
 */
using System.Linq;

namespace Quicker.PluginSdk.Expressions;

/// <summary>
/// Helper extensions for expression variable dictionaries.
/// </summary>
internal static class ExpressionParamExtensions
{
    /// <summary>
    /// Null gives a new empty dictionary. A dictionary that already has the right type is returned
    /// as the same instance. Any other object gives one entry per public property, read by
    /// reflection.
    /// </summary>
    public static IDictionary<string, object?> ToParamDict(this object obj)
    {
        if (obj == null)
        {
            return new Dictionary<string, object?>();
        }

        if (obj is IDictionary<string, object?> dictionary)
        {
            return dictionary;
        }

        return obj.GetType().GetProperties().ToDictionary(
            x => x.Name,
            x => x.GetValue(obj));
    }

    public static string JoinToString(this IEnumerable<string> list, string splitter = "\r\n")
    {
        return string.Join(splitter, list);
    }

    public static string ToJson(this object obj)
    {
        return obj == null ? string.Empty : Newtonsoft.Json.JsonConvert.SerializeObject(obj);
    }

    /// <summary>
    /// A plain string is not an IEnumerable&lt;string&gt;, so it falls through to ToString. A list
    /// holding "a" and "b" becomes "a", CRLF, "b".
    /// </summary>
    public static string VarValueToString(object value)
    {
        return value switch
        {
            IEnumerable<string> list => JoinToString(list, "\r\n"),
            IDictionary<string, object> dict => ToJson(dict),
            _ => value.ToString() ?? string.Empty
        };
    }
}
