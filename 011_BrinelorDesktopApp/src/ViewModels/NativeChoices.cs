namespace Brinelor.Desktop.App.ViewModels;

/// <summary>Factories for the initial <see cref="NativeChoice{T}"/> of a picker.</summary>
internal static class NativeChoices
{
    /// <summary>No selection yet: default value, empty label.</summary>
    public static NativeChoice<T> Empty<T>() => new(default!, string.Empty);

    /// <summary>A choice not taken from a list: the value labelled by its own text.</summary>
    public static NativeChoice<T> Custom<T>(T value) => new(value, value?.ToString() ?? string.Empty);
}
