using System.Text.Json;

namespace Engage.Core.Helpers
{
    /// <summary>
    /// System.Text.Json helpers, for error replies and request logging.
    /// </summary>
    public static class JsonHelper
    {
        public static T DeserializeFromJson<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json);
        }

        public static string SerializeToJson(this object model)
        {
            return JsonSerializer.Serialize(model, model.GetType());
        }
    }
}
