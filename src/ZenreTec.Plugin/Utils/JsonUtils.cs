/*
 * Serializes any object to JSON through an extension method. Reference loops are skipped, and
 * formatting is compact unless the caller asks for indentation.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace ZenreTec.Plugin.Utils
{
    public static class JsonUtils
    {
        public static string SerializeObject(this object obj, Formatting formatting = Formatting.None)
        {
            var settings = new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                Formatting = formatting
            };

            return JsonConvert.SerializeObject(obj, settings);
        }
    }
}
