using System.Text.Json.Serialization;

namespace Evrerel.Models.API.Model
{
    /// <summary>
    /// A key and its value, read from JSON of the form {"key": ..., "value": ...}.
    /// </summary>
    public class ModelTransfer<T1, T2, T3>
    {
        [JsonPropertyName("key")]
        public T2 Key { get; set; }

        [JsonPropertyName("value")]
        public T3 Value { get; set; }
    }
}
