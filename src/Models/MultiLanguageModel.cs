/*
 * Pairs a language code with its message entries, serialized under the JSON names lang and
 * message.
 */
namespace Evrerel.Api.Models
{
    using System.Text.Json.Serialization;

    public class MultiLanguageModel
    {
        [JsonPropertyName("lang")]
        public string Language { get; set; }

        [JsonPropertyName("message")]
        public Dictionary<string, object> Message { get; set; }
    }
}
