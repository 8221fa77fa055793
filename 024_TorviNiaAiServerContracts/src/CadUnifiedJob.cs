using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorviNia.AiServer.Contracts;

/// <summary>
/// Job record returned to clients. The trailing optional fields are omitted from JSON when null, so
/// older consumers see the same flat top-level shape; the core fields above are always written, and
/// a null Manifest is emitted as null.
/// </summary>
public sealed record CadUnifiedJob(
    Guid Id,
    string State,
    long Version,
    string InputHash,
    string QuotaState,
    DateOnly QuotaDay,
    int Attempt,
    string ErrorCode,
    JsonElement? Manifest,
    DateTimeOffset CreatedAt,

    // Stavební band — pole se emitují jen když je nastavená
    // (WhenWritingNull), takže v JSON těla zůstávají ploché top-level klíče a
    // odpovědi byznys deskriptorů se nemění.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    JsonElement? ExecutionGraph = null,

    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? ReconfirmationInteractionId = null,

    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? RepairPhase = null,

    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? ReplacementDraftJobId = null,

    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? LatestTechnicalAttemptJobId = null,

    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    CadQueueSnapshot? Queue = null
);
