/*
 * Pairs a cut enum value with a replaceable display name and notifies listeners when that name
 * changes. Two choices count as equal when their enum values match, whatever their labels are.
 */
using System.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Connector-mode selector that keeps the public cut enum stable while allowing
/// localised labels to follow the desktop language preference.
/// </summary>
public sealed class WorkspaceCutConnectorChoice<T>(T value, string displayName) : INotifyPropertyChanged, IEquatable<WorkspaceCutConnectorChoice<T>>
    where T : struct, Enum
{
    private string _displayName = displayName;

    public T Value { get; } = value;

    public string DisplayName => _displayName;

    public event PropertyChangedEventHandler? PropertyChanged;

    internal void RefreshDisplayName(string value)
    {
        // An identical label returns early, so bindings see no spurious DisplayName change.
        if (string.Equals(_displayName, value, StringComparison.Ordinal))
        {
            return;
        }

        // The field is updated before the event fires, so handlers reading DisplayName get the new
        // label.
        _displayName = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));
    }

    /// <summary>
    /// Comparing only Value means a selection still matches after a language switch changes its
    /// label.
    /// </summary>
    public bool Equals(WorkspaceCutConnectorChoice<T>? other) =>
        other is not null
        && EqualityComparer<T>.Default.Equals(Value, other.Value);

    public override bool Equals(object? obj) =>
        obj is WorkspaceCutConnectorChoice<T> other
        && Equals(other);

    /// <summary>
    /// The hash comes from Value alone, consistent with Equals ignoring the label.
    /// </summary>
    public override int GetHashCode() => EqualityComparer<T>.Default.GetHashCode(Value);

    /// <summary>
    /// Controls that display the object directly show its current label.
    /// </summary>
    public override string ToString() => DisplayName;
}
