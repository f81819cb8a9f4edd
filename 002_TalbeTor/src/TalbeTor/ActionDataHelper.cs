/*
 * Pulls an ActionItem out of drag-and-drop data or the clipboard, accepting it in several shapes.
 * ExtractActionFromRaw is the single path every shape goes through. It returns an ActionItem
 * directly, unwraps ActionItemDragObject, and maps same-named types from other assemblies by
 * reflection. For raw bytes or streams it tries BinaryFormatter deserialization, limited by
 * ActionPayloadBinder. Deserialization tries the whole buffer first and then a length-prefixed
 * slice. A failed attempt is swallowed, the next slice is tried, and the result is null if none
 * works.
 */
using Quicker.Common;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows;

namespace TalbeTor
{

    public static class ActionDataHelper
    {
        public static bool HasDragQuickerAction(this IDataObject data)
        {
            return data.GetDataPresent(QuickerFormats.QuickerActionDragItem);
        }

        public static ActionItem GetDragActionItem(this IDataObject data)
        {
            // Checking presence first makes a missing format yield null instead of calling
            // GetData.
            if (!data.GetDataPresent(QuickerFormats.QuickerActionDragItem)) return null;
            var raw = data.GetData(QuickerFormats.QuickerActionDragItem);
            return ExtractActionFromRaw(raw);
        }

        private static string GetDragFAIcon(this IDataObject data, bool withFA = false)
        {
            if (data.GetDataPresent(QuickerFormats.QuickerFAICON))
            {
                string icon = (string)data.GetData(QuickerFormats.QuickerFAICON);
                if (!withFA) return icon;
                return "fa:" + icon;
            }
            return null;
        }

        public static string GetDragIcon(this IDataObject data)
        {
            // Prefers the dragged action's own icon. Otherwise it returns the bare FA-format icon
            // with fa: in front, so "star" becomes "fa:star".
            return data.GetDragActionItem()?.Icon ?? data.GetDragFAIcon(true);
        }
        public static ActionItem GetActionItem(this IDataObject data)
        {
            if (!data.GetDataPresent(QuickerFormats.QuickerActionItem)) return null;
            var raw = data.GetData(QuickerFormats.QuickerActionItem);
            return ExtractActionFromRaw(raw);

        }

        public static ActionItem GetClipboardAction()
        {
            if (!Clipboard.ContainsData(QuickerFormats.QuickerActionItem)) return null;
            var raw = Clipboard.GetData(QuickerFormats.QuickerActionItem);
            return ExtractActionFromRaw(raw);
        }

        private static ActionItem ExtractActionFromRaw(object raw)
        {
            if (raw == null) return null;

            if (raw is ActionItem item) return item;
            if (raw is ActionItemDragObject drag) return drag.Action;

            // Types are matched by simple name, so look-alike types from another assembly, which
            // fail the is checks above, are still recognised.
            var rawType = raw.GetType();
            if (string.Equals(rawType.Name, nameof(ActionItemDragObject), StringComparison.Ordinal))
            {
                var inner = rawType
                    .GetProperty("Action", BindingFlags.Instance | BindingFlags.Public)
                    ?.GetValue(raw);
                // Action may itself be another wrapper or raw data, so it is fed back through this
                // method.
                return inner as ActionItem ?? ExtractActionFromRaw(inner);
            }

            if (string.Equals(rawType.Name, nameof(ActionItem), StringComparison.Ordinal) ||
                string.Equals(rawType.Name, "ActionItem2", StringComparison.Ordinal))
            {
                return MapActionViaReflection(raw, rawType);
            }

            // ToArray copies the whole stream, whatever its current position.
            if (raw is MemoryStream ms)
                return TryDeserializeActionItem(ms.ToArray());

            if (raw is byte[] bytes)
                return TryDeserializeActionItem(bytes);

            return null;
        }

        private static ActionItem TryDeserializeActionItem(byte[] bytes)
        {
            // An empty buffer skips all attempts. Slices are tried in order, and the first one
            // that yields an action wins.
            if (bytes.Length == 0) return null;

            foreach (var (index, length) in EnumerateBinaryPayloadSlices(bytes))
            {
                try
                {
                    using (var memory = new MemoryStream(bytes, index, length, writable: false))
                    {
                        var formatter = new BinaryFormatter { Binder = new ActionPayloadBinder() };
                        var deserialized = formatter.Deserialize(memory);
                        if (deserialized is ActionItem item) return item;
                        if (deserialized is ActionItemDragObject drag) return drag.Action;

                        var extracted = ExtractActionFromRaw(deserialized);
                        if (extracted != null) return extracted;
                    }
                }
                catch
                {
                    // Try another candidate payload slice.
                }
            }

            return null;
        }

        private static IEnumerable<(int index, int length)> EnumerateBinaryPayloadSlices(byte[] bytes)
        {
            // Yields the whole buffer first. Then, if the first four bytes read as an Int32 fit,
            // it yields that many bytes after them. A 20-byte buffer starting with 16 gives (0,20)
            // then (4,16); a prefix of 17 is more than the 16 bytes left, so only (0,20) is
            // yielded.
            yield return (0, bytes.Length);

            if (bytes.Length > 4)
            {
                var payloadLength = BitConverter.ToInt32(bytes, 0);
                if (payloadLength > 0 && payloadLength <= bytes.Length - 4)
                {
                    yield return (4, payloadLength);
                }
            }
        }

        /// <summary>
        /// Binds only the host's own types, and the primitives, arrays and generic collections that
        /// carry them; any other type in the payload makes Deserialize throw.
        /// </summary>
        private sealed class ActionPayloadBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Type.GetType returns null for a type it cannot load. That case throws just like
                // a disallowed type and ends the attempt on this slice.
                var type = Type.GetType(typeName + ", " + assemblyName);
                return type != null && IsAllowed(type) ? type : throw new SerializationException("Type not allowed: " + typeName);
            }

            private static bool IsAllowed(Type type)
            {
                // List<int[]> passes, since it is a core-library generic collection whose argument
                // is an array of a primitive. Dictionary<string, object> fails, because object
                // matches none of the rules.
                if (type.IsArray) return IsAllowed(type.GetElementType());
                if (type.Assembly == typeof(ActionItem).Assembly || type.IsPrimitive || type == typeof(string) ||
                    type == typeof(DateTime) || type == typeof(Guid) || type == typeof(decimal) || type == typeof(TimeSpan)) return true;
                return type.IsGenericType && type.Assembly == typeof(object).Assembly &&
                       (type.Namespace == "System.Collections.Generic" || type.GetGenericTypeDefinition() == typeof(Nullable<>)) &&
                       type.GetGenericArguments().All(IsAllowed);
            }
        }

        /// <summary>
        /// Copies only the listed properties that the source can read and ActionItem can write,
        /// leaving the rest at their defaults. SetValue throws if a source value's type does not
        /// fit the target property.
        /// </summary>
        private static ActionItem MapActionViaReflection(object raw, Type sourceType)
        {
            var mapped = new ActionItem();
            var commonProps = new[]
            {
                "Id", "Title", "Description", "Icon", "TemplateId",
                "SharedActionId", "Data", "ContextMenuData"
            };

            foreach (var propName in commonProps)
            {
                var sourceProp = sourceType.GetProperty(propName, BindingFlags.Instance | BindingFlags.Public);
                if (sourceProp == null || !sourceProp.CanRead) continue;

                var targetProp = typeof(ActionItem).GetProperty(propName, BindingFlags.Instance | BindingFlags.Public);
                if (targetProp == null || !targetProp.CanWrite) continue;

                targetProp.SetValue(mapped, sourceProp.GetValue(raw));
            }

            return mapped;
        }
    }
}
