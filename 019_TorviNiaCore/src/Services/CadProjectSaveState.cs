/*
 * Treats two design archives as unchanged when they differ only in history and archive
 * bookkeeping: both are normalized, then compared by equality or, failing that, by their
 * serialized JSON.
 */
using System.Text.Json;
using TorviNia.Core.Models;

namespace TorviNia.Core.Services;

/// <summary>Compares semantic app design metadata for project-save prompts.</summary>
public static class CadProjectSaveState
{
    public static bool HasSameDesignMetadata(
        CadDesignArchiveData? saved,
        CadDesignArchiveData? current)
    {
        if (ReferenceEquals(saved, current))
        {
            return true;
        }

        // A null side becomes a default archive, so null compared with an untouched default counts
        // as unchanged.
        saved ??= new CadDesignArchiveData();
        current ??= new CadDesignArchiveData();

        var left = CurrentDesign(saved);
        var right = CurrentDesign(current);
        // Equality can fail when equal content sits in distinct collection instances; the JSON
        // deep comparison catches that case.
        return left == right
               || JsonElement.DeepEquals(
                   JsonSerializer.SerializeToElement(left),
                   JsonSerializer.SerializeToElement(right));
    }

    private static CadDesignArchiveData CurrentDesign(CadDesignArchiveData data)
        => data with
        {
            History = [],
            SchemaVersion = 1,
            HistoryCoverage = "summary",
            Retention = null,
        };
}
