/*
 * Commit result: a success flag, four outcome counts, and an Error that is left out of JSON when
 * null.
 */
using System.Text.Json.Serialization;

namespace Galvoto.Compute.Emz;

public sealed record EmzCommitResponse(
    bool Ok,
    int PlacedCount,
    int AutoHandledCount,
    int UnplacedCount,
    int FailedCount,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Error = null);
