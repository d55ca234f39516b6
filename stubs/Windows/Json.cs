// Stand-in for Windows.Data.Json; parsing and writing are handed on to System.Text.Json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Windows.Data.Json
{
    public enum JsonValueType { Null, Boolean, Number, String, Array, Object }

    public interface IJsonValue
    {
        JsonValueType ValueType { get; }
        string Stringify();
        string GetString();
        double GetNumber();
        JsonArray GetArray();
        JsonObject GetObject();
    }

    public sealed class JsonValue : IJsonValue
    {
        private readonly object _value;

        private JsonValue(JsonValueType type, object value)
        {
            ValueType = type;
            _value = value;
        }

        public JsonValueType ValueType { get; }

        public static JsonValue CreateNumberValue(double value)
        {
            return new JsonValue(JsonValueType.Number, value);
        }

        public static JsonValue CreateStringValue(string value)
        {
            return new JsonValue(JsonValueType.String, value);
        }

        public static JsonValue Parse(string input)
        {
            // An object or array throws InvalidCastException in this stub, unlike Windows, where
            // JsonValue.Parse accepts any JSON text and GetObject or GetArray then returns its
            // contents.
            return (JsonValue)Json.Parse(input);
        }

        internal static IJsonValue From(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var jo = new JsonObject();
                    foreach (var p in e.EnumerateObject()) jo[p.Name] = From(p.Value);
                    return jo;
                case JsonValueKind.Array:
                    var ja = new JsonArray();
                    foreach (var item in e.EnumerateArray()) ja.Add(From(item));
                    return ja;
                case JsonValueKind.Number: return CreateNumberValue(e.GetDouble());
                case JsonValueKind.String: return CreateStringValue(e.GetString());
                case JsonValueKind.True:
                case JsonValueKind.False: return new JsonValue(JsonValueType.Boolean, e.GetBoolean());
                default: return new JsonValue(JsonValueType.Null, null);
            }
        }

        internal void Write(Utf8JsonWriter writer)
        {
            switch (ValueType)
            {
                case JsonValueType.Number: writer.WriteNumberValue((double)_value); break;
                case JsonValueType.String: writer.WriteStringValue((string)_value); break;
                case JsonValueType.Boolean: writer.WriteBooleanValue((bool)_value); break;
                default: writer.WriteNullValue(); break;
            }
        }

        public string Stringify() { return Json.Write(this); }
        public string GetString() { return ValueType == JsonValueType.String ? (string)_value : throw Json.WrongKind(this); }
        public double GetNumber() { return ValueType == JsonValueType.Number ? (double)_value : throw Json.WrongKind(this); }
        /// <summary>
        /// Always throws here, since objects and arrays are never held in a JsonValue; in Windows a
        /// parsed object or array value returns them.
        /// </summary>
        public JsonArray GetArray() { throw Json.WrongKind(this); }
        public JsonObject GetObject() { throw Json.WrongKind(this); }
    }

    public sealed class JsonObject : Dictionary<string, IJsonValue>, IJsonValue
    {
        public JsonValueType ValueType { get { return JsonValueType.Object; } }

        public static JsonObject Parse(string input)
        {
            return Json.Parse(input).GetObject();
        }

        public static bool TryParse(string input, out JsonObject result)
        {
            try
            {
                result = Parse(input);
                return true;
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
        }

        public void SetNamedValue(string name, IJsonValue value)
        {
            this[name] = value;
        }

        public string Stringify() { return Json.Write(this); }
        public string GetString() { throw Json.WrongKind(this); }
        public double GetNumber() { throw Json.WrongKind(this); }
        public JsonArray GetArray() { throw Json.WrongKind(this); }
        public JsonObject GetObject() { return this; }
    }

    public sealed class JsonArray : List<IJsonValue>, IJsonValue
    {
        public JsonValueType ValueType { get { return JsonValueType.Array; } }

        public string Stringify() { return Json.Write(this); }
        public string GetString() { throw Json.WrongKind(this); }
        public double GetNumber() { throw Json.WrongKind(this); }
        public JsonArray GetArray() { return this; }
        public JsonObject GetObject() { throw Json.WrongKind(this); }
    }

    internal static class Json
    {
        public static IJsonValue Parse(string input)
        {
            using (var document = JsonDocument.Parse(input))
            {
                return JsonValue.From(document.RootElement);
            }
        }

        public static Exception WrongKind(IJsonValue value)
        {
            return new InvalidOperationException("JSON value is of type " + value.ValueType);
        }

        public static string Write(IJsonValue value)
        {
            var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                Write(writer, value);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        private static void Write(Utf8JsonWriter writer, IJsonValue value)
        {
            if (value is JsonObject jo)
            {
                writer.WriteStartObject();
                foreach (var pair in jo)
                {
                    writer.WritePropertyName(pair.Key);
                    Write(writer, pair.Value);
                }
                writer.WriteEndObject();
            }
            else if (value is JsonArray ja)
            {
                writer.WriteStartArray();
                foreach (var item in ja) Write(writer, item);
                writer.WriteEndArray();
            }
            else
            {
                ((JsonValue)value).Write(writer);
            }
        }
    }
}
