namespace TorviNia.Core.Models;

/// <summary>
/// The design record kept with a project: inputs, semantics, AI context, tasks, history,
/// validations, checkpoints and the assets they reference.
/// </summary>
public sealed record CadDesignArchiveData
{
    public int SchemaVersion { get; init; } = 1;
    public CadDesignSemantics DesignSemantics { get; init; } = new();
    public CadDesignInput[] SourceInputs { get; init; } = [];
    public CadDesignAsset[] Assets { get; init; } = [];
    public CadDesignChange[] History { get; init; } = [];
    /// <summary>How much of the history is kept: "summary", "patches" or "checkpointed".</summary>
    public string HistoryCoverage { get; init; } = "summary";
    public CadDesignValidation[] Validation { get; init; } = [];
    public CadDesignCheckpoint[] Checkpoints { get; init; } = [];
    public CadDesignLineage? Lineage { get; init; }
    public CadDesignAiContext? AiContext { get; init; }
    public CadDesignTaskRecord[]? Tasks { get; init; }
    public CadHistoryRetention? Retention { get; init; }
}

/// <summary>A raw input of a human or an import, with the assets it refers to.</summary>
public sealed record CadDesignInput(string Id, string Text, string[] AssetHashes, string Actor)
{
    public string? Kind { get; init; }
    public string? ParentInputId { get; init; }
    public string? JobId { get; init; }
}

public sealed record CadDesignAsset(string Hash, string MediaType, byte[] Content);

public sealed record CadDesignCheckpoint(string Id, string Label, string AssetHash, string DesignHash)
{
    public int? HashVersion { get; init; }
}

/// <summary>A long-lived user lock of a source parameter to a value.</summary>
public sealed record CadDesignConstraint(
    string Id,
    string ParameterId,
    double Value,
    string Source,
    string Scope,
    string AppliesTo)
{
    public string? StableId { get; init; }
    public int? Version { get; init; }
    public bool? Active { get; init; }
    public string? Supersedes { get; init; }
    public string? Unit { get; init; }
    public CadDesignParameterTarget? Target { get; init; }
}

public sealed record CadDesignRequirement(
    string Id,
    string Text,
    string SourceInputId,
    int Version,
    string? Supersedes = null,
    bool Active = true)
{
    public string? StableId { get; init; }
    public string? Kind { get; init; }
    public int? Priority { get; init; }
    public string? VerificationPolicyId { get; init; }
    public string? Status { get; init; }
}

public sealed record CadDesignAssumption(string Id, string Text, string Source, int Version)
{
    public string[]? BasisIds { get; init; }
    public bool? Active { get; init; }
    public string? Supersedes { get; init; }
    public string? Value { get; init; }
    public string? Unit { get; init; }
}

/// <summary>The public face of a source parameter: its label, unit, range and write contract.</summary>
public sealed record CadDesignParameterInterface(
    string Id,
    string Label,
    string ParameterId,
    string Unit,
    double Minimum,
    double Maximum)
{
    public int? Version { get; init; }
    public string? Purpose { get; init; }
    public string? Group { get; init; }
    public string? ValueType { get; init; }
    public double? Step { get; init; }
    public string? WriteChannel { get; init; }
    public string? WriteOperation { get; init; }
    public string? OverridePolicy { get; init; }
    public CadDesignParameterTarget? Target { get; init; }
    public string[]? RequiredCapabilities { get; init; }
}
