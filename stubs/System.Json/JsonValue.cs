// Stand-in for System.Json's JsonValue, which no registry here serves. It holds only the members
// that AntiPiracyMgr calls and hands the parsing on to System.Text.Json.
using System.IO;
using System.Text.Json;

namespace System.Json
{
    public class JsonValue
    {
        readonly JsonElement element;

        JsonValue(JsonElement element)
        {
            this.element = element;
        }

        public static JsonValue Load(TextReader textReader)
        {
            return new JsonValue(JsonSerializer.Deserialize<JsonElement>(textReader.ReadToEnd()));
        }

        public bool TryGetValue(string key, out JsonValue value)
        {
            value = null;
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var found))
            {
                value = new JsonValue(found);
            }
            return value != null;
        }

        public T Value<T>()
        {
            return element.Deserialize<T>();
        }

        public JsonValue this[string key]
        {
            get
            {
                return new JsonValue(element.GetProperty(key));
            }
        }

        public static explicit operator string(JsonValue value)
        {
            return value.element.GetString();
        }

        /// <summary>
        /// A string value comes without its quotes; any other value as its JSON text.
        /// </summary>
        public override string ToString()
        {
            return element.ValueKind == JsonValueKind.String ? element.GetString() : element.GetRawText();
        }
    }
}
