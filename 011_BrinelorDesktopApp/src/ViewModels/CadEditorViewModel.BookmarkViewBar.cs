/*
 * Drives the bookmark editor's view bar and its 2D overlay, and supplies the view matrices and
 * snapshot changes for the 3D views. Refresh methods rebuild every bar or overlay property from
 * shared state (_bmkViewMode, _bmkProgress, _bmkSection, _bmkEdit) plus the current evaluation, so
 * they can be called repeatedly. Mode, layout and section chips carry commands that write that
 * state back. BookmarkBodyMatrix turns a model into a per-mode transform, which
 * BookmarkObservationTransforms wraps around each output item's pose. ProjectBookmarkObservation
 * applies those transforms to a workspace snapshot, after swapping in any diagnostic meshes, and
 * dims the bodies when the draft cannot be used.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Jobs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Accounts;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Common;                                                                                                 
using Telrabex.Vulkan;             
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.Bookmark;
using TorviNia.Geometry.Templates.HandStamp;


namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Created on the first refresh in path mode and reused after that; SetBookmarkProgress
    /// receives the value changes.
    /// </summary>
    private DeskPlateProgress? _bmkBarProgress;

    /// <summary>
    /// The view id is appended to the key as is, so "side" resolves "Design.Bookmark.Layout.side".
    /// </summary>
    private static string BookmarkLayoutName(string view) => BmkT("Design.Bookmark.Layout." + view);

    private List<DeskPlateChip> BookmarkLayoutChips(BookmarkEvaluation model, string prefix, bool includeSide = true)
    {
        // In side mode the side chip is always the active one, whatever layout is stored; in other
        // modes BookmarkLayoutNow chooses.
        var now = _bmkViewMode == "side" ? "side" : BookmarkLayoutNow(model);
        // Passing includeSide as false drops the "side" chip. Each chip's command captures its own
        // view string, and its id is the prefix plus the view.
        return BookmarkLayoutViewsOf(model)
            .Where(v => includeSide || v != "side")
            .Select(view => new DeskPlateChip(BookmarkLayoutName(view), "", prefix + view,
                new RelayCommand(() => SetBookmarkLayoutView(view)), view == now))
            .ToList();
    }

    /// <summary>
    /// Keeps the stored section while the model still offers it, and otherwise falls back to the
    /// first plane (x0). Returns "" when the model has no planes, for example when it has no field.
    /// </summary>
    private string BookmarkSectionNow(BookmarkEvaluation model)
    {
        var planes = BookmarkSectionPlanes(model);
        if (planes is not { Count: > 0 }) return "";
        return planes.Any(p => p.Id == _bmkSection) ? _bmkSection : planes[0].Id;
    }

    /// <summary>
    /// Chips follow plane order, and the chip equal to BookmarkSectionNow is marked active.
    /// </summary>
    private List<DeskPlateChip> BookmarkSectionChips(BookmarkEvaluation model, string prefix)
    {
        var now = BookmarkSectionNow(model);
        return BookmarkSectionPlanes(model)
            .Select(p => new DeskPlateChip(BmkT("Design.Bookmark.Section." + p.Id), "", prefix + p.Id,
                new RelayCommand(() => SetBookmarkSection(p.Id)), p.Id == now))
            .ToList();
    }

    private void RefreshBookmarkViewBar(CadPartSetTemplateInstance? instance, BookmarkEvaluation? model)
    {
        var view = BookmarkView;
        // With neither an instance nor an edit session, the whole bar is cleared and nothing else
        // is set.
        if (instance is null && _bmkEdit is null)
        {
            view.ClearBar();
            return;
        }
        view.Modes = BookmarkModeChips("Design.Bookmark.Bar.", true);
        view.IsBar = true;
        var path = _bmkViewMode == "path";
        if (path)
        {
            // ??= keeps a single progress object across refreshes; Show then pushes the current
            // percent and its label into it.
            var progress = _bmkBarProgress ??= new DeskPlateProgress("Design.Bookmark.Bar.ProgressValue", SetBookmarkProgress);
            progress.Show(_bmkProgress, BmkF("Design.Bookmark.Proc.ProgressLabel", new object[] { _bmkProgress }));
            view.Progress = progress;
        }
        // Outside path mode only the flag is lowered, so the previous Progress object stays
        // assigned.
        view.HasProgress = path;
        // There are three readout cases: path mode with a model gives a brief for the current
        // progress, path mode without a model gives the "none" text, and every other mode gets a
        // blank readout.
        if (path && model is not null)
        {
            var brief = BookmarkBrief(model, _bmkProgress);
            view.ReadoutHead = brief.Head;
            view.ReadoutBody = brief.Body;
            view.ReadoutFull = brief.Full;
            view.IsReadoutDanger = brief.Danger;
        }
        else if (path)
        {
            view.ReadoutHead = BmkT("Design.Bookmark.Proc.None");
            view.ReadoutBody = "";
            view.ReadoutFull = view.ReadoutHead;
            view.IsReadoutDanger = false;
        }
        else
        {
            view.ReadoutHead = "";
            view.ReadoutBody = "";
            view.ReadoutFull = "";
            view.IsReadoutDanger = false;
        }
        // The note is computed in every branch, including when the model is null.
        view.ModeNote = BookmarkModeNote(model);
    }

    /// <summary>
    /// Checks in priority order: a viewport issue, then the print note with pose and envelope, then
    /// a note keyed by mode. Unknown modes fall back to the "whole" note.
    /// </summary>
    private string BookmarkModeNote(BookmarkEvaluation? model)
    {
        if (BookmarkViewportIssue(model) is { } issue)
            return BmkF("Design.Bookmark.View.Note.Block", new object[] { BookmarkArgumentText(issue.Head) });
        // A print mode without a drawable model falls through to the generic "print" note key.
        if (_bmkViewMode == "print" && model is { Drawable: true })
            return BmkF("Design.Bookmark.View.Note.print",
                new object[] { BookmarkPoseName(model.Spec.Output.Pose), BmkT3(BookmarkOutputEnvelopeOf(model)) });
        return BmkT("Design.Bookmark.View.Note." + (BookmarkViewModes.Contains(_bmkViewMode) ? _bmkViewMode : "whole"));
    }

    // Помеха показа есть только у объёмных видов.
    private BookmarkIssue? BookmarkViewportIssue(BookmarkEvaluation? model)
        => model is not null && (_bmkViewMode is "whole" or "front" or "path") ? model.Issue("pgHit") : null;

    private void RefreshBookmarkViewOverlay(CadPartSetTemplateInstance? instance, BookmarkEvaluation? model)
    {
        var view = BookmarkView;
        // The overlay appears only in 2D modes, with an instance or edit session, and with a
        // drawable model that has a field; anything else clears it.
        if (!IsBookmark2DView(_bmkViewMode) || (instance is null && _bmkEdit is null)
            || model is not { Drawable: true, Model.Field: not null })
        {
            view.ClearOverlay();
            return;
        }
        // Created once and reused; it always returns to the "whole" view.
        view.BackCommand ??= new RelayCommand(() => SetBookmarkViewMode("whole"));
        view.BackText = BmkT("Design.Bookmark.View.Back3D");
        var notice = "";
        if (_bmkViewMode == "section")
        {
            var id = BookmarkSectionNow(model);
            var plane = BookmarkSectionPlanes(model).FirstOrDefault(p => p.Id == id);
            // If the resolved id matches no plane, which includes the empty id, the overlay is
            // cleared rather than left stale.
            if (plane is null)
            {
                view.ClearOverlay();
                return;
            }
            // The warning output is discarded here, so section views never show a warning colour.
            view.Figure = BookmarkSectionFigure(model, plane, out var accent, out var muted, out _);
            view.FigureAccent = accent;
            view.FigureMuted = muted;
            view.FigureWarning = null;
            view.FigureDanger = null;
            view.Caption = BookmarkSectionCaption(model, plane);
            view.Options = BookmarkSectionChips(model, "Design.Bookmark.Viewport.Section.");
        }
        else
        {
            // Side mode pins the "side" layout; only the clip layout adds a notice.
            var layout = _bmkViewMode == "side" ? "side" : BookmarkLayoutNow(model);
            view.Figure = BookmarkLayoutFigure(model, layout, out var accent, out var muted, out var warning);
            view.FigureAccent = accent;
            view.FigureMuted = muted;
            view.FigureWarning = warning;
            view.FigureDanger = null;
            view.Caption = BookmarkLayoutCaption(model, layout);
            view.Options = BookmarkLayoutChips(model, "Design.Bookmark.Viewport.Layout.", true);
            if (layout == "clip")
                notice = BmkT("Design.Bookmark.Layout.ClipNotice");
        }
        // Assigned even when empty, so a notice from an earlier clip layout does not remain.
        view.Notice = notice;
        view.Mode = _bmkViewMode;
        view.IsOverlay = true;
    }

    // Кэш посадки на бумагу по модели. Слабая связь: выброшенная модель уносит запись с собой.
    internal static BookmarkPrintSlot? BookmarkPrintSlotOf(BookmarkEvaluation? model)
    {
        // Models that are not drawable, or have no model, return null without touching the cache.
        // Otherwise the print layout is computed from the spec's pose and rotation once per model
        // object and then read from the cache.
        if (model?.Drawable != true || model.Model is null) return null;
        return BookmarkLayoutCache.GetValue(model,
            r => new(BookmarkGenerator.PrintLayout(r.Model!, r.Spec.Output.Pose, r.Spec.Output.Rotation))).Value;
    }

    // Габарит посадки; без посадки — нули.
    private static IReadOnlyList<double> BookmarkOutputEnvelopeOf(BookmarkEvaluation model)
        => BookmarkPrintSlotOf(model)?.Size ?? [0, 0, 0];

    // Матрица вида для модельной геометрии: перенос начала шаблона в нуль, затем кадр режима.
    // Без модели преобразование не задано.
    internal static Matrix4x4? BookmarkBodyMatrix(BookmarkEvaluation? model, string mode, int progress = 0)
    {
        if (model?.Drawable != true || model.Model is null) return null;
        var frame = BookmarkGenerator.TemplateFrame(model.Model);
        // Moves the template origin to zero before the per-mode frame is applied; path mode does
        // not use this step.
        var worldFirst = Matrix4x4.CreateTranslation(
            (float)-frame.Origin.X, (float)-frame.Origin.Y, (float)-frame.Origin.Z);
        Matrix4x4 film;
        switch (mode)
        {
            case "front":
                {
                    // Вид спереди: поворот, ставящий ось z вертикально, и центрирование по огибающей.
                    var env = model.EnvelopeBox;
                    // Row vectors are used, so (x, y, z) becomes (x, -z, y). The translation then
                    // centres x and the new y on the envelope and puts the envelope's lowest Y at
                    // new z 0. For example, the point (centre X, Y0, Z0) maps to (0, (Z1-Z0)/2,
                    // 0).
                    film = new(1, 0, 0, 0, 0, 0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1);
                    return worldFirst * film * Matrix4x4.CreateTranslation(
                        (float)-((env.X0 + env.X1) / 2d), (float)((env.Z0 + env.Z1) / 2d), (float)-env.Y0);
                }
            case "path":
                {
                    // Вид прогона: перенос тела в позу вставки при заданном проценте хода.
                    var pose = model.Relations?.PoseOf(Math.Clamp(progress, 0, 100) / 100d);
                    return pose is { } body
                        ? Matrix4x4.CreateTranslation((float)body.Dx, (float)body.TailY, (float)body.Zb)
                        : null;
                }
            case "print":
                {
                    // Removes the origin, rotates by the slot frame, then offsets into the slot;
                    // the result is null when there is no print slot.
                    var slot = BookmarkPrintSlotOf(model);
                    return slot is null ? null : worldFirst * PoseMatrix(slot.Frame)
                        * Matrix4x4.CreateTranslation((float)slot.Dx, (float)slot.Dy, (float)slot.Dz);
                }
            // Whole, section and other modes have no body matrix, and callers treat null as no
            // transform.
            default:
                return null;
        }
    }

    // Матрицы показа для объектов выходов наблюдаемой закладки в видах front, path и print.
    internal Dictionary<Guid, Matrix4x4> BookmarkObservationTransforms(CadDocument document)
    {
        var result = new Dictionary<Guid, Matrix4x4>();
        // An empty dictionary means no objects are moved; callers check its count.
        if (_bmkViewMode is not ("front" or "path" or "print") || document.Items is null) return result;
        var instance = BookmarkObservedInstance(document);
        if (instance?.TemplateId != "decor.bookmark") return result;
        var model = BookmarkDisplayedModel(instance);
        // A model not yet computed starts warm-up and yields no transforms for now; a later call
        // can fill them.
        if (model is null) { WarmBookmark(instance); return result; }
        if (BookmarkBodyMatrix(model, _bmkViewMode, _bmkProgress) is not { } body) return result;
        var origin = instance.Origin;
        foreach (var output in instance.Outputs)
        {
            if (document.Items.FirstOrDefault(i => i.Id == output.ItemId) is not { } item) continue;
            // The item's pose is its edit pose relative to its source frame. Items whose pose
            // cannot be inverted are skipped rather than drawn wrongly.
            var pose = PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse()));
            if (!Matrix4x4.Invert(pose, out var inverse)) continue;
            // Снять позу элемента, применить матрицу тела относительно начала шаблона и вернуть позу.
            var matrix = inverse * Matrix4x4.CreateTranslation((float)-origin.X, (float)-origin.Y, (float)-origin.Z)
                                 * body
                                 * Matrix4x4.CreateTranslation((float)origin.X, (float)origin.Y, (float)origin.Z)
                                 * pose;
            // All objects of one item share a matrix; a later output naming the same item
            // overwrites the earlier entries.
            foreach (var obj in document.Objects.Where(x => x.ItemId == output.ItemId))
                result[obj.Id] = matrix;
        }
        return result;
    }

    // Снимок для наблюдаемой закладки: сетки выходов подменяются диагностическими, применяются
    // матрицы вида, а тела приглушаются, если показанный результат не отвечает правке.
    private ModelWorkspaceSnapshot ProjectBookmarkObservation(CadDocument document, ModelWorkspaceSnapshot snapshot)
    {
        // The edit is read once, so the dimming test uses the same session as the rest of the
        // projection.
        var edit = _bmkEdit;
        var instance = BookmarkObservedInstance(document);
        if (instance?.TemplateId != "decor.bookmark") return snapshot;
        var diagnostic = _bmkDiagnostic;
        var related = new HashSet<Guid>();
        foreach (var output in instance.Outputs)
        {
            var ids = document.Objects.Where(x => x.ItemId == output.ItemId).Select(x => x.Id).ToHashSet();
            if (ids.Count == 0) continue;
            related.UnionWith(ids);
            // Diagnostic meshes are looked up by output role, and outputs without a matching role
            // keep their own mesh.
            if (diagnostic is { } imposed
                && imposed.Meshes.TryGetValue(output.Role, out var mesh))
                snapshot = ReplaceCableOrganizerMesh(snapshot, ids, output.Mesh, mesh, instance.Origin);
        }
        // With no related objects, transforms and dimming are both skipped.
        if (related.Count == 0) return snapshot;
        var matrices = BookmarkObservationTransforms(document);
        // Transformed snapshots are marked as not being an interaction preview.
        if (matrices.Count > 0)
            snapshot = WorkspaceInteractionSnapshotTransformer.Apply(snapshot, matrices) with { IsInteractionPreview = false };
        // Приглушать только при ошибках черновика или нужной пересборке.
        if (diagnostic is not null || edit is null || edit.CanUseCurrentResult
            || !(edit.DraftErrors.Count > 0 || edit.State == TemplateEditState.Invalid))
            return snapshot;
        // Preview triangles refer to objects by index, not id, so the related ids are mapped to
        // positions in snapshot.Objects.
        var indices = snapshot.Objects.Select((x, i) => (x.Id, i)).Where(p => related.Contains(p.Id)).Select(p => p.i).ToHashSet();
        // Related meshes and triangles get 0.4 opacity; the grey is applied only where no colour
        // is already set.
        return snapshot with
        {
            RenderMeshes = new ReadOnlyCollection<WorkspaceRenderMesh>(snapshot.RenderMeshes.Select(m =>
                related.Contains(m.ObjectId) ? m with { Opacity = 0.4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" } : m).ToList()),
            PreviewTriangles = new ReadOnlyCollection<WorkspacePreviewTriangle>(snapshot.PreviewTriangles.Select(t =>
                indices.Contains(t.ObjectIndex) ? t with { Opacity = 0.4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" } : t).ToList())
        };
    }

    // Плоскости сечения: у нуля, по узлу S03, по надписи и посередине толщины.
    internal static IReadOnlyList<BookmarkSectionPlane> BookmarkSectionPlanes(BookmarkEvaluation result)
    {
        var model = result.Model;
        // Without a field there are no planes, so BookmarkSectionNow returns "".
        if (model?.Field is null)
            return Array.Empty<BookmarkSectionPlane>();
        var chain = model.Chain;
        // Each plane fixes one coordinate (x, y or z). x0 is always first and serves as the
        // fallback section.
        var list = new List<BookmarkSectionPlane> { new("x0", 0, null, null) };
        // The S03 planes are added only when A, Yu and Tip are finite. For example, T=2, G=1 and
        // A=4 put xs at 1+1+2=4, and ys lies midway between Yu and Tip.
        if (chain.IsS03 && double.IsFinite(chain.A) && double.IsFinite(chain.Yu) && double.IsFinite(chain.Tip))
        {
            list.Add(new("xs", chain.T / 2 + chain.G + chain.A / 2, null, null));
            list.Add(new("ys", null, (chain.Yu + chain.Tip) / 2, null));
        }
        if (BookmarkTextX(model) is { } tx)
            list.Add(new("xt", tx, null, null));
        // The mid-thickness plane is always present, at half of Ts.
        list.Add(new("zm", null, null, chain.Ts / 2));
        return list;
    }

    // x, где сечение задевает и надпись, и отмеченные клетки поля; поиск идёт от центра
    // габарита надписи поочерёдно в обе стороны.
    internal static double? BookmarkTextX(BookmarkModel model)
    {
        if (model.Field is not { } field || model.Content.Text.Count == 0)
            return null;
        // Uses the first glyph part's region and falls back to the raw text region.
        var region = model.Parts.FirstOrDefault(p => p.Kind == BookmarkContentPartKind.Glyph)?.Region
            ?? model.Content.Text;
        // An x counts only when the line cuts the text region and the field profile at that x has
        // a marked cell.
        bool Hits(double x) => BookmarkPlanar.LineCut(region, true, x).Count > 0
            && BookmarkSection.ProfileX(field, x).Any(cell => cell.Marked);
        if (CookieCutterPlanar.Bounds(region) is not { } box)
            return null;
        var c = (box.X0 + box.X1) / 2; var h = (box.X1 - box.X0) / 2;
        // Offsets are h·i/33 for i from 0 to 32, so they stay below the half-width. With h=33 the
        // order is c, c+1, c-1, c+2, and so on, and the centre is tried once.
        for (var i = 0; i <= 32; i++)
        {
            var d = h * i / 33;
            if (Hits(c + d)) return c + d;
            if (i > 0 && Hits(c - d)) return c - d;
        }
        // Returns null when no tested x satisfies both conditions.
        return null;
    }

    // Растяжение по z для профиля: не меньше 1, шаг 0.1, не больше предела.
    private static double BookmarkZScale(double length, double top, double cap)
    {
        // The negated comparisons also send NaN inputs to a scale of 1.
        if (!(top > 0) || !(length > 0))
            return 1;
        // Scale is length/(4·top) rounded down to tenths. Length 13 and top 1 give 3.25, then 3.2;
        // length 10 and top 3 give 0.8, clamped up to 1. Math.Clamp throws if cap is below 1.
        return Math.Clamp(Math.Floor(length / (4 * top) * 10) / 10, 1, cap);
    }

    private static void BookmarkProfileRings(IReadOnlyList<BookmarkProfileXCell> cells, double scale, List<Vector2[]> main, List<Vector2[]> marks)
    {
        foreach (var cell in cells)
        {
            // Each cell becomes a quad on z=0 whose top edge runs from Z0 to Z1, scaled. Marked
            // cells go to marks and the rest to main.
            Vector2[] ring = [StcV(cell.Y0, 0), StcV(cell.Y1, 0), StcV(cell.Y1, cell.Z1 * scale), StcV(cell.Y0, cell.Z0 * scale)];
            (cell.Marked ? marks : main).Add(ring);
        }
    }

}
