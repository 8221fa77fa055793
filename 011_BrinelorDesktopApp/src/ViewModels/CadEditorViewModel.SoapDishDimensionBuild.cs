/*
 * Builds the dimension lines, leader notes and reference outlines that the viewport draws for a
 * soap dish template item, and warms the soap dish resolver cache in the background.
 * BuildSoapDishDimensions takes its model from a usable draft or from the resolver cache. If the
 * cache has no model yet, it calls the warm callback and returns null, so nothing is drawn until a
 * later refresh. Coordinates are written in the member's local frame and mapped to world space
 * through that member's pose. WarmSoapDish skips a repeat request for the same input key, copies
 * the parameters and starts WarmSoapDishAsync without awaiting it. That method evaluates off the
 * UI thread and then refreshes the viewport, the item card and, while editing, the preview and
 * panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using AvaloniaEdit.Document;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using TorviNia.Core.Editing;
using TorviNia.Core.Geometry;
using Brinelor.Desktop.Jobs;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Localization;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Input key of the warm-up now running. A second request with the same parameters is ignored
    /// while it is set, and it is cleared when that run ends, unless a newer key has replaced it.
    /// </summary>
    private string? _sdhWarmKey;

    /// <summary>
    /// Returns null when the item has no mapping, is hidden, has no model yet, or its model has no
    /// geometry or envelope. The group picks which dimensions are built: "support", "drain",
    /// "water", or the overall set for any other value. Print view mode overrides the group
    /// whenever a print mesh and pose exist.
    /// </summary>
    internal static ViewportDimensionSet? BuildSoapDishDimensions(
        CadDocument document, Guid itemId, string group, bool assemblyView, string viewMode,
        int cleanProgress, bool referenceShown, bool strong,
        TorviNia.Core.Templates.SoapDishModel? draft = null,
        Action<IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>>? warm = null,
        System.Collections.Generic.IReadOnlyList<TorviNia.Core.Templates.CadPartSetTemplateOutput>? displayed = null,
        string? displayRole = null)
    {
        var map = TemplateWorldMapping.Create(document, itemId, assemblyView, "kitchen-bath.soap-dish");
        if (map is null || !map.Item.IsVisible) return null;
        var instance = map.Instance;
        var role = map.Role;
        // 展示身位角色可与落地角色不同
        // （如容身盖板的落地角色为「撑身」、展示为「盖板」）。
        TorviNia.Core.Templates.SoapDishModel? model;
        // A draft is used only if it has geometry and holds the display role or the mapped role.
        // When it holds the display role, that role wins, so the labels and pose follow the shown
        // member.
        if (draft is not null && draft.HasGeometry
            && ((displayRole is not null && draft.Members.Contains(displayRole)) || draft.Members.Contains(role)))
        {
            model = draft;
            if (displayRole is not null && draft.Members.Contains(displayRole)) role = displayRole;
        }
        else
        {
            model = TorviNia.Core.Templates.SoapDishParameterResolver.TryCached(instance.Parameters);
            if (model is null)
            {
                // Hands the instance parameters to the caller's warm hook. Until the resolver
                // cache holds a model, this item yields no dimension set.
                warm?.Invoke(instance.Parameters);
                return null;
            }
            // Drops the caller's displayed outputs so the poses come from the instance outputs,
            // which belong to the same parameters as the cached model.
            displayed = null;
        }

        if (!model.HasGeometry || model.Envelope is not { } envelope) return null;
        var scaled = map.IsScaled;
        var outputs = displayed ?? instance.Outputs;
        // Poses keyed by member role for this view mode and clean progress. A role with no pose
        // falls back to identity, so local coordinates pass into world space unchanged.
        var matrices = SoapDishMemberMatrices(outputs, model, viewMode, cleanProgress);
        var own = matrices.TryGetValue(role, out var matrix) ? matrix : Matrix4x4.Identity;

        var items = new List<ViewportDimension>();
        var references = new List<ViewportReference>();
        // Offset and leader length: the largest envelope extent times Stencil2DBridgeWidthStep,
        // clamped to 5..10. A product of 3 becomes 5, and a product of 14 becomes 10.
        double span = Math.Clamp(Math.Max(envelope.Size[0], Math.Max(envelope.Size[1], envelope.Size[2])) * Stencil2DBridgeWidthStep, 5, 10);
        var displayedOutput = outputs.FirstOrDefault(candidate => string.Equals(candidate.Role, role, StringComparison.Ordinal));
        // Print view needs the displayed member's mesh with at least one vertex and a pose for the
        // role. Otherwise it falls through to the group dimensions.
        if (viewMode == "print" && displayedOutput?.Mesh is { } printMesh && printMesh.Vertices is { Length: > 0 }
            && matrices.TryGetValue(role, out var printPose))
        {
            var group4 = UiTexts["SoapDish.Dim.Group.Print"];
            // Vertices are posed into world space, and their axis-aligned bounds give the printed
            // part's box. Add takes these world points as they are and does not pass them through
            // Point.
            var wp = printMesh.Vertices.Select(v => Vector3.Transform(new Vector3((float)v.Position.X, (float)v.Position.Y, (float)v.Position.Z), printPose)).ToArray();
            var lo = new Vector3(wp.Min(q => q.X), wp.Min(q => q.Y), wp.Min(q => q.Z));
            var hi = new Vector3(wp.Max(q => q.X), wp.Max(q => q.Y), wp.Max(q => q.Z));
            float s4 = (float)span;
            // Three box edges, each pushed outward by span: X along the low-Y bottom edge, Y up
            // the high-X side, Z at the low-X, high-Y corner. Their labels are the measured edge
            // lengths.
            Add("print.x", UiTexts["SoapDish.Dim.X"], new Vector3(lo.X, lo.Y, lo.Z), new Vector3(hi.X, lo.Y, lo.Z), new Vector3(0, -s4, 0));
            Add("print.y", UiTexts["SoapDish.Dim.Y"], new Vector3(hi.X, lo.Y, lo.Z), new Vector3(hi.X, hi.Y, lo.Z), new Vector3(s4, 0, 0));
            Add("print.z", UiTexts["SoapDish.Dim.Z"], new Vector3(lo.X, hi.Y, lo.Z), new Vector3(lo.X, hi.Y, hi.Z), new Vector3(-s4, 0, 0));
            // Returns early, so print view carries no reference outlines even when references are
            // shown.
            return new ViewportDimensionSet(itemId, group, group4, items, references, null);
        }
        double p = model.Hw;
        string title;
        switch (group)
        {
            case "support":
                {
                    title = UiTexts["SoapDish.Dim.Group.Support"];
                    double zp = model.ZSupport;
                    Note("support.soap", (0, 0, zp + model.SoapT), (span, 0, zp + model.SoapT + span),
                        UiTexts.Format("SoapDish.Dim.SoapMargin", SdhMm(model.SoapMargin), SdhMm(model.SoapFree.Item1), SdhMm(model.SoapFree.Item2)));
                    // S01 style has no slot grid. It shows rib pitch and a rib summary, and its
                    // break skips the slot dimensions below.
                    if (model.Style == "S01")
                    {
                        // S01「H」模式（横肋列）
                        if (model.Ribs.Count > 1)
                        {
                            // Pitch is measured between the first two ribs only, so it needs at
                            // least two.
                            double r0 = model.Ribs[0], r1 = model.Ribs[1];
                            Linear("support.pitch", UiTexts["SoapDish.Dim.RibPitch"], (r0, model.RibV0, zp), (r1, model.RibV0, zp), (0, -span * 0.6, 0), Math.Abs(r1 - r0));
                        }
                        // LastOrDefault gives 0 with no ribs, which anchors the note at u = 0.
                        Note("support.ribs", (model.Ribs.LastOrDefault(), 0, zp), (model.Ribs.LastOrDefault() + span, 0, zp + span),
                            UiTexts.Format("SoapDish.Dim.Ribs", model.Ribs.Count, SdhMm(model.RibWidth), SdhMm(model.ZRib)));
                        break;
                    }
                    // With no slots, the group holds only the soap margin note.
                    if (model.Slots.Count <= 0) break;
                    var anyslot = model.Slots[0];
                    // Extents of the first slot stand for the whole grid. Slot point X and Y are
                    // read as u and v.
                    double su0 = anyslot.Min(q => q.X), su1 = anyslot.Max(q => q.X), sv0 = anyslot.Min(q => q.Y), sv1 = anyslot.Max(q => q.Y);
                    // For the 'u' axis, the width is drawn across v at the slot's high-u edge and
                    // offset in +u. Otherwise it is drawn across u at the high-v edge and offset
                    // in +v. In both cases the label shows model.SlotWidth, not the drawn length.
                    bool axisU = model.SlotAxis == 'u';
                    double zt = model.ZTop;
                    if (axisU)
                        Linear("support.slot", UiTexts["SoapDish.Dim.SlotWidth"], (su1, sv0, zt), (su1, sv1, zt), (span * 0.6, 0, 0), model.SlotWidth);
                    else
                        Linear("support.slot", UiTexts["SoapDish.Dim.SlotWidth"], (su0, sv1, zt), (su1, sv1, zt), (0, span * 0.6, 0), model.SlotWidth);
                    Note("support.grid", ((su0 + su1) / 2, (sv0 + sv1) / 2, zt), ((su0 + su1) / 2 + span, (sv0 + sv1) / 2, zt + span),
                        UiTexts.Format("SoapDish.Dim.Grid", model.SlotCount, SdhMm(model.SlotWidth), SdhMm(model.BarWidth), SdhMm(model.SlotLength), SdhMm(model.SlotAvailable)));
                    Note("support.bearing", (model.Phw, 0, model.Zs), (model.Phw + span, 0, model.Zs - span * 0.6),
                        UiTexts.Format("SoapDish.Dim.Bearing", SdhMm(model.Bearing)));
                    break;
                }
            case "drain":
                {
                    title = UiTexts["SoapDish.Dim.Group.Drain"];
                    if (model.Drain)
                    {
                        // The slope run is centred on v = 0, from -len/2 to len/2, at u = Ihw.
                        // Both ends use the floor height at v0, so the dimension line stays level.
                        double len = model.Slope.Length, v0 = -len / 2, v1 = len / 2;
                        double du = model.Ihw;
                        Linear("drain.length", UiTexts["SoapDish.Dim.SlopeLength"], (du, v0, model.FloorAt(v0)), (du, v1, model.FloorAt(v0)), (span * 0.6, 0, 0), len);
                        Note("drain.slope", (0, 0, model.FloorAt(0)), (span, 0, model.FloorAt(0) + span),
                            UiTexts.Format("SoapDish.Dim.Slope", SdhNumber(model.Slope.Angle, 3), SdhMm(model.Slope.Rise), SdhMm(model.FloorAt(v0)), SdhMm(model.ZHigh)));
                        // Outlet width is drawn at v = -Hd and sill height, centred on Uo and Wo
                        // wide.
                        double z = -model.Hd;
                        Linear("drain.outlet", UiTexts["SoapDish.Dim.OutletWidth"], (model.Uo - model.Wo / 2, z, model.ZSill), (model.Uo + model.Wo / 2, z, model.ZSill), (0, -span * 0.6, 0), model.Wo);
                        // The retention wording is chosen only when RetentionDepth is over 0.05.
                        // Both wordings get the same four values.
                        Note("drain.sill", (model.Uo, z, model.ZSill), (model.Uo + span, z - span, model.ZSill + span),
                            UiTexts.Format(model.RetentionDepth > 0.05 ? "SoapDish.Dim.SillRetention" : "SoapDish.Dim.Sill",
                                SdhMm(model.ZSill), SdhMm(model.Uo), SdhMm(model.RetentionDepth), SdhMl(model.RetentionVolume)));
                        if (model.Spout is { } spout)
                        {
                            // A tip solid under 1.6 picks the thin spout wording, and 1.6 is also
                            // passed into the text.
                            Note("drain.spout", (model.Uo, spout.VTip, spout.ZTip), (model.Uo - span, spout.VTip - span, spout.ZTip + span),
                                UiTexts.Format(spout.TipSolid >= 1.6 ? "SoapDish.Dim.Spout" : "SoapDish.Dim.SpoutThin", SdhMm(model.SpoutLength), SdhMm(spout.TipSolid), SdhMm(1.6)));
                        }
                        if (model.Site is { } site)
                        {
                            Note("drain.env", (model.Uo, site.VEdge, 0), (model.Uo + span, site.VEdge - span, span),
                                UiTexts.Format("SoapDish.Dim.Env", SdhMm(site.VTip - site.VEdge), SdhMm(site.CurbHeight)));
                        }
                    }
                    else
                    {
                        Note("drain.collect", (0, -model.Ihd, model.Tb), (span, -model.Ihd - span, model.Tb + span), UiTexts["SoapDish.Dim.Collect"]);
                    }
                    break;
                }
            case "water":
                {
                    title = UiTexts["SoapDish.Dim.Group.Water"];
                    // If Two is false, the water group is a single not-applicable note at the top
                    // height H.
                    if (model.Two)
                    {
                        double h2 = model.Zs;
                        Linear("water.zs", UiTexts["SoapDish.Dim.GridBottom"], (model.Phw, 0, 0), (model.Phw, 0, h2), (span * 1.2, 0, 0), h2);
                        Note("water.seat", (model.Lhw, 0, h2), (model.Lhw + span, 0, h2 + span),
                            UiTexts.Format("SoapDish.Dim.Seat", SdhMm(model.Clearance), SdhMm(model.SeatWidth), SdhMm(model.ZTop), SdhMm(model.LocatingDepth)));
                        if (model.Notch)
                            Note("water.notch", (p, 0, model.ZNotchBottom), (p + span, 0, model.ZNotchBottom + span),
                                UiTexts.Format("SoapDish.Dim.Notch", SdhMm(model.NotchWidth), SdhMm(model.ZNotchBottom)));
                        if (model.Capacity is { } cap)
                        {
                            Note("water.capacity", (-model.Lhw, -model.Lhd, cap.RecommendedZ), (-model.Lhw - span, -model.Lhd - span, cap.RecommendedZ + span),
                                UiTexts.Format("SoapDish.Dim.Capacity", SdhMm(cap.OverflowZ), SdhMm(cap.RecommendedZ), SdhMl(cap.RecommendedVolume)));
                            if (model.Level is { } lvl)
                                Note("water.level", (model.Lhw, -model.Lhd, lvl), (model.Lhw + span, -model.Lhd - span, lvl + span),
                                    UiTexts.Format("SoapDish.Dim.Level", SdhMm(lvl), SdhMm(lvl - model.Tb), SdhMl(model.LevelVolume)));
                        }
                        // One note per foot. Keys count from 0 and labels from 1, and the diameter
                        // is shown as 2·R.
                        for (int i = 0; i < model.Feet.Count; i++)
                        {
                            var foot = model.Feet[i];
                            Note($"water.foot.{i}", (foot.U, foot.V, foot.Bottom), (foot.U + span * 0.6, foot.V - span * 0.6, foot.Bottom - span * 0.4),
                                UiTexts.Format("SoapDish.Dim.Foot", i + 1, SdhMm(2 * foot.R), SdhMm(foot.Length)));
                        }
                        // 起吸抬升（R1.22，清洗态绘制、打印态收起）
                        if (model.Lift is { } lift && viewMode == "clean")
                            Note("water.lift", (0, 0, lift.Rim), (span, 0, lift.Rim + span),
                                UiTexts.Format("SoapDish.Dim.Lift", SdhMm(lift.SoapRise), SdhMm(lift.SupportRise)));
                    }
                    else
                    {
                        Note("water.na", (p, 0, model.H), (p + span, 0, model.H + span), UiTexts["SoapDish.Dim.WaterNa"]);
                    }
                    break;
                }
            default:
                {
                    title = UiTexts["SoapDish.Dim.Group.Overall"];
                    // Overall edges come from the envelope and are posed through Point. Overall
                    // keys carry no role prefix, unlike Linear.
                    Overall("overall.x", UiTexts["SoapDish.Dim.X"], (envelope.X0, envelope.Y0, envelope.Z0), (envelope.X1, envelope.Y0, envelope.Z0), (0, -span, 0), envelope.Size[0]);
                    Overall("overall.y", UiTexts["SoapDish.Dim.Y"], (envelope.X1, envelope.Y0, envelope.Z0), (envelope.X1, envelope.Y1, envelope.Z0), (span, 0, 0), envelope.Size[1]);
                    Overall("overall.z", UiTexts["SoapDish.Dim.Z"], (envelope.X0, envelope.Y1, envelope.Z0), (envelope.X0, envelope.Y1, envelope.Z1), (-span * 0.8, 0, 0), envelope.Size[2]);
                    var measurements = instance.Measurements;
                    // Walks the instance outputs rather than the displayed ones, and skips members
                    // with no envelope. Missing measurement keys (role + ".x", ".y", ".z") give
                    // default values to SdhT3.
                    foreach (var output in instance.Outputs)
                    {
                        if (model.MemberEnvelopes.GetValueOrDefault(output.Role) is not { } member) continue;
                        var anchor = Point(member.X1, member.Y0, member.Z1);
                        items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, anchor, Point(member.X1 + span, member.Y0 - span, member.Z1 + span * 0.6), Vector3.Zero,
                            UiTexts.Format("SoapDish.Dim.Member", SoapDishRoleName(output.Role),
                                SdhT3([measurements.GetValueOrDefault(output.Role + ".x"), measurements.GetValueOrDefault(output.Role + ".y"), measurements.GetValueOrDefault(output.Role + ".z")])),
                            "overall." + output.Role));
                    }
                    break;
                }
        }

        if (referenceShown)
        {
            // A warning outline gets the "danger" tone even when strong is off. The others are
            // "strong" only if strong is set.
            foreach (var spec in SoapDishReferences(model, viewMode, cleanProgress))
            {
                var vertices = spec.Points;
                var loop = spec.Closed;
                var label = spec.Label;
                var strongLine = spec.Warning;
                references.Add(new ViewportReference(vertices.Select(q => Point(q.X, q.Y, q.Z)).ToArray(), loop, label)
                    { Tone = strongLine ? "danger" : strong ? "strong" : null });
            }
        }
        return new ViewportDimensionSet(itemId, group, title, items, references, null);

        // Maps a point in the member's local frame (u, v, z) to world space using the displayed
        // role's pose.
        Vector3 Point(double u, double v, double z) => Vector3.Transform(new Vector3((float)u, (float)v, (float)z), own);
        // Linear dimension between world points. Its label is the drawn distance and its key is
        // role.suffix.
        void Add(string suffix, string label, Vector3 nar, Vector3 feather, Vector3 offset)
        {
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, nar, feather, offset,
                $"{label} {SdhMm(Vector3.Distance(nar, feather))}", role + "." + suffix));
        }
        // Linear dimension from local points. Its label shows the supplied value, which can differ
        // from the drawn distance.
        void Linear(string suffix, string label, (double u, double v, double z) from, (double u, double v, double z) to, (double u, double v, double z) offset, double value)
        {
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, Point(from.u, from.v, from.z), Point(to.u, to.v, to.z),
                new Vector3((float)offset.u, (float)offset.v, (float)offset.z), $"{label} {SdhMm(value)}", role + "." + suffix));
        }
        void Overall(string suffix, string label, (double u, double v, double z) from, (double u, double v, double z) to, (double u, double v, double z) offset, double value)
        {
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, Point(from.u, from.v, from.z), Point(to.u, to.v, to.z),
                new Vector3((float)offset.u, (float)offset.v, (float)offset.z), $"{label} {SdhMm(value)}", suffix));
        }
        // A leader note uses the Diameter kind with zero offset, running from the anchor to the
        // text point.
        void Note(string suffix, (double u, double v, double z) anchor, (double u, double v, double z) leader, string text)
        {
            items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, Point(anchor.u, anchor.v, anchor.z), Point(leader.u, leader.v, leader.z),
                Vector3.Zero, text, role + "." + suffix));
        }
    }

    /// <summary>
    /// Skipped when the key equals the running warm-up. The parameters are copied into a new
    /// ordinal dictionary, and the task is not awaited.
    /// </summary>
    private void WarmSoapDish(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> parameters)
    {
        string key = TorviNia.Core.Templates.SoapDishParameterResolver.InputKey(parameters);
        if (key == _sdhWarmKey) return;
        _sdhWarmKey = key;
        var snapshot = parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        _ = WarmSoapDishAsync(snapshot, key);
    }

    private async Task WarmSoapDishAsync(Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> parameters, string key)
    {
        try
        {
            // Evaluation runs on the thread pool so TryCached can later find the model.
            await Task.Run(() => TorviNia.Core.Templates.SoapDishParameterResolver.EvaluateCached(parameters));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // 预热失败由实际编辑路径呈现。
        }

        // Clears the key only if no newer warm-up has taken it, so another request for those
        // parameters can start again.
        if (_sdhWarmKey == key) _sdhWarmKey = null;
        // Refreshes run even after a caught failure, and the next build call reads the cache
        // again.
        RefreshViewportDimensions();
        RefreshDeskPlateItemCard();
        // The preview is rescheduled only while editing in clean or print view mode.
        if (_sdhEdit is not null && _sdhViewMode is "clean" or "print") SchedulePreviewRefresh(true);
        // The panel is refreshed only once the cache really holds a model for these parameters.
        if (_sdhEdit is not null && TorviNia.Core.Templates.SoapDishParameterResolver.TryCached(parameters) is not null)
            RefreshSoapDishPanel();
    }
}
