/*
 * Records for desktop choice lists and CAD reference workspace options. A NativeChoice keeps its
 * value fixed while RefreshLabel swaps the shown text and notifies bindings, and workspace options
 * become snapshots carried by the preference-changed event args.
 */
using System;
using System.ComponentModel;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

public sealed record NativeChoice<T>(T Value, string Label) : INotifyPropertyChanged
{
    public string Label { get; private set; } = Label;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises PropertyChanged only when the text differs, so repeated refreshes with the same label
    /// leave bindings untouched.
    /// </summary>
    internal void RefreshLabel(string label)
    {
        if (Label == label)
        {
            return;
        }

        Label = label;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Label)));
    }

    public override string ToString() => Label;
}

public sealed record CadMeasurementTarget(string Reference, string Unit, string Label);

public sealed record CadReferenceWorkspaceOption(
    string StableKey,
    CadReferenceWorkspaceMode Mode,
    string Name,
    double? Width,
    double? Depth,
    double? Height,
    string? SourceId = null,
    string? SourceFingerprint = null,
    bool IsAvailable = true)
{
    public string? SourceDisplayName { get; init; }

    /// <summary>
    /// If any dimension is null the product is null, so Width 200 with Depth null gives "Unbounded
    /// workspace"; otherwise 12.34 shows as "12.3" and 120 as "120".
    /// </summary>
    public string DimensionText => Width * Depth * Height is { } volume
        ? $"{Width:0.#} × {Depth:0.#} × {Height:0.#} mm"
        : "Unbounded workspace";

    /// <summary>
    /// StableKey, IsAvailable and SourceDisplayName are not carried into the snapshot.
    /// </summary>
    public CadReferenceWorkspaceSnapshot ToSnapshot() =>
        new(Mode, Name, Width, Depth, Height, SourceId, SourceFingerprint);
}

public sealed record CadReferencePreferenceChangedEventArgs(
    CadReferenceWorkspaceSnapshot ReferenceWorkspace);

internal sealed record ShimWedgeOutputRecord(
    Guid ItemId,
    string Role,
    int InstanceVersion,
    int Revision,
    string Geometry,
    int Rule,
    string Pose,
    double[] Size,
    string Time,
    string Action);
