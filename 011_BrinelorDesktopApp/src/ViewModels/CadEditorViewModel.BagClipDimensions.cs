/*
 * Holds the CAD editor's dimensioning logic for the bag-clip template: choosing which item to
 * dimension, which group applies, what banner to show and how to build the dimension set.
 * BuildBagClipDimensions maps the item into world space and prefers a live draft that contains the
 * member role. Without such a draft it reads only a cached resolver result, and asks the caller to
 * warm the cache when there is none. It then poses model-space points through the placement shift
 * and the member matrix, and emits linear measures, notes and reference outlines chosen by group,
 * style and view mode. WarmBagClip stores the last input key in _bgcWarmKey, so a repeat of the
 * same input does not start another warm, and a later projection finds the cached result.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Jobs;
using TorviNia.AiClient;
using TorviNia.Core.Importing;
using System.Numerics;
using Brinelor.Desktop.Update.Contracts;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Ai;
using TorviNia.Core.Operations;
using Brinelor.Desktop.AiCad.Models;
using TorviNia.Core.Templates;
using PriraFen.Core.Printing;
using TorviNia.Geometry;
using TorviNia.HostContracts;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Picks the item whose dimensions are shown, or null when none applies; both branches depend
    /// on editor state held by the view model.
    /// </summary>
    private Guid? BagClipDimensionTarget()
    {
        // While the bag clip is edited, the focused role's item comes first, then the item of the
        // observed instance in the preview document, then the first known item id (null if
        // _bgcItemIds is empty).
        if (_bgcEdit is { } bag)
        {
            return _bgcItemIds.TryGetValue(_bgcFocusRole, out var id)
                ? id
                : BagClipObservedInstance(_session.PreviewDocument) is { } observed
                    ? TemplateDraftPoseOutput(_session.PreviewDocument, observed).ItemId
                    : _bgcItemIds.Values.Cast<Guid?>().FirstOrDefault();
        }

        // The selection fallback applies only when every other template editor field is null and
        // the list pattern matches exactly one selected item; two or more selected items give
        // null.
        if (_pcoEdit == null && _plqEdit == null && _hpdEdit == null && _pfrEdit == null && _ffgEdit == null && _pclEdit == null && _plnEdit == null && _pltEdit == null && _shwEdit == null && _tcapEdit == null && _kplEdit == null && _lhkEdit == null && _tbrEdit == null && _srkEdit == null && _sdhEdit == null && _hphEdit == null && _windEdit == null && _clipEdit == null && _standEdit == null && _lidEdit == null && _penEdit == null && _trayEdit == null && _boxEdit == null && _doorEdit == null && _labelEdit == null && _deskEdit == null && _nameplateEdit == null &&
            _selectedDesignItemIds is [var itemId])
        {
            // A missing part set makes the comparison false, so unknown items also give null
            // rather than throwing.
            return _session.FindPartSetByItem(itemId, true)?.Instance.TemplateId == "kitchen-bath.bag-clip" ? itemId : null;
        }

        return null;
    }

    // While editing, the path view shows the fit group and other views the last field group;
    // outside editing, the overall group.
    private string? BagClipAutoGroup => _bgcEdit != null
        ? _bgcViewMode == "path" ? "fit" : _bgcLastFieldGroup
        : "overall";

    /// <summary>
    /// Returns null when not editing or when the current result can be used; otherwise a diagnostic
    /// wins over every build state.
    /// </summary>
    private string? BagClipDimensionBanner()
    {
        if (_bgcEdit is not { } edit || edit.CanUseCurrentResult)
        {
            return null;
        }

        if (_bgcDiagnostic != null)
        {
            return CadTexts["BagClip.Dim.Banner.Conflict"];
        }

        // Before any explicit build the canvas always shows the stored model; the banner
        // describes that committed state (exact version) rather than implying a divergent preview.
        return edit.State == TemplateEditState.Building ? CadTexts["BagClip.Dim.Banner.Building"] :
            edit.Committed is { } committed ? CadTexts.Format("BagClip.Dim.Banner.Committed", committed.ResultVersion) :
            _bgcResult != null ? CadTexts["BagClip.Dim.Banner.Preview"] : null;
    }

    /// <summary>
    /// Returns null when the item has no visible mapping, when neither a usable draft nor a cached
    /// model exists, or when the model lacks geometry or an envelope; otherwise a set of dimensions
    /// and references for one group.
    /// </summary>
    internal static ViewportDimensionSet? BuildBagClipDimensions(
        CadDocument document,
        Guid itemId,
        string group,
        bool assemblyView,
        string viewMode,
        int progress,
        bool referenceShown,
        double thicken,
        BagClipModel? draft = null,
        Action<IReadOnlyDictionary<string, TemplateParameterValue>>? warm = null,
        IReadOnlyList<CadPartSetTemplateOutput>? displayed = null,
        string? displayRole = null)
    {
        // The property pattern fails both for a null mapping and for a hidden item, so hidden
        // clips are never dimensioned.
        if (TemplateWorldMapping.Create(document, itemId, assemblyView, "kitchen-bath.bag-clip") is not { Item.IsVisible: true } map)
        {
            return null;
        }

        var instance = map.Instance;
        var role = map.Role;
        BagClipModel? model;
        // A draft is used only when it has geometry and includes either the requested display role
        // or the mapped role; the display role then replaces the mapped role for matrix lookup and
        // role-based cases.
        if (draft?.HasGeometry == true && ((displayRole != null && draft.Members.Contains(displayRole)) || draft.Members.Contains(map.Role)))
        {
            model = draft;
            if (displayRole != null && draft.Members.Contains(displayRole)) role = displayRole;
        }
        else
        {
            // Without a usable draft only an already cached result is used; otherwise the
            // cache is warmed and the canvas stays undimensioned for now.
            if (BagClipParameterResolver.TryCached(instance.Parameters) is not { } cached)
            {
                // Returning here leaves the canvas undimensioned; once warming fills the cache, a
                // later call takes the cached branch.
                warm?.Invoke(instance.Parameters);
                return null;
            }

            model = cached;
            // Any displayed outputs are dropped along with the draft, so the matrices below come
            // from instance.Outputs.
            displayed = null;
        }

        if (!model.HasGeometry ||
            model.Envelope is not { } env)
        {
            return null;
        }

        // The item of the *displayed* generation, so the group's matrix agrees with the
        // meshes actually drawn while an explicit build holds the prior version.
        var outputs = displayed ?? instance.Outputs;
        var scaled = map.IsScaled;
        // Matrices are keyed by member role; a role without an entry falls back to Identity, so
        // its points only take the placement shift.
        var matrices = BagClipMemberMatrices(outputs, model, viewMode, progress);
        var own = matrices.TryGetValue(role, out var matrix) ? matrix : Matrix4x4.Identity;
        var place = model.PlacementShift;
        var items = new List<ViewportDimension>();
        var refs = new List<ViewportReference>();
        // The largest envelope extent times the step, clamped to 5..10; a product of 3 gives 5,
        // one of 25 gives 10, and one of 7 stays 7.
        var offset = Math.Clamp(System.Math.Max(env.Size[0], System.Math.Max(env.Size[1], env.Size[2])) * Stencil2DBridgeWidthStep, 5, 10);
        string title;
        // Print mode measures the real, unrotated printed mesh (XY print-face bounds, Z height)
        // so the dimensioned part is the one actually on the plate, not its sprung-open model.
        var printMesh = outputs.FirstOrDefault(item => item.Role == role)?.Mesh;
        // Print mode needs a mesh with vertices for the role; otherwise it falls through to the
        // group-based dimensions below.
        if (viewMode == "print" && printMesh is { Vertices.Length: > 0 })
        {
            title = UiTexts["BagClip.Dim.Group.Print"];
            // Vertices pass through View, so the box is axis-aligned in posed space; its three
            // edges share corners so the X, Y and Z lines meet at the box's minimum side.
            var points = printMesh.Vertices.Select(point => View(point.Position.X, point.Position.Y, point.Position.Z)).ToArray();
            var min = new Vector3(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
            var max = new Vector3(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
            var o = (float)offset;
            Add("print.x", UiTexts["BagClip.Dim.X"], new Vector3(min.X, min.Y, min.Z), new Vector3(max.X, min.Y, min.Z), new Vector3(0, -o, 0));
            Add("print.y", UiTexts["BagClip.Dim.Y"], new Vector3(max.X, min.Y, min.Z), new Vector3(max.X, max.Y, min.Z), new Vector3(o, 0, 0));
            Add("print.z", UiTexts["BagClip.Dim.Z"], new Vector3(min.X, max.Y, min.Z), new Vector3(min.X, max.Y, max.Z), new Vector3(-o, 0, 0));
            // Values are omitted, so captions show the drawn lengths; this early return adds no
            // reference outlines even when references are requested.
            return new ViewportDimensionSet(itemId, group, title, items, refs, null);
        }

        // The focused member's own envelope, falling back to the whole clip's.
        var memberEnvelope = model.MemberEnvelopes.TryGetValue(role, out var memberEntry) ? memberEntry : env;
        // Midpoint of the segment, used as an anchor along X; a segment from 10 to 50 gives 30.
        var m = (model.Segment.Item1 + model.Segment.Item2) / 2;
        // Path and explode modes only pick a title by group, with any unknown group falling to the
        // overall title; explode adds no items, and only path adds notes.
        if (viewMode == "path" || viewMode == "explode")
        {
            title = UiTexts[
                group switch
                {
                    "bag" => "BagClip.Dim.Group.Bag",
                    "fit" => "BagClip.Dim.Group.Fit",
                    "struct" => "BagClip.Dim.Group.Struct",
                    _ => "BagClip.Dim.Group.Overall",
                }];
            if (viewMode == "path")
            {
                var pose = model.PathPose(progress);
                // The note sits at the member envelope's upper corner; style S03 shows pose.A with
                // the elastic text, every other style shows pose.Dx.
                Note("path.pose", (memberEnvelope.X1, memberEnvelope.Y1, memberEnvelope.Z1), (memberEnvelope.X1 + offset, memberEnvelope.Y1 + offset, memberEnvelope.Z1 + offset), UiTexts.Format(model.Style == "S03" ? "BagClip.Dim.PathElastic" : "BagClip.Dim.Path", progress, BagClipPhaseLabel(model.Style, progress), BgcMm(model.Style == "S03" ? pose.A : pose.Dx), 101));
                // The seat note appears only for style S01 in pose phase 2.
                if (model.Style == "S01" && pose.Phase == 2)
                {
                    Note("path.seat", (0, model.ShoulderDiameter / 2, 0), (-offset, model.ShoulderDiameter / 2 + offset, offset), UiTexts["BagClip.Dim.Seat"]);
                }

                // The S03 limit note needs the bag in use, an opening point with a finite T, and
                // pose.Yc + JawWidth above zero.
                if (model.Style == "S03" && model.Bag.Use &&
                    model.Open is { At: { } tip } && double.IsFinite(tip.T) && pose.Yc + model.JawWidth > 0)
                {
                    var gateAt = model.GAt(tip.X, pose.A);
                    var aroundHalfEnd = BagClipArgumentText(BagClipParameterResolver.EndName(tip.End));
                    // The short text is used when gateAt falls below tip.T by more than
                    // BushingRadialDeltaStep and reports the shortfall tip.T - gateAt; with T 2.0
                    // and gateAt 1.5 the shortfall is 0.5.
                    Note("path.limit", (tip.X, model.JawWidth, 0), (tip.X, model.JawWidth + offset, -offset), gateAt < tip.T - BushingRadialDeltaStep
                        ? UiTexts.Format("BagClip.Dim.PathLimitShort", aroundHalfEnd, BgcMm(tip.X), BgcMm3(gateAt), BgcMm3(tip.T), BgcMm3(tip.T - gateAt))
                        : UiTexts.Format("BagClip.Dim.PathLimitOk", aroundHalfEnd, BgcMm(tip.X), BgcMm3(gateAt), BgcMm3(tip.T)));
                }
            }
        }
        else
        {
            // Tuple cases are tried in order, so the style-specific fit and struct cases must stay
            // above their wildcard cases; any other group, including "overall", reaches default.
            switch (group, model.Style)
            {
                case ("bag", _):
                    title = UiTexts["BagClip.Dim.Group.Bag"];
                    // Bag dimensions need both bag use and a bag span; otherwise only the title is
                    // set.
                    if (model.Bag.Use && model.BagSpan is { } band)
                    {
                        // Only style S02 lifts the bag lines to Bag.T; other styles draw them at Z
                        // 0.
                        var bagZ = model.Style == "S02" ? model.Bag.T : 0.0;
                        Measure("bag.w", UiTexts["BagClip.Dim.BagWidth"], (band.Item1, -2, bagZ), (band.Item2, -2, bagZ), (0, -offset * 0.6, 0), model.Bag.W);
                        if (model.Cover is { } cover)
                        {
                            // A cover shortfall above the tolerance shows a note with half of
                            // Item4; otherwise both margins are measured, so a segment of 0..60
                            // with a band of 5..55 gives margins of 5 and 5.
                            if (cover.Item4 > SplitCollarAxisRotationTolerance)
                            {
                                Note("bag.short", (band.Item2, 0, bagZ), (band.Item2 + offset, -offset, bagZ + offset), UiTexts.Format("BagClip.Dim.CoverShort", BgcMm(cover.Item4 / 2)));
                            }
                            else
                            {
                                Measure("bag.margin0", UiTexts["BagClip.Dim.Margin"], (model.Segment.Item1, -2, bagZ), (band.Item1, -2, bagZ), (0, -offset * 1.2, 0), band.Item1 - model.Segment.Item1);
                                Measure("bag.margin1", UiTexts["BagClip.Dim.Margin"], (band.Item2, -2, bagZ), (model.Segment.Item2, -2, bagZ), (0, -offset * 1.2, 0), model.Segment.Item2 - band.Item2);
                            }
                        }

                        // With "meas" only the thickness is shown; any other mode also shows the
                        // layer count, with a missing N shown as 0.
                        Note("bag.stack", (m, 0, bagZ), (m + offset, -offset, bagZ + offset), model.Bag.By == "meas" ? UiTexts.Format("BagClip.Dim.StackMeas", BgcMm3(model.Bag.T)) : UiTexts.Format("BagClip.Dim.StackLayers", BgcMm3(model.Bag.T), model.Bag.N ?? 0));
                        if (model.Hfree is { } hfree)
                        {
                            Note("bag.hfree", (band.Item1, 0, bagZ), (band.Item1 - offset, offset, bagZ + offset), UiTexts.Format("BagClip.Dim.Hfree", BgcMm(hfree.Item2), BgcMm(hfree.Item1)));
                        }
                    }

                    break;
                case ("fit", "S01"):
                    title = UiTexts["BagClip.Dim.Group.Fit"];
                    // The rod shows its own section and the seat; any other role shows the inner
                    // section and the slit note.
                    if (role == "rod")
                    {
                        CrossSection("fit.rod", m, 0, 0, model.D, UiTexts.Format("BagClip.Dim.Rod", BgcMm(model.D)));
                        Note("fit.seat", (0, model.ShoulderDiameter / 2, 0), (-offset, model.ShoulderDiameter / 2 + offset, offset), UiTexts["BagClip.Dim.Seat"]);
                    }
                    else
                    {
                        CrossSection("fit.inner", m, 0, 0, model.Ds, UiTexts.Format("BagClip.Dim.Inner", BgcMm3(model.Ds)));
                        // With a wrap, both the model slit and the wrap's slit are shown; without
                        // one, only the model slit.
                        Note("fit.slit", (m, model.Ro, 0), (m + offset, model.Ro + offset, offset), model.Wrap is { } sliding ? UiTexts.Format("BagClip.Dim.Slit", BgcMm3(model.Slit), BgcMm3(sliding.Slit)) : UiTexts.Format("BagClip.Dim.SlitOff", BgcMm3(model.Slit)));
                    }

                    if (model.Wrap is { } strap)
                    {
                        Note("fit.wrap", (m, 0, -model.D / 2), (m - offset, -offset, -model.D / 2 - offset), UiTexts.Format("BagClip.Dim.Wrap", BgcMm3(strap.Span), BgcMm3(model.Ds), BgcMm3(strap.Gap), BgcMm3(strap.Gap / 2)));
                    }

                    break;
                case ("fit", "S02"):
                    title = UiTexts["BagClip.Dim.Group.Fit"];
                    // The text key is built from delta.State, so each state value needs its own
                    // text entry; the shown magnitude is always positive through Math.Abs.
                    Note("fit.h", (m, model.RibY, model.ClampGap), (m + offset, model.RibY + offset, model.ClampGap + offset), model.Delta is { } delta ? UiTexts.Format("BagClip.Dim.Clamp." + delta.State, BgcMm3(model.ClampGap), BgcMm3(Math.Abs(delta.D))) : UiTexts.Format("BagClip.Dim.ClampOff", BgcMm3(model.ClampGap)));
                    Note("fit.guide", (m, model.TongueY, -model.BaseThickness / 2), (m - offset, model.TongueY - offset, -model.BaseThickness / 2 - offset), UiTexts.Format("BagClip.Dim.Guide", BgcMm3(model.Guide), BgcMm3(model.GuideHalf)));
                    // Travel is measured only for the slider role, from SliderStart to SliderStart
                    // + Travel at BackY and ArmTop.
                    if (role == "slider")
                    {
                        // The slider's own axis: how far it can slide along X.
                        Measure("fit.travel", UiTexts["BagClip.Dim.Travel"], (model.SliderStart, model.BackY, model.ArmTop), (model.SliderStart + model.Travel, model.BackY, model.ArmTop), (0, 0, offset * 0.6), model.Travel);
                    }

                    break;
                case ("fit", _):
                    title = UiTexts["BagClip.Dim.Group.Fit"];
                    // Tip gap is G0 and root gap is G0 + Toe; G0 1.2 with Toe 0.3 gives a root gap
                    // of 1.5.
                    Note("fit.gTip", (model.JawEnd, model.JawWidth / 2, 0), (model.JawEnd + offset, model.JawWidth / 2 + offset, offset), UiTexts.Format("BagClip.Dim.GapTip", BgcMm3(model.G0)));
                    Note("fit.gRoot", (model.JawStart, model.JawWidth / 2, 0), (model.JawStart - offset, model.JawWidth / 2 + offset, offset), UiTexts.Format("BagClip.Dim.GapRoot", BgcMm3(model.G0 + model.Toe)));
                    // The limit note needs an opening with a point; it reports GFree at that point
                    // against the opening's Need.
                    if (model.Open is { At: { } point } open)
                    {
                        Note("fit.limit", (point.X, model.JawWidth / 2, 0), (point.X, model.JawWidth / 2 + offset, -offset), UiTexts.Format("BagClip.Dim.Limit", BagClipArgumentText(BagClipParameterResolver.EndName(point.End)), BgcMm(point.X), BgcMm3(model.GFree(point.X)), BgcMm3(open.Need)));
                    }

                    break;
                case ("struct", "S01"):
                    title = UiTexts["BagClip.Dim.Group.Struct"];
                    if (role == "sleeve")
                    {
                        Note("struct.wall", (m, -model.Ro, 0), (m - offset, -model.Ro - offset, -offset), UiTexts.Format("BagClip.Dim.Wall", BgcMm(model.SleeveWall)));
                        // The flare note needs both Flare and FlareLength above the tolerance; it
                        // shows SleeveWall - Flare as the remaining wall.
                        if (model.Flare > SplitCollarAxisRotationTolerance && model.FlareLength > SplitCollarAxisRotationTolerance)
                        {
                            Note("struct.flare", (0, -model.Ro, 0), (-offset, -model.Ro - offset, offset), UiTexts.Format("BagClip.Dim.Flare", BgcMm(model.FlareLength), BgcMm(model.SleeveWall - model.Flare)));
                        }
                    }
                    else
                    {
                        Measure("struct.shoulder", UiTexts["BagClip.Dim.Shoulder"], (-model.ShoulderLength, model.ShoulderDiameter / 2, 0), (0, model.ShoulderDiameter / 2, 0), (0, offset * 0.6, 0), model.ShoulderLength);
                    }

                    break;
                case ("struct", "S02"):
                    title = UiTexts["BagClip.Dim.Group.Struct"];
                    Note("struct.rib", (m, model.RibY, model.ArmBottom), (m + offset, model.RibY + offset, model.ArmBottom + offset), UiTexts.Format("BagClip.Dim.Rib", BgcMm3(model.RibHeight)));
                    // The groove note appears only for a positive bump; ArmTop 4, GuideHalf 1.5
                    // and Bump 0.5 give 4 - 2.15 = 1.85.
                    if (model.Bump > 0)
                    {
                        Note("struct.groove", (model.SliderStart + model.BumpAt, model.TongueY, model.ArmTop), (model.SliderStart + model.BumpAt + offset, model.TongueY - offset, model.ArmTop + offset), UiTexts.Format("BagClip.Dim.Groove", BgcMm3(model.ArmTop - (model.GuideHalf + model.Bump + 0.15))));
                    }

                    break;
                case ("struct", _):
                    title = UiTexts["BagClip.Dim.Group.Struct"];
                    // Diameter is 2 * LoopOuter and the shown wall is LoopOuter - LoopInner.
                    CrossSection("struct.loop", model.LoopCenter, model.JawWidth / 2, 0, 2 * model.LoopOuter, UiTexts.Format("BagClip.Dim.Loop", BgcMm(2 * model.LoopOuter), BgcMm(model.LoopOuter - model.LoopInner)));
                    Note("struct.arm", (m, model.JawWidth / 2, model.G0 / 2 + model.ArmThickness), (m + offset, model.JawWidth / 2 + offset, model.G0 / 2 + model.ArmThickness + offset), UiTexts.Format("BagClip.Dim.Arm", BgcMm(model.ArmThickness), BgcMm(model.RootRadius)));
                    break;
                default:
                    title = UiTexts["BagClip.Dim.Group.Overall"];
                    // The three edges share corners of the envelope, and their values come from
                    // env.Size rather than from the posed distance between the endpoints.
                    Measure("overall.x", UiTexts["BagClip.Dim.X"], (env.X0, env.Y0, env.Z0), (env.X1, env.Y0, env.Z0), (0, -offset, 0), env.Size[0]);
                    Measure("overall.y", UiTexts["BagClip.Dim.Y"], (env.X1, env.Y0, env.Z0), (env.X1, env.Y1, env.Z0), (offset, 0, 0), env.Size[1]);
                    Measure("overall.z", UiTexts["BagClip.Dim.Z"], (env.X0, env.Y1, env.Z0), (env.X0, env.Y1, env.Z1), (-offset * 0.8, 0, 0), env.Size[2]);
                    Note("overall.leff", (m, env.Y0, env.Z1), (m, env.Y0 - offset, env.Z1 + offset), UiTexts.Format("BagClip.Dim.Leff", BgcMm(model.Leff), BgcMm(model.Length.Lt)));
                    if (model.Space is { } space)
                    {
                        Note("overall.space", (env.X1, env.Y1, env.Z1), (env.X1 + offset, env.Y1 + offset, env.Z1 + offset), UiTexts.Format("BagClip.Dim.Space", BgcMm(space.Need), BagClipArgumentText(BagClipParameterResolver.Phrase("dir." + space.Direction))));
                    }

                    break;
            }
        }

        // References are added in every non-print case when enabled; warn takes precedence over
        // strong for the tone.
        if (referenceShown)
        {
            foreach (var (points, closed, label, warn, strong) in BagClipReferences(model, viewMode, progress, thicken))
            {
                refs.Add(new ViewportReference(points.Select(point => View(point.X, point.Y, point.Z)).ToArray(), closed, label) { Tone = warn ? "danger" : strong ? "strong" : null });
            }
        }

        return new ViewportDimensionSet(itemId, group, title, items, refs, null);

        // A diameter dimension plus the section's circle as a reference.
        void CrossSection(string baseId, double x, double cy, double cz, double diameter, string title)
        {
            // Each call adds two linear dimensions and one circle reference to the shared lists,
            // all posed through View.
            Measure($"{baseId}.legs", UiTexts["BagClip.Dim.Distance"], (x, model.RibY, model.ClampGap), (x, model.RibY + model.Ro, model.ClampGap), (0, 0, offset * 0.5), model.Ro);
            Measure(baseId, title, (x, cy, cz), (x, cy + diameter / 2, cz), (0, 0, offset));
            // The outline gets an empty label and the strong tone, so it reads as geometry rather
            // than as a caption.
            refs.Add(new ViewportReference(BagClipCircle(x, cy, cz, diameter / 2).Select(point => View(point.X, point.Y, point.Z)).ToArray(), true, string.Empty) { Tone = "strong" });
        }

        // Model points take the placement shift, then the member matrix, so they line up with
        // the posed part.
        Vector3 View(double x, double y, double z) =>
            Vector3.Transform(new Vector3((float)(x + place.X), (float)(y + place.Y), (float)(z + place.Z)), own);

        // Points are already posed; without a value the caption shows the drawn length.
        void Add(string baseId, string title, Vector3 a, Vector3 b, Vector3 off, double? value = null)
        {
            // The id is the base id plus ".0", and the caption appends the value, or the drawn
            // length, with the millimetre suffix.
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, a, b, off,
                title + " " + BgcMm3(value ?? Vector3.Distance(a, b)) + " mm", baseId + ".0"));
        }

        // Endpoints are posed, and the offset is the posed a + off minus the posed a, so the
        // offset direction turns with the member matrix; with an identity matrix and zero shift
        // the offset stays as given.
        void Measure(string baseId, string title, (double X, double Y, double Z) a, (double X, double Y, double Z) b, (double X, double Y, double Z) off, double? value = null)
        {
            var from = View(a.X, a.Y, a.Z);
            Add(baseId, title, from, View(b.X, b.Y, b.Z), View(a.X + off.X, a.Y + off.Y, a.Z + off.Z) - from, value);
        }

        // A note is a Diameter-kind item with zero offset, drawn from the posed anchor to the
        // posed label point and carrying the given text.
        void Note(string baseId, (double X, double Y, double Z) anchor, (double X, double Y, double Z) label, string text) =>
            items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, View(anchor.X, anchor.Y, anchor.Z),
                View(label.X, label.Y, label.Z), Vector3.Zero, text, baseId + ".0"));

        static Vector3 ToVector((double X, double Y, double Z) point) => new((float)point.X, (float)point.Y, (float)point.Z);
    }

    /// <summary>A cross-section circle of 32 points about the X axis, in the plane x, centred at (cy, cz).</summary>
    private static CadVector3[] BagClipCircle(double x, double cy, double cz, double radius) =>
        Enumerable.Range(0, 32)
            .Select(i => new CadVector3(x, cy + radius * Math.Cos(i * Math.PI / 16), cz + radius * Math.Sin(i * Math.PI / 16)))
            .ToArray();

    // Dimensions only read cached results: warm the cache in the background, once per
    // distinct input, and let the next projection read it.
    private void WarmBagClip(IReadOnlyDictionary<string, TemplateParameterValue> parameters)
    {
        // The key stands for the full input, so equal parameter sets compare equal even when they
        // come in different dictionaries.
        var key = BagClipParameterResolver.InputKey(parameters);
        // Only the last key is kept; alternating between two inputs starts a new warm on each
        // switch.
        if (key == _bgcWarmKey)
        {
            return; // already warming (or warmed) for this exact input
        }

        // The key is set before the warm starts, so a repeat call for the same input returns early
        // while the first is still running.
        _bgcWarmKey = key;
        // ToDictionary builds a separate dictionary with an ordinal comparer, so later changes to
        // the caller's parameters do not reach the background work.
        var snapshot = parameters.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        // The returned value of this call is not awaited here; the method returns at once.
        WarmBagClipAsync(snapshot, key);
    }
}
