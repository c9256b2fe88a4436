// Stand-in for the Calbetro platform (not its code): reading the platform's dictionaries.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Calbetro.Common
{
    public static class DictionaryExtension
    {
        public static string GetValueOrDefault(this IDictionary<string, object> data, string key)
        {
            return data.GetValueOrDefault<string>(key);
        }

        /// <summary>
        /// The value under the key as T (JSON values are converted), or default when there is none.
        /// </summary>
        public static T GetValueOrDefault<T>(this IDictionary<string, object> data, string key)
        {
            if (data == null || !data.TryGetValue(key, out var value) || value == null)
                return default(T);
            return value is T result ? result : JToken.FromObject(value).ToObject<T>();
        }

        public static IEnumerable<T> GetAsEnumerable<T>(this IDictionary<string, object> data, string key)
        {
            return data.GetValueOrDefault<List<T>>(key) ?? new List<T>();
        }

        public static IEnumerable<string> GetAsEnumerable(this IDictionary<string, object> data, string key)
        {
            return data.GetAsEnumerable<string>(key);
        }

        public static IEnumerable<IDictionary<string, object>> GetObjects(this IDictionary<string, object> data, string key)
        {
            return data.GetAsEnumerable<Dictionary<string, object>>(key);
        }
    }
}
