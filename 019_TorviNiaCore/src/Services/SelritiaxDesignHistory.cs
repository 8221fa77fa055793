/*
 * Immutable record pairing a design's changes and task records with a retention setting that may
 * be null.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Services;

internal sealed record SelritiaxDesignHistory(
    CadDesignChange[] Changes,
    CadDesignTaskRecord[] Tasks,
    CadHistoryRetention? Retention)
{
    public CadDesignChange[] Changes { get; init; } = Changes;

    public CadDesignTaskRecord[] Tasks { get; init; } = Tasks;

    public CadHistoryRetention? Retention { get; init; } = Retention;
}
