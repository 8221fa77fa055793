/*
 * Immutable records carry a CAD enhancement request context, a planning draft, an executable
 * program embedding that draft, and per-requirement check results, all serialized with
 * System.Text.Json.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorviNia.AiServer.Contracts;

public sealed record CadEnhancedContext(string RequestId,long ExpectedRevision,CadEnhancedBinding Binding,CadEnhancedBaseline Baseline,CadEnhancedArtifact Source,Guid[] MutableObjectIds,CadEnhancedRequirement[] Requirements,string InputCompleteness);
public sealed record CadEnhancedPlanningDraft(string Kind,JsonElement? Program,Dictionary<string,double> ParameterChanges,string Summary,string[] Assumptions)
{
    /// <summary>
    /// When null, this property is left out of serialized JSON; it is not a constructor parameter,
    /// so set it with an initializer.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string,string> FeatureBindings { get; init; }
}
public sealed record CadEnhancedExecutableProgram(string Format,int Version,CadEnhancedBaseline Baseline,Guid ProgramNamespace,CadEnhancedPlanningDraft Draft,Guid[] MutableObjectIds,string[] Operators,string GeometryProfile);
/// <summary>
/// Expected, Actual and Tolerance are nullable, so a check can carry no numeric values.
/// </summary>
public sealed record CadEnhancedCheck(string RequirementId,string Status,string Method,double? Expected,double? Actual,string Units,double? Tolerance,string ErrorCode);
