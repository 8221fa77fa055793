using System.Collections;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>Read-only list of timeline values or runs in time order; a copy, so later changes to the
/// source list do not show through.</summary>
public sealed class TimelineRuns<T>(IEnumerable<T> runs) : IReadOnlyList<T>
{
    private readonly T[] _runs = [.. runs];

    public T this[int index] => _runs[index];
    public int Count => _runs.Length;
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_runs).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _runs.GetEnumerator();
}
