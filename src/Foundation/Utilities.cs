using Newtonsoft.Json;

namespace NORSAREL.Foundation.Utilities
{
    public static class JsonSettings
    {
        /// <summary>
        /// For log messages: loops through references are left out.
        /// </summary>
        public static JsonSerializerSettings LogJsonSettings { get; } = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };

        /// <summary>
        /// For stored data: strings that look like dates stay strings.
        /// </summary>
        public static JsonSerializerSettings DataJsonSettings { get; } = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
    }

    public static class JsonExtensions
    {
        public static string ToJson(this object value, JsonSerializerSettings settings) => JsonConvert.SerializeObject(value, settings);

        public static T FromJson<T>(this string json, JsonSerializerSettings settings) => JsonConvert.DeserializeObject<T>(json, settings);
    }
}
