/*
 * Validates rich-text XML envelopes taken from clipboard payloads and round-trips clip item JSON.
 * ClipImRichPayloadPolicy decodes a string, byte array or MemoryStream and extracts an envelope
 * through ClipImRichCodec. It accepts the envelope only if it parses as XML with a known root and
 * an EditElement. ClipItemDocument keeps the whole JObject and requires an Item object. On write,
 * Item is replaced by ClipItemValueSnapshot.ToJson, which starts from a copy of the original Item
 * and overwrites only facets whose values changed, so unmodeled fields survive.
 */
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
#nullable disable
namespace BetterClip.Model.Clip
{
    /// <summary>
    /// Reads and validates rich-text envelopes that IM targets place on the clipboard.
    /// </summary>
    public static class ClipImRichPayloadPolicy
    {
        /// <summary>
        /// 2,097,152 characters. The limit applies to raw text before extraction, to the extracted
        /// envelope, and as the XML reader's document limit.
        /// </summary>
        public const int MaxEnvelopeChars = 2 * 1024 * 1024;
        /// <summary>
        /// 4*1024*1024*2 = 8,388,608 bytes. Larger byte arrays, and MemoryStreams judged by their
        /// Length, are rejected before anything is copied or decoded.
        /// </summary>
        const int MaxPayloadBytes = 4 * 1024 * 1024 * 2;
        /// <summary>
        /// Throws on invalid bytes instead of substituting U+FFFD, so TryDecodeEnvelope can catch
        /// the failure and fall back to UTF-16.
        /// </summary>
        static readonly System.Text.Encoding StrictUtf8 =
            new System.Text.UTF8Encoding(false, true);
        static readonly System.Text.Encoding StrictUtf16 =
            new System.Text.UnicodeEncoding(false, false, true);
        /// <summary>
        /// Root is the document element local name that IsUsableEnvelope accepts.
        /// </summary>
        static readonly (string Open, string Close, string Root)[] EnvelopeVariants =
        {
            ("<QQRichEditFormat>", "</QQRichEditFormat>", "QQRichEditFormat"),
            ("<WeChatRichEditFormat>", "</WeChatRichEditFormat>", "WeChatRichEditFormat")
        };

        /// <summary>
        /// Returns an empty string, never null, when no usable envelope is found; null, other
        /// payload types and oversized buffers all end in the default branch. Bytes are tried as
        /// strict UTF-8 first, then as UTF-16. Example: a 5-byte buffer that is not valid UTF-8 is
        /// rejected without a UTF-16 attempt, because its length is odd.
        /// </summary>
        public static string ReadEnvelope(object payload)
        {
            if (payload is string text)
                return ReadDecodedText(text);

            byte[] buffer;
            switch (payload)
            {
                case System.IO.MemoryStream stream when stream.Length <= MaxPayloadBytes:
                    buffer = stream.ToArray();
                    break;
                case byte[] bytes when bytes.Length <= MaxPayloadBytes:
                    buffer = bytes;
                    break;
                default:
                    return string.Empty;
            }

            var utf8 = TryDecodeEnvelope(buffer, StrictUtf8);
            // A UTF-8 decode that succeeds but yields no usable envelope still falls through to
            // the UTF-16 attempt.
            if (!string.IsNullOrEmpty(utf8)) return utf8;

            if ((buffer.Length & 1) != 0) return string.Empty;
            return TryDecodeEnvelope(buffer, StrictUtf16);
        }

        static string TryDecodeEnvelope(byte[] bytes, System.Text.Encoding encoding)
        {
            try
            {
                // Trailing NUL characters are removed first, so a zero-padded buffer extracts the
                // same text as an unpadded one.
                return ReadDecodedText(encoding.GetString(bytes).TrimEnd('\0'));
            }
            catch (System.Text.DecoderFallbackException)
            {
                return string.Empty;
            }
        }

        static string ReadDecodedText(string text)
        {
            var envelope = ExtractEnvelope(text);
            return IsUsableEnvelope(envelope) ? envelope : string.Empty;
        }

        public static string ExtractEnvelope(string raw)
        {
            // Null, empty or over-limit input returns empty without calling the codec.
            return string.IsNullOrEmpty(raw) || raw.Length > MaxEnvelopeChars
                ? string.Empty
                : ClipImRichCodec.ExtractEnvelope(raw);
        }

        public static bool IsUsableEnvelope(string envelope)
        {
            if (string.IsNullOrEmpty(envelope) || envelope.Length > MaxEnvelopeChars) return false;
            try
            {
                // DTDs are prohibited, so a DOCTYPE raises XmlException and the envelope is
                // rejected. With no resolver, no external resource is fetched.
                var settings = new System.Xml.XmlReaderSettings
                {
                    DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = MaxEnvelopeChars
                };
                using (var reader = System.Xml.XmlReader.Create(
                    new System.IO.StringReader(envelope),
                    settings))
                {
                    var document = System.Xml.Linq.XDocument.Load(reader);
                    var root = document.Root;
                    // Roots match by local name, so any namespace is ignored, and EditElement may
                    // sit at any depth. Example: a known root with no EditElement descendant is
                    // not usable.
                    return root != null &&
                        EnvelopeVariants.Any(variant => root.Name.LocalName == variant.Root) &&
                        root.Descendants().Any(element => element.Name.LocalName == "EditElement");
                }
            }
            catch (System.Xml.XmlException)
            {
                // Malformed XML or a breach of the size limit means not usable; other exception
                // types are not caught.
                return false;
            }
        }
    }

    /// <summary>
    /// Preserves the original raw JSON token tree so that unmodeled peer fields
    /// survive parse and serialization; only the Item object is required.
    /// </summary>
    public sealed class ClipItemDocument
    {
        /// <summary>
        /// Root is kept by reference, and Write later changes it. A missing, null or non-object
        /// Item throws JsonSerializationException, so every constructed document has an Item and a
        /// snapshot.
        /// </summary>
        ClipItemDocument(JObject root)
        {
            Root = root;
            if (!(root["Item"] is JObject item)) throw new JsonSerializationException("Clip item Data requires an Item object.");
            Item = item;
            ValueSnapshot = ClipItemValueSnapshot.FromJson(Item);
        }

        public JObject Root { get; }
        public JObject Item { get; }
        public ClipItemValueSnapshot ValueSnapshot { get; }
        /// <summary>
        /// These accessors read Root on each call, so they see any change to it; a missing property
        /// reads as null.
        /// </summary>
        public string Id => Root.Value<string>("Id");
        public string Title => Root.Value<string>("Title");
        public string Description => Root.Value<string>("Description");
        public string SourceProcessName => Root.Value<string>("SourceProcessName");
        public DateTime? CreateTime => Root.Value<DateTime?>("CreateTime");
        public DateTime? UpdateTime => Root.Value<DateTime?>("UpdateTime");
        public bool? IsTop => Root.Value<bool?>("IsTop");
        public int? SubIndex => Root.Value<int?>("SubIndex");

        /// <summary>
        /// Expects the reader on the object's start token, as Deserialize arranges. The whole
        /// object is loaded, including fields that no model property covers.
        /// </summary>
        public static ClipItemDocument Read(JsonReader reader) => new ClipItemDocument(JObject.Load(reader));

        /// <summary>
        /// The serializer's output for the model must contain an Item object, or the constructor
        /// throws.
        /// </summary>
        public static ClipItemDocument FromModel(object model, JsonSerializer serializer) =>
            new ClipItemDocument(JObject.FromObject(model, serializer));

        /// <summary>
        /// Replaces Root's Item with a freshly built snapshot object before writing, so the output
        /// reflects snapshot edits. Afterwards, the Item property still refers to the token that
        /// was replaced.
        /// </summary>
        public void Write(JsonWriter writer)
        {
            var itemSnapshot = ValueSnapshot.ToJson();
            // JSON object property order is not significant. When a canonical ObjType
            // exists, remove the residual type aliases so no two facets disagree.
            if (itemSnapshot.Property("ObjType", StringComparison.Ordinal) != null)
            {
                // Example: an Item with ObjType 1 and Type 1 is written with ObjType only; an Item
                // carrying only Type keeps it.
                itemSnapshot.Property("Type", StringComparison.Ordinal)?.Remove();
                itemSnapshot.Property("objType", StringComparison.Ordinal)?.Remove();
            }
            Root["Item"] = itemSnapshot;
            Root.WriteTo(writer);
        }
    }

    public static class ClipItemDocumentCodec
    {
        /// <summary>
        /// Goes through ClipItemDocument so the Item requirement is checked before binding. It then
        /// binds the entire root, not only Item, with the default serializer, which picks up
        /// JsonConvert.DefaultSettings if they are set.
        /// </summary>
        public static TItem Deserialize<TItem>(string json)
        {
            using (var stringReader = new System.IO.StringReader(json))
            using (var jsonReader = new JsonTextReader(stringReader))
            {
                // Read moves to the first token; input with no token at all is reported as empty.
                if (!jsonReader.Read()) throw new JsonSerializationException("Clip item Data is empty.");
                return ClipItemDocument.Read(jsonReader).Root.ToObject<TItem>(JsonSerializer.CreateDefault());
            }
        }

        public static string Serialize(object model)
        {
            // Nothing edits the snapshot between FromModel and Write, so Write changes Item only
            // by dropping Type and objType when ObjType is present.
            var document = ClipItemDocument.FromModel(model, JsonSerializer.CreateDefault());
            using (var stringWriter = new System.IO.StringWriter(System.Globalization.CultureInfo.InvariantCulture))
            using (var jsonWriter = new JsonTextWriter(stringWriter))
            {
                document.Write(jsonWriter);
                jsonWriter.Flush();
                return stringWriter.ToString();
            }
        }
    }

    /// <summary>
    /// Small explicit value ownership model over <see cref="ClipItemDocument"/>.
    /// It retains the original raw Item token tree and only mutates facets whose
    /// values were actually edited.
    /// </summary>
    public sealed class ClipItemValueSnapshot
    {
        /// <summary>
        /// Numeric values are the wire type ids.
        /// </summary>
        enum KnownType
        {
            None = 0,
            Text = 1,
            File = 2,
            Image = 3,
            Html = 10,
            QQRichText = 11,
            Link = 20,
            Cmd = 21,
            Directory = 30,
            QuickerActionSteps = 64,
            QuickerAction = 65,
            Favorites = 100
        }

        /// <summary>
        /// Deep copy of Item as it was read. Each ToJson starts from a fresh clone of it, so
        /// unknown fields and unedited facets come back unchanged.
        /// </summary>
        readonly JObject _original;
        /// <summary>
        /// These fields hold each facet's value as first read. ToJson writes a facet only when its
        /// public property differs ordinally from its field here.
        /// </summary>
        readonly string _originalText;
        readonly IReadOnlyList<string> _originalFileList;
        readonly string _originalImagePath;
        readonly string _originalImageHash;
        readonly string _originalPerceptualHash;
        readonly string _originalHtmlData;
        readonly string _originalHtmlSourceUrl;
        readonly string _originalQQRichText;
        readonly string _originalLinkUrl;
        readonly string _originalLinkTitle;
        readonly string _originalLinkIcon;
        readonly string _originalCommand;
        readonly string _originalStepData;
        readonly string _originalExecuteParam;
        readonly string _originalActionId;
        readonly string _originalActionTitle;
        readonly string _originalActionDescription;
        readonly string _originalActionIcon;
        readonly string _originalActionTemplateId;
        readonly string _originalActionSharedId;

        /// <summary>
        /// TypeId is settled first because it decides which facets are read; facets of other types
        /// stay null and are never written. Example: type 11 is text-like, html-like and its own
        /// kind, so Text, both Html fields and its rich-text property are all read.
        /// </summary>
        ClipItemValueSnapshot(JObject payload)
        {
            _original = (JObject)payload.DeepClone();
            TypeId = ReadTypeId(payload);

            if (IsTextLike)
            {
                Text = _originalText = ReadString(payload, "Text");
            }

            if (IsHtmlLike)
            {
                HtmlData = _originalHtmlData = ReadString(payload, "HtmlData");
                HtmlSourceUrl = _originalHtmlSourceUrl = ReadString(payload, "HtmlSourceUrl");
            }

            if (IsQQRichText)
            {
                QQRichText = _originalQQRichText = ReadString(payload, "QQRichText");
            }

            if (IsFileLike)
            {
                FileList = _originalFileList = ReadStringList(payload, "FileList");
            }

            if (IsImage)
            {
                ImagePath = _originalImagePath = ReadString(payload, "ImagePath");
                // The hash comes from ImageHash, or from ImageMD5 when ImageHash is absent or
                // reads as null. The property and its edit baseline both start with that one
                // value.
                var canonicalHash = ReadString(payload, "ImageHash") ?? ReadString(payload, "ImageMD5");
                ImageHash = _originalImageHash = canonicalHash;
                PerceptualHash = _originalPerceptualHash = ReadString(payload, "PerceptualHash");
            }

            if (IsLink)
            {
                LinkUrl = _originalLinkUrl = ReadString(payload, "Url");
                LinkTitle = _originalLinkTitle = ReadString(payload, "Title");
                LinkIcon = _originalLinkIcon = ReadString(payload, "Icon");
            }

            if (IsCommand)
            {
                Command = _originalCommand = ReadString(payload, "Command");
            }

            if (IsSteps)
            {
                StepData = _originalStepData = ReadString(payload, "StepData");
            }

            if (IsAction)
            {
                ExecuteParam = _originalExecuteParam = ReadString(payload, "ExecuteParam");
                // When ActionItem is missing or is not an object, the six action fields stay null.
                if (payload["ActionItem"] is JObject actionItem)
                {
                    ActionId = _originalActionId = ReadString(actionItem, "Id");
                    ActionTitle = _originalActionTitle = ReadString(actionItem, "Title");
                    ActionDescription = _originalActionDescription = ReadString(actionItem, "Description");
                    ActionIcon = _originalActionIcon = ReadString(actionItem, "Icon");
                    ActionTemplateId = _originalActionTemplateId = ReadString(actionItem, "TemplateId");
                    ActionSharedId = _originalActionSharedId = ReadString(actionItem, "SharedActionId");
                }
            }
        }

        /// <summary>
        /// Any int is kept, including ids that KnownType does not name. Such an item matches no
        /// facet, so ToJson returns its clone unchanged.
        /// </summary>
        public int TypeId { get; }
        /// <summary>
        /// Html and QQRichText items are also text-like.
        /// </summary>
        public bool IsTextLike => TypeId == (int)KnownType.Text || IsHtmlLike;
        public bool IsHtmlLike => TypeId == (int)KnownType.Html || TypeId == (int)KnownType.QQRichText;
        public bool IsQQRichText => TypeId == (int)KnownType.QQRichText;
        public bool IsFileLike => TypeId == (int)KnownType.File || TypeId == (int)KnownType.Directory;
        public bool IsImage => TypeId == (int)KnownType.Image;
        public bool IsLink => TypeId == (int)KnownType.Link;
        public bool IsCommand => TypeId == (int)KnownType.Cmd;
        public bool IsSteps => TypeId == (int)KnownType.QuickerActionSteps;
        public bool IsAction => TypeId == (int)KnownType.QuickerAction;

        /// <summary>
        /// Setting a property back to its original value counts as no edit, because ToJson compares
        /// values rather than tracking assignments.
        /// </summary>
        public string Text { get; set; }
        public IReadOnlyList<string> FileList { get; set; }
        public string ImagePath { get; set; }
        public string ImageHash { get; set; }
        public string PerceptualHash { get; set; }
        public string HtmlData { get; set; }
        public string HtmlSourceUrl { get; set; }
        public string QQRichText { get; set; }
        public string LinkUrl { get; set; }
        public string LinkTitle { get; set; }
        public string LinkIcon { get; set; }
        public string Command { get; set; }
        public string StepData { get; set; }
        public string ExecuteParam { get; set; }
        public string ActionId { get; set; }
        public string ActionTitle { get; set; }
        public string ActionDescription { get; set; }
        public string ActionIcon { get; set; }
        public string ActionTemplateId { get; set; }
        public string ActionSharedId { get; set; }

        public static ClipItemValueSnapshot FromJson(JObject payload)
        {
            return new ClipItemValueSnapshot(payload);
        }

        /// <summary>
        /// Edits go onto a new clone on each call, so calls do not affect each other or the
        /// baseline. A facet set to null is written as explicit JSON null rather than removed.
        /// Example: a type-1 item whose Text changed from a to b comes back identical except for
        /// Text.
        /// </summary>
        public JObject ToJson()
        {
            var payload = (JObject)_original.DeepClone();

            if (IsTextLike && !string.Equals(Text, _originalText, StringComparison.Ordinal)) SetString(payload, "Text", Text);
            if (IsHtmlLike)
            {
                SetStringIfChanged(payload, "HtmlData", HtmlData, _originalHtmlData);
                SetStringIfChanged(payload, "HtmlSourceUrl", HtmlSourceUrl, _originalHtmlSourceUrl);
            }
            if (IsQQRichText)
            {
                SetStringIfChanged(payload, "QQRichText", QQRichText, _originalQQRichText);
            }
            // Lists compare element by element. If the original FileList was not an all-string
            // array, its baseline is null, so leaving FileList null keeps the original array
            // untouched.
            if (IsFileLike && !SameStrings(FileList, _originalFileList)) payload["FileList"] = FileList == null ? JValue.CreateNull() : new JArray(FileList);
            if (IsImage)
            {
                if (!string.Equals(ImagePath, _originalImagePath, StringComparison.Ordinal)) SetString(payload, "ImagePath", ImagePath);
                // Example: an Item holding only ImageMD5 x reads ImageHash as x. Setting it to y
                // yields ImageHash y with ImageMD5 gone, while leaving it at x keeps ImageMD5 as
                // it is.
                if (!string.Equals(ImageHash, _originalImageHash, StringComparison.Ordinal))
                {
                    SetString(payload, "ImageHash", ImageHash);
                    // Keep one canonical media-identity representation. PerceptualHash is
                    // retained unless edited.
                    payload.Remove("ImageMD5");
                }
                if (!string.Equals(PerceptualHash, _originalPerceptualHash, StringComparison.Ordinal)) SetString(payload, "PerceptualHash", PerceptualHash);
            }
            if (IsLink)
            {
                SetStringIfChanged(payload, "Url", LinkUrl, _originalLinkUrl);
                SetStringIfChanged(payload, "Title", LinkTitle, _originalLinkTitle);
                SetStringIfChanged(payload, "Icon", LinkIcon, _originalLinkIcon);
            }
            if (IsCommand) SetStringIfChanged(payload, "Command", Command, _originalCommand);
            if (IsSteps && !string.Equals(StepData, _originalStepData, StringComparison.Ordinal))
            {
                SetString(payload, "StepData", StepData);
                // Removing the stored summary prevents a stale summary from
                // surviving a StepData-only correction.
                payload.Remove("StepSummary");
            }
            if (IsAction)
            {
                SetStringIfChanged(payload, "ExecuteParam", ExecuteParam, _originalExecuteParam);
                // Without an action edit, ActionItem is left exactly as it was and no empty object
                // is added. If it was missing or not an object, a new object holding only the
                // changed fields takes its place.
                if (HasActionEdit())
                {
                    var actionItem = payload["ActionItem"] as JObject ?? new JObject();
                    SetStringIfChanged(actionItem, "Id", ActionId, _originalActionId);
                    SetStringIfChanged(actionItem, "Title", ActionTitle, _originalActionTitle);
                    SetStringIfChanged(actionItem, "Description", ActionDescription, _originalActionDescription);
                    SetStringIfChanged(actionItem, "Icon", ActionIcon, _originalActionIcon);
                    SetStringIfChanged(actionItem, "TemplateId", ActionTemplateId, _originalActionTemplateId);
                    SetStringIfChanged(actionItem, "SharedActionId", ActionSharedId, _originalActionSharedId);
                    payload["ActionItem"] = actionItem;
                }
            }

            return payload;
        }

        bool HasActionEdit()
        {
            return !string.Equals(ActionId, _originalActionId, StringComparison.Ordinal)
                || !string.Equals(ActionTitle, _originalActionTitle, StringComparison.Ordinal)
                || !string.Equals(ActionDescription, _originalActionDescription, StringComparison.Ordinal)
                || !string.Equals(ActionIcon, _originalActionIcon, StringComparison.Ordinal)
                || !string.Equals(ActionTemplateId, _originalActionTemplateId, StringComparison.Ordinal)
                || !string.Equals(ActionSharedId, _originalActionSharedId, StringComparison.Ordinal);
        }

        /// <summary>
        /// The name matches ordinally and case-sensitively; a missing property, or an object or
        /// array value, reads as null.
        /// </summary>
        static string ReadString(JObject payload, string name)
        {
            return (payload.Property(name, StringComparison.Ordinal)?.Value as JValue)?.Value<string>();
        }


        /// <summary>
        /// The first alias with a scalar value decides, even when that value cannot be parsed;
        /// aliases with object or array values are skipped. Digit strings parse as integers before
        /// KnownType names are tried, ignoring case. Example: Type "image" gives 3, Type "7" gives
        /// 7, and ObjType true or 1.0 gives 0.
        /// </summary>
        static int ReadTypeId(JObject payload)
        {
            foreach (var property in payload.Properties())
            {
                if (property.Name != "ObjType" && property.Name != "Type" && property.Name != "objType") continue;
                if (!(property.Value is JValue value)) continue;
                switch (value.Value)
                {
                    case long number when number >= int.MinValue && number <= int.MaxValue:
                        return (int)number;
                    case int number:
                        return number;
                    case string text when int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var numeric):
                        return numeric;
                    case string text when Enum.TryParse(text, true, out KnownType known):
                        return (int)known;
                    default:
                        return (int)KnownType.None;
                }
            }

            return (int)KnownType.None;
        }

        /// <summary>
        /// Returns null when the property is missing, is not an array, or holds any non-string
        /// element, JSON null included. An empty array gives an empty list.
        /// </summary>
        static IReadOnlyList<string> ReadStringList(JObject payload, string name)
        {
            if (!(payload.Property(name, StringComparison.Ordinal)?.Value is JArray array)) return null;
            if (!array.All(value => value.Type == JTokenType.String)) return null;
            return array.Select(value => value.Value<string>()).ToArray();
        }

        static bool SameStrings(IReadOnlyList<string> left, IReadOnlyList<string> right)
        {
            // Two nulls count as equal, and null against a list counts as different. Two lists
            // compare element by element with ordinal string equality.
            if (left == null || right == null) return left == right;
            return left.SequenceEqual(right);
        }

        static void SetString(JObject payload, string name, string value)
        {
            // A null value becomes an explicit JSON null, so the property stays present.
            payload[name] = value == null ? JValue.CreateNull() : new JValue(value);
        }

        static void SetStringIfChanged(JObject payload, string name, string value, string original)
        {
            if (!string.Equals(value, original, StringComparison.Ordinal)) SetString(payload, name, value);
        }
    }
}
