/*
 * Declares immutable positional records for AI-server CAD jobs: a job context bundling snapshot
 * identity, execution binding, DSL, authorization, goals, assumptions and reference artifacts, a
 * start message with revision and hashes, and parameter changes with their expected prior values.
 */
using System;
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorviNia.AiServer.Contracts;

/// <summary>
/// DesignDsl is held as a raw JsonElement, so this record leaves its shape unchecked.
/// </summary>
public sealed record CadJobContext(
    string ContextVersion,
    string RequestId,
    long ExpectedJobRevision,
    CadSnapshotIdentity SnapshotIdentity,
    CadExecutionBinding ExecutionBinding,
    JsonElement DesignDsl,
    CadEditAuthorization Authorization,
    CadCapabilityManifest Capability,
    CadGoalSet GoalSet,
    CadAssumptionSet AssumptionSet,
    CadJobArtifact[] ReferenceArtifacts);

public sealed record CadJobStart(
    string RequestId,
    long ExpectedJobRevision,
    string ContextHash,
    string InputManifestHash,
    CadExecutionBinding ExecutionBinding);

/// <summary>
/// Expected source, override and effective-before values sit beside the nullable NewValue.
/// </summary>
public sealed record CadParameterChange(
    string Op,
    string FeatureId,
    Guid ObjectId,
    string AfterFeatureId,
    string PropertyPath,
    string CoordinateFrame,
    string SourceParameterId,
    double ExpectedSourceValue,
    CadExpectedOverride ExpectedOverride,
    double ExpectedEffectiveBefore,
    double? NewValue,
    string Unit,
    string OverridePolicy,
    string NewSourceParameterId);

/// <summary>
/// Value is nullable, independent of State.
/// </summary>
public sealed record CadExpectedOverride(
    string State,
    double? Value,
    string Origin);
