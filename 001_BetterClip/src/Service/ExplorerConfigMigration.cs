/*
 * Copies the SaveReOpenHistory flag from ExplorerConfig.json into UserConfig.json in the same
 * folder, under the config file lock. Returns false when the old file or its boolean value is
 * missing. It also returns false without writing when UserConfig.json already has the key.
 */
using Newtonsoft.Json.Linq;
using System.IO;

namespace BetterClip.Service {
    public static class ExplorerConfigMigration {
        public static bool CopySaveReOpenHistory(string configsFolder) {
            var legacyPath = Path.Combine(configsFolder, "ExplorerConfig.json");
            if (!File.Exists(legacyPath)) return false;
            var legacy = JObject.Parse(File.ReadAllText(legacyPath));
            var saveReOpenHistory = legacy["SaveReOpenHistory"]?.Value<bool?>();
            if (!saveReOpenHistory.HasValue) return false;
            var userPath = Path.Combine(configsFolder, "UserConfig.json");
            return ConfigJsonFile.Update(userPath, userJson => {
                if (userJson["SaveReOpenHistory"] != null) return false;
                userJson["SaveReOpenHistory"] = saveReOpenHistory.Value;
                return true;
            });
        }
    }
}
