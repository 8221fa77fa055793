/*
 * Keeps the editor's object and group state: tracks a pending group rename, shows every object,
 * enters a group in simple mode, and maps object roles to simple-mode choices.
 */
using CommunityToolkit.Mvvm.Input;

using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    public bool IsGroupNameDirty => ActiveGroup is { } group && GroupName != group.Name;

    [RelayCommand]
    private async Task ShowAllCadObjectsAsync(CancellationToken cancellationToken)
    {
        if (!CanEditActiveDocument)
            return;
        // Cancellation is checked before the session changes, so a cancelled call leaves every
        // object as it was.
        cancellationToken.ThrowIfCancellationRequested();
        _session.ShowAllObjects();
        RefreshObjectTree();
        await RefreshPreviewAsync(cancellationToken);
    }

    [RelayCommand]
    private void EnterSimpleGroup()
    {
        if (IsSimpleEditor && CanEditSelection && ActiveGroup is { } group)
        {
            var first = group.MemberObjectIds.FirstOrDefault();
            // An empty group yields Guid.Empty, which selects nothing.
            if (first != Guid.Empty)
                SelectObjects([first]);
        }
    }

    private void SynchronizeGroupName()
    {
        // GroupName is reset only when the active group's id or name changes, so text the user is
        // typing survives unrelated refreshes.
        if (_groupNameSourceId == ActiveGroup?.Id && _groupNameSource == ActiveGroup?.Name)
            return;
        _groupNameSourceId = ActiveGroup?.Id;
        _groupNameSource = ActiveGroup?.Name;
        GroupName = ActiveGroup?.Name ?? string.Empty;
        OnPropertyChanged(nameof(IsGroupNameDirty));
    }

    private IReadOnlyList<PpTabItem>? _simpleRoleOptions;

    // Simple mode sees domain vocabulary, not the project enum names.
    public IReadOnlyList<PpTabItem> SimpleRoleOptions => _simpleRoleOptions ??=
    [
        new(CadTexts["ObjectRole.Solid"], LocalizationKey: "Design.Simple.Role.Solid", Value: "Solid"),
        new(CadTexts["ObjectRole.Hole"], LocalizationKey: "Design.Simple.Role.Hole", Value: "Hole")
    ];

    /// <summary>
    /// An all-hole selection maps to index 1 and an all-solid selection to index 0. A mixed or
    /// empty selection shows no role.
    /// </summary>
    public PpTabItem? SelectedSimpleRole =>
        IsSelectionEmpty
            ? null
            : SelectedObjects.All(static item => item.Role == CadObjectRole.Hole)
                ? SimpleRoleOptions[1]
                : SelectedObjects.All(static item => item.Role == CadObjectRole.Solid)
                    ? SimpleRoleOptions[0]
                    : null;
}
