// Stand-in for Akavache (not served here): BlobCache and IBlobCache. Each cache keeps one JSON file
// per key under <data>/<ApplicationName>/<cache name>/, where <data> is LORRERA_DATA or ~/.lorrera.
// Every call does its work at once (as Akavache's do) and returns an observable of the result,
// so callers may await it, Wait() it, chain it, or ignore it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Akavache
{
    public interface IBlobCache
    {
        IObservable<Unit> Insert(string key, byte[] data, DateTimeOffset? absoluteExpiration = null);
        /// <summary>Fails with KeyNotFoundException when the key is missing or expired.</summary>
        IObservable<byte[]> Get(string key);
        IObservable<Unit> Invalidate(string key);
        IObservable<Unit> InvalidateAll();
        IObservable<Unit> Vacuum();
        IObservable<Unit> Flush();
    }

    public static class BlobCache
    {
        public static string ApplicationName { get; set; } = "Akavache";
        public static IBlobCache LocalMachine { get; } = new JsonFileBlobCache("localmachine");
        public static IBlobCache UserAccount { get; } = new JsonFileBlobCache("useraccount");
        /// <summary>
        /// Kept as plain JSON files like the other two caches, unlike Akavache's Secure cache,
        /// which encrypts what it stores.
        /// </summary>
        public static IBlobCache Secure { get; } = new JsonFileBlobCache("secure");
    }

    /// <summary>One stored key: raw bytes (Insert) or a JSON value with its type name (InsertObject).</summary>
    internal sealed class Entry
    {
        public string Key { get; set; }
        public string Type { get; set; }
        public DateTimeOffset? Expires { get; set; }
        public JToken Value { get; set; }
        public byte[] Bytes { get; set; }
    }

    internal sealed class JsonFileBlobCache : IBlobCache
    {
        // Newtonsoft's default object handling: a get-only member (a question's answer) is read back in place.
        internal static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None,
        });

        readonly string name;
        readonly object gate = new object();

        public JsonFileBlobCache(string name) { this.name = name; }

        string Folder
        {
            get
            {
                var data = Environment.GetEnvironmentVariable("LORRERA_DATA");
                if (string.IsNullOrEmpty(data))
                    data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lorrera");
                var dir = Path.Combine(data, BlobCache.ApplicationName ?? "Akavache", name);
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        static string FileName(string key)
        {
            using (var sha = SHA1.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(key)).Select(b => b.ToString("x2"))) + ".json";
        }

        internal static IObservable<T> Run<T>(Func<T> work)
        {
            try { return Observable.Return(work()); }
            catch (Exception e) { return Observable.Throw<T>(e); }
        }

        static Entry Read(string file)
        {
            try
            {
                using (var reader = new JsonTextReader(new StreamReader(file, Encoding.UTF8)) { DateParseHandling = DateParseHandling.None })
                    return Serializer.Deserialize<Entry>(reader);
            }
            catch (IOException) { return null; }
            catch (JsonException) { return null; }
        }

        static bool Expired(Entry e) => e.Expires.HasValue && e.Expires.Value <= DateTimeOffset.Now;

        internal void Put(Entry entry)
        {
            if (entry.Key == null) throw new ArgumentNullException("key");
            lock (gate)
            {
                var file = Path.Combine(Folder, FileName(entry.Key));
                using (var writer = new StreamWriter(file, false, new UTF8Encoding(false)))
                    Serializer.Serialize(writer, entry);
            }
        }

        /// <summary>The live entry for key, or null; an expired one is deleted.</summary>
        internal Entry Find(string key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (gate)
            {
                var file = Path.Combine(Folder, FileName(key));
                if (!File.Exists(file)) return null;
                var entry = Read(file);
                if (entry == null || entry.Key != key) return null;
                if (Expired(entry)) { File.Delete(file); return null; }
                return entry;
            }
        }

        internal Entry Require(string key) =>
            Find(key) ?? throw new KeyNotFoundException($"The given key '{key}' was not present in the cache.");

        internal List<Entry> All()
        {
            lock (gate)
                return Directory.GetFiles(Folder, "*.json").Select(Read)
                    .Where(e => e != null && !Expired(e)).ToList();
        }

        public IObservable<Unit> Insert(string key, byte[] data, DateTimeOffset? absoluteExpiration = null) =>
            Run(() => { Put(new Entry { Key = key, Expires = absoluteExpiration, Bytes = data ?? new byte[0] }); return Unit.Default; });

        public IObservable<byte[]> Get(string key) => Run(() =>
        {
            var e = Require(key);
            return e.Bytes ?? Encoding.UTF8.GetBytes((e.Value ?? JValue.CreateNull()).ToString(Formatting.None));
        });

        public IObservable<Unit> Invalidate(string key) => Run(() =>
        {
            lock (gate) File.Delete(Path.Combine(Folder, FileName(key)));
            return Unit.Default;
        });

        public IObservable<Unit> InvalidateAll() => Run(() =>
        {
            lock (gate) foreach (var f in Directory.GetFiles(Folder, "*.json")) File.Delete(f);
            return Unit.Default;
        });

        public IObservable<Unit> Vacuum() => Run(() =>
        {
            lock (gate)
                foreach (var f in Directory.GetFiles(Folder, "*.json"))
                {
                    var e = Read(f);
                    if (e == null || Expired(e)) File.Delete(f);
                }
            return Unit.Default;
        });

        // Every write already reached the disk.
        public IObservable<Unit> Flush() => Observable.Return(Unit.Default);
    }
}
