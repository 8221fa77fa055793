/*
 * Lets bindings read per-object color-part rows from a dictionary keyed by object id. Three shared
 * instances differ only in mode: one returns the rows, and the other two return flags for whether
 * rows exist.
 */
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Resolves the color-parts rows of an object, or whether it has any: binding(s) =
/// [rowsByObject dictionary, object id].
/// </summary>
public sealed class SliceColorPartsConverter : IMultiValueConverter
{
    public static SliceColorPartsConverter Rows { get; } = new(0);
    public static SliceColorPartsConverter Expanded { get; } = new(1);
    public static SliceColorPartsConverter Collapsed { get; } = new(2);
    private readonly int _mode;

    private SliceColorPartsConverter(int mode) => _mode = mode;

    public object? Convert(IList<object?> values, Type? targetType, object? parameter, CultureInfo? culture)
    {
        // A wrong value count, a type mismatch or a missing key all produce null rather than
        // throwing.
        var rows = values.Count == 2
            && values[0] is IReadOnlyDictionary<Guid, IReadOnlyList<SliceColorPartRow>> dict
            && values[1] is Guid id
            && dict.TryGetValue(id, out var found)
                ? found
                : null;
        // Mode 0, and any other unmatched mode, returns the rows or null; modes 1 and 2 turn the
        // lookup into opposite boolean flags.
        return _mode switch
        {
            1 => rows is not null,
            2 => rows is null,
            _ => rows
        };
    }
}
