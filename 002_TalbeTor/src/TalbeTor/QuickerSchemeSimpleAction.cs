/*
 * Holds a shared-action entry as JSON plus the WPF resources used to display it. SimpleActionItem
 * keeps any JSON fields it doesn't model, and two items count as equal when their Id strings match
 * ordinally. SimpleActionItemTemplateResources loads a XAML template embedded in this assembly,
 * points one of its namespace prefixes at this code, and merges the result into a caller's
 * resources.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml;

namespace TalbeTor
{
    /// <summary>
    /// Null properties are left out when the item is serialized.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class SimpleActionItem : IEquatable<SimpleActionItem>
    {
        /// <summary>
        /// JSON fields with no matching property are collected here on read and written back on
        /// write, so they survive a round trip.
        /// </summary>
        [JsonExtensionData]
        IDictionary<string, JToken> _unrecognizedFields = new Dictionary<string, JToken>();

        public string Icon { get; set; }

        public string Id { get; set; }

        public string TemplateId { get; set; }

        public string Description { get; set; }

        public string Title { get; set; }

        public string SharedActionId { get; set; }

        public bool Equals(SimpleActionItem other)
        {
            // Two items that both have a null Id compare equal, which matches the hash of 0 given
            // below.
            return other != null && string.Equals(Id, other.Id, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SimpleActionItem);
        }

        public override int GetHashCode()
        {
            return Id != null ? StringComparer.Ordinal.GetHashCode(Id) : 0;
        }

        public override string ToString()
        {
            // Picks the first non-blank of Title and Description, then Id, then an empty string;
            // Title "  " with Description "d" gives "d".
            return string.IsNullOrWhiteSpace(Title) ? (string.IsNullOrWhiteSpace(Description) ? Id ?? string.Empty : Description) : Title;
        }
    }

    public static class SimpleActionItemTemplateResources
    {
        public const string TemplateRelativePath = "Themes/SimpleActionItemTemplate.xaml";

        public static ResourceDictionary CreateDictionary()
        {
            var assembly = typeof(SimpleActionItem).Assembly;
            var assemblyName = assembly.GetName().Name ?? throw new InvalidOperationException("TalbeTor assembly name is missing.");

            var xaml = new XmlDocument();
            xaml.LoadXml(Prilalio.Utils.Loader.ReadText(TemplateRelativePath, assembly));
            // Binds the prefix ceaq to "clr-namespace:TalbeTor;assembly=" plus the assembly name,
            // so the template can refer to types in this namespace.
            xaml.DocumentElement.SetAttribute("xmlns:ceaq", $"clr-namespace:{typeof(SimpleActionItem).Namespace};assembly={assemblyName}");

            using (var reader = new XmlNodeReader(xaml))
            {
                return (ResourceDictionary)System.Windows.Markup.XamlReader.Load(reader);
            }
        }

        public static void MergeInto(ResourceDictionary resources)
        {
            if (resources == null)
            {
                throw new ArgumentNullException(nameof(resources));
            }

            // Each call parses the template again and adds another copy, so repeated calls on the
            // same resources stack duplicates.
            resources.MergedDictionaries.Add(CreateDictionary());
        }
    }
}
