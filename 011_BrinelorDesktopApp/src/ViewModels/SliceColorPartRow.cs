/*
 * Holds one colour part of a workspace object and the filament slots it can be assigned to. Slot
 * numbers are 1-based and derived from the part's ExtruderIndex. The displayed slot is resolved
 * once, at construction. Setting SelectedSlot leaves the row unchanged and hands the choice to the
 * owner's callback instead. Automation ids combine a part key with a short object key.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed class SliceColorPartRow : ObservableObject
{
    private readonly Action<SliceColorPartRow, FilamentSlotOption> _changeSlot;
    private readonly FilamentSlotOption _selectedSlot;

    public SliceColorPartRow(
        Guid objectId,
        WorkspaceColorPart part,
        string name,
        IReadOnlyList<FilamentSlotOption> slots,
        Action<SliceColorPartRow, FilamentSlotOption> changeSlot)
    {
        ArgumentNullException.ThrowIfNull(part);
        ArgumentNullException.ThrowIfNull(slots);
        ObjectId = objectId;
        Part = part;
        Name = name;
        Slots = slots;
        _changeSlot = changeSlot;
        // ExtruderIndex 0 matches slot 1. If no option has that number, the selection is null. The
        // value never changes afterwards, so a reassignment needs a new row.
        _selectedSlot = slots.FirstOrDefault(slot => slot.SlotNumber == part.ExtruderIndex + 1);
    }

    public Guid ObjectId { get; }

    public WorkspaceColorPart Part { get; }

    public string Name { get; }

    public int TriangleCount { get => Part.TriangleCount; }

    public int SlotNumber { get => Part.ExtruderIndex + 1; }

    public IReadOnlyList<FilamentSlotOption> Slots { get; }

    public string AutomationKey
    {
        get
        {
            // Manual parts are keyed by slot, for example "manual-2" for extruder index 1. Other
            // parts use Part.Part, or "part" when it is null.
            return Part.Kind == WorkspaceColorPartKind.Manual
                ? $"manual-{SlotNumber}"
                : Part.Part ?? "part";
        }
    }

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens; only the first 8 are kept.
    /// </summary>
    public string ObjectKey { get => ObjectId.ToString("N")[..8]; }

    public string SlotAutomationId
    {
        get
        {
            return "SliceColorPartSlot." + AutomationKey + "." + ObjectKey;
        }
    }

    public string RowAutomationId { get => "SliceColorPart." + AutomationKey + "." + ObjectKey; }

    public string InspectorRowAutomationId
    {
        get
        {
            return "SliceColorPart.Inspector." + AutomationKey + "." + ObjectKey;
        }
    }

    public string InspectorSlotAutomationId
    {
        get
        {
            return "SliceColorPartSlot.Inspector." + AutomationKey + "." + ObjectKey;
        }
    }

    public string NameAutomationId { get => $"{RowAutomationId}.Name"; }

    public string InspectorNameAutomationId { get => $"{InspectorRowAutomationId}.Name"; }

    public FilamentSlotOption SelectedSlot
    {
        get { return _selectedSlot; }
        set
        {
            // A null option, the same option object, or an option with the part's current slot
            // number is ignored. This stops re-selecting the current slot from invoking the
            // callback.
            if (value is null || ReferenceEquals(value, _selectedSlot) || value.SlotNumber == SlotNumber)
            {
                return;
            }
            _changeSlot?.Invoke(this, value);
        }
    }
}
