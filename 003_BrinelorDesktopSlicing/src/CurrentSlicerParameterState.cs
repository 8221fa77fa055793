/*
 * Immutable snapshot of the slicer settings: chosen engine and profiles, infill, support and brim
 * options, three override maps, and an update timestamp.
 */
using System;
using System.Collections.Generic;

namespace Brinelor.Desktop.Slicing;

/// <summary>
/// BaseMaterialProfile is optional and stays null when omitted.
/// </summary>
public sealed record CurrentSlicerParameterState(
    SlicerEngineKind Engine,
    string PrinterProfileDirectoryName,
    string MaterialProfile,
    string QualityProfile,
    double InfillPercent,
    bool SupportEnabled,
    bool BrimEnabled,
    IReadOnlyDictionary<string, string> Overrides,
    IReadOnlyDictionary<string, string> PrinterOverrides,
    IReadOnlyDictionary<string, string> FilamentOverrides,
    DateTimeOffset UpdatedAtUtc,
    string? BaseMaterialProfile = null);
