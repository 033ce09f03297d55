// Stand-in for Xamarin.Essentials (device storage): Preferences and SecureStorage kept in JSON
// files (preferences.json, securestorage.json) in the app's data folder, LORRERA_DATA or else
// ~/.lorrera; FileSystem.CacheDirectory is <data>/cache.
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Xamarin.Essentials
{
    static class DataFolder
    {
        public static string Path
        {
            get
            {
                var data = Environment.GetEnvironmentVariable("LORRERA_DATA");
                if (string.IsNullOrEmpty(data))
                    data = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lorrera");
                Directory.CreateDirectory(data);
                return data;
            }
        }
    }

    /// <summary>A string-to-string map in one JSON file, read and written on each call.</summary>
    sealed class JsonStore
    {
        readonly string fileName;
        readonly object gate = new object();
        public JsonStore(string fileName) { this.fileName = fileName; }

        string FilePath => System.IO.Path.Combine(DataFolder.Path, fileName);

        JObject Load()
        {
            var file = FilePath;
            if (!File.Exists(file)) return new JObject();
            try
            {
                using (var reader = new JsonTextReader(new StreamReader(file, Encoding.UTF8)) { DateParseHandling = DateParseHandling.None })
                    return JToken.ReadFrom(reader) as JObject ?? new JObject();
            }
            catch (JsonException) { return new JObject(); }
        }

        void Save(JObject all) => File.WriteAllText(FilePath, all.ToString(Formatting.Indented), new UTF8Encoding(false));

        public string Get(string key) { lock (gate) return (string)Load()[key]; }
        public bool Contains(string key) { lock (gate) return Load()[key] != null; }

        public void Set(string key, string value)
        {
            lock (gate)
            {
                var all = Load();
                if (value == null) all.Remove(key); else all[key] = value;
                Save(all);
            }
        }

        public bool Remove(string key)
        {
            lock (gate)
            {
                var all = Load();
                if (!all.Remove(key)) return false;
                Save(all);
                return true;
            }
        }
    }

    public static class Preferences
    {
        static readonly JsonStore store = new JsonStore("preferences.json");

        public static bool ContainsKey(string key) => store.Contains(key);
        public static void Remove(string key) => store.Remove(key);

        public static string Get(string key, string defaultValue) => store.Contains(key) ? store.Get(key) : defaultValue;
        public static void Set(string key, string value) => store.Set(key, value);

        public static DateTime Get(string key, DateTime defaultValue) =>
            DateTime.TryParse(store.Get(key), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value) ? value : defaultValue;
        public static void Set(string key, DateTime value) => store.Set(key, value.ToString("o", CultureInfo.InvariantCulture));
    }

    public static class SecureStorage
    {
        /// <summary>
        /// Values go into securestorage.json as readable JSON text, not through the platform
        /// keychain or keystore that the real SecureStorage uses.
        /// </summary>
        static readonly JsonStore store = new JsonStore("securestorage.json");

        /// <summary>The stored value, or null when there is none.</summary>
        public static Task<string> GetAsync(string key) => Task.FromResult(store.Get(key));

        public static Task SetAsync(string key, string value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            store.Set(key, value);
            return Task.CompletedTask;
        }

        public static bool Remove(string key) => store.Remove(key);
    }

    public static class FileSystem
    {
        public static string CacheDirectory
        {
            get
            {
                var dir = System.IO.Path.Combine(DataFolder.Path, "cache");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }
}
