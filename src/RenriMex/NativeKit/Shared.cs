using System;
using System.Collections.Generic;

namespace RenriMex.NativeKit
{
    // Surfaces that mods publish for each other, by owner, name and version. The registry lives in
    // AppDomain data, so every mod's copy of this class shares it.
    public static class Shared
    {
        const string Key = "renrimex.nativekit.shared";

        static Dictionary<string, Func<object>> Registry()
        {
            var map = AppDomain.CurrentDomain.GetData(Key) as Dictionary<string, Func<object>>;
            if (map == null) AppDomain.CurrentDomain.SetData(Key, map = new Dictionary<string, Func<object>>());
            return map;
        }

        public static void Publish(string owner, string name, int version, Func<object> provide)
        {
            lock (typeof(AppDomain)) Registry()[$"{owner}/{name}@{version}"] = provide;
        }

        /// <summary>False when nothing is published at that exact version or the value is not a T.</summary>
        public static bool TryRead<T>(string owner, string name, int version, out T value)
        {
            Func<object> provide;
            lock (typeof(AppDomain)) Registry().TryGetValue($"{owner}/{name}@{version}", out provide);
            object read = null;
            try { read = provide?.Invoke(); } catch { }
            if (read is T t) { value = t; return true; }
            value = default;
            return false;
        }
    }
}
