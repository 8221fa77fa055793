/*
 * Builds the read-only shim wedge readout blocks (contact, position, ground, path and pose) for a
 * template settings view model. Each block is fetched by key with ShwBlock, reset with ShwClear,
 * filled, and then stored back under the same key with vm.SetBlock. A single source notice from
 * ShimWedgeSourceNotice is added at the end of both the contact and path notices. Contact lines
 * and the contact figure need a source with geometry, path content also needs a path, and pose
 * lines need a "body" output on the shown instance; the position and ground blocks carry only a
 * rule notice.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Update.Contracts;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.HostContracts;
using TorviNia.Importing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// The values and current parameters are not read here; current, pending, source and shown are
    /// passed to ShimWedgeSourceNotice, and source and shown drive the block contents.
    /// </summary>
    private void RefreshShimWedgeSupportBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        ShimWedgeModel? current,
        bool pending,
        ShimWedgeModel? source,
        CadPartSetTemplateInstance? shown)
    {
        // The "support" argument selects which notice the helper builds; it may return null.
        DeskPlateNotice? note = ShimWedgeSourceNotice(current, pending, source, shown, "support");
        // An empty array keeps the later spreads into the notice lists harmless when there is no
        // source notice.
        DeskPlateNotice[] notes = note == null ? Array.Empty<DeskPlateNotice>() : new[] { note };
        DeskPlateBlockViewModel cont = ShwBlock("contact-readout");
        // Lines, figure and issue notices are assigned only inside the geometry branch, so without
        // geometry the block keeps just the two rule notices and the source notice.
        ShwClear(cont);
        var contNotices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["ShimWedge.Contact.FieldRule"], "Design.ShimWedge.Contact.FieldRule"),
            new(PpNoticeKind.Info, CadTexts["ShimWedge.Contact.QuantityRule"], "Design.ShimWedge.Contact.QuantityRule"),
        };
        // A null source or one without geometry skips every contact line.
        if (source?.HasGeometry == true)
        {
            ShimWedgeModel m = source;
            var lines = new List<DeskPlateLine> {
            new(CadTexts["ShimWedge.Contact.Top"], ShimWedgeContactLine(m, false), "Design.ShimWedge.Contact.Top")
        };
            ShimWedgeContact? ct = m.Contact;
            // A missing contact, or one marked CenterOnly, falls to the center branch, which adds
            // a line only when m.Center is a ShimWedgeCenter. Its checks run in order: outside the
            // pad, touching, near, interfering, otherwise above. Each shows the absolute Diff and
            // names the surface as groove or edge, or top for any other kind.
            if (ct != null && !ct.CenterOnly)
            {
                lines.Add(new DeskPlateLine(CadTexts["ShimWedge.Contact.Projection"], ShimWedgeArgumentText(ShimWedgeParameterResolver.ProjectionText(ct)), "Design.ShimWedge.Contact.Projection"));
                // The real-contact value is shown only for a definite contact; otherwise the
                // RealNone text stands in.
                lines.Add(new DeskPlateLine(CadTexts["ShimWedge.Contact.Real"], ct.Definite ? ShimWedgeArgumentText(ShimWedgeParameterResolver.RealText(ct)) : CadTexts["ShimWedge.Contact.RealNone"], "Design.ShimWedge.Contact.Real"));
                // Only the exact state "near" gets a near value.
                lines.Add(new DeskPlateLine(CadTexts["ShimWedge.Contact.Near"], ct.State == "near" ? ShimWedgeArgumentText(ShimWedgeParameterResolver.NearText(ct)) : CadTexts["ShimWedge.Contact.NearNone"], "Design.ShimWedge.Contact.Near"));
                // When Areas or TopNominal is null, the nominal top area falls back to L times W,
                // for example 40 by 20 gives 800.
                lines.Add(new DeskPlateLine(CadTexts["ShimWedge.Contact.Areas"], CadTexts.Format("ShimWedge.Contact.AreasValue", SwArea(m.Areas?.TopNominal ?? m.L * m.W), SwArea(ct.Overlap), SwArea(ct.Geometric), SwArea(ct.GeometricProjection)), "Design.ShimWedge.Contact.Areas"));
                // The last value is the foot projection beyond the overlap, clamped at zero: 120
                // minus 150 shows 0, not -30.
                lines.Add(new DeskPlateLine(CadTexts["ShimWedge.Contact.Under"], CadTexts.Format(ct.OnlyGroove ? "ShimWedge.Contact.UnderGroove" : "ShimWedge.Contact.UnderValue", SwArea(ct.Under), SwArea(ct.GrooveArea), SwArea(Math.Max(0, ct.FootProjection - ct.Overlap))), "Design.ShimWedge.Contact.Under"));
            }
            else if (m.Center is ShimWedgeCenter ct0)
                lines.Add(new DeskPlateLine(CadTexts["ShimWedge.Contact.Center"],
                    !ct0.InPad ? CadTexts["ShimWedge.Contact.CenterOut"]
                    : ct0.Touch ? CadTexts.Format("ShimWedge.Contact.CenterTouch", SwMm4(Math.Abs(ct0.Diff)), ShimWedgeArgumentText(ShimWedgeParameterResolver.Phrase("surf." + (ct0.Kind == "groove" || ct0.Kind == "edge" ? ct0.Kind : "top"))))
                    : ct0.Near ? CadTexts.Format("ShimWedge.Contact.CenterNear", SwMm4(Math.Abs(ct0.Diff)), ShimWedgeArgumentText(ShimWedgeParameterResolver.Phrase("surf." + (ct0.Kind == "groove" || ct0.Kind == "edge" ? ct0.Kind : "top"))))
                    : ct0.Interfering ? CadTexts.Format("ShimWedge.Contact.CenterInterf", SwMm4(Math.Abs(ct0.Diff)), ShimWedgeArgumentText(ShimWedgeParameterResolver.Phrase("surf." + (ct0.Kind == "groove" || ct0.Kind == "edge" ? ct0.Kind : "top"))))
                    : CadTexts.Format("ShimWedge.Contact.CenterAbove", SwMm4(Math.Abs(ct0.Diff)), ShimWedgeArgumentText(ShimWedgeParameterResolver.Phrase("surf." + (ct0.Kind == "groove" || ct0.Kind == "edge" ? ct0.Kind : "top")))),
                    "Design.ShimWedge.Contact.Center"));
            // A "face" ground shows its area, with a null area shown as 0. With ground use off the
            // text is BottomOff. Otherwise the state "unsup" gives BottomUnsup and any other state
            // gives BottomUnknown.
            lines.Add(new DeskPlateLine(CadTexts["ShimWedge.Contact.Bottom"],
                m.Ground.State == "face" ? CadTexts.Format("ShimWedge.Contact.BottomFace", SwArea(m.Ground.Area ?? 0)) : CadTexts[m.Ground.Use ? m.Ground.State == "unsup" ? "ShimWedge.Contact.BottomUnsup" : "ShimWedge.Contact.BottomUnknown" : "ShimWedge.Contact.BottomOff"], "Design.ShimWedge.Contact.Bottom"));
            // The target counts as met within 0.01. For a target of 50, a geometric contact of
            // 49.995 is met. A null contact always reads as short.
            lines.Add(new DeskPlateLine(CadTexts["ShimWedge.Contact.Target"],
                m.Foot.Area is double target ? CadTexts.Format("ShimWedge.Contact.TargetValue", SwArea(target), m.Contact != null && m.Contact.Geometric >= target - 0.01 ? CadTexts["ShimWedge.Contact.TargetMet"] : CadTexts["ShimWedge.Contact.TargetShort"]) : CadTexts["ShimWedge.Contact.TargetNone"],
                "Design.ShimWedge.Contact.Target"));
            cont.Lines = lines;
            // The helper returns the figure and sets the accent geometry through the out
            // parameter.
            cont.Figure = ShimWedgeTopFigure(m, out Avalonia.Media.Geometry? fa);
            cont.FigureAccent = fa;
            cont.FigureCaption = CadTexts["ShimWedge.Contact.FigureCaption"];
            // Only the first two issues whose code is in the height or contact code sets become
            // danger notices, in the order m.Issues lists them.
            foreach (TemplateValidationIssue i in m.Issues.Where(i => ShimWedgeParameterResolver.HeightCodes.Contains(i.Code) || ShimWedgeParameterResolver.ContactCodes.Contains(i.Code)).Take(2))
                contNotices.Add(new DeskPlateNotice(PpNoticeKind.Danger, ShimWedgeIssueText(i.Code, i.Message), "Design.ShimWedge.Contact.Issue." + i.Code));
        }
        // The source notice goes after the contact notices, so it is listed last.
        cont.Notices = [.. contNotices, .. notes];
        vm.SetBlock("contact-readout", cont);
        DeskPlateBlockViewModel pos = ShwBlock("pos-readout");
        ShwClear(pos);
        pos.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["ShimWedge.Pos.Rule"], "Design.ShimWedge.Pos.Rule")];
        vm.SetBlock("pos-readout", pos);
        DeskPlateBlockViewModel gnd = ShwBlock("ground-readout");
        ShwClear(gnd);
        gnd.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["ShimWedge.Ground.Rule"], "Design.ShimWedge.Ground.Rule")];
        vm.SetBlock("ground-readout", gnd);
        DeskPlateBlockViewModel path = ShwBlock("path-readout");
        ShwClear(path);
        var pathNotices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["ShimWedge.Path.Rule"], "Design.ShimWedge.Path.Rule"),
        };
        // Path content needs both geometry and a non-null Path.
        if (source?.HasGeometry == true && source.Path is ShimWedgePath pp)
        {
            ShimWedgeModel m = source;
            // Series entries are counted by their second tuple element; labels other than "ok",
            // "maybe" and "hit" appear in none of the three counts.
            int ok = pp.Series.Count(s => s.Item2 == "ok"), maybe = pp.Series.Count(s => s.Item2 == "maybe"), hit = pp.Series.Count(s => s.Item2 == "hit");
            var lines = new List<DeskPlateLine> {
            new(CadTexts["ShimWedge.Path.Order"], CadTexts[m.PathPlan?.Lifted == true ? "ShimWedge.Path.OrderLifted" : "ShimWedge.Path.OrderValue"], "Design.ShimWedge.Path.Order"),
            new(CadTexts["ShimWedge.Path.Samples"], CadTexts.Format("ShimWedge.Path.SamplesValue", pp.SampleCount, pp.Breaks.Count, ok, maybe, hit), "Design.ShimWedge.Path.Samples")
        };
            // Only the first hit and the first maybe are shown, with progress rounded to two
            // places.
            if (pp.Hits.FirstOrDefault() is ShimWedgePathHit h) lines.Add(new DeskPlateLine(CadTexts["ShimWedge.Path.Hit"], CadTexts.Format("ShimWedge.Path.HitValue", ShimWedgeParameterResolver.R(h.Progress, 2), ShimWedgeArgumentText(h.Phase), ShimWedgeArgumentText(h.Message), ShimWedgeArgumentText(h.Part)), "Design.ShimWedge.Path.Hit"));
            if (pp.Maybes.FirstOrDefault() is ShimWedgePathMaybe mm) lines.Add(new DeskPlateLine(CadTexts["ShimWedge.Path.Maybe"], CadTexts.Format("ShimWedge.Path.MaybeValue", ShimWedgeParameterResolver.R(mm.Progress, 2), ShimWedgeArgumentText(mm.Phase), ShimWedgeArgumentText(mm.Message)), "Design.ShimWedge.Path.Maybe"));
            // Unknown entries are joined with the shared name separator text and shown only when
            // at least one exists.
            if (pp.Unknown.Count > 0) lines.Add(new DeskPlateLine(CadTexts["ShimWedge.Path.Unknown"], string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], pp.Unknown.Select(ShimWedgeArgumentText)), "Design.ShimWedge.Path.Unknown"));
            path.Lines = lines;
            // One ghost action is made for each entry of PathActions. Its progress is rounded to
            // an int once, for example 37.6 becomes 38, and that value is both shown in the label
            // and captured by the command passed to SetShimWedgeProgress.
            path.Actions = [.. ShimWedgeParameterResolver.PathActions.Select(a => (a, progress: (int)Math.Round(ShimWedgeParameterResolver.ActionProgress(m, a)))).Select(a => new DeskPlateAction(CadTexts.Format("ShimWedge.Action.Label", ShimWedgeActionName(a.a), a.progress), new RelayCommand(() => SetShimWedgeProgress(a.progress)), "Design.ShimWedge.Action." + a.a, "ghost", ""))];
            path.Figure = ShimWedgePathFigure(pp, out Avalonia.Media.Geometry? pfa);
            path.FigureAccent = pfa;
            path.FigureCaption = CadTexts["ShimWedge.Path.FigureCaption"];
        }
        path.Notices = [.. pathNotices, .. notes];
        vm.SetBlock("path-readout", path);
        DeskPlateBlockViewModel pose = ShwBlock("pose-readout");
        ShwClear(pose);
        // The pose lines need a "body" output; a null shown instance also leaves the block with
        // just its rule notice.
        CadPartSetTemplateOutput? body = shown?.Output("body");
        // Body comes from shown?.Output, so a non-null body means shown is non-null here.
        if (body != null)
            pose.Lines = new[] { new DeskPlateLine(CadTexts["ShimWedge.Pose.Current"], ShimWedgePoseText(shown!, body), "Design.ShimWedge.Pose.Current"), new DeskPlateLine(CadTexts["ShimWedge.Status.Print"], ShimWedgeDeviceText(shown!), "Design.ShimWedge.Pose.Device") };
        pose.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["ShimWedge.Pose.Rule"], "Design.ShimWedge.Pose.Rule")];
        vm.SetBlock("pose-readout", pose);
    }
    /// <summary>
    /// Any action other than align, mid or seated uses the "out" text key.
    /// </summary>
    private static string ShimWedgeActionName(string action) => UiTexts["ShimWedge.Action." + (action == "align" || action == "mid" || action == "seated" ? action : "out")];
    /// <summary>
    /// Section ids other than cross and groove use the "long" text key.
    /// </summary>
    private string ShimWedgeSectionName(ShimWedgeSectionPlane plane) => CadTexts["ShimWedge.Section." + (plane.Id == "cross" || plane.Id == "groove" ? plane.Id : "long")];
}
