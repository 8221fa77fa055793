/*
 * Wraps an enum value with a display name that can be replaced later and raises PropertyChanged
 * when it is. Equality and hashing use only the enum value, so two choices with different labels
 * still count as equal.
 */
using System.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// A workspace-local model that keeps the public arrangement enum stable
/// while allowing the visible label to change with the desktop language.
/// </summary>
public sealed class WorkspaceArrayChoice<T>(T value, string displayName) : INotifyPropertyChanged, IEquatable<WorkspaceArrayChoice<T>>
    where T : struct, Enum
{
    private string _displayName = displayName;

    public T Value { get; } = value;

    public string DisplayName => _displayName;

    public event PropertyChangedEventHandler? PropertyChanged;

    internal void RefreshDisplayName(string value)
    {
        // The ordinal check skips the change notification when the new label is identical.
        if (string.Equals(_displayName, value, StringComparison.Ordinal))
        {
            return;
        }

        _displayName = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));
    }

    /// <summary>
    /// DisplayName is ignored here, so a choice still matches after its label is re-localised.
    /// </summary>
    public bool Equals(WorkspaceArrayChoice<T>? other) =>
        other is not null
        && EqualityComparer<T>.Default.Equals(Value, other.Value);

    public override bool Equals(object? obj) =>
        obj is WorkspaceArrayChoice<T> other
        && Equals(other);

    /// <summary>
    /// Hashes the same enum value that equality compares, which keeps the two consistent.
    /// </summary>
    public override int GetHashCode() => EqualityComparer<T>.Default.GetHashCode(Value);

    /// <summary>
    /// Returning the label lets controls without an item template show the localised text.
    /// </summary>
    public override string ToString() => DisplayName;
}
