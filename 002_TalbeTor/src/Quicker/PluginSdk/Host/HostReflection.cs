/*
 * Reflection helpers that find a type by full name across named and loaded assemblies and read
 * static or instance members by name. A lookup that finds nothing returns null instead of
 * throwing. The sharing service uses these to reach host types it cannot reference at compile
 * time.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Quicker.PluginSdk.Host
{
    internal static class HostReflection
    {
        /// <summary>
        /// Each assembly name is first tried as an assembly-qualified name: for example, ("A.B",
        /// "X") probes "A.B, X". If no names are given, only the entry assembly and the
        /// loaded-assembly scans below run.
        /// </summary>
        public static Type ResolveType(string fullTypeName, params string[] assemblyNames)
        {
            foreach (var a in assemblyNames)
            {
                var type = Type.GetType(fullTypeName + ", " + a, throwOnError: false);
                if (type != null)
                {
                    return type;
                }
            }

            // Fallbacks: entry assembly and All loaded assemblies.
            var entry = Assembly.GetEntryAssembly()?.GetType(fullTypeName);
            if (entry != null)
            {
                return entry;
            }

            // This loop only scans assemblies whose simple name matches a requested name, ignoring
            // case. With an empty name list, every loaded assembly passes the filter.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var name = asm.GetName().Name;
                if (assemblyNames.Length > 0 && !assemblyNames.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                var type = asm.GetType(fullTypeName);
                if (type != null)
                {
                    return type;
                }
            }

            // Last resort: any loaded assembly that defines the type is accepted, even one outside
            // the requested names.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = asm.GetType(fullTypeName);
                if (type != null)
                {
                    return type;
                }
            }

            return null;
        }

        /// <summary>
        /// A null from the public static property, whether it is missing or holds null, leads to a
        /// search for a non-public static property of the same name.
        /// </summary>
        public static object GetStaticProperty(Type type, string propertyName)
        {
            var publicProperty = type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Static);
            var value = publicProperty?.GetValue(null);
            if (value == null)
            {
                var nonPublicProperty = type.GetProperty(propertyName, BindingFlags.NonPublic | BindingFlags.Static);
                if (nonPublicProperty == null)
                {
                    return null;
                }
                value = nonPublicProperty.GetValue(null);
            }
            return value;
        }

        /// <summary>
        /// Looks up a public property, then a public field, then widens to non-public members, so a
        /// null-valued public member is treated like a missing one. target must not be null.
        /// </summary>
        public static object GetMemberValue(object target, string name)
        {
            var t = target.GetType();
            var value = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance)?.GetValue(target)
                        ?? t.GetField(name, BindingFlags.Public | BindingFlags.Instance)?.GetValue(target);
            if (value == null)
            {
                value = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(target)
                        ?? t.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(target);
            }
            return value; // 可能返回 null
        }

        public static string AsString(object value) => value?.ToString();
    }
}
