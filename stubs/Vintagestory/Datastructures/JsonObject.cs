// Stand-in for the game's JsonObject (Vintagestory.API.Datastructures): a null-safe view over a Newtonsoft token.
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures
{
    public class JsonObject
    {
        readonly JToken token;
        public JsonObject(JToken token) { this.token = token; }

        public JToken Token => token;
        /// <summary>Never null: a missing key gives an object whose Exists is false.</summary>
        public JsonObject this[string key] => new JsonObject(token is JObject o ? o[key] : null);
        public bool Exists => token != null && token.Type != JTokenType.Null;

        T Value<T>(T def)
        {
            if (!Exists || token is JContainer) return def;
            try { return token.ToObject<T>(); } catch { return def; }
        }
        public string AsString(string defaultValue = null) => Value(defaultValue);
        public bool AsBool(bool defaultValue = false) => Value(defaultValue);
        public float AsFloat(float defaultValue = 0) => Value(defaultValue);
        public int AsInt(int defaultValue = 0) => Value(defaultValue);

        /// <summary>Null when the value is not an array.</summary>
        public JsonObject[] AsArray() => token is JArray a ? a.Select(t => new JsonObject(t)).ToArray() : null;

        /// <summary>
        /// defaultDomain is ignored, and the elements are read with plain Newtonsoft defaults,
        /// without the asset-location converter that AsObject uses. The game's JsonObject reads
        /// array elements with that domain.
        /// </summary>
        public T[] AsArray<T>(T[] defaultValue = null, string defaultDomain = "game")
        {
            if (token is not JArray a) return defaultValue;
            try { return a.Select(t => t.ToObject<T>()).ToArray(); } catch { return defaultValue; }
        }

        public T AsObject<T>(T defaultValue = default, string domain = "game")
        {
            if (!Exists) return defaultValue;
            try { return token.ToObject<T>(JsonSerializer.Create(JsonUtil.Settings(domain))); } catch { return defaultValue; }
        }

        public override string ToString() => token?.ToString(Formatting.None);
    }

    /// <summary>Newtonsoft settings the stand-in game reads its JSON with (asset locations as strings).</summary>
    public static class JsonUtil
    {
        public static JsonSerializerSettings Settings(string domain) => new()
        {
            Converters = { new AssetLocationConverter(domain) },
            MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        class AssetLocationConverter : JsonConverter<AssetLocation>
        {
            readonly string domain;
            public AssetLocationConverter(string domain) { this.domain = domain; }
            public override AssetLocation ReadJson(JsonReader reader, Type objectType, AssetLocation existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                var s = reader.Value as string;
                return s == null ? null : s.Contains(':') ? new AssetLocation(s) : new AssetLocation(domain, s);
            }
            public override void WriteJson(JsonWriter writer, AssetLocation value, JsonSerializer serializer) => writer.WriteValue(value?.ToString());
        }
    }
}
