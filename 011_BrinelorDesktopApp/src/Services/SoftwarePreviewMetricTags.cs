using System.Collections;
using System.Collections.Generic;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Named values attached to a software preview timing record (PreviewRenderTiming); a tag added
/// as unspecified carries no value.
/// </summary>
internal sealed class SoftwarePreviewMetricTags : IEnumerable<KeyValuePair<string, object?>>
{
    private readonly List<KeyValuePair<string, object?>> _tags = [];

    public void Add(string name, object? value) => _tags.Add(new(name, value));

    public void AddUnspecified(string name) => _tags.Add(new(name, null));

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => _tags.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
