using Newtonsoft.Json;

namespace CalneVio.Utils.Common
{
    public static class JsonUtils
    {
        /// <summary>
        /// indented writes one member a line; ignoreNull leaves out members whose value is null.
        /// </summary>
        public static string ToJson(object obj, bool indented, bool ignoreNull)
        {
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = ignoreNull ? NullValueHandling.Ignore : NullValueHandling.Include
            };
            return JsonConvert.SerializeObject(obj, indented ? Formatting.Indented : Formatting.None, settings);
        }

        public static T FromJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
