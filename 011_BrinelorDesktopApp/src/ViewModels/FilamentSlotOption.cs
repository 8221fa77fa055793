/*
 * Models filament slots for the UI. A material profile option displays as its name. Each slot is
 * observable, with a number, colour, selection state, material and the list of materials it may
 * take. The display name defaults to "T" plus the slot number, and it can later be replaced only
 * by a non-blank name. SynchronizeBaseMaterial copies a profile into slot 1, or into any slot
 * marked composite. It sets IsSynchronizingBaseMaterial for the length of that change, so code
 * reacting to Material can read the flag. Automation ids are all derived from the slot number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

public sealed record FilamentMaterialProfileOption(string Id, string DisplayName)
{
    public override string ToString() => DisplayName;
}

public sealed partial class FilamentSlotOption(
        int slotNumber,
        string colorHex,
        FilamentMaterialProfileOption material,
        IReadOnlyList<FilamentMaterialProfileOption> availableMaterials,
        string? displayName = null) : ObservableObject
{
    /// <summary>
    /// A null or blank name yields, for slot 3, "T3".
    /// </summary>
    [ObservableProperty]
    private string _displayName = string.IsNullOrWhiteSpace(displayName) ? $"T{slotNumber}" : displayName;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private string _colorHex = colorHex;

    [ObservableProperty]
    private FilamentMaterialProfileOption _material = material;

    public int SlotNumber { get; } = slotNumber;
    internal void UpdateDisplayName(string displayName) { if (!string.IsNullOrWhiteSpace(displayName)) DisplayName = displayName; }
    public IReadOnlyList<FilamentMaterialProfileOption> AvailableMaterials { get; } = availableMaterials;
    internal bool IsSynchronizingBaseMaterial { get; private set; }

    internal void SynchronizeBaseMaterial(string profileId, bool compositeSlot = false)
    {
        if ((SlotNumber != 1 && !compositeSlot) || string.IsNullOrWhiteSpace(profileId)) return;
        // Ids are matched without regard to case, and the first match wins.
        var profile = AvailableMaterials.FirstOrDefault(candidate => string.Equals(candidate.Id, profileId, StringComparison.OrdinalIgnoreCase));
        // Record equality compares Id and DisplayName by value, so an equal profile returns before
        // the flag is set.
        if (profile is null || profile == Material) return;
        // The flag is true only while the Material setter and its notifications run; the finally
        // block clears it even if a handler throws.
        IsSynchronizingBaseMaterial = true;
        try { Material = profile; }
        finally { IsSynchronizingBaseMaterial = false; }
    }

    public string SelectAutomationId => $"FilamentSlot{SlotNumber}Radio";
    public string ColorAutomationId => $"FilamentSlot{SlotNumber}Color";
    public string ColorPaletteAutomationId => $"FilamentSlot{SlotNumber}ColorPaletteButton";
    public string MaterialAutomationId => $"FilamentSlot{SlotNumber}Material";

    /// <summary>
    /// For slot 2 this yields "T2 · " followed by the material's display name.
    /// </summary>
    public override string ToString() => $"T{SlotNumber} · {Material.DisplayName}";
}
