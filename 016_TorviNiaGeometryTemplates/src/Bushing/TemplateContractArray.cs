using System.Collections;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>
/// Read-only array carried in contract records (e.g. <see cref="BushingRecheck"/>): compared by its
/// items in order, so two rechecks with the same codes are equal records.
/// </summary>
public sealed class TemplateContractArray<T>(IEnumerable<T> items) : IReadOnlyList<T>, IEquatable<TemplateContractArray<T>>
{
    private readonly T[] _items = [.. items];

    public T this[int index] => _items[index];
    public int Count => _items.Length;
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

    public bool Equals(TemplateContractArray<T>? other) =>
        other is not null && _items.AsSpan().SequenceEqual(other._items, EqualityComparer<T>.Default);
    public override bool Equals(object? obj) => Equals(obj as TemplateContractArray<T>);
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var item in _items) hash.Add(item);
        return hash.ToHashCode();
    }
}
