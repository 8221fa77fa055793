// Moved unchanged from CadEditorViewModel.StorageLabelConfirm.cs: the system-text editor (SystemTextEditor/CanEditSystemText), bound by no .axaml;
// its only reader was nameof(CanEditSystemText) in CadEditorViewModel.DesignItemSelection.cs's property-change list (dropped). Runs RebuildSystemTextAsync, which no part has.
using System.Numerics;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    private SystemTextEditorViewModel? _systemText;

    /// <summary>
    /// Created on first read and then reused, so the apply, cancel, draft and font handlers wired
    /// in CreateSystemTextEditor are attached once per view model.
    /// </summary>
    public SystemTextEditorViewModel SystemTextEditor => _systemText ??= CreateSystemTextEditor();

    /// <summary>
    /// Reading this creates the editor if needed. It is false while the editor is open, so a second
    /// edit cannot start on top of one in progress.
    /// </summary>
    public bool CanEditSystemText => SelectedSystemTextObject() is not null && CanModifyFormalDocument && !SystemTextEditor.IsOpen;

    private SystemTextEditorViewModel CreateSystemTextEditor()
    {
        var editor = new SystemTextEditorViewModel
        {
            ApplyCommand = new AsyncRelayCommand(ApplySystemTextAsync),
            CancelCommand = new RelayCommand(CloseSystemText),
        };
        editor.DraftChanged += (_, _) =>
        {
            // Draft changes rebuild only while _systemTextUpdating is false, so values filled in
            // by code do not each start a rebuild.
            if (!_systemTextUpdating) _ = RebuildSystemTextAsync();
        };
        editor.FontField.FontSelected += OnSystemTextFontSelected;
        return editor;
    }

    private void ResetSystemTextFontField()
    {
        var editor = SystemTextEditor;
        // The handler is detached and favourites cleared on the old field before the swap, so the
        // replaced field starts no further rebuilds.
        editor.FontField.FontSelected -= OnSystemTextFontSelected;
        editor.FontField.Favorites = null;
        editor.FontField = SystemTextEditorViewModel.CreateFontField();
        editor.FontField.FontSelected += OnSystemTextFontSelected;
    }

    private void OnSystemTextFontSelected(object? sender, DesktopTemplateFontFace face)
    {
        // Ignores selections made while fields are filled in by code, and any from a field that
        // ResetSystemTextFontField has since replaced.
        if (_systemTextUpdating || !ReferenceEquals(sender, SystemTextEditor.FontField)) return;
        _systemTextFace = face;
        SystemTextEditor.FontField.CurrentFontSummary = face.DisplayName;
        RememberTemplateFont(face);
        _ = RebuildSystemTextAsync();
    }
}
