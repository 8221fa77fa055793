/*
 * Records for a desktop-to-mobile conversion: a size-and-count report whose FitsTarget holds when
 * JsonBytes is at or under MaximumJsonBytes, a preview snapshot, and export file paths.
 */
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Cad;

public sealed record DesktopMobileConversionReport(
    int EditableObjects,
    bool BakeProcedural,
    int FlattenedGroups,
    long JsonBytes,
    int MaximumJsonBytes)
{
    public bool FitsTarget => JsonBytes <= MaximumJsonBytes;
    public IReadOnlyList<string> Losses { get; init; } = [];
}

public sealed record DesktopMobileProjectPreview(
    CadProjectSnapshot Snapshot,
    DesktopMobileConversionReport Report)
{ public CadDesignLineage? CompatibilityLineage { get; init; }
}

public sealed record DesktopMobileExportResult(string ProjectPath, string ExchangeReportPath);
