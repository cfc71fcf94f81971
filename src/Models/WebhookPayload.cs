/*
 * Defines the JSON body of a webhook event, with each key fixed by its attribute.
 */
using System.Text.Json.Serialization;

namespace Garbenia.Models;

/// <summary>
/// WebhookService serializes this with default options, so the snake_case names are set here.
/// </summary>
public class WebhookPayload
{
    [JsonPropertyName("event")] public string Event { get; set; } = string.Empty;
    [JsonPropertyName("status")] public string Status { get; set; } = string.Empty;
    /// <summary>
    /// With default options, unset call fields are still written, as JSON null.
    /// </summary>
    [JsonPropertyName("direction")] public string? Direction { get; set; }
    [JsonPropertyName("remote_number")] public string? RemoteNumber { get; set; }
    [JsonPropertyName("remote_name")] public string? RemoteName { get; set; }
    [JsonPropertyName("call_id")] public string? CallId { get; set; }
    [JsonPropertyName("extension")] public string? Extension { get; set; }
    /// <summary>
    /// A plain int, so an event with no call still carries a duration of 0 unless one is set.
    /// </summary>
    [JsonPropertyName("duration")] public int Duration { get; set; }
    [JsonPropertyName("timestamp")] public string Timestamp { get; set; } = string.Empty;
}
