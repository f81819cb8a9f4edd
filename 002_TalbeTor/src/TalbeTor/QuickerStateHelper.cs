/*
 * Reads the JSON state files kept for each action under the local application data folder. A file
 * maps string keys to values that are themselves JSON text, and ReadState deserializes one of them
 * into the requested type.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace TalbeTor
{
    public class QuickerState
    {
        public string ActionId { get; set; }
        public string IconUrl { get; set; }
        public Dictionary<string, string> States { get; set; }
    }
    public static class StatesHelper
    {
        public static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quicker", "states");

        public static QuickerState ReadStatesFile(string id)
        {
            // For id "x" the file is "Quicker\states\state_x.json" under the local application
            // data folder.
            var path = Path.Combine(DirectoryPath, $"state_{id}.json");
            if (File.Exists(path))
            {
                return JsonConvert.DeserializeObject<QuickerState>(File.ReadAllText(path));
            }
            else
            {
                return null;
            }
        }
        public static TValue ReadState<TValue>(string id, string key)
        {
            var state = ReadStatesFile(id);
            if (state == null) return default(TValue);
            // A missing key leaves valueString null, and deserializing null throws, so the catch
            // below returns the default.
            state.States.TryGetValue(key, out string valueString);
            try
            {
                // Each value must be JSON text: a stored "5" reads as 5 for int, and "\"abc\"" as
                // "abc" for string, while a bare abc fails and yields the default.
                return JsonConvert.DeserializeObject<TValue>(valueString);
            }
            catch
            {
                return default(TValue);
            }
        }
    }
}
