/*
 * Converts a CivilRebarRule to and from compact JSON. Null, blank or malformed JSON gives a null
 * result instead of an exception, and CivilRebarRule.Clone relies on this round trip.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace CadQuantityTakeoffToolbox.Features.Civil
{
    public static class CivilRebarJson
    {
        /// <summary>
        /// The camelCase policy only affects properties without a JsonPropertyName attribute, so
        /// the rule's explicit snake_case names win. Null-valued properties are left out when
        /// writing.
        /// </summary>
        public static readonly JsonSerializerOptions Options = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        public static string? ToJson(CivilRebarRule? rule) => rule is null ? null : JsonSerializer.Serialize(rule, Options);

        public static CivilRebarRule? FromJson(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) { return null; }
            try
            {
                return JsonSerializer.Deserialize<CivilRebarRule>(json, Options);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
