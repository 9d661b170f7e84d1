// Stand-in for RhinoCommon (Rhino is the CAD host, not served here): Rhino.Collections.ArchivableDictionary (user dictionaries).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Collections
{
    /// <summary>Keyed values (user data of geometry); kept in memory, values copied on Clone.</summary>
    public class ArchivableDictionary : IEnumerable<KeyValuePair<string, object>>
    {
        readonly Dictionary<string, object> _d = new Dictionary<string, object>();
        bool SetValue(string key, object value) { if (key == null) return false; _d[key] = value; return true; }
        public bool Set(string key, bool val) { return SetValue(key, val); }
        bool TryGet<T>(string key, out T value)
        {
            if (key != null && _d.TryGetValue(key, out var o) && o is T t) { value = t; return true; }
            value = default(T); return false;
        }
        public bool TryGetBool(string key, out bool value) { return TryGet(key, out value); }
        public ArchivableDictionary Clone()
        {
            var c = new ArchivableDictionary();
            foreach (var kv in _d) c._d[kv.Key] = kv.Value;   // the values kept are immutable
            return c;
        }
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() { return _d.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
