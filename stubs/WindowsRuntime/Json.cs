/*
 * Stand-in for the Windows Runtime API Windows.Data.Json, which is part of Windows itself and does
 * not exist here. It hands the parsing on to Newtonsoft.Json.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Windows.Data.Json
{
    public sealed class JsonObject
    {
        readonly JObject value;
        public JsonObject() : this(new JObject()) { }
        JsonObject(JObject value) { this.value = value; }

        // False for invalid JSON and for a top level that is not an object.
        public static bool TryParse(string input, out JsonObject result)
        {
            JsonValue parsed;
            result = JsonValue.TryParse(input, out parsed) && parsed.Token is JObject o ? new JsonObject(o) : null;
            return result != null;
        }

        public JsonObject GetNamedObject(string name, JsonObject defaultValue)
        {
            JToken found;
            return value.TryGetValue(name, out found) ? new JsonObject((JObject)found) : defaultValue;
        }

        public string GetNamedString(string name, string defaultValue)
        {
            JToken found;
            if (!value.TryGetValue(name, out found)) return defaultValue;
            return found.Type == JTokenType.String ? (string)found : throw new System.InvalidCastException("Not a string: " + name);
        }
    }

    public sealed class JsonValue
    {
        internal JToken Token { get; }
        JsonValue(JToken token) { Token = token; }

        public static bool TryParse(string input, out JsonValue result)
        {
            try { result = new JsonValue(JToken.Parse(input)); return true; }
            catch (JsonReaderException) { result = null; return false; }
        }
    }
}
