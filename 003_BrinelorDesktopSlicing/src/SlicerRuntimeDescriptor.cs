/*
 * Describes one installed slicer runtime: its engine, version, root directory, executable path and
 * SHA-256, source commit and tag, legacy and default flags, and optional features.
 */
using System;
using System.Collections.Generic;

namespace Brinelor.Desktop.Slicing;

public sealed record SlicerRuntimeDescriptor(
    string RuntimeId,
    SlicerEngineKind Engine,
    string DisplayName,
    string Version,
    string RootDirectory,
    string ExecutablePath,
    string ExecutableSha256,
    string SourceCommit,
    string SourceTag,
    bool IsLegacy,
    bool IsDefault,
    IReadOnlyList<string>? Features = null);
