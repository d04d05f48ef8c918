/*
 * Holds global settings that live outside the per-project documents, plus a hand-written JSON
 * converter for the leader-attachment enum, a store contract, and an in-memory store. Settings are
 * checked with Validate before the in-memory store accepts them, and Copy gives callers an
 * instance whose extension dictionary they can change without touching the source. The in-memory
 * store keeps only the leader-attachment choice under a lock. Every other setting comes back at
 * its default on the next load.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvoto.Compute.Configuration;

/// <summary>
/// Supported leader attachment side profiles.
/// </summary>
[JsonConverter(typeof(LeaderAttachmentSidesJsonConverter))]
public enum LeaderAttachmentSides
{
    LeftRightOnly,
    All
}

/// <summary>
/// JSON converter kept explicit so the persisted settings remain stable if enum member names change.
/// </summary>
public sealed class LeaderAttachmentSidesJsonConverter : JsonConverter<LeaderAttachmentSides>
{
    public override LeaderAttachmentSides Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Numeric tokens are rejected as well, so a persisted integer such as 1 fails instead of
        // being read as an enum value.
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException("Leader attachment sides must be a string.");
        }

        var value = reader.GetString();
        // The match is exact and case-sensitive: "All" maps to All, while "all" or "ALL" throws.
        return value switch
        {
            "LeftRightOnly" => LeaderAttachmentSides.LeftRightOnly,
            "All" => LeaderAttachmentSides.All,
            _ => throw new JsonException($"Unsupported leader attachment sides '{value}'.")
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        LeaderAttachmentSides value,
        JsonSerializerOptions options)
    {
        // A value cast from an undefined integer, such as (LeaderAttachmentSides)5, throws here,
        // so the output file never holds a number or an unknown name.
        var serialized = value switch
        {
            LeaderAttachmentSides.LeftRightOnly => "LeftRightOnly",
            LeaderAttachmentSides.All => "All",
            _ => throw new JsonException($"Unsupported leader attachment sides value '{(int)value}'.")
        };

        writer.WriteStringValue(serialized);
    }
}

/// <summary>
/// Global Galvoto settings persisted outside the per-project mapping/profile documents.
/// </summary>
public sealed class GlobalGalvotoSettings
{
    [JsonPropertyName("leaderAttachmentSides")]
    public LeaderAttachmentSides LeaderAttachmentSides { get; set; }

    [JsonPropertyName("avoidViewMarkers")]
    public bool AvoidViewMarkers { get; set; }

    [JsonPropertyName("activeTagOrientationProfile")]
    public string? ActiveTagOrientationProfile { get; set; }

    [JsonPropertyName("activeDuctInsideLayoutProfile")]
    public string? ActiveDuctInsideLayoutProfile { get; set; }

    [JsonPropertyName("activeDuctTagRulesProfile")]
    public string? ActiveDuctTagRulesProfile { get; set; }

    [JsonPropertyName("activeSecondaryGroupLayout")]
    public string? ActiveSecondaryGroupLayout { get; set; }

    /// <summary>
    /// Global pipe angle-limit targets. Defaults to <see cref="PipeAngleLimits.Default"/>.
    /// Additional-property passthrough preserves unrelated sections.
    /// </summary>
    [JsonPropertyName("pipeAngleLimits")]
    public PipeAngleLimits PipeAngleLimits { get; set; } = PipeAngleLimits.Default;

    /// <summary>
    /// Unknown JSON properties land here on read and are written back on save, so sections this
    /// class does not model survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }

    public void Validate()
    {
        // A value is out of range only if it was cast from an integer, because the converter
        // cannot produce one.
        if (!Enum.IsDefined(typeof(LeaderAttachmentSides), LeaderAttachmentSides))
        {
            throw new InvalidOperationException($"Unsupported leader attachment sides value '{(int)LeaderAttachmentSides}'.");
        }

        // A JSON "pipeAngleLimits": null sets this property to null and overrides the initializer
        // default, so this check is still needed.
        if (PipeAngleLimits is null)
        {
            throw new InvalidOperationException("Pipe angle limits must not be null.");
        }

        // A non-null Problem string is used directly as the exception message.
        var pipeAnglesProblem = PipeAngleLimits.Problem;
        if (pipeAnglesProblem is not null)
        {
            throw new InvalidOperationException(pipeAnglesProblem);
        }
    }

    public GlobalGalvotoSettings Copy()
    {
        // The extension dictionary is rebuilt with an ordinal comparer, so adding or removing keys
        // on the copy leaves the original unchanged.
        return new GlobalGalvotoSettings
        {
            LeaderAttachmentSides = LeaderAttachmentSides,
            AvoidViewMarkers = AvoidViewMarkers,
            ActiveTagOrientationProfile = ActiveTagOrientationProfile,
            ActiveDuctInsideLayoutProfile = ActiveDuctInsideLayoutProfile,
            ActiveDuctTagRulesProfile = ActiveDuctTagRulesProfile,
            ActiveSecondaryGroupLayout = ActiveSecondaryGroupLayout,
            PipeAngleLimits = PipeAngleLimits,
            AdditionalProperties = AdditionalProperties is null
                ? null
                : new Dictionary<string, JsonElement>(AdditionalProperties, StringComparer.Ordinal)
        };
    }
}

/// <summary>
/// Persistence contract for global Galvoto settings.
/// </summary>
public interface IGlobalGalvotoSettingsStore
{
    GlobalGalvotoSettings LoadOrCreate();

    void Save(GlobalGalvotoSettings settings);
}

/// <summary>
/// Test/default implementation. Persistence can replace this without changing Galvoto services.
/// </summary>
internal sealed class InMemoryGlobalGalvotoSettingsStore : IGlobalGalvotoSettingsStore
{
    private readonly object _syncRoot = new();
    /// <summary>
    /// Only this one setting is stored; every other property passed to Save is discarded.
    /// </summary>
    private LeaderAttachmentSides _leaderAttachmentSides;

    public GlobalGalvotoSettings LoadOrCreate()
    {
        lock (_syncRoot)
        {
            // Every load returns a new instance, so callers may change it freely, and the other
            // properties keep their initializer defaults.
            return new GlobalGalvotoSettings
            {
                LeaderAttachmentSides = _leaderAttachmentSides
            };
        }
    }

    public void Save(GlobalGalvotoSettings settings)
    {
        Guard.ThrowIfNull(settings);
        // Validation runs before the lock is taken, so invalid settings throw and the stored value
        // stays as it was.
        settings.Validate();

        lock (_syncRoot)
        {
            _leaderAttachmentSides = settings.LeaderAttachmentSides;
        }
    }
}
