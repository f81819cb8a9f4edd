/*
 * Pulls a clip item's type id out of JSON and maps it to a caller-chosen enum, returning default
 * for a missing, non-scalar or undefined value. Both ReadType overloads take the first property
 * that IsTypeProperty accepts, one by streaming tokens from text and one by scanning a JObject.
 * Each passes the raw scalar to ParseType, which routes numbers and strings through ToDefinedEnum.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
#nullable disable

namespace BetterClip.Model.Clip
{
    public static class ClipItemWireTypeReader
    {
        /// <summary>
        /// Only top-level properties are examined, because Skip steps over every other value,
        /// nested objects and arrays included. Text that does not start with an object gives
        /// default, while malformed JSON makes the reader throw.
        /// </summary>
        public static TEnum ReadType<TEnum>(string json) where TEnum : struct, Enum
        {
            using (var stringReader = new System.IO.StringReader(json))
            using (var jsonReader = new JsonTextReader(stringReader)
            {
                DateParseHandling = DateParseHandling.DateTimeOffset,
                FloatParseHandling = FloatParseHandling.Double,
                MaxDepth = 128
            })
            {
                if (!jsonReader.Read() || jsonReader.TokenType != JsonToken.StartObject) return default;

                while (jsonReader.Read())
                {
                    if (jsonReader.TokenType == JsonToken.EndObject) break;
                    if (jsonReader.TokenType != JsonToken.PropertyName) continue;

                    var name = jsonReader.Value as string;
                    jsonReader.Read();
                    // An object or array value has a null Value here, so that alias returns
                    // default and later aliases are not checked.
                    if (IsTypeProperty(name)) return ParseType<TEnum>(jsonReader.Value);
                    jsonReader.Skip();
                }

                return default;
            }
        }

        public static TEnum ReadType<TEnum>(JObject item) where TEnum : struct, Enum
        {
            foreach (var property in item.Properties())
            {
                if (IsTypeProperty(property.Name))
                    return ParseType<TEnum>((property.Value as JValue)?.Value);
            }

            return default;
        }

        public static TEnum ParseType<TEnum>(object value) where TEnum : struct, Enum
        {
            switch (value)
            {
                case null:
                    return default;
                case TEnum typed:
                    return typed;
                case int number:
                    return ToDefinedEnum<TEnum>(number);
                case long number:
                    return number < int.MinValue || number > int.MaxValue
                        ? default
                        : ToDefinedEnum<TEnum>((int)number);
                // Empty or blank text falls out of the switch into Convert.ToInt32, whose
                // FormatException yields default.
                case string text when !string.IsNullOrWhiteSpace(text):
                    // Enum.TryParse also takes digit strings, so only a defined member is kept;
                    // any other digit string goes through the numeric check below.
                    if (Enum.TryParse(text, true, out TEnum parsed) && Enum.IsDefined(typeof(TEnum), parsed)) return parsed;
                    return int.TryParse(text, out var numeric) ? ToDefinedEnum<TEnum>(numeric) : default;
            }

            try
            {
                // A double is rounded, so 2.6 becomes 3.
                return ToDefinedEnum<TEnum>(Convert.ToInt32(value, CultureInfo.InvariantCulture));
            }
            catch
            {
                return default;
            }
        }

        static TEnum ToDefinedEnum<TEnum>(int number) where TEnum : struct, Enum
        {
            // Enum.IsDefined throws when TEnum's underlying type is not int. Example: with members
            // 0 to 3, the number 4 gives default.
            return Enum.IsDefined(typeof(TEnum), number)
                ? (TEnum)Enum.ToObject(typeof(TEnum), number)
                : default;
        }

        static bool IsTypeProperty(string name)
        {
            return name == "ObjType" || name == "Type" || name == "objType";
        }
    }
}
