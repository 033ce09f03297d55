// Stand-in for Akavache (not served here): the typed helpers over IBlobCache. Objects are stored
// as JSON (Newtonsoft) with their type's name, so GetAllObjects<T> finds the ones inserted as T.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Akavache
{
    public static class BlobCacheExtensions
    {
        static JsonFileBlobCache Store(IBlobCache cache) =>
            cache as JsonFileBlobCache ?? throw new NotSupportedException("Only the BlobCache caches are supported.");

        static T Read<T>(Entry e)
        {
            var s = JsonFileBlobCache.Serializer;
            if (e.Value != null) return e.Value.ToObject<T>(s);
            using (var reader = new JsonTextReader(new System.IO.StringReader(Encoding.UTF8.GetString(e.Bytes ?? new byte[0]))) { DateParseHandling = DateParseHandling.None })
                return s.Deserialize<T>(reader);
        }

        public static IObservable<Unit> Insert(this IBlobCache cache, string key, byte[] data, TimeSpan expiration) =>
            cache.Insert(key, data, DateTimeOffset.Now + expiration);

        public static IObservable<Unit> InsertObject<T>(this IBlobCache cache, string key, T value, DateTimeOffset? absoluteExpiration = null) =>
            JsonFileBlobCache.Run(() =>
            {
                Store(cache).Put(new Entry
                {
                    Key = key,
                    Type = typeof(T).FullName,
                    Expires = absoluteExpiration,
                    Value = value == null ? JValue.CreateNull() : JToken.FromObject(value, JsonFileBlobCache.Serializer),
                });
                return Unit.Default;
            });

        public static IObservable<Unit> InsertObject<T>(this IBlobCache cache, string key, T value, TimeSpan expiration) =>
            cache.InsertObject(key, value, DateTimeOffset.Now + expiration);

        /// <summary>Fails with KeyNotFoundException when the key is missing or expired.</summary>
        public static IObservable<T> GetObject<T>(this IBlobCache cache, string key) =>
            JsonFileBlobCache.Run(() => Read<T>(Store(cache).Require(key)));

        /// <summary>The keys found (missing and expired ones are left out).</summary>
        public static IObservable<IDictionary<string, T>> GetObjects<T>(this IBlobCache cache, IEnumerable<string> keys) =>
            JsonFileBlobCache.Run<IDictionary<string, T>>(() =>
            {
                var result = new Dictionary<string, T>();
                foreach (var key in keys.Distinct())
                {
                    var e = Store(cache).Find(key);
                    if (e != null) result[key] = Read<T>(e);
                }
                return result;
            });

        /// <summary>Every live object that was inserted as T.</summary>
        public static IObservable<IEnumerable<T>> GetAllObjects<T>(this IBlobCache cache) =>
            JsonFileBlobCache.Run<IEnumerable<T>>(() =>
                Store(cache).All().Where(e => e.Type == typeof(T).FullName).Select(Read<T>).ToList());

        /// <summary>The cached value, or else fetchFunc's values, each stored with absoluteExpiration.</summary>
        public static IObservable<T> GetOrFetchObject<T>(this IBlobCache cache, string key, Func<IObservable<T>> fetchFunc, DateTimeOffset? absoluteExpiration = null) =>
            Observable.Defer(() =>
            {
                var e = Store(cache).Find(key);
                if (e != null) return Observable.Return(Read<T>(e));
                return fetchFunc().SelectMany(v => cache.InsertObject(key, v, absoluteExpiration).Select(_ => v));
            });

        /// <summary>The cached value first (if any), then each fetched value, which replaces it in the cache.</summary>
        public static IObservable<T> GetAndFetchLatest<T>(this IBlobCache cache, string key, Func<IObservable<T>> fetchFunc) =>
            Observable.Defer(() =>
            {
                var e = Store(cache).Find(key);
                var cached = e != null ? Observable.Return(Read<T>(e)) : Observable.Empty<T>();
                return cached.Concat(Observable.Defer(fetchFunc).SelectMany(v => cache.InsertObject(key, v).Select(_ => v)));
            });
    }
}
