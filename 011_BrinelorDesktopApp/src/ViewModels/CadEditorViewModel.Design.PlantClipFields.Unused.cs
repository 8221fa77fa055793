/*
 * Drives a plain SVG import editor. OpenPlainSvgEditor parses the file into a draft and keeps its
 * name and bytes. Role changes, deletions and added shapes each replace _plainSvgDraft with the
 * importer's returned draft, then call RefreshPlainSvgEditor, which rebuilds the editor view model
 * from the draft. ApplyPlainSvgAsync subtracts the off regions from the solid regions, creates an
 * extruded item that carries the file as provenance, and closes the editor. Failures are written
 * to the editor's Status, and the draft is left as it was before the failed step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.DoorSign;
using TorviNia.Geometry.Templates.PictureFrame;

namespace Brinelor.Desktop.App.ViewModels;

// Left out of the build (011_remove.txt): moved unchanged from CadEditorViewModel.Design.PlantClipFields.cs.
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The draft under edit. It is null whenever the editor is closed, and each edit handler
    /// returns early in that case.
    /// </summary>
    private DoorSignPatternSource? _plainSvgDraft;
    /// <summary>
    /// The source file name and bytes, kept so that apply can attach them to the created item as
    /// provenance.
    /// </summary>
    private (string FileName, byte[] Data)? _plainSvgFile;
    public DoorSignImportEditorViewModel PlainSvgImportEditor => _plainSvgEditor;

    public bool IsPlainSvgEditing => _plainSvgEditor.IsEditing;

    /// <summary>
    /// A null data argument throws before any state changes. A parse failure clears the editor
    /// state and sets the failure status, and the refresh runs in both cases.
    /// </summary>
    public void OpenPlainSvgEditor(string fileName, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        try
        {
            _plainSvgDraft = DoorSignPatternImporter.FromSvg(data, fileName);
            _plainSvgFile = (fileName, data);
            _plainSvgEditor.IsEditing = true;
            _plainSvgEditor.Status = "";
        }
        catch (Exception error) when (error is InvalidDataException or InvalidOperationException)
        {
            // The state is closed first because ClosePlainSvgEditor leaves Status untouched, so
            // the failure message set next survives.
            ClosePlainSvgEditor();
            _plainSvgEditor.Status = CadTexts.Format("Design.SvgImport.Failed", PlainSvgFailureText(error));
        }
        RefreshPlainSvgEditor();
    }

    /// <summary>
    /// Clears the draft, the file, every list and both previews, but not Status, so callers can
    /// report a result after closing.
    /// </summary>
    private void ClosePlainSvgEditor()
    {
        _plainSvgDraft = null;
        _plainSvgFile = null;
        _plainSvgEditor.IsEditing = false;
        _plainSvgEditor.Paths = [];
        _plainSvgEditor.Notices = [];
        _plainSvgEditor.EditActions = [];
        _plainSvgEditor.SolidPreview = null;
        _plainSvgEditor.OffPreview = null;
    }

    /// <summary>
    /// The title, source info, notices, path rows and actions are rebuilt only while a draft
    /// exists. With no draft they stay as ClosePlainSvgEditor left them. Resources and entry
    /// actions are emptied on every call, and IsPlainSvgEditing is re-notified.
    /// </summary>
    private void RefreshPlainSvgEditor()
    {
        var e = _plainSvgEditor;
        if (_plainSvgDraft is { } draft)
        {
            // The source size is shown with D2, at most two decimals.
            var (width, height) = PatternSourceSize(draft);
            e.Title = CadTexts.Format("Design.SvgImport.Title", draft.Name);
            e.SourceInfo = CadTexts.Format("Design.SvgImport.Source",
                draft.FileName, draft.Unit, D2(width), D2(height), draft.Paths.Count, draft.ActiveCount);
            // Each importer diagnostic becomes a warning notice keyed by its index. The import
            // rule is then appended as an info notice, so it is always the last notice.
            List<DeskPlateNotice> notices = [.. draft.Diagnostics
                .Select((diagnostic, i) => new DeskPlateNotice(PpNoticeKind.Warning,
                    TemplateSharedText.ResolveAny(diagnostic, null), $"Design.SvgImport.Diagnostic.{i}"))];
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.SvgImport.Rule"], "Design.SvgImport.Rule"));
            e.Notices = notices;
            // Labels for the four role keys. Ordinal comparison means a key matches only with
            // exact case.
            Dictionary<string, string> roleLabels = new(StringComparer.Ordinal)
            {
                ["solid"] = CadTexts["Design.SvgImport.Role.Solid"],
                ["hole"] = CadTexts["Design.SvgImport.Role.Hole"],
                ["stroke"] = CadTexts["Design.SvgImport.Role.Stroke"],
                ["off"] = CadTexts["Design.SvgImport.Role.Off"]
            };
            // Each path's detail line gives its kind, whether it is open or closed, and a count of
            // half its Points length; for example, 8 values give 4.
            FillPatternEditorDraft(e, draft, "Design.SvgImport",
                p => CadTexts.Format("Design.SvgImport.Detail",
                    TemplateUiText.Resolve("Design.SvgImport.Kind." + p.Kind, p.Kind),
                    CadTexts[p.Closed ? "Design.SvgImport.Closed" : "Design.SvgImport.Open"],
                    p.Points.Length / 2),
                OnPlainSvgPathChanged, DeletePlainSvgPath,
                CadTexts["Design.SvgImport.PreviewSolid"], CadTexts["Design.SvgImport.PreviewEmpty"],
                roleLabels, name => CadTexts.Format("Design.SvgImport.DeleteName", name));
            // Add circle and add rectangle are synchronous. Apply is asynchronous. Cancel closes
            // the editor and refreshes at once, so the view empties.
            e.EditActions =
            [
                new DeskPlateAction(CadTexts["Design.SvgImport.AddCircle"],
                    new RelayCommand(() => AddPlainSvgShape("circle")),
                    "Design.SvgImport.AddCircle", tone: "ghost"),
                new DeskPlateAction(CadTexts["Design.SvgImport.AddRect"],
                    new RelayCommand(() => AddPlainSvgShape("rect")),
                    "Design.SvgImport.AddRect", tone: "ghost"),
                new DeskPlateAction(CadTexts["Design.SvgImport.Apply"],
                    new AsyncRelayCommand(ApplyPlainSvgAsync), "Design.SvgImport.Apply", tone: "primary"),
                new DeskPlateAction(CadTexts["Design.SvgImport.Cancel"],
                    new RelayCommand(() => { ClosePlainSvgEditor(); RefreshPlainSvgEditor(); }),
                    "Design.SvgImport.Cancel", tone: "ghost")
            ];
        }
        e.Resources = [];
        e.EntryActions = [];
        OnPropertyChanged(nameof(IsPlainSvgEditing));
    }

    /// <summary>
    /// Every failure is traced first. An out-of-range width argument maps to a fixed pattern-width
    /// text, and any other error goes through the shared failure resolution.
    /// </summary>
    private string PlainSvgFailureText(Exception error)
    {
        Trace.TraceError("Plain SVG import: {0}", error);
        if (error is ArgumentOutOfRangeException { ParamName: "width" })
        {
            return CadTexts["TemplateShared.C-PATTERN-WIDTH"];
        }
        var message = TemplateSharedText.ResolveFailure(error.Message, DesktopErrorPresentation.CreateMessage(error));
        return message;
    }

    /// <summary>
    /// Invariant culture with up to two decimals; for example, 12.5 gives "12.5" and 3.0 gives "3".
    /// </summary>
    private static string D2(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// The role is set first. Stroke rows then also get their width. The draft and status change
    /// only if both calls succeed.
    /// </summary>
    private void OnPlainSvgPathChanged(DoorSignPathRowViewModel row)
    {
        if (_plainSvgDraft is not { } draft)
        {
            return;
        }
        try
        {
            var next = DoorSignPatternImporter.SetRole(draft, row.Id, row.SelectedRole.Value);
            if (row.IsStroke)
            {
                next = DoorSignPatternImporter.SetStrokeWidth(next, row.Id, row.StrokeWidth);
            }
            _plainSvgDraft = next;
            _plainSvgEditor.Status = "";
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException or ArgumentOutOfRangeException)
        {
            _plainSvgEditor.Status = PlainSvgFailureText(error);
        }
        RefreshPlainSvgEditor();
    }

    /// <summary>
    /// A successful delete replaces the draft and reports the deletion. An
    /// InvalidOperationException keeps the old draft.
    /// </summary>
    private void DeletePlainSvgPath(string id)
    {
        if (_plainSvgDraft is not { } draft)
        {
            return;
        }
        try
        {
            _plainSvgDraft = DoorSignPatternImporter.Delete(draft, id);
            _plainSvgEditor.Status = CadTexts["Design.SvgImport.Deleted"];
        }
        catch (InvalidOperationException error)
        {
            _plainSvgEditor.Status = PlainSvgFailureText(error);
        }
        RefreshPlainSvgEditor();
    }

    /// <summary>
    /// Any kind other than "circle" takes the added-rectangle label.
    /// </summary>
    private void AddPlainSvgShape(string kind)
    {
        if (_plainSvgDraft is not { } draft)
        {
            return;
        }
        try
        {
            _plainSvgDraft = DoorSignPatternImporter.AddShape(draft, kind,
                CadTexts[kind == "circle" ? "Design.SvgImport.Kind.added-circle" : "Design.SvgImport.Kind.added-rect"]);
        }
        catch (InvalidDataException error)
        {
            _plainSvgEditor.Status = PlainSvgFailureText(error);
        }
        RefreshPlainSvgEditor();
    }

    /// <summary>
    /// Apply needs both the draft and the kept file, because the file is attached as provenance.
    /// </summary>
    private async Task ApplyPlainSvgAsync()
    {
        if (_plainSvgDraft is not { } draft || _plainSvgFile is not var (fileName, data))
        {
            return;
        }
        (Vector2[][] Solid, Vector2[][] Off) regions;
        Vector2[][] result;
        try
        {
            // The result is the solid regions with the off regions subtracted.
            regions = DoorSignPatternRegion.Regions(draft);
            result = NameplatePlanarGeometry.Difference(regions.Solid, regions.Off);
        }
        catch (Exception error) when (error is InvalidDataException or DoorSignGenerationException)
        {
            _plainSvgEditor.Status = PlainSvgFailureText(error);
            RefreshPlainSvgEditor();
            return;
        }
        // An empty difference creates nothing. The editor stays open with the empty-preview
        // message so the roles can be changed.
        if (result.Length == 0)
        {
            _plainSvgEditor.Status = CadTexts["Design.SvgImport.PreviewEmpty"];
            RefreshPlainSvgEditor();
            return;
        }
        try
        {
            // The extruded item is created with the file's name and bytes attached. On failure the
            // editor stays open.
            await CreateExtrudedRegionItemAsync(result, draft.Name, "SVG", false,
                fragment => CadImportProvenance.Attach(fragment, fileName, data),
                CancellationToken.None, null, true);
        }
        catch (Exception error) when (error is InvalidDataException or InvalidOperationException)
        {
            _plainSvgEditor.Status = PlainSvgFailureText(error);
            RefreshPlainSvgEditor();
            return;
        }
        // The name is read from the draft before closing, so the created-status message can name
        // it after the editor is cleared.
        var createdName = draft.Name;
        ClosePlainSvgEditor();
        _plainSvgEditor.Status = CadTexts.Format("Design.SvgImport.Created", createdName);
        RefreshPlainSvgEditor();
    }

}
