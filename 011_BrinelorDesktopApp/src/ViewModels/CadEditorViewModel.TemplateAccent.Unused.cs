// Left out of the build (011_remove.txt): NewSystemTextAsync, EditSystemTextAsync ([RelayCommand]s) and LoadSystemTextFontsAsync
// (called only by them), moved unchanged from CadEditorViewModel.TemplateAccent.cs: NewSystemTextCommand/EditSystemTextCommand are bound by
// no .axaml and called by no code (no view places SystemTextEditorView); they run RebuildSystemTextAsync, which no part has.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Opens the editor for a new text with no target object, original or draft. Default values are
    /// filled under _systemTextUpdating so DraftChanged stays quiet, then fonts load with no saved
    /// identity and one rebuild follows. Returns at once when RejectOrdinaryGeometry reports true.
    /// </summary>
    [RelayCommand]
    private async Task NewSystemTextAsync()
    {
        if (RejectOrdinaryGeometry())
        {
            return;
        }

        SystemTextEditorViewModel editor = SystemTextEditor;
        _systemTextObjectId = null;
        _systemTextOriginal = null;
        _systemTextDraft = null;
        _systemTextUpdating = true;
        try
        {
            editor.Title = CadTexts["Design.SystemText.NewTitle"];
            editor.ApplyText = CadTexts["Design.SystemText.Create"];
            editor.Text = CadTexts["Design.SystemText.Example"];
            editor.TextHeight = 10d;
            editor.Tracking = 0d;
            editor.LineSpacing = 1.2;
            editor.Thickness = SvgExtrusionThickness;
            editor.Alignment = editor.AlignOptions.Single(option => option.Value == "center");
            editor.Status = "";
            editor.Preview = null;
            editor.CanApply = false;
            editor.IsOpen = true;
        }
        finally
        {
            // Reset in finally, so a throwing setter cannot leave later draft changes and font
            // selections ignored.
            _systemTextUpdating = false;
        }
        // CanEditSystemText reads IsOpen, which has just become true.
        OnPropertyChanged(nameof(CanEditSystemText));
        await LoadSystemTextFontsAsync(null);
        await RebuildSystemTextAsync();
    }

    [RelayCommand]
    private async Task EditSystemTextAsync()
    {
        // Only a selection that SelectedSystemTextObject accepts, and whose generated source
        // carries SystemText, is edited. Original and draft both start as that source.
        if (SelectedSystemTextObject() is not { GeneratedSource.SystemText: { } source } selected)
        {
            return;
        }

        SystemTextEditorViewModel editor = SystemTextEditor;
        _systemTextObjectId = selected.Id;
        _systemTextOriginal = source;
        _systemTextDraft = source;
        _systemTextUpdating = true;
        try
        {
            editor.Title = CadTexts["Design.SystemText.EditTitle"];
            editor.ApplyText = CadTexts["Design.SystemText.Apply"];
            editor.Text = source.Text;
            editor.TextHeight = source.TextHeight;
            editor.Tracking = source.Tracking;
            editor.LineSpacing = source.LineSpacing;
            editor.Thickness = source.Thickness;
            // A saved alignment that matches no option falls back to the option at index 1.
            editor.Alignment = editor.AlignOptions.FirstOrDefault(option => option.Value == source.Alignment) ?? editor.AlignOptions[1];
            editor.Status = "";
            editor.CanApply = false;
            editor.IsOpen = true;
        }
        finally
        {
            _systemTextUpdating = false;
        }
        OnPropertyChanged(nameof(CanEditSystemText));
        await LoadSystemTextFontsAsync(source.Font);
        await RebuildSystemTextAsync();
    }

    private async Task LoadSystemTextFontsAsync(TemplateFontIdentity? existing)
    {
        // Starts from a fresh font field, so a selection event from the previous field cannot
        // reach the handler.
        ResetSystemTextFontField();
        TemplateSettingsFieldViewModel field = SystemTextEditor.FontField;
        field.Favorites = TemplateFavorites;
        field.FontCatalog = await _nameplateFonts.GetCatalogAsync();
        // With no saved identity, ChooseTemplateFontAsync picks a face for the editor text with
        // newlines removed, so "Ab\ncd" is passed as "Abcd". Otherwise the saved identity is
        // looked up.
        _systemTextFace = existing is null
            ? await ChooseTemplateFontAsync(SystemTextEditor.Text.Replace("\n", "", StringComparison.Ordinal), CancellationToken.None)
            : await _nameplateFonts.FindAsync(existing);
        _systemTextUpdating = true;
        try
        {
            // Setting SelectedFont under the flag keeps OnSystemTextFontSelected from taking it as
            // a user choice and starting a rebuild.
            if (_systemTextFace is not null)
            {
                field.SelectedFont = _systemTextFace;
            }
        }
        finally
        {
            _systemTextUpdating = false;
        }
        // When no face resolves, the summary names the saved family and face instead.
        field.CurrentFontSummary = _systemTextFace?.DisplayName ??
            CadTexts.Format("Design.SystemText.FontMissing", existing!.Family, existing.Face);
        field.RefreshResources();
        field.RefreshQuickFonts();
    }

    // Moved unchanged from CadEditorViewModel.TemplateAccent.cs (later): system-text editor state and close, read only by the moved editor (CadEditorViewModel.StorageLabelConfirm.Unused.cs / CadEditorViewModel.CloseDesignTemplate.Unused.cs)
    private Guid? _systemTextObjectId;

    private CadSystemTextSource? _systemTextOriginal;

    private CadSystemTextSource? _systemTextDraft;

    private DesktopTemplateFontFace? _systemTextFace;

    /// <summary>
    /// Incremented on every close.
    /// </summary>
    private int _systemTextGeneration;

    private bool _systemTextUpdating;

    /// <summary>
    /// A single selected document object is the fallback. With no selected design items, that
    /// object is the candidate. With one design item, the only object carrying that ItemId wins; if
    /// several carry it, the selected object counts only when its ItemId matches. Two or more
    /// design items give null. A candidate is returned only when its generated source is of the
    /// SystemText kind with a non-null SystemText.
    /// </summary>
    private CadObject? SelectedSystemTextObject()
    {
        CadDocument document = _session.Document;
        CadObject? selected = document.SelectedObjectIds.Count == 1
            ? document.Objects.FirstOrDefault(item => document.SelectedObjectIds.Contains(item.Id))
            : null;
        CadObject? candidate = _selectedDesignItemIds.Length switch
        {
            0 => selected,
            1 => document.Objects.Where(item => item.ItemId == _selectedDesignItemIds[0]).ToArray() is [var only]
                ? only
                : selected?.ItemId == _selectedDesignItemIds[0] ? selected : null,
            _ => null,
        };
        return candidate?.GeneratedSource is { Kind: CadGeneratedSourceKind.SystemText, SystemText: not null }
            ? candidate
            : null;
    }

    /// <summary>
    /// Clears the preview, status and target state and detaches favourites. The font field and its
    /// handler stay in place until the next ResetSystemTextFontField.
    /// </summary>
    private void CloseSystemText()
    {
        SystemTextEditorViewModel editor = SystemTextEditor;
        _systemTextGeneration++;
        editor.IsOpen = false;
        editor.Preview = null;
        editor.Status = "";
        editor.CanApply = false;
        editor.FontField.Favorites = null;
        _systemTextObjectId = null;
        _systemTextOriginal = null;
        _systemTextDraft = null;
        // CanEditSystemText can become true again now that IsOpen is false.
        OnPropertyChanged(nameof(CanEditSystemText));
    }
}
