/*
 * Rebuilds the device stand editor's side-panel blocks from the current parameter values. Each
 * block is fetched by key with StandBlock, given label lines, notices and sometimes a figure with
 * accent and caption, and then passed back with vm.SetBlock under the same key. The first method
 * covers usage, device, angle, fit, screen and camera blocks. The second covers structure, sizing,
 * base, support, strut, joint, pad and summary blocks. Geometry-derived numbers come from source,
 * while usage, orientation, structure and the summary's expected envelope come from model. The
 * optional shown instance supplies measurements, outputs and parameters of the displayed result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Fills six blocks in a fixed order: usage-note, device-figure, angle-figure, fit-note,
    /// screen-note and cam-note. The key passed to StandBlock must equal the key passed to
    /// SetBlock. From shown, only its Measurements dictionary is read here.
    /// </summary>
    private void RefreshDeviceStandDeviceBlocks(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        DeviceStandModel model, DeviceStandModel source,
        CadPartSetTemplateInstance? shown)
    {
        // The use-size line depends on source.Pose, so when Pose is null the usage block shows
        // only notices. The value pairs Pose.X with Pose.S and adds thickness Pose.T.
        var place = StandBlock("usage-note");
        place.Lines = source.Pose is null
            ? Array.Empty<DeskPlateLine>()
            : new[]
              {
                  new DeskPlateLine(CadTexts["DeviceStand.Panel.UseSize"],
                      CadTexts.Format("DeviceStand.Panel.UseSizeValue",
                          DsT2(source.Pose.X, source.Pose.S), DsMm(source.Pose.T)),
                      "Design.DeviceStand.Derived.UseSize")
              };
        // The usage notice is always first, and its text key is built by appending model.Usage, so
        // every usage value needs a matching text entry. Landscape and tablet notices can only
        // follow it, keeping the order usage, landscape, tablet.
        var placeNotices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["DeviceStand.Panel.Usage." + model.Usage],
                "Design.DeviceStand.Usage.Rule")
        };
        if (model.Orient == "landscape")
        {
            placeNotices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["DeviceStand.Panel.LandscapeRule"], "Design.DeviceStand.Usage.Landscape"));
        }
        // TabletWithin is a nullable bool. Null adds no notice, true adds an Info notice with the
        // TabletWithin text, and false adds a Warning with the TabletBeyond text.
        if (model.TabletWithin is { } within)
        {
            placeNotices.Add(new DeskPlateNotice(
                within ? PpNoticeKind.Info : PpNoticeKind.Warning,
                CadTexts[within ? "DeviceStand.Panel.TabletWithin" : "DeviceStand.Panel.TabletBeyond"],
                "Design.DeviceStand.Usage.Tablet"));
        }
        place.Notices = placeNotices;
        vm.SetBlock("usage-note", place);

        var device = StandBlock("device-figure");
        // The device line and figure both need a pose. The measure figure also returns its accent
        // through an out parameter, which is stored next to it.
        if (source.Pose is not null)
        {
            device.Lines = new[]
            {
                new DeskPlateLine(CadTexts["DeviceStand.Panel.UseSize"],
                    CadTexts.Format("DeviceStand.Panel.UseSizeValue",
                        DsT2(source.Pose.X, source.Pose.S), DsMm(source.Pose.T)),
                    "Design.DeviceStand.Device.UseSize")
            };
            device.Figure = DeviceStandMeasureFigure(source, values, out var deviceAccent);
            device.FigureAccent = deviceAccent;
            device.FigureCaption = CadTexts["DeviceStand.Panel.DeviceFigure.Caption"];
        }
        else
        {
            // Without a pose, lines, figure, accent and caption are each set to empty values
            // explicitly, so nothing assigned to this block earlier carries over.
            device.Lines = Array.Empty<DeskPlateLine>();
            device.Figure = null;
            device.FigureAccent = null;
            device.FigureCaption = "";
        }
        // The device rule notice is assigned after the branch, so it appears whether or not a pose
        // exists.
        device.Notices = new[]
        {
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["DeviceStand.Panel.DeviceRule"],
                "Design.DeviceStand.Device.Rule")
        };
        vm.SetBlock("device-figure", device);

        var angle = StandBlock("angle-figure");
        // The angle line shows parameter ang and its complement 90 − ang, both to two decimals.
        // For example, ang 65 gives 65 and 25. The resolver is read twice, once for each number.
        angle.Lines = new[]
        {
            new DeskPlateLine(CadTexts["DeviceStand.Panel.Angle"],
                CadTexts.Format("DeviceStand.Panel.AngleValue",
                    DsNumber(DeviceStandParameterResolver.N(values, "ang"), 2),
                    DsNumber(90d - DeviceStandParameterResolver.N(values, "ang"), 2)),
                "Design.DeviceStand.Angle.Value")
        };
        angle.Notices = new[]
        {
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["DeviceStand.Panel.AngleRule"],
                "Design.DeviceStand.Angle.Rule")
        };
        // The angle figure depends on HasGeometry rather than on Pose. The side figure is drawn
        // with the flag false here, while the support block further down draws it with true.
        if (source.HasGeometry)
        {
            angle.Figure = DeviceStandSideFigure(source, false, out var angleAccent);
            angle.FigureAccent = angleAccent;
            angle.FigureCaption = CadTexts["DeviceStand.Panel.AngleFigure.Caption"];
        }
        else
        {
            angle.Figure = null;
            angle.FigureAccent = null;
            angle.FigureCaption = "";
        }
        vm.SetBlock("angle-figure", angle);

        var fit = StandBlock("fit-note");
        // Measurements is null whenever shown is null, and the measured line then falls back to a
        // dash.
        var measurements = shown?.Measurements;
        // The clearance line combines source.G, the device thickness and the gap with half of it.
        // The thickness is Pose.T, or parameter dT when Pose is null. For example, gap 1.0 prints
        // 1.0 and 0.5. The measured line reads key g.measured, and the contacts line shows back
        // length, total ledge and the ledge and lip contact counts.
        fit.Lines = new[]
        {
            new DeskPlateLine(CadTexts["DeviceStand.Panel.Clearance"],
                CadTexts.Format("DeviceStand.Panel.ClearanceRule",
                    DsMm(source.G), DsMm(source.Pose?.T
                        ?? DeviceStandParameterResolver.N(values, "dT")),
                    DsMm(DeviceStandParameterResolver.N(values, "gap")),
                    DsMm(DeviceStandParameterResolver.N(values, "gap") / 2)),
                "Design.DeviceStand.Fit.Clearance"),
            new DeskPlateLine(CadTexts["DeviceStand.Panel.Measured"],
                measurements != null && measurements.TryGetValue("g.measured", out var mg)
                    ? CadTexts.Format("DeviceStand.Panel.MeasuredValue", DsMm(mg))
                    : "—",
                "Design.DeviceStand.Fit.Measured"),
            new DeskPlateLine(CadTexts["DeviceStand.Panel.Contacts"],
                CadTexts.Format("DeviceStand.Panel.ContactsValue",
                    DsMm(source.BackLength), DsMm(source.LedgeTotal),
                    source.LedgeContacts.Count, source.LipContacts.Count),
                "Design.DeviceStand.Fit.Contacts")
        };
        // The fit block never has a figure; only its lines and one fixed notice are set.
        fit.Notices = new[]
        {
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["DeviceStand.Panel.ClearanceNote"],
                "Design.DeviceStand.Fit.Rule")
        };
        vm.SetBlock("fit-note", fit);

        var openings = StandBlock("screen-note");
        var openingLines = new List<DeskPlateLine>();
        // Screen lines exist only when scr.on is set. ScreenCombo combines device width dW and
        // height dH with scr.b, scr.t and scr.s into the opening width and height shown in mm.
        if (DeviceStandParameterResolver.B(values, "scr.on"))
        {
            var (screenWidth, screenHeight) = DeviceStandFrames.ScreenCombo(
                DeviceStandParameterResolver.N(values, "dW"),
                DeviceStandParameterResolver.N(values, "dH"),
                DeviceStandParameterResolver.N(values, "scr.b"),
                DeviceStandParameterResolver.N(values, "scr.t"),
                DeviceStandParameterResolver.N(values, "scr.s"));
            openingLines.Add(new DeskPlateLine(CadTexts["DeviceStand.Panel.Screen"],
                DsT2(screenWidth, screenHeight) + " mm",
                "Design.DeviceStand.Screen.Size"));
            // The screen-bottom line also needs source.Screen. It prints the hole's S0 next to
            // parameter hl.
            if (source.Screen is { } screenHole)
            {
                openingLines.Add(new DeskPlateLine(CadTexts["DeviceStand.Panel.ScreenBottom"],
                    CadTexts.Format("DeviceStand.Panel.ScreenBottomValue",
                        DsMm(screenHole.S0), DsMm(DeviceStandParameterResolver.N(values, "hl"))),
                    "Design.DeviceStand.Screen.Bottom"));
            }
        }
        openings.Lines = openingLines;
        // The screen notice is added even when scr.on is off. Its severity is Danger only for
        // ScreenCheck "cover" and Info otherwise, and its text key is built by appending
        // ScreenCheck.
        openings.Notices = new[]
        {
            new DeskPlateNotice(source.ScreenCheck == "cover" ? PpNoticeKind.Danger : PpNoticeKind.Info,
                CadTexts["DeviceStand.Panel.ScreenCheck." + source.ScreenCheck],
                "Design.DeviceStand.Screen.State")
        };
        vm.SetBlock("screen-note", openings);

        var cam = StandBlock("cam-note");
        // camOn is read once and used twice. Lines need both camOn and a source.Cam hole, while
        // the notice depends on camOn alone. So with camOn true but no hole, the block shows the
        // rule notice and no lines.
        var camOn = DeviceStandParameterResolver.B(values, "cam.on");
        cam.Lines = camOn && source.Cam is { } camHole
            ? new[]
              {
                  new DeskPlateLine(CadTexts["DeviceStand.Panel.Cam"],
                      CadTexts.Format("DeviceStand.Panel.CamValue",
                          DsMm(camHole.Rect.X0), DsMm(camHole.Rect.X1),
                          DsMm(camHole.Rect.S0), DsMm(camHole.Rect.S1), DsMm(camHole.P)),
                      "Design.DeviceStand.Cam.Use")
              }
            : Array.Empty<DeskPlateLine>();
        cam.Notices = new[]
        {
            new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts[camOn ? "DeviceStand.Panel.CamRule" : "DeviceStand.Panel.CamUnchecked"],
                "Design.DeviceStand.Cam.State")
        };
        vm.SetBlock("cam-note", cam);
    }

    /// <summary>
    /// Fills the stand-side blocks. model.Structure decides which blocks carry content: S03 turns
    /// the strut block into a dormant note and is the only structure that can show the joint
    /// figure.
    /// </summary>
    private void RefreshDeviceStandStandBlocks(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values, DeviceStandModel model,
        DeviceStandModel source, CadPartSetTemplateInstance? shown)
    {
        // This one separator joins every list of roles or field labels in this method.
        var separator = CadTexts["StorageLabel.Rules.NameSeparator"];
        // schemeRoles is the ordered list of member roles expected for the selected structure.
        // StructRole wraps the role-name helper so it can be passed as a method group to Select.
        var schemeRoles = DeviceStandTemplateDefinition.Members(model.Structure);
        static string StructRole(string role) => DeviceStandRoleName(role);
        var scheme = StandBlock("struct-note");
        // The structure notice joins a formatted summary (structure name, role count, role names)
        // with a structure-specific text whose key ends in model.Structure.
        var schemeNotices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info,
                CadTexts.Format("DeviceStand.Panel.StructValue",
                    DeviceStandStructureName(model.Structure), schemeRoles.Count,
                    string.Join(separator, schemeRoles.Select(StructRole)))
                    + CadTexts["DeviceStand.Panel.Struct." + model.Structure],
                "Design.DeviceStand.Struct.Rule")
        };
        // SequenceEqual also compares order and count. With expected roles [a, b] and outputs [b,
        // a], the check fails, so the pending warning appears with both the extra list and the
        // missing list printed as Template.None.
        if (shown is not null
            && !shown.Outputs.Select(o => o.Role).SequenceEqual(schemeRoles))
        {
            // Extra roles are output roles absent from the scheme, and a repeated unexpected role
            // is listed once per output. Missing roles are scheme roles that no output carries.
            var extraRoles = shown.Outputs.Select(o => o.Role)
                .Where(role => !schemeRoles.Contains(role)).ToArray();
            var missing = schemeRoles.Where(role =>
                !shown.Outputs.Any(o => o.Role == role))
                .ToArray();
            schemeNotices.Add(new DeskPlateNotice(PpNoticeKind.Warning,
                CadTexts.Format("DeviceStand.Panel.StructPending",
                    extraRoles.Length > 0 ? string.Join(separator,
                        extraRoles.Select(StructRole)) : CadTexts["Template.None"],
                    missing.Length > 0 ? string.Join(separator, missing.Select(StructRole))
                        : CadTexts["Template.None"]),
                "Design.DeviceStand.Struct.Pending"));
        }
        scheme.Notices = schemeNotices;
        scheme.Lines = Array.Empty<DeskPlateLine>();
        vm.SetBlock("struct-note", scheme);

        var sizing = StandBlock("sizing-note");
        // A sizing key is listed as manual when shown has no value or a null value for it. When
        // shown itself is null, every key in SizingKeys is listed.
        var sizingFields = DeviceStandTemplateDefinition.SizingKeys
            .Where(key => shown?.Parameters.GetValueOrDefault(key) is null).ToArray();
        // The rule notice, chosen by the sizing enum, always comes first. The spread adds the
        // manual notice only when at least one field was found.
        sizing.Notices =
        [
            new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["DeviceStand.Panel.Sizing." + DeviceStandParameterResolver.E(values, "sizing")],
                "Design.DeviceStand.Sizing.Rule"),
            .. sizingFields.Length > 0
                ? new[] { new DeskPlateNotice(PpNoticeKind.Info,
                    CadTexts.Format("DeviceStand.Panel.SizingManual",
                        string.Join(separator, sizingFields.Select(DeviceStandFieldLabel))),
                    "Design.DeviceStand.Sizing.Manual") }
                : Array.Empty<DeskPlateNotice>()
        ];
        vm.SetBlock("sizing-note", sizing);

        var baseBlock = StandBlock("base-derived");
        // Base lines need geometry. The depth line shows DepthAuto beside the actual Depth and the
        // DbMode choice name, and the footprint pairs TotalWidth with Depth in mm.
        baseBlock.Lines = !source.HasGeometry
            ? Array.Empty<DeskPlateLine>()
            : new[]
              {
                  new DeskPlateLine(CadTexts["DeviceStand.Panel.DepthAuto"],
                      CadTexts.Format("DeviceStand.Panel.DepthValue",
                          DsMm(source.DepthAuto), DsMm(source.Depth),
                          DeviceStandChoiceName("DbMode",
                              DeviceStandParameterResolver.E(values, "DbMode"))),
                      "Design.DeviceStand.Derived.Depth"),
                  new DeskPlateLine(CadTexts["DeviceStand.Panel.Footprint"],
                      DsT2(source.TotalWidth, source.Depth) + " mm",
                      "Design.DeviceStand.Derived.Footprint")
              };
        // The depth rule notice is set regardless of geometry.
        baseBlock.Notices = new[]
        {
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["DeviceStand.Panel.DepthRule"],
                "Design.DeviceStand.Derived.DepthRule")
        };
        vm.SetBlock("base-derived", baseBlock);

        var support = StandBlock("support-figure");
        // The support lines show device bottom against ZMin and Lift, then the required lift with
        // the liftMode choice name. They exist only with geometry.
        support.Lines = !source.HasGeometry
            ? Array.Empty<DeskPlateLine>()
            : new[]
              {
                  new DeskPlateLine(CadTexts["DeviceStand.Panel.DeviceBottom"],
                      CadTexts.Format("DeviceStand.Panel.DeviceBottomValue",
                          DsMm(source.DeviceBottom), DsMm(source.ZMin), DsMm(source.Lift)),
                      "Design.DeviceStand.Derived.DeviceBottom"),
                  new DeskPlateLine(CadTexts["DeviceStand.Panel.LiftRequired"],
                      CadTexts.Format("DeviceStand.Panel.LiftValue",
                          DsMm(source.LiftRequired),
                          DeviceStandChoiceName("liftMode",
                              DeviceStandParameterResolver.E(values, "liftMode"))),
                      "Design.DeviceStand.Derived.Lift")
              };
        // The same side figure as the angle block is drawn here with the flag true, and the
        // caption is the side-figure caption.
        if (source.HasGeometry)
        {
            support.Figure = DeviceStandSideFigure(source, true, out var liftAccent);
            support.FigureAccent = liftAccent;
            support.FigureCaption = CadTexts["DeviceStand.Panel.SideFigure.Caption"];
        }
        else
        {
            support.Figure = null;
            support.FigureAccent = null;
            support.FigureCaption = "";
        }
        support.Notices = new[]
        {
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["DeviceStand.Panel.LiftRule"],
                "Design.DeviceStand.Derived.LiftRule")
        };
        vm.SetBlock("support-figure", support);

        // For S03 the strut block is replaced by a single dormant note built by StandNote, so none
        // of the strut lines below are produced.
        if (model.Structure == "S03")
        {
            vm.SetBlock("strut-note", StandNote("strut-note",
                PpNoticeKind.Info, CadTexts["DeviceStand.Panel.StrutDormant"]));
        }
        else
        {
            var strut = StandBlock("strut-note");
            // The strut angle is shown to one decimal beside a 30-degree reference formatted by
            // the resolver's F. It appears only when source.Strut exists.
            strut.Lines = source.Strut is null
                ? Array.Empty<DeskPlateLine>()
                : new[]
                  {
                      new DeskPlateLine(CadTexts["DeviceStand.Panel.StrutAngle"],
                          CadTexts.Format("DeviceStand.Panel.StrutAngleValue",
                              DsNumber(source.Strut.AngleDeg, 1),
                              DeviceStandParameterResolver.F(30d)),
                          "Design.DeviceStand.Strut.Angle")
                  };
            // S02 gets the beam rule text, and every other non-S03 structure gets the strut rule.
            strut.Notices = new[]
            {
                new DeskPlateNotice(PpNoticeKind.Info,
                    CadTexts[model.Structure == "S02"
                        ? "DeviceStand.Panel.BeamRule" : "DeviceStand.Panel.StrutRule"],
                    "Design.DeviceStand.Strut.Rule")
            };
            vm.SetBlock("strut-note", strut);
        }

        // The joint block needs both a non-null joint and structure S03. S03 without a joint, and
        // every other structure, get the dormant joint note instead.
        var joint = source.Joint;
        if (joint is not null && model.Structure == "S03")
        {
            var jointBlock = StandBlock("joint-figure");
            // The tilt and the worst insert-path value use three decimals, and the path line is
            // checked against an F(0.01) reference. The fingerprint line shows its first eight
            // characters, so a 12-character value is cut to 8, while anything shorter than 8
            // becomes a dash.
            jointBlock.Lines = new[]
            {
                new DeskPlateLine(CadTexts["DeviceStand.Panel.SlotNormal"],
                    CadTexts.Format("DeviceStand.Panel.SlotNormalValue",
                        DsMm(joint.SlotNormal), DsMm(joint.Tp), DsMm(joint.Dj)),
                    "Design.DeviceStand.Joint.Normal"),
                new DeskPlateLine(CadTexts["DeviceStand.Panel.SlotSize"],
                    CadTexts.Format("DeviceStand.Panel.SlotSizeValue",
                        DsMm(joint.SlotWidth), DsMm(joint.SlotDepth)),
                    "Design.DeviceStand.Joint.Slot"),
                new DeskPlateLine(CadTexts["DeviceStand.Panel.SlotTilt"],
                    CadTexts.Format("DeviceStand.Panel.SlotTiltValue",
                        DsNumber(joint.DAlphaDeg, 3), DsMm(joint.FrontGap)),
                    "Design.DeviceStand.Joint.Tilt"),
                new DeskPlateLine(CadTexts["DeviceStand.Panel.InsertPath"],
                    CadTexts.Format(
                        joint.PathOk ? "DeviceStand.Panel.InsertPathOk" : "DeviceStand.Panel.InsertPathHit",
                        CadTexts[InsertModeKey("descend")], CadTexts[InsertModeKey("seat")],
                        CadTexts[InsertModeKey("lean")],
                        DsNumber(joint.PathWorst, 3),
                        DeviceStandParameterResolver.F(0.01)),
                    "Design.DeviceStand.Joint.Path"),
                new DeskPlateLine(CadTexts["DeviceStand.Panel.Lean"],
                    CadTexts[joint.LeanBack ? "DeviceStand.Panel.LeanOk" : "DeviceStand.Panel.LeanFront"],
                    "Design.DeviceStand.Joint.Lean"),
                new DeskPlateLine(CadTexts["DeviceStand.Panel.FitFingerprint"],
                    joint.FitFingerprint.Length >= 8 ? joint.FitFingerprint[..8] : "—",
                    "Design.DeviceStand.Joint.Fingerprint")
            };
            jointBlock.Notices = new[]
            {
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts["DeviceStand.Panel.JointRule"],
                    "Design.DeviceStand.Joint.Rule")
            };
            jointBlock.Figure = DeviceStandJointFigure(source, out var jointAccent);
            jointBlock.FigureAccent = jointAccent;
            jointBlock.FigureCaption = CadTexts["DeviceStand.Panel.JointFigure.Caption"];
            vm.SetBlock("joint-figure", jointBlock);
        }
        else
        {
            vm.SetBlock("joint-figure", StandNote("joint-figure",
                PpNoticeKind.Info, CadTexts["DeviceStand.Panel.JointDormant"]));
        }

        var padBlock = StandBlock("pad-figure");
        // Pad is deconstructed into seven values, and the last one is discarded here.
        var (padOn, isolateOn, padProud, padSize, padAbove, padHole, _) = source.Pad;
        // Pad lines and figure need the pad option on and at least one pocket. Otherwise, all four
        // display fields are emptied.
        if (padOn && source.Pockets.Count > 0)
        {
            // The minimum wall is taken only over pockets that have a host. DefaultIfEmpty(0)
            // makes Min return 0 when no pocket has one, instead of throwing on an empty sequence.
            var minimumWall = source.Pockets
                .Where(pocket => pocket.Host != null)
                .Select(pocket => pocket.Wall)
                .DefaultIfEmpty(0).Min();
            // The wall line compares the minimum wall with tb − padAbove against a 1 mm reference.
            // The pad-use key is Exposed when isolation is on and padProud > 0, Flush when
            // isolation is on otherwise, and Off without isolation. padProud is clamped at zero
            // for display, so −0.4 prints as 0.
            padBlock.Lines = new[]
            {
                new DeskPlateLine(CadTexts["DeviceStand.Panel.Pockets"],
                    CadTexts.Format("DeviceStand.Panel.PocketsValue",
                        source.Pockets.Count, DsMm(padSize), DsMm(padAbove)),
                    "Design.DeviceStand.Pad.Count"),
                new DeskPlateLine(CadTexts["DeviceStand.Panel.PocketWall"],
                    CadTexts.Format("DeviceStand.Panel.PocketWallValue",
                        DsMm(minimumWall),
                        DsMm(DeviceStandParameterResolver.N(values, "tb") - padAbove),
                        DeviceStandParameterResolver.F(1d)),
                    "Design.DeviceStand.Pad.Wall"),
                new DeskPlateLine(CadTexts["DeviceStand.Panel.PadUse"],
                    CadTexts.Format(isolateOn
                        ? (padProud > 0 ? "DeviceStand.Panel.PadUseExposed"
                            : "DeviceStand.Panel.PadUseFlush")
                        : "DeviceStand.Panel.PadUseOff", DsMm(padHole), DsMm(Math.Max(0, padProud))),
                    "Design.DeviceStand.Pad.Use")
            };
            padBlock.Figure = DeviceStandPadFigure(source, out var padAccent);
            padBlock.FigureAccent = padAccent;
            padBlock.FigureCaption = CadTexts["DeviceStand.Panel.PadFigure.Caption"];
        }
        else
        {
            padBlock.Lines = Array.Empty<DeskPlateLine>();
            padBlock.Figure = null;
            padBlock.FigureAccent = null;
            padBlock.FigureCaption = "";
        }
        // The pad notice depends on padOn alone, so with padOn but no pockets the rule text shows
        // with an empty block.
        padBlock.Notices = new[]
        {
            new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts[padOn ? "DeviceStand.Panel.PadRule" : "DeviceStand.Panel.PadOff"],
                "Design.DeviceStand.Pad.Rule")
        };
        vm.SetBlock("pad-figure", padBlock);

        var summary = StandBlock("summary");
        // Summary lines come only from the shown instance; without one the block holds just its
        // notices.
        summary.Lines = shown is null ? Array.Empty<DeskPlateLine>() : DeviceStandSummaryLines(shown);
        var summaryNotices = new List<DeskPlateNotice>();
        // The expected-result notice appears only when a shown result exists and its inputs differ
        // from the current values. A valid model gives an Info pending text, and an invalid one a
        // Warning conflict. The expected envelope and the result version are appended only when
        // the model is valid and has geometry. These texts use the PenHolder key set.
        if (shown is not null && !DeviceStandSameInput(values, shown))
        {
            summaryNotices.Add(new DeskPlateNotice(
                model.IsValid ? PpNoticeKind.Info : PpNoticeKind.Warning,
                CadTexts[model.IsValid ? "PenHolder.Panel.Expected.Pending" : "PenHolder.Panel.Expected.Conflict"]
                    + (model.HasGeometry && model.IsValid
                        ? CadTexts.Format("PenHolder.Panel.Expected.Value",
                            DsT3(model.Envelope.Width, model.Envelope.Depth, model.Envelope.Height),
                            shown.ResultVersion)
                        : ""),
                "Design.DeviceStand.Summary.Expected"));
        }
        // The default rule with its 90-degree reference and the reference note are always appended
        // last, after any expected-result notice.
        summaryNotices.Add(new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts.Format("PenHolder.Panel.DefaultRule", DeviceStandParameterResolver.F(90d)),
            "Design.DeviceStand.Summary.DefaultRule"));
        summaryNotices.Add(new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts["DeviceStand.Panel.ReferenceNote"], "Design.DeviceStand.Summary.Reference"));
        summary.Notices = summaryNotices;
        vm.SetBlock("summary", summary);
    }
}
