/*
 * Declares the record types for a CAD task: an edit authorization, versioned goal sets and
 * versioned assumption sets. The records hold data only, and their value equality compares array
 * members by reference.
 */
using System;

namespace TorviNia.AiServer.Contracts;

/// <summary>
/// When callers omit AllowCreateObjects or IncludesDesignMetadata, both default to false.
/// </summary>
public sealed record CadEditAuthorization(
    string Actor,
    Guid[] EditableObjectIds,
    string[] EditableFeatureIds,
    Guid[] ProtectedObjectIds,
    string[] ProtectedFeatureIds,
    string[] AllowedOperations,
    bool AllowCreateObjects = false,
    bool IncludesDesignMetadata = false);

/// <summary>
/// TargetRef, Unit, Expected and Tolerance are nullable, so a goal can have no numeric target.
/// </summary>
public sealed record CadTaskGoal(
    string Id,
    string RequirementId,
    string SourceInputId,
    string Description,
    string Kind,
    int Priority,
    string VerificationPolicyId,
    string? TargetRef,
    string? Unit,
    double? Expected,
    double? Tolerance);

public sealed record CadGoalSet(int Version, CadTaskGoal[] Goals);

/// <summary>
/// Supersedes is nullable and can be left unset.
/// </summary>
public sealed record CadTaskAssumption(
    string Id,
    int Version,
    string Source,
    string Description,
    string Value,
    string Unit,
    string? Supersedes,
    bool RevisableWithinUserConstraints);

public sealed record CadAssumptionSet(int Version, CadTaskAssumption[] Assumptions);
