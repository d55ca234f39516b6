using System;
using System.Collections.Generic;
using System.Text;
using Windows.Data.Json;

namespace GalriLix.Utils
{
    static class ExtensionUtils
    {
        public static void Log(this string message)
        {
            Logger.Log(message);
        }

        public static bool HasAnyValue(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Appends the key as it is, then the URL-encoded value; a null value is sent empty.
        /// </summary>
        public static StringBuilder AppendRequestParam(this StringBuilder sb, string key, string value)
        {
            return sb.Append(key).Append(Uri.EscapeDataString(value ?? ""));
        }

        public static StringBuilder AppendRequestParamNotEmpty(this StringBuilder sb, string key, string value)
        {
            return value.HasAnyValue() ? sb.AppendRequestParam(key, value) : sb;
        }

        public static void AddWithNotEmptyValue(this Dictionary<string, string> dict, string key, string value)
        {
            if (value.HasAnyValue()) dict.Add(key, value);
        }

        /// <summary>
        /// The string under the key, or "" when the key is missing or holds another kind of value.
        /// </summary>
        public static string GetStringValueOrEmpty(this JsonObject jo, string key)
        {
            IJsonValue value;
            return jo.TryGetValue(key, out value) && value.ValueType == JsonValueType.String ? value.GetString() : "";
        }
    }
}
