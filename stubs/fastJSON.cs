// Stand-in of fastJSON (not served by NuGet): hands on to System.Text.Json, with public fields.
using System.Text.Json;

namespace fastJSON
{
    public class JSONParameters
    {
        public bool UseExtensions = true;
    }

    public static class JSON
    {
        public static JSONParameters Parameters = new JSONParameters();
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        public static T ToObject<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, options);
        }

        public static string ToJSON(object obj)
        {
            return JsonSerializer.Serialize(obj, obj.GetType(), options);
        }
    }
}
