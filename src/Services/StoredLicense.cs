using System.Text.Json.Serialization;

namespace QualeNia.Core.Services;

/// <summary>
/// Persisted license record. Marshalled as snake_case JSON.
/// </summary>
public sealed record StoredLicense
{
    /// <summary>
    /// These names are the stored JSON keys; renaming them stops reading previously saved records.
    /// </summary>
    [JsonPropertyName("key")]
    public required string Key { get; init; }

    [JsonPropertyName("instance_id")]
    public required string InstanceId { get; init; }

    /// <summary>
    /// Required, so deserializing a record without this field fails.
    /// </summary>
    [JsonPropertyName("last_validated_utc")]
    public required DateTime LastValidatedUtc { get; init; }
}
