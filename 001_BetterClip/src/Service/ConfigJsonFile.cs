/*
 * Saves JSON config files so that keys the config type does not model survive a save. Update locks
 * each file across processes with a named mutex, reads the file (or starts from an empty object),
 * lets a callback edit the tree, and writes it back through a temporary file.
 * SavePreservingUnknownFields merges the whole serialized config over the saved JSON.
 * ConfigJsonState instead diffs each snapshot against the one it last saved and replays only the
 * changed property paths onto the file's current contents, so keys changed by other writers and
 * untouched here are kept.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BetterClip.Service {
    public static class ConfigJsonFile {
        /// <summary>
        /// Arrays are replaced whole, nulls in the config overwrite saved values, and names match
        /// case-insensitively; saved keys absent from the config stay. The callback always returns
        /// true, so every call rewrites the file.
        /// </summary>
        public static void SavePreservingUnknownFields<T>(string path, T config, JsonSerializerSettings settings) {
            var current = SerializeConfig(config, settings);
            Update(path, saved => {
                saved.Merge(current, new JsonMergeSettings {
                    MergeArrayHandling = MergeArrayHandling.Replace,
                    MergeNullValueHandling = MergeNullValueHandling.Merge,
                    PropertyNameComparison = StringComparison.OrdinalIgnoreCase
                });
                return true;
            });
        }

        /// <summary>
        /// Null handling is forced to Include so a member set to null appears as an explicit JSON
        /// null. Without it, the merge would leave the old saved value in place, and the diff would
        /// see a removed property and delete the key.
        /// </summary>
        internal static JObject SerializeConfig(object config, JsonSerializerSettings settings) {
            var serializer = JsonSerializer.Create(settings);
            serializer.NullValueHandling = NullValueHandling.Include;
            return JObject.FromObject(config, serializer);
        }

        /// <summary>
        /// The callback runs while the mutex is held and edits the tree in place. If it returns
        /// false, nothing is written and Update returns false. If the lock is not obtained within 5
        /// seconds, Update throws IOException.
        /// </summary>
        public static bool Update(string path, Func<JObject, bool> change) {
            using (var mutex = new Mutex(false, MutexName(path))) {
                var owned = false;
                try {
                    // AbandonedMutexException means a previous holder ended without releasing; the
                    // wait still grants ownership, so the lock counts as owned.
                    try { owned = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned) throw new IOException("Timed out waiting to write config file: " + path);
                    var root = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
                    if (!change(root)) return false;
                    WriteAtomically(path, root.ToString(Formatting.Indented));
                    return true;
                }
                finally { if (owned) mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// The full path is built, separators unified and the whole upper-cased, so "c:/cfg/a.json"
        /// and "C:\cfg\A.JSON" both become "C:\CFG\A.JSON" and share one mutex. The path is hashed
        /// because a backslash is only allowed after the "Local\" prefix.
        /// </summary>
        private static string MutexName(string path) {
            var normalized = Path.GetFullPath(path).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).ToUpperInvariant();
            using (var hash = SHA256.Create()) {
                var bytes = hash.ComputeHash(Encoding.UTF8.GetBytes(normalized));
                return "Local\\BetterClip.ConfigJson." + BitConverter.ToString(bytes).Replace("-", "");
            }
        }

        /// <summary>
        /// The temporary file sits in the same directory as the target, so Replace and Move stay on
        /// one volume and readers never see a half-written file.
        /// </summary>
        private static void WriteAtomically(string path, string json) {
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            var temporary = Path.Combine(directory, string.Format(".{0}.{1:N}.tmp", Path.GetFileName(path), Guid.NewGuid()));
            try {
                File.WriteAllText(temporary, json);
                // A failed swap is retried after 20 ms while remaining is above zero: five
                // attempts in all. On the fifth failure the filter is false and the IOException
                // propagates.
                for (var remaining = 4; ; remaining--) {
                    try {
                        if (File.Exists(path)) File.Replace(temporary, path, null);
                        else File.Move(temporary, path);
                        return;
                    }
                    catch (IOException) when (remaining > 0) { Thread.Sleep(20); }
                }
            }
            finally {
                // After a successful swap the temporary file no longer exists, and deleting a
                // missing file does not throw; this mainly removes it when the write or the swap
                // failed.
                try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Remembers the JSON of the config as last loaded or saved, so each Save writes only what
    /// changed since then.
    /// </summary>
    public sealed class ConfigJsonState {
        /// <summary>
        /// One edit addressed by property names from the root. A null Value means remove the
        /// property; otherwise it is set to Value.
        /// </summary>
        private sealed class Change {
            public Change(IReadOnlyList<string> path, JToken value) { Path = path; Value = value; }
            public IReadOnlyList<string> Path { get; }
            public JToken Value { get; }
        }

        private readonly string _path;
        private readonly JsonSerializerSettings _settings;
        private readonly object _gate = new object();
        /// <summary>
        /// Replaced after each Save that gets past Update. If Update throws, the old baseline
        /// stays, so the same changes are collected again on the next Save.
        /// </summary>
        private JObject _baseline;

        public ConfigJsonState(string path, object config, JsonSerializerSettings settings) {
            _path = path;
            _settings = settings;
            _baseline = ConfigJsonFile.SerializeConfig(config, settings);
        }

        /// <summary>
        /// Returns false without touching the file when the snapshot equals the baseline. Otherwise
        /// it returns whether the file actually changed: false if the file already held every
        /// value. The baseline advances in both cases.
        /// </summary>
        public bool Save(object config) {
            lock (_gate) {
                var current = ConfigJsonFile.SerializeConfig(config, _settings);
                var changes = new List<Change>();
                CollectChanges(_baseline, current, new List<string>(), changes);
                if (changes.Count == 0) return false;
                var saved = ConfigJsonFile.Update(_path, root => ApplyChanges(root, changes));
                _baseline = current;
                return saved;
            }
        }

        /// <summary>
        /// Recurses through objects, matching property names case-insensitively. Arrays, primitives
        /// and changes of token type are recorded whole at their path. For example, before
        /// {"A":{"x":1,"z":0}} and after {"A":{"x":2,"y":3}} give A.x=2, A.y=3 and removal of A.z.
        /// </summary>
        private static void CollectChanges(JToken before, JToken after,
                List<string> path,
                List<Change> changes) {
            if (JToken.DeepEquals(before, after)) return;

            var afterObject = after as JObject;
            if (afterObject != null && (before is JObject || before == null || before.Type == JTokenType.Null)) {
                var beforeObject = before as JObject;
                var beforeCount = changes.Count;
                foreach (var property in afterObject.Properties()) {
                    path.Add(property.Name);
                    CollectChanges(beforeObject?.Property(property.Name, StringComparison.OrdinalIgnoreCase)?.Value,
                        property.Value, path, changes);
                    path.RemoveAt(path.Count - 1);
                }

                if (beforeObject != null) {
                    foreach (var property in beforeObject.Properties()) {
                        if (afterObject.Property(property.Name, StringComparison.OrdinalIgnoreCase) != null) continue;
                        path.Add(property.Name);
                        changes.Add(new Change(path.ToArray(), null));
                        path.RemoveAt(path.Count - 1);
                    }
                }

                // An object that replaces a missing or null value but yields no child changes (for
                // example, after is {}) is recorded whole, so the file still gets the empty
                // object.
                if (changes.Count == beforeCount && !(before is JObject))
                    changes.Add(new Change(path.ToArray(), afterObject.DeepClone()));
                return;
            }

            changes.Add(new Change(path.ToArray(), after?.DeepClone()));
        }

        /// <summary>
        /// The |= operator does not short-circuit, so every change is applied. The result tells
        /// Update whether to write.
        /// </summary>
        private static bool ApplyChanges(JObject saved, IEnumerable<Change> changes) {
            var changed = false;
            foreach (var change in changes) changed |= ApplyChange(saved, change);
            return changed;
        }

        /// <summary>
        /// Walks to the parent of the leaf, creating missing parents and replacing non-object ones:
        /// a saved "A":5 becomes {"x":...} when A.x is set. The leaf is then removed, or set only
        /// if its value differs.
        /// </summary>
        private static bool ApplyChange(JObject root, Change change) {
            var current = root;
            for (var i = 0; i < change.Path.Count - 1; i++) {
                var name = change.Path[i];
                var propertyToken = current.Property(name, StringComparison.OrdinalIgnoreCase);
                var existing = propertyToken?.Value as JObject;
                if (existing != null) { current = existing; continue; }
                // For a removal, a missing parent means there is nothing to delete, so no parent
                // objects are created.
                if (change.Value == null) return false;
                existing = new JObject();
                if (propertyToken == null) current.Add(name, existing);
                else propertyToken.Value = existing;
                current = existing;
            }

            var leaf = change.Path[change.Path.Count - 1];
            var property = current.Property(leaf, StringComparison.OrdinalIgnoreCase);
            if (change.Value == null) {
                if (property == null) return false;
                property.Remove();
                return true;
            }
            if (property != null) {
                if (JToken.DeepEquals(property.Value, change.Value)) return false;
                property.Value = change.Value.DeepClone();
            }
            else current.Add(leaf, change.Value.DeepClone());
            return true;
        }
    }
}
