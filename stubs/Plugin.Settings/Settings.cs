// Stand-in for Plugin.Settings (not served here): CrossSettings.Current keeps key/value settings
// in <data>/settings.json (<data> is LORRERA_DATA, else ~/.lorrera), read and written on each call.
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        T GetValueOrDefault<T>(string key, T defaultValue);
        bool AddOrUpdateValue<T>(string key, T value);
    }
}

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        public static ISettings Current { get; } = new JsonFileSettings();
    }

    sealed class JsonFileSettings : ISettings
    {
        readonly object gate = new object();

        static string FilePath
        {
            get
            {
                var data = Environment.GetEnvironmentVariable("LORRERA_DATA");
                if (string.IsNullOrEmpty(data))
                    data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lorrera");
                Directory.CreateDirectory(data);
                return Path.Combine(data, "settings.json");
            }
        }

        static JObject Load(string file)
        {
            if (!File.Exists(file)) return new JObject();
            try
            {
                using (var reader = new JsonTextReader(new StreamReader(file, Encoding.UTF8)) { DateParseHandling = DateParseHandling.None })
                    return JToken.ReadFrom(reader) as JObject ?? new JObject();
            }
            catch (JsonException) { return new JObject(); }
        }

        public T GetValueOrDefault<T>(string key, T defaultValue)
        {
            lock (gate)
            {
                var token = Load(FilePath)[key];
                if (token == null) return defaultValue;
                try { return token.ToObject<T>(); }
                catch (Exception e) when (e is JsonException || e is FormatException || e is InvalidCastException) { return defaultValue; }
            }
        }

        /// <summary>
        /// Any value Json.NET can serialize is stored here, whereas the real plugin takes only a
        /// fixed set of simple types and throws ArgumentException for others.
        /// </summary>
        public bool AddOrUpdateValue<T>(string key, T value)
        {
            lock (gate)
            {
                var file = FilePath;
                var all = Load(file);
                // A null value removes the key, so the next read answers the default.
                var token = value == null ? null : JToken.FromObject(value);
                if (JToken.DeepEquals(all[key], token)) return false;
                if (token == null) all.Remove(key); else all[key] = token;
                File.WriteAllText(file, all.ToString(Formatting.Indented), new UTF8Encoding(false));
                return true;
            }
        }
    }
}
