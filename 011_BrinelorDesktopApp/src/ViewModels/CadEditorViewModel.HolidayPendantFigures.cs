/*
 * Fills the holiday pendant check and summary readout blocks of a template settings panel, warms
 * the pendant evaluator cache in the background, and draws small 2D figures of the model. Each
 * refresh method takes a named block from HpdBlock, clears it when needed, fills its lines,
 * actions and notices from the model, parameter values and shown instance, then hands it to
 * vm.SetBlock. The figure builders collect polygons and pass them to HpFigure, which frames the
 * main shapes and the accent marks from one shared origin so both layers line up. Shared editor
 * state read here includes _hpdWarmKey, _hpdSection, _hpdViewMode and _hpdEdit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Core.Importing;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.HolidayPendant;
using TorviNia.HostContracts;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;

using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Core;

using Brinelor.Desktop.Workspace;


using System.IO.Compression;
using System.Security.Cryptography;
using Clipper2Lib;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;

namespace Brinelor.Desktop.App.ViewModels;

    public sealed partial class CadEditorViewModel : ObservableObject
    {
        /// <summary>
        /// Key of the warm-up now running, or null when none runs; it stops a second warm-up of the
        /// same instance, inputs and device from starting while the first is in flight.
        /// </summary>
        string? _hpdWarmKey;
        /// <summary>
        /// Rebuilds the status, section, pose and per-evidence record blocks; source is the model
        /// the readouts describe, and shown is the applied instance, or null when nothing is placed
        /// yet.
        /// </summary>
        void RefreshHolidayPendantCheckBlocks(
            TemplateSettingsViewModel vm,
            IReadOnlyDictionary<string, TemplateParameterValue> values,
            HolidayPendantModel? current,
            bool pending,
            HolidayPendantModel? source,
            CadPartSetTemplateInstance? shown)
        {
            // The optional source notice is appended to both the status and the section notices,
            // after each block's own rule notice.
            var sourceNotice = HolidayPendantSourceNotice(current, pending, source, shown, "check");
            var blocks = sourceNotice is null ? Array.Empty<DeskPlateNotice>() : new[] { sourceNotice };
            var raw = HolidayPendantRawInputs();
            var official = HolidayPendantOfficialGeometry();
            // Evidence state per kind is recomputed from the current values only when a source
            // exists and there are raw inputs or official geometry to check against; otherwise the
            // state saved on the source is used, and it is null when there is no source.
            var evidence = HolidayPendantTemplateDefinition.EvidenceKinds.ToDictionary(
                k => k,
                kind => source is not null && (raw.Count > 0 || official is not null)
                    ? HolidayPendantParameterResolver.RecordState(values, source.Facts, kind, raw, official)
                    : source?.Evidence.GetValueOrDefault(kind),
                StringComparer.Ordinal);
            var status = HpdBlock("status-readout");
            HpdClear(status);
            // The status lines are rebuilt from the source and the evidence map just computed; the
            // caption is set only when the source carries a status chip.
            status.Lines = HolidayPendantStatusLines(source, evidence, "Design.HolidayPendant.Check").ToArray();
            if (source?.Status is { } chip)
                status.Caption = HolidayPendantStatusLine(chip);
            status.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["HolidayPendant.Status.Rule"], "Design.HolidayPendant.Check.Rule") }.Concat(blocks).ToArray();
            vm.SetBlock("status-readout", status);

            var section = HpdBlock("section-readout");
            HpdClear(section);
            // The section block gets plane buttons, a note and a figure only for a drawable
            // source; for any other source it keeps just its notices.
            if (source is { Drawable: true })
            {
                var model = source;
                var planes = HolidayPendantGenerator.SectionPlanes(model);
                // One button per section plane; the current plane is styled "soft" only while the
                // view mode is "section", so in other modes every button is "ghost".
                section.Actions = planes.Select(p => new DeskPlateAction(
                    CadTexts["HolidayPendant.Section." + p.Id],
                    new RelayCommand(() => SetHolidayPendantSection(p.Id)),
                    "Design.HolidayPendant.Section." + p.Id,
                    p.Id == _hpdSection && _hpdViewMode == "section" ? "soft" : "ghost")).ToArray();
                // The chosen plane comes from the stored section id, resolved against this model's
                // planes, and also supplies the distance shown in the note.
                var chosen = HolidayPendantCurrentPlane(model, _hpdSection);
                section.Lines = new[] { new DeskPlateLine(
                    CadTexts["HolidayPendant.Section.Current"],
                    CadTexts.Format("HolidayPendant.Section.Note." + chosen.Id, HpMm(chosen.At)),
                    "Design.HolidayPendant.Section.Current") };
                // A horizontal plane is drawn as the top view, any other plane as a vertical slab;
                // both branches set topAccent, so the accent always matches the figure.
                section.Figure = chosen.Horizontal
                    ? HolidayPendantTopFigure(model, out var topAccent)
                    : HolidayPendantSlabFigure(model, chosen, out topAccent);
                section.FigureAccent = topAccent;
                section.FigureCaption = CadTexts["HolidayPendant.Section.FigureCaption"];
            }
            section.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["HolidayPendant.Section.Rule"], "Design.HolidayPendant.Section.Rule") }.Concat(blocks).ToArray();
            vm.SetBlock("section-readout", section);

            var pose = HpdBlock("pose-readout");
            HpdClear(pose);
            // Pose lines exist only when an instance is shown: one per output role, plus a
            // manufacturing line when the source status has an "mfg" entry.
            if (shown is not null)
                pose.Lines = shown.Outputs
                    .Select(o => new DeskPlateLine(
                        HolidayPendantRoleName(o.Role, HolidayPendantStyleOf(shown)),
                        HolidayPendantPoseText(shown, o),
                        "Design.HolidayPendant.Pose." + o.Role))
                    .Concat(source?.Status is { } mfgStatus && mfgStatus.Has("mfg")
                        ? new[] { new DeskPlateLine(
                            UiTexts["HolidayPendant.Arg.layer.mfg"],
                            HolidayPendantStatusDetail(mfgStatus, "mfg"),
                            "Design.HolidayPendant.Pose.Device") }
                        : Array.Empty<DeskPlateLine>())
                    .ToArray();
            // The pose rule text switches to the front variant only when the "out.pose" value is
            // exactly "front".
            bool front = HolidayPendantParameterResolver.E(values, "out.pose") == "front";
            pose.Notices = new[]
            {
                new DeskPlateNotice(
                    PpNoticeKind.Info,
                    CadTexts[front ? "HolidayPendant.Pose.RuleFront" : "HolidayPendant.Pose.Rule"],
                    "Design.HolidayPendant.Pose.Rule")
            };
            vm.SetBlock("pose-readout", pose);
            // Link and Relink buttons only get a command for a valid source with no raw inputs and
            // an edit session whose draft has no errors; otherwise they are passed a null command.
            var enabled = source is { IsValid: true }
                          && raw.Count == 0
                          && _hpdEdit is { DraftErrors.Count: 0 };
            foreach (var kind in HolidayPendantTemplateDefinition.EvidenceKinds)
            {
                var id = kind + "-record";
                var block = HpdBlock(id);
                HpdClear(block);
                // A record counts as linked when its "<kind>.st" value is "rec".
                var linked = HolidayPendantParameterResolver.E(values, kind + ".st") == "rec";
                // Without a known evidence state, a placeholder is used: "incomplete" for a linked
                // record, "unverified" for an unlinked one, with no changes or conditions.
                var state = evidence.GetValueOrDefault(kind)
                            ?? new HolidayPendantEvidence(
                                kind,
                                linked ? "incomplete" : "unverified",
                                Array.Empty<HolidayPendantEvidenceChange>(),
                                Array.Empty<(string, string, string)>(),
                                "",
                                "",
                                null);
                var lines = new List<DeskPlateLine>
                {
                    new(
                        CadTexts["HolidayPendant.Record.Label." + kind],
                        HolidayPendantEvidenceText(state),
                        "Design.HolidayPendant.Record." + kind + ".State")
                };
                if (linked)
                {
                    // Link info and the condition snapshot lines are shown only for linked
                    // records; an empty link text adds no line.
                    var linkInfo = HolidayPendantParameterResolver.T(values, kind + ".lk") ?? "";
                    if (linkInfo.Length > 0)
                        lines.Add(new(
                            CadTexts["HolidayPendant.Evidence.Link"],
                            linkInfo,
                            "Design.HolidayPendant.Record." + kind + ".LinkInfo"));
                }

                if (linked)
                {
                    lines.Add(new(
                        CadTexts["HolidayPendant.Evidence.Snapshot"],
                        HolidayPendantArgumentText(HolidayPendantParameterResolver.RecordConditionText(values, kind)),
                        "Design.HolidayPendant.Record." + kind + ".Snapshot"));
                }

                // A non-empty "<kind>.prev" value only adds a fixed line saying a previous value
                // exists; the value itself is not displayed.
                var prev = HolidayPendantParameterResolver.T(values, kind + ".prev") ?? "";
                if (prev.Length > 0)
                    lines.Add(new(
                        CadTexts["HolidayPendant.Evidence.Prev"],
                        CadTexts["HolidayPendant.Evidence.PrevValue"],
                        "Design.HolidayPendant.Record." + kind + ".Prev"));
                block.Lines = lines;
                var actions = new List<DeskPlateAction>();
                // An unlinked record offers Link; a linked one offers Relink only when its state
                // is "stale" or "incomplete", so a linked record in any other state gets no such
                // button.
                if (!linked)
                {
                    actions.Add(new(
                        CadTexts["HolidayPendant.Record.LinkAction." + kind],
                        enabled ? new RelayCommand(() => LinkHolidayPendantRecord(kind)) : null,
                        "Design.HolidayPendant.Record." + kind + ".Link",
                        "soft",
                        CadTexts["HolidayPendant.Evidence.LinkDisabled"]));
                }
                else if (state.State is "stale" or "incomplete")
                {
                    actions.Add(new(
                        CadTexts["HolidayPendant.Evidence.Relink"],
                        enabled ? new RelayCommand(() => RelinkHolidayPendantRecord(kind)) : null,
                        "Design.HolidayPendant.Record." + kind + ".Relink",
                        "soft",
                        CadTexts["HolidayPendant.Evidence.LinkDisabled"]));
                }

                // Unlink is always listed so the button keeps its place, but it has a command only
                // while the record is linked.
                actions.Add(new(
                    CadTexts["HolidayPendant.Evidence.Unlink"],
                    linked ? new RelayCommand(() => UnlinkHolidayPendantRecord(kind)) : null,
                    "Design.HolidayPendant.Record." + kind + ".Unlink",
                    "ghost",
                    CadTexts["HolidayPendant.Evidence.UnlinkDisabled"]));
                block.Actions = actions;
                var blockNotices = new List<DeskPlateNotice>
                {
                    new(
                        PpNoticeKind.Info,
                        CadTexts["HolidayPendant.Record.Rule." + kind],
                        "Design.HolidayPendant.Record." + kind + ".Rule")
                };
                // Stale and incomplete records also get a warning hint, matching the Relink button
                // offered for them.
                if (state.State is "stale" or "incomplete")
                    blockNotices.Add(new(
                        PpNoticeKind.Warning,
                        CadTexts["HolidayPendant.Evidence.RelinkHint"],
                        "Design.HolidayPendant.Record." + kind + ".RelinkHint"));
                block.Notices = blockNotices;
                vm.SetBlock(id, block);
            }
        }

        /// <summary>
        /// Rebuilds the summary block: lines describe the shown instance, and notices warn when the
        /// current values no longer match what that instance was built from.
        /// </summary>
        void RefreshHolidayPendantSummary(
            TemplateSettingsViewModel vm,
            IReadOnlyDictionary<string, TemplateParameterValue> values,
            HolidayPendantModel? model,
            bool pending,
            CadPartSetTemplateInstance? shown)
        {
            var block = HpdBlock("summary");
            block.Lines = shown is null
                ? Array.Empty<DeskPlateLine>()
                : HolidayPendantSummaryLines(shown);
            var notices = new List<DeskPlateNotice>();
            if (shown is not null && !HolidayPendantSameInput(values, shown))
            {
                // Notice kind and text are chosen apart: a null model that is not pending gives a
                // Warning with the Pending text, while an invalid model that is not pending gives
                // the Conflict text.
                notices.Add(new DeskPlateNotice(
                    model is { IsValid: true } || pending ? PpNoticeKind.Info : PpNoticeKind.Warning,
                    CadTexts[model is { IsValid: false } && !pending
                        ? "PenHolder.Panel.Expected.Conflict"
                        : "PenHolder.Panel.Expected.Pending"] +
                        (model is { IsValid: true, EnvelopeSize.Count: 3 } && !pending
                            ? CadTexts.Format("PenHolder.Panel.Expected.Value", HpT3(model.EnvelopeSize), shown.ResultVersion)
                            : ""),
                    "Design.HolidayPendant.Summary.Expected"));
            }
            // The default rule text is formatted with 90 passed through R with 2 as its second
            // argument.
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts.Format("PenHolder.Panel.DefaultRule",
                    HolidayPendantParameterResolver.R(90d, 2)),
                "Design.HolidayPendant.Summary.DefaultRule"));
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["HolidayPendant.Panel.ReferenceNote"],
                "Design.HolidayPendant.Summary.Reference"));
            block.Notices = notices;
            block.Caption = "";
            vm.SetBlock("summary", block);
        }
        /// <summary>
        /// Warms the cache for the device currently chosen in the editor.
        /// </summary>
        void WarmHolidayPendant(CadPartSetTemplateInstance instance)
            => WarmHolidayPendant(instance, HolidayPendantCurrentDevice());

        void WarmHolidayPendant(CadPartSetTemplateInstance instance, HolidayPendantDevice device)
        {
            // The key joins the evaluator cache key with the result version and the instance id in
            // "N" form (32 hex digits, no hyphens), so a new version or instance warms again even
            // when the inputs are the same.
            var key = HolidayPendantEvaluator.CacheKey(HolidayPendantSavedInputs(instance), device)
                      + "|" + instance.ResultVersion + "|" + instance.InstanceId.ToString("N");
            if (key == _hpdWarmKey) return;
            _hpdWarmKey = key;
            // The task is discarded; the key was stored before starting so repeat calls return
            // early while it runs.
            _ = WarmHolidayPendantAsync(instance, device, key);
        }

        /// <summary>
        /// Runs the cached evaluation on a worker thread, then refreshes the views that show its
        /// results.
        /// </summary>
        async Task WarmHolidayPendantAsync(CadPartSetTemplateInstance instance, HolidayPendantDevice device, string key)
        {
            var ok = true;
            try
            {
                await Task.Run(() => HolidayPendantEvaluator.EvaluateCached(
                    HolidayPendantSavedInputs(instance), device));
            }
            catch (Exception error) when (
                error is InvalidOperationException
                    or InvalidDataException
                    or ArgumentException)
            {
                ok = false;
            }

            // The key is cleared only if it still belongs to this run, so a newer warm-up started
            // meanwhile keeps its guard.
            if (_hpdWarmKey == key) _hpdWarmKey = null;
            if (!ok) return;

            RefreshViewportDimensions();
            RefreshDeskPlateItemCard();
            // Output choice labels are refreshed only while the preview is open and lists at least
            // one output of this instance.
            if (IsCadOutputPreviewOpen
                && _cadOutputChoices.Any(c => instance.Outputs.Any(o => o.ItemId == c.Id)))
            {
                RefreshCadOutputChoiceLabels();
            }

            // The preview and pendant panel are refreshed only while a pendant edit session is
            // open.
            if (_hpdEdit is null) return;
            SchedulePreviewRefresh(forceImmediate: true);
            RefreshHolidayPendantPanel();
        }

        static Vector2 HpV(double x, double y) => new((float)x, (float)y);

        static Vector2[] HpRect(double x0, double y0, double x1, double y1)
            => new[] { HpV(x0, y0), HpV(x1, y0), HpV(x1, y1), HpV(x0, y1) };

        /// <summary>
        /// Returns the left edge and top edge of the bounds, widened by a margin of one sixtieth of
        /// the larger side, but at least 0.5; for a 120 by 30 box the margin is 2, for a 12 by 5
        /// box it is 0.5.
        /// </summary>
        static (double X0, double Y1) HpFrame(IEnumerable<Vector2[]> all)
        {
            var box = NameplatePlanarGeometry.Bounds(all);
            var pad = Math.Max(0.5, Math.Max(box.Width, box.Height) / 60.0);
            return (box.Left - pad, box.Top + pad);
        }

        /// <summary>
        /// Main shapes and marks are framed together, so both geometries use the same origin and
        /// the accent sits over the main figure; marks are unioned first so overlapping ones draw
        /// as one shape.
        /// </summary>
        static Geometry HpFigure(Vector2[][] main, IReadOnlyList<Vector2[]> marks, out Geometry accent)
        {
            var (x0, y1) = HpFrame(main.Concat(marks));
            accent = FigureGeometry(
                marks.Count > 0
                    ? NameplatePlanarGeometry.Union(marks)
                    : Array.Empty<Vector2[]>(),
                x0, y1);
            return FigureGeometry(main, x0, y1);
        }

        /// <summary>
        /// Approximates a circle with n points spaced evenly by angle, 7.5 degrees apart with the
        /// default 48, starting at angle zero.
        /// </summary>
        static Vector2[] HpCircle(double cx, double cy, double r, int n = 48)
            => Enumerable.Range(0, n)
                .Select(i => HpV(
                    cx + r * Math.Cos(2 * Math.PI * i / n),
                    cy + r * Math.Sin(2 * Math.PI * i / n)))
                .ToArray();

        static Geometry HolidayPendantTopFigure(HolidayPendantModel model, out Geometry accent)
        {
            var main = Brinelor.Desktop.App.Services.HolidayPendantCoverGeometry
                .Solids(model).ToArray();
            var marks = Brinelor.Desktop.App.Services.HolidayPendantCoverGeometry
                .Accents(model).ToList();
            // An empty cover falls back to a unit square so the figure still has something to
            // frame.
            if (main.Length == 0) main = new[] { HpRect(0, 0, 1, 1) };
            return HpFigure(main, marks, out accent);
        }

        /// <summary>
        /// Draws a close-up of one hole: the cover solid inside a square around the hole, with a
        /// ring at the hole radius and a bar from the centre to the hole's At point as accents.
        /// </summary>
        static Geometry HolidayPendantHoleFigure(
            HolidayPendantModel model,
            HolidayPendantHoleCheck hole,
            out Geometry accent)
        {
            // Half-width of the close-up is three radii, but at least 4; for R = 0.5 it is 4,
            // giving an 8 by 8 square.
            var large = Math.Max(3 * hole.R, 4);
            var inspection = HpRect(
                hole.C.X - large, hole.C.Y - large,
                hole.C.X + large, hole.C.Y + large);
            var solid = Brinelor.Desktop.App.Services.HolidayPendantCoverGeometry
                .Solids(model).ToArray();
            // Removing the solid from the square and then removing that remainder from the square
            // again leaves the part of the square the solid covers.
            var clipped = NameplatePlanarGeometry.Difference(
                new[] { inspection },
                solid);
            var main = NameplatePlanarGeometry.Difference(
                new[] { inspection },
                clipped);
            // When no solid lies in the square, a 1 by 1 square centred on the hole is drawn
            // instead.
            if (main.Length == 0)
                main = new[] { HpRect(
                    hole.C.X - .5, hole.C.Y - .5,
                    hole.C.X + .5, hole.C.Y + .5) };
            // Ring half-width is R / 30 but at least 0.06; for R = 6 it is 0.2. The inner radius
            // never drops below the band, so small holes still draw a ring.
            var band = Math.Max(.06, hole.R / 30);
            var ring = NameplatePlanarGeometry.Difference(
                new[] { HpCircle(hole.C.X, hole.C.Y, hole.R + band) },
                new[] { HpCircle(hole.C.X, hole.C.Y, Math.Max(hole.R - band, band)) });
            var dx = hole.At.X - hole.C.X;
            var dy = hole.At.Y - hole.C.Y;
            // The length is clamped from below so a zero-length axis, with At equal to C, does not
            // divide by zero.
            var length = Math.Max(SplitCollarAxisRotationTolerance, Math.Sqrt(dx * dx + dy * dy));
            // Offset perpendicular to the axis, scaled to the band; for dx = 3, dy = 4 and band
            // 0.2 the length is 5 and the offset is (-0.16, 0.12), making a bar 0.4 wide.
            var ox = -dy / length * band;
            var oy = dx / length * band;
            var axis = new[]
            {
                HpV(hole.C.X + ox, hole.C.Y + oy),
                HpV(hole.At.X + ox, hole.At.Y + oy),
                HpV(hole.At.X - ox, hole.At.Y - oy),
                HpV(hole.C.X - ox, hole.C.Y - oy)
            };
            return HpFigure(main, ring.Concat(new[] { axis }).ToList(), out accent);
        }

        /// <summary>
        /// Draws a vertical cut through every layer: each span hit by the plane becomes a rectangle
        /// from the layer's Z0 to Z1.
        /// </summary>
        static Geometry HolidayPendantSlabFigure(
            HolidayPendantModel model,
            HolidayPendantSectionPlane plane,
            out Geometry accent)
        {
            var main = new List<Vector2[]>();
            var marks = new List<Vector2[]>();
            // A plane whose normal points mostly along X cuts at X = plane.At, and spans are
            // measured along Y; any other plane cuts at Y and measures along X.
            var alongY = Math.Abs(plane.Normal.X) > .5;
            // Layers starting within Hh of the envelope top are drawn as accent marks; with Hh of
            // zero or less the limit is infinity and no layer is marked.
            var lowRegion = model.Hh > 0
                ? model.Envelope.Max.Z - model.Hh - 1e-9
                : double.PositiveInfinity;
            foreach (var layer in model.Layers)
            {
                foreach (var (a, b) in HolidayPendantCut(layer, plane.At, alongY))
                    (layer.Z0 >= lowRegion ? marks : main)
                        .Add(HpRect(a, layer.Z0, b, layer.Z1));
            }
            // If every span was marked, the first mark is also used as the main shape; with no
            // spans at all a unit square is used.
            if (main.Count == 0)
                main.Add(marks.Count > 0 ? marks[0] : HpRect(0, 0, 1, 1));
            return HpFigure(main.ToArray(), marks, out accent);
        }

        /// <summary>
        /// Returns the spans along one axis where the line at coordinate c lies inside the layer's
        /// regions, taking outer rings and holes alike.
        /// </summary>
        static IEnumerable<(double A, double B)> HolidayPendantCut(
            HolidayPendantLayer layer,
            double c,
            bool alongY)
        {
            var crossings = new List<double>();
            foreach (var region in layer.Regions)
            {
                foreach (var ring in new[] { region.OuterMm }.Concat(region.HolesMm))
                {
                    for (var i = 0; i < ring.Length; i++)
                    {
                        var a = ring[i];
                        var b = ring[(i + 1) % ring.Length];
                        var ca = alongY ? a.X : a.Y;
                        var cb = alongY ? b.X : b.Y;
                        var va = alongY ? a.Y : a.X;
                        var vb = alongY ? b.Y : b.X;
                        var fa = ca - c;
                        var fb = cb - c;
                        // An edge counts only when its ends lie on opposite sides of c, taking a
                        // point exactly on c as the non-positive side; an edge parallel to the
                        // line has fa equal to fb and is skipped, which also keeps the division
                        // below from being by zero.
                        if (fa == fb || (fa > 0) == (fb > 0)) continue;
                        // Linear interpolation to the crossing point: with c = 5, an edge from (0,
                        // 2) to (10, 6) and alongY set, fa = -5 and fb = 5, so the crossing is at
                        // 2 + 4 * 0.5 = 4.
                        crossings.Add(va + (vb - va) * (fa / (fa - fb)));
                    }
                }
            }
            // Sorted crossings are paired in order as entry and exit, so a hole inside a region
            // splits one span into two.
            crossings.Sort();
            // Pairs shorter than 1e-6 are dropped; with an odd count the last crossing has no
            // partner and is ignored.
            for (var i = 0; i + 1 < crossings.Count; i += 2)
                if (crossings[i + 1] - crossings[i] > 1e-6)
                    yield return (crossings[i], crossings[i + 1]);
        }
    }
