using System.Collections;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>Read-only view of a premise list (e.g. part names) that callers cannot cast back and edit.</summary>
public sealed class PremiseReadOnlyList<T>(IList<T> items) : IReadOnlyList<T>
{
    public T this[int index] => items[index];
    public int Count => items.Count;
    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
