using System.Collections;

namespace TorviNia.Geometry.Templates.PatternCoaster;

/// <summary>Indexed, read-only set of boundary elements handed to the arrangement; element i keeps its
/// index for the whole arrangement.</summary>
public sealed class ElementIndex<T>(IEnumerable<T> elements) : IReadOnlyList<T>
{
    private readonly T[] _elements = [.. elements];

    public T this[int index] => _elements[index];
    public int Count => _elements.Length;
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_elements).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _elements.GetEnumerator();
}
