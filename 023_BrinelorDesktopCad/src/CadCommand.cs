/*
 * Immutable records for a local B-rep trim: a scope, a measurement tied to a source fingerprint,
 * and a state pairing them.
 */
using System;
using System.Collections.Generic;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// Value equality compares Targets by list reference, so scopes with equal but separate target
/// lists differ.
/// </summary>
public sealed record DesktopCadBrepLocalTrimScope(
    Guid Project,
    Guid Item,
    Guid Object,
    Guid RootAction,
    long Generation,
    string Catalog,
    string Source,
    string SourceFingerprint,
    string Node,
    Guid TargetInstance,
    string Purpose,
    double PositionTolerance,
    IReadOnlyList<DesktopCadBrepRegionTarget> Targets);

/// <summary>
/// Status, Reason and Residuals may be null, leaving only the fingerprint.
/// </summary>
public sealed record DesktopCadBrepLocalTrimMeasurement(
    string SourceFingerprint,
    string? Status,
    string? Reason,
    IReadOnlyList<double>? Residuals);

public sealed record DesktopCadBrepLocalTrimState(
    DesktopCadBrepLocalTrimScope Scope,
    bool InspectionStarted,
    DesktopCadBrepLocalTrimMeasurement? Baseline,
    Guid? InsertedInstance);
