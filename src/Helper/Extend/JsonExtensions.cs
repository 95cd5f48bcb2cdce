/*
 * JSON helpers built on System.Text.Json. ToJson serializes any value with shared options, and
 * GetValue turns a parsed JsonElement back into plain .NET objects.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace GCUServicePlugin.Helper.Extend
{
    public static class JsonExtensions
    {
        // 静态字段只初始化一次，提升性能
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,  // 关键：禁用Unicode转义
            WriteIndented = false
        };
  
        public static string ToJson(this object obj)
        {
            return System.Text.Json.JsonSerializer.Serialize(obj, options);
        }

        public static object GetValue(this JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String: return element.GetString();
                // Every number becomes a decimal, so 3 comes back as 3m, not as an int. A number
                // outside the decimal range makes GetDecimal throw.
                case JsonValueKind.Number: return element.GetDecimal();
                case JsonValueKind.True: case JsonValueKind.False: return element.GetBoolean();
                case JsonValueKind.Null: return null;
                case JsonValueKind.Array:
                    return element.EnumerateArray().Select(e => e.GetValue()).ToList();
                case JsonValueKind.Object:
                    // Recurses into nested values, producing lists and string-keyed dictionaries.
                    // A JSON object with a repeated property name makes ToDictionary throw.
                    return element.EnumerateObject()
                        .ToDictionary(p => p.Name, p => p.Value.GetValue());
                default: return null;
            }
        }
    }
}
