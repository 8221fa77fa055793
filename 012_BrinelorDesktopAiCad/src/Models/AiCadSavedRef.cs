/*
 * Immutable record of a saved file, linking it to its project and source version, with kept
 * dimensions and prior manual edits.
 */
using System;
using System.Collections.Generic;

namespace Brinelor.Desktop.AiCad.Models;

public sealed record AiCadSavedRef(
    string FileName,
    string ProjectId,
    DateTimeOffset At,
    int FromVersion,
    IReadOnlyList<AiCadKeyValue> SavedDims,
    IReadOnlyList<AiCadChange> ManualEditsBeforeSave,
    AiCadModelSpec Spec);
