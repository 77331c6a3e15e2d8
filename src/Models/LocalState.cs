/*
 * Persists the local publish id and optional check and success timestamps. The id defaults to "0",
 * which PublishUtil reads as nothing published.
 */
using System.Text.Json.Serialization;

namespace FenleDor.Models;

public sealed class LocalState
{
    /// <summary>Current published id; <c>"0"</c> by default.</summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = "0";

    [JsonPropertyName("lastCheckUtc")]
    public DateTimeOffset? LastCheckUtc { get; set; }

    [JsonPropertyName("lastSuccessUtc")]
    public DateTimeOffset? LastSuccessUtc { get; set; }
}
