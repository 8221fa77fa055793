using System;
using System.Collections.Generic;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;

namespace TorviNia.AiClient.Assisted;

/// <summary>Input for one CAD-assisted run.</summary>
public sealed record CadAssistedSubmission(
    CadProjectSnapshot Baseline,
    string Instruction,
    string? ParentJobId,
    CadCapabilityManifest Capability,
    CadEditAuthorization Authorization,
    CadGoalSet Goals,
    CadAssumptionSet Assumptions,
    CadJobBudget Budget,
    CadJobDataPolicy DataPolicy,
    Dictionary<string, byte[]> Images)
{
    /// <summary>Deprecated origin identity; CAD state never writes this.</summary>
    public Guid? OriginProjectId { get; init; }
    /// <summary>Stable client Activity identity. When null, a fresh local activity/task arc is created.</summary>
    public string? SourceTaskId { get; init; }
}

/// <summary>Durable result produced by one assisted run.</summary>
public sealed record CadAssistedOutcome(CadJobSnapshot Job, string ResultPath, CadProjectSnapshot Result)
{
    /// <summary>Ordinary Main-side design Activity committed for the client result, when any.</summary>
    public CadDesignTaskRecord? Activity { get; init; }
}
