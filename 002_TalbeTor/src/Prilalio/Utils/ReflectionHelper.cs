using System;
using System.Linq;
using System.Reflection;

namespace Prilalio.Utils
{
    /// <summary>
    /// Reaches instance members, public or not (XAML-named elements are non-public fields).
    /// </summary>
    public static class ReflectionHelper
    {
        const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Copies each readable public property of source to the writable target property of the
        /// same name and an assignable type; with copyNulls false, null values are skipped.
        /// </summary>
        public static void SetObjectWithObject(object target, object source, bool copyNulls = true)
        {
            foreach (var sp in source.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                var tp = target.GetType().GetProperty(sp.Name, BindingFlags.Instance | BindingFlags.Public);
                if (!sp.CanRead || sp.GetIndexParameters().Length > 0 || tp?.GetSetMethod() == null || !tp.PropertyType.IsAssignableFrom(sp.PropertyType))
                {
                    continue;
                }
                var value = sp.GetValue(source);
                if (value != null || copyNulls)
                {
                    tp.SetValue(target, value);
                }
            }
        }

        public static object GetPValue(object obj, string propertyName)
        {
            return obj?.GetType().GetProperty(propertyName, AnyInstance)?.GetValue(obj);
        }

        public static T GetField<T>(object obj, string fieldName)
        {
            return obj?.GetType().GetField(fieldName, AnyInstance)?.GetValue(obj) is T value ? value : default(T);
        }

        public static object GetFirstFiledByType(object obj, Type fieldType)
        {
            return obj.GetType().GetFields(AnyInstance).FirstOrDefault(x => x.FieldType == fieldType)?.GetValue(obj);
        }

        public static object CallMethod(object obj, string methodName)
        {
            return obj.GetType().GetMethod(methodName, AnyInstance, null, Type.EmptyTypes, null).Invoke(obj, null);
        }
    }
}
