/*
 * Builds the desk tray template's settings panel as named blocks on a TemplateSettingsViewModel:
 * layout notes, an interactive zone map, the selected region, the rim section figure, the notch
 * note, decoration targets, floor and front elevation notes, pattern pickers and font resources.
 * RefreshDeskTrayZoneBlocks reads geometry from the live DeskTrayModel, and falls back to the
 * parameters of the shown instance when the model has no zones. RefreshDeskTrayDecoBlocks works
 * mostly from the raw parameter values. Pattern tool view models are cached per face and tied to
 * the panel they were built for; they are dropped when a different panel asks for them.
 * RefreshDeskTrayPatternOptions rebuilds a field's graphic choices through those cached tools, so
 * filter changes and favorite updates both run it again.
 */
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PriraFen.Modeling;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.HostContracts;
using TorviNia.Importing;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Cached pattern tools for the floor face. Built lazily by DeskTrayPatternTools and cleared
    /// whenever the owning panel changes.
    /// </summary>
    private DoorSignPatternToolsViewModel? _trayFloorPatternTools;
    /// <summary>
    /// Cached pattern tools for the front face, with the same lifetime as the floor cache.
    /// </summary>
    private DoorSignPatternToolsViewModel? _trayFrontPatternTools;
    /// <summary>
    /// Panel that the two cached pattern tool sets belong to. DeskTrayPatternTools compares it by
    /// reference to decide whether the caches are still valid, and RefreshDeskTrayFavoritePatterns
    /// also checks it.
    /// </summary>
    private TemplateSettingsViewModel? _trayPatternToolsPanel;
        /// <summary>
        /// Fills the layout, parameter, zone map, region, section and notch blocks. A block whose
        /// content does not apply is set to null rather than left stale. The shared zone map and
        /// the selected region id (_trayRegion) carry over between calls.
        /// </summary>
        private void RefreshDeskTrayZoneBlocks(
            TemplateSettingsViewModel vm,
            IReadOnlyDictionary<string, TemplateParameterValue> values,
            DeskTrayModel model,
            CadPartSetTemplateInstance? shown)
        {
            // The layout note joins the current layout's text with the names of every layout
            // allowed for the model's shape, separated by the localized name separator.
            var layout = model.LayoutId;
            var allowed = DeskTrayTemplateDefinition.LayoutsFor(model.Shape);
            vm.SetBlock("layout-note", TrayNote(
                "layout-note",
                PpNoticeKind.Info,
                CadTexts["DeskTray.Panel.Choice.layout." + layout] + CadTexts.Format(
                    "DeskTray.Panel.Layout.Allowed",
                    DeskTrayShapeName(model.Shape),
                    string.Join(CadTexts["StorageLabel.Rules.NameSeparator"],
                        allowed.Select(DeskTrayLayoutName)))));

            // When the live model has no zones, the blocks below use the zones evaluated from the
            // shown instance's parameters. If nothing is shown as well, source is null and every
            // geometry-dependent block is skipped or emptied.
            var evaluated = shown is null ? null : DeskTrayParameterResolver.Evaluate(shown.Parameters);
            var source = model.Zones.Count > 0 ? model : evaluated;
            var metrics = source?.Metrics;
            var eqBlock = TrayBlock("layout-params-note");
            // L02 and L04 only produce a notice when metrics exist and the live model itself has
            // zones; a fallback source is not enough. L03 always produces a fixed rule. Any other
            // layout produces no notice, which hides the block.
            eqBlock.Notices = layout switch
            {
                "L02" when metrics is not null && model.Zones.Count > 0 => new[]
                {
                    new DeskPlateNotice(
                        PpNoticeKind.Info,
                        CadTexts.Format("DeskTray.Panel.Split",
                            TrayMm(metrics.Available),
                            DeskTrayParameterResolver.F(Math.Ceiling(1000.0 / metrics.Available * 10000.0) / 10000.0),
                            DeskTrayParameterResolver.F(Math.Floor(100.0 * (1.0 - 10.0 / metrics.Available) * 10000.0) / 10000.0))
                        + CadTexts["DeskTray.Panel.SplitRule"],
                        "Design.DeskTray.Params.Split"),
                },
                "L03" => new[]
                {
                    new DeskPlateNotice(
                        PpNoticeKind.Info,
                        CadTexts["DeskTray.Panel.MainRule"],
                        "Design.DeskTray.Params.Main"),
                },
                "L04" when metrics is not null && model.Zones.Count > 0 => new[]
                {
                    new DeskPlateNotice(
                        PpNoticeKind.Info,
                        CadTexts.Format("DeskTray.Panel.Slot",
                            DeskTrayParameterResolver.F(DeskTrayParameterResolver.N(values, "Ls")),
                            TrayMm(metrics.MainDepth),
                            TrayMm(metrics.SlotAtDivider),
                            TrayMm(metrics.SlotFull)),
                        "Design.DeskTray.Params.Slot"),
                },
                _ => Array.Empty<DeskPlateNotice>(),
            };
            // The parameter block carries notices only, so any earlier lines are cleared.
            eqBlock.Lines = Array.Empty<DeskPlateLine>();
            // An empty notice list removes the block from the panel instead of showing an empty
            // frame.
            vm.SetBlock("layout-params-note", eqBlock.Notices.Count > 0 ? eqBlock : null);

            // The zone map view model is reused across refreshes, so its selection command and any
            // geometry set earlier persist. If outline is null below, the geometry properties are
            // not reassigned and keep their previous values.
            var map = _trayZoneMap;
            // The command is created only once; later refreshes keep the same instance.
            map.SelectCommand ??= new RelayCommand<string?>(SelectDeskTrayRegion);
            map.Caption = CadTexts["DeskTray.Panel.Map.Caption"];
            // A candidate is a model that has zones but is not valid. When the model has no zones
            // but a fallback source exists, the last-valid text is shown instead. Otherwise the
            // diagnostic is empty.
            map.IsCandidate = !model.IsValid && model.Zones.Count > 0;
            map.Diagnostic = map.IsCandidate
                ? CadTexts["DeskTray.Panel.Map.Candidate"]
                : model.Zones.Count == 0 && source is not null
                    ? CadTexts["DeskTray.Panel.Map.LastValid"]
                    : "";
            var outline = source?.Outline;
            if (outline is not null && source is not null)
            {
                // Ring 0 is the outer outline. The opening ring is taken at the section's NOpen
                // value.
                map.Outline = FlattenRing(outline.Ring(0));
                map.Opening = FlattenRing(outline.Ring(source.Section.NOpen));
                map.Floor = FlattenRing(source.FloorRing);
                // The notch is drawn as one segment of the cut's width, centred on the cut and
                // running along its tangent. For example, center (50, 0), tangent (1, 0) and width
                // 20 give [40, 0, 60, 0].
                map.Notch = source.Notch is { } cut
                    ? [
                        cut.Center.X - cut.Info.Tangent.X * cut.Width / 2,
                        cut.Center.Y - cut.Info.Tangent.Y * cut.Width / 2,
                        cut.Center.X + cut.Info.Tangent.X * cut.Width / 2,
                        cut.Center.Y + cut.Info.Tangent.Y * cut.Width / 2,
                    ]
                    : null;
                // Each zone is flattened to polygon points for drawing on the map, and keeps its
                // id and fixed flag.
                map.Zones = source.Zones.Select(z => new PpDeskTrayZone(
                        z.Id,
                        FlattenRing(z.Polygon),
                        T2(z.Width, z.Depth),
                        z.IsFixed))
                    .ToArray();
                // The map highlight and the row IsSelected flags both come from _trayRegion, so a
                // selection change only shows up after the next refresh.
                map.SelectedId = _trayRegion;
                map.Rows = source.Zones.Select(z => new DeskTrayZoneRow(
                        z.Id,
                        CadTexts.Format("DeskTray.Panel.Map.Row", TrayMm(z.Width), TrayMm(z.Depth)),
                        ZoneTag(source, values, z),
                        z.Id == _trayRegion,
                        new RelayCommand(() => SelectDeskTrayRegion(z.Id)),
                        "Design.DeskTray.Region." + z.Id))
                    .ToArray();
                map.Footer = CadTexts.Format(
                    "DeskTray.Panel.Map.Footer",
                    source.Zones.Count,
                    DeskTrayParameterResolver.F(source.Td),
                    source.Dividers.Count);
            }
            vm.SetBlock("zone-map", map);

            // If the stored region id is not among the current source's zones, for example after a
            // layout change removes it, the region block is removed.
            var selected = source?.Zones.FirstOrDefault(z => z.Id == _trayRegion);
            if (selected is null || source is null)
            {
                vm.SetBlock("region", null);
            }
            else
            {
                var block = TrayBlock("region");
                // The size heading uses a different text key when the figures come from the
                // fallback source rather than the live model. Zone S1 gets one more line with the
                // slot measurements from source.Metrics.
                block.Lines = new List<DeskPlateLine>
                {
                    new(CadTexts.Format(
                        ReferenceEquals(source, model)
                            ? "DeskTray.Panel.Region.Size"
                            : "DeskTray.Panel.Region.SizeLast",
                        selected.Id),
                        CadTexts.Format(
                            "DeskTray.Panel.Region.SizeValue",
                            TrayMm(selected.Width),
                            TrayMm(selected.Depth),
                            ZoneTag(source, values, selected)),
                        "Design.DeskTray.Region.Size"),
                    new(CadTexts["DeskTray.Panel.NetDepth"],
                        CadTexts.Format("DeskTray.Panel.NetDepthValue", TrayMm(source.NetDepth)),
                        "Design.DeskTray.Region.Depth"),
                    new(CadTexts["DeskTray.Region.Owner"],
                        CadTexts["DeskTray.Region.OwnerValue"],
                        "Design.DeskTray.Region.Owner"),
                }.Concat(selected.Id != "S1" ? Array.Empty<DeskPlateLine>() : new[]
                {
                    new DeskPlateLine(CadTexts["DeskTray.Panel.Region.SlotFull"],
                        CadTexts.Format(
                            "DeskTray.Panel.Region.SlotFullValue",
                            TrayMm(source.Metrics.SlotFull),
                            TrayMm(source.Metrics.SlotAtDivider)),
                        "Design.DeskTray.Region.SlotFull"),
                }).ToList();
                // The basis notice is always present. A warning is added for every shape other
                // than "rrect".
                block.Notices = new[]
                {
                    new DeskPlateNotice(
                        PpNoticeKind.Info,
                        CadTexts["DeskTray.Panel.Region.Basis"],
                        "Design.DeskTray.Region.Basis"),
                }.Concat(source.Shape == "rrect" ? Array.Empty<DeskPlateNotice>() : new[]
                {
                    new DeskPlateNotice(
                        PpNoticeKind.Warning,
                        CadTexts["DeskTray.Panel.Region.Curved"],
                        "Design.DeskTray.Region.Curved"),
                }).ToList();
                vm.SetBlock("region", block);
            }

            // The section figure always reflects the live model's section, even when the zone
            // blocks above use the fallback source.
            var rim = TrayBlock("section-figure");
            var section = model.Section;
            rim.Figure = SectionFigure(section, out var sectionAccent);
            rim.FigureAccent = sectionAccent;
            rim.FigureCaption = CadTexts["DeskTray.Panel.Section.Caption"];
            // Flared rims describe the wall by its horizontal run and bottom value; other rims
            // describe it by Tw and Rf. Only rolled rims add the bead line.
            rim.Lines = new List<DeskPlateLine>
            {
                new(CadTexts["DeskTray.Panel.Section.Open"],
                    CadTexts.Format("DeskTray.Panel.Section.OpenValue", TrayMm(section.NOpen), TrayMm(section.NFloor)),
                    "Design.DeskTray.Section.Open"),
                new(CadTexts["DeskTray.Panel.Section.Wall"],
                    section.Rim == "flared"
                        ? CadTexts.Format("DeskTray.Panel.Section.WallFlared",
                            DeskTrayParameterResolver.F(section.Tw),
                            TrayMm(section.WallHorizontal),
                            TrayMm(section.NBottom))
                        : CadTexts.Format("DeskTray.Panel.Section.WallValue",
                            DeskTrayParameterResolver.F(section.Tw),
                            DeskTrayParameterResolver.F(section.Rf)),
                    "Design.DeskTray.Section.Wall"),
            }.Concat(section.Rim != "rolled" ? Array.Empty<DeskPlateLine>() : new[]
            {
                new DeskPlateLine(CadTexts["DeskTray.Panel.Section.Bead"],
                    CadTexts.Format("DeskTray.Panel.Section.BeadValue",
                        DeskTrayParameterResolver.F(section.Tr),
                        DeskTrayParameterResolver.F(section.Eo),
                        TrayMm(section.Ib)),
                    "Design.DeskTray.Section.Bead"),
            }).ToList();
            // The rule text key is built from the rim name, so each rim value needs a matching
            // "DeskTray.Panel.Choice.rim.*" entry.
            rim.Notices = new[]
            {
                new DeskPlateNotice(
                    PpNoticeKind.Info,
                    CadTexts["DeskTray.Panel.Choice.rim." + section.Rim],
                    "Design.DeskTray.Section.Rule"),
            };
            vm.SetBlock("section-figure", rim);

            var notch = TrayBlock("notch-note");
            // With the notch switched on and notch geometry present, the detailed note is shown.
            // With the notch on but no geometry, a pending note is shown. With the notch off, the
            // off note is shown. The zone shown falls back to the ntZone parameter when the notch
            // has no zone of its own.
            notch.Notices = DeskTrayParameterResolver.B(values, "ntOn") switch
            {
                true when model.Notch is { } hole => new[]
                {
                    new DeskPlateNotice(
                        PpNoticeKind.Info,
                        CadTexts.Format(
                            hole.Info.Curved ? "DeskTray.Panel.NotchOnCurved" : "DeskTray.Panel.NotchOn",
                            DeskTrayEdgeName(hole.Edge),
                            hole.Zone ?? DeskTrayParameterResolver.E(values, "ntZone"),
                            TrayMm(hole.Info.Half),
                            TrayMm(model.H - model.T - 3.0)),
                        "Design.DeskTray.Notch.Rule"),
                },
                true => new[]
                {
                    new DeskPlateNotice(
                        PpNoticeKind.Info, CadTexts["DeskTray.Panel.NotchPending"],
                        "Design.DeskTray.Notch.Rule"),
                },
                false => new[]
                {
                    new DeskPlateNotice(
                        PpNoticeKind.Info, CadTexts["DeskTray.Panel.NotchOff"],
                        "Design.DeskTray.Notch.Rule"),
                },
            };
            vm.SetBlock("notch-note", notch);
        }

        /// <summary>
        /// Picks the localized tag for a zone from its kind. For any kind other than whole, lock or
        /// sub, the tag is "Ratio" only on layout L02 with m2 set to "ratio"; otherwise it is
        /// "Rest".
        /// </summary>
        private static string ZoneTag(
            DeskTrayModel model,
            IReadOnlyDictionary<string, TemplateParameterValue> values,
            DeskTrayZone zone)
        {
            return UiTexts[zone.Kind switch
            {
                "whole" => "DeskTray.Panel.Tag.Whole",
                "lock" => "DeskTray.Panel.Tag.Locked",
                "sub" => "DeskTray.Panel.Tag.Small",
                _ => model.LayoutId == "L02" && DeskTrayParameterResolver.E(values, "m2") == "ratio"
                    ? "DeskTray.Panel.Tag.Ratio"
                    : "DeskTray.Panel.Tag.Rest",
            }];
        }

        /// <summary>
        /// Fills the decoration blocks for the floor and front faces. Whether the front takes part
        /// depends on HasFlatFront, so a shape without a flat front shows dormant text and hides
        /// its front pattern tools.
        /// </summary>
        private void RefreshDeskTrayDecoBlocks(
            TemplateSettingsViewModel vm,
            IReadOnlyDictionary<string, TemplateParameterValue> values,
            DeskTrayModel model,
            CadPartSetTemplateInstance? shown)
        {
            var frontOn = DeskTrayParameterResolver.HasFlatFront(values);
            var target = TrayBlock("deco-target");
            // The floor target line adds its zone only when floor decoration is on. The front line
            // shows the summary only when the shape has a flat front.
            target.Lines = new[]
            {
                new DeskPlateLine(
                    CadTexts["DeskTray.Panel.Target.Floor"],
                    DecoSummary(values, "flMode", "flText", "flPat") +
                    (DeskTrayParameterResolver.FloorOn(values)
                        ? CadTexts.Format("DeskTray.Panel.Target.Zone", DeskTrayParameterResolver.E(values, "flZone"))
                        : ""),
                    "Design.DeskTray.Target.Floor"),
                new DeskPlateLine(
                    CadTexts["DeskTray.Panel.Target.Front"],
                    frontOn ? DecoSummary(values, "frMode", "frText", "frPat") :
                    CadTexts["DeskTray.Panel.Target.FrontNone"],
                    "Design.DeskTray.Target.Front"),
            };
            // Without a flat front, a dormant note shows the shape and what the front would have
            // carried. With a flat front, the area note needs the model's front geometry; the
            // width is twice Half, so Half = 40 reports 80.
            target.Notices = frontOn switch
            {
                false => new[]
                {
                    new DeskPlateNotice(
                        PpNoticeKind.Info,
                        CadTexts.Format("DeskTray.Panel.Target.FrontDormant",
                            DeskTrayShapeName(model.Shape),
                            DeskTrayParameterResolver.E(values, "frMode") == "none" ? CadTexts["DeskTray.Panel.Deco.None"] :
                            DecoSummary(values, "frMode", "frText", "frPat")),
                        "Design.DeskTray.Target.Dormant"),
                },
                true => model.Front is { } area
                    ? new[]
                    {
                        new DeskPlateNotice(
                            PpNoticeKind.Info,
                            CadTexts.Format("DeskTray.Panel.Target.FrontArea",
                                TrayMm(2.0 * area.Half),
                                TrayMm(area.U1 - area.U0),
                                TrayMm(area.S1 - area.S0)),
                            "Design.DeskTray.Target.Area"),
                    }
                    : Array.Empty<DeskPlateNotice>(),
            };
            vm.SetBlock("deco-target", target);

            var floor = TrayBlock("floor-note");
            var floorLines = new List<DeskPlateLine>();
            // The measured floor lines appear only when the shown result reports "floor.label.h".
            // The engrave depth and residual then fall back to the dictionary default if they are
            // missing. The heading includes the result version the figures come from.
            if (shown?.Measurements is { } shownMeasurements &&
                shownMeasurements.TryGetValue("floor.label.h", out var labelHeight))
            {
                floorLines.Add(new DeskPlateLine(
                    CadTexts.Format("DeskTray.Panel.Floor.Actual", shown.ResultVersion),
                    CadTexts.Format("DeskTray.Panel.Floor.ActualValue",
                        TrayMm(labelHeight),
                        DeskTrayParameterResolver.F(shownMeasurements.GetValueOrDefault("floor.engrave.d"))),
                    "Design.DeskTray.Floor.Actual"));
                floorLines.Add(new DeskPlateLine(
                    CadTexts["DeskTray.Panel.Floor.Residual"],
                    TrayMm(shownMeasurements.GetValueOrDefault("residual.floor")) + " mm",
                    "Design.DeskTray.Floor.Residual"));
            }

            floor.Lines = floorLines;
            floor.Notices = new[]
            {
                new DeskPlateNotice(
                    PpNoticeKind.Info,
                    CadTexts[DeskTrayParameterResolver.FloorOn(values) ? "DeskTray.Panel.Floor.Rule" : "DeskTray.Panel.Floor.Off"],
                    "Design.DeskTray.Floor.Rule"),
            };
            vm.SetBlock("floor-note", floor);

            var front = TrayBlock("front-elevation");
            // The full elevation needs both a flat front and front geometry on the model. The
            // slant suffix is added only for a positive Alpha, converted from radians to degrees;
            // for example 0.1745 rad gives about 10.
            if (frontOn && model.Front is { } elevation)
            {
                front.Lines = new List<DeskPlateLine>
                {
                    new(CadTexts["DeskTray.Panel.Front.Area"],
                        CadTexts.Format("DeskTray.Panel.Front.AreaValue",
                            TrayMm(elevation.U1 - elevation.U0),
                            TrayMm(elevation.S1 - elevation.S0),
                            elevation.Alpha > 0
                                ? CadTexts.Format("DeskTray.Panel.Front.Slant", TrayMm(elevation.Alpha * 180.0 / Math.PI))
                                : ""),
                        "Design.DeskTray.Front.Area"),
                }.Concat(shown?.Measurements is { } frontMeasurements &&
                    frontMeasurements.TryGetValue("front.label.h", out var frontHeight)
                    ? new[]
                    {
                        new DeskPlateLine(
                            CadTexts.Format("DeskTray.Panel.Front.Actual", shown.ResultVersion),
                            CadTexts.Format("DeskTray.Panel.Front.ActualValue",
                                TrayMm(frontHeight),
                                DeskTrayParameterResolver.F(frontMeasurements.GetValueOrDefault("front.relief"))),
                            "Design.DeskTray.Front.Actual"),
                    }
                    : Array.Empty<DeskPlateLine>()).ToList();
                front.Figure = FrontElevationFigure(model, elevation, shown, out var frontAccent);
                front.FigureAccent = frontAccent;
                front.FigureCaption = CadTexts["DeskTray.Panel.Front.Caption"];
                // The rule-or-off choice here uses FrontOn, which is separate from the
                // HasFlatFront check that opened this branch.
                front.Notices = new[]
                {
                    new DeskPlateNotice(
                        PpNoticeKind.Info,
                        CadTexts[DeskTrayParameterResolver.FrontOn(values) ? "DeskTray.Panel.Front.Rule" : "DeskTray.Panel.Front.Off"],
                        "Design.DeskTray.Front.Rule"),
                };
            }
            else
            {
                // Clearing lines and figure keeps a previous elevation from lingering. The note
                // says "off" when a flat front exists but no geometry was produced, and "dormant"
                // when the shape has no flat front.
                front.Lines = Array.Empty<DeskPlateLine>();
                front.Figure = null;
                front.FigureAccent = null;
                front.Notices = new[]
                {
                    new DeskPlateNotice(
                        PpNoticeKind.Info,
                        frontOn
                            ? CadTexts["DeskTray.Panel.Front.Off"]
                            : CadTexts.Format("DeskTray.Panel.Target.FrontDormant",
                                DeskTrayShapeName(model.Shape),
                                DecoSummary(values, "frMode", "frText", "frPat")),
                        "Design.DeskTray.Front.Rule"),
                };
            }
            vm.SetBlock("front-elevation", front);

            // Pattern tools are shown only for the pattern and textpat modes. The front pair is
            // also hidden when there is no flat front.
            foreach (var (pattern, mode, block, face) in new[]
            {
                ("flPat", "flMode", "floor-pattern-tools", "floor"),
                ("frPat", "frMode", "front-pattern-tools", "front"),
            })
            {
                var patternMode = DeskTrayParameterResolver.E(values, mode);
                var varying = patternMode is "pat" or "textpat";
                if (!varying || (pattern != "flPat" && !frontOn))
                {
                    vm.SetBlock(block, null);
                    continue;
                }

                // The tools are fetched from the per-panel cache, then their actions and the
                // field's options are refreshed before the block is set.
                var tools = DeskTrayPatternTools(vm, face);
                tools.Caption = CadTexts[pattern == "flPat"
                    ? "DeskTray.Panel.FloorPatternCaption"
                    : "DeskTray.Panel.FrontPatternCaption"];
                tools.Actions = DeskTrayPatternActions(vm, pattern, face);
                RefreshDeskTrayPatternOptions(vm, pattern);
                vm.SetBlock(block, tools);
            }

            // Each font line reports the stored face together with whether the current settings
            // need a font for that face.
            var resources = TrayBlock("resources");
            resources.Lines = new[]
            {
                new DeskPlateLine(CadTexts["DeskTray.Panel.Resource.FloorFont"],
                    FontResourceText("flFont", DeskTrayParameterResolver.FloorNeedsFont(values), _trayFloorFace), "Design.DeskTray.Resource.FloorFont"),
                new DeskPlateLine(CadTexts["DeskTray.Panel.Resource.FrontFont"],
                    FontResourceText("frFont", DeskTrayParameterResolver.FrontNeedsFont(values), _trayFrontFace), "Design.DeskTray.Resource.FrontFont"),
            };
            resources.Notices = new[]
            {
                new DeskPlateNotice(
                    PpNoticeKind.Info, CadTexts["DeskTray.Panel.Resource.Rule"],
                    "Design.DeskTray.Resource.Rule"),
            };
            vm.SetBlock("resources", resources);
        }

        /// <summary>
        /// Describes a face's decoration from its mode. "none" gives the localized none text; text
        /// modes add the text; pattern modes add the pattern's choice label. For textpat the two
        /// parts are joined as "text + pattern". Any other mode yields an empty string.
        /// </summary>
        private string DecoSummary(
            IReadOnlyDictionary<string, TemplateParameterValue> values,
            string modeId,
            string textId,
            string patternId)
        {
            var mode = DeskTrayParameterResolver.E(values, modeId);
            if (mode == "none")
            {
                return CadTexts["DeskTray.Panel.Deco.None"];
            }

            var parts = new List<string>();
            if (mode is "text" or "textpat")
            {
                parts.Add(CadTexts.Format("DeskTray.Panel.Deco.Text", DeskTrayParameterResolver.T(values, textId)));
            }
            if (mode is "pat" or "textpat")
            {
                var pattern = DeskTrayParameterResolver.E(values, patternId);
                parts.Add(TemplateUiText.Resolve(
                    TemplateUiText.ChoiceKey("Design.DeskTray", patternId, pattern),
                    pattern));
            }
            return string.Join(" + ", parts);
        }
        /// <summary>
        /// Returns the cached tools for a face. Both caches are reset when a different panel asks,
        /// so tools never outlive the panel they were built for. Any face other than "floor" maps
        /// to the front cache.
        /// </summary>
        private DoorSignPatternToolsViewModel DeskTrayPatternTools(TemplateSettingsViewModel vm, string face)
        {
            if (_trayPatternToolsPanel != vm)
            {
                _trayFloorPatternTools = null;
                _trayFrontPatternTools = null;
                _trayPatternToolsPanel = vm;
            }
            return face == "floor"
                ? _trayFloorPatternTools ??= CreateDeskTrayPatternTools(face, "flPat")
                : _trayFrontPatternTools ??= CreateDeskTrayPatternTools(face, "frPat");
        }
        private DoorSignPatternToolsViewModel CreateDeskTrayPatternTools(string face, string slot)
        {
            // The tools share the editor's TemplateFavorites collection.
            var tools = new DoorSignPatternToolsViewModel(face, "Design.DeskTray")
            {
                Favorites = TemplateFavorites,
            };
            // The handler reads _trayPanel when the event fires rather than the panel at creation
            // time, and does nothing while no panel is set. The slot captured at creation decides
            // which field is rebuilt.
            tools.FilterChanged += (_, _) =>
            {
                if (_trayPanel is not null)
                {
                    RefreshDeskTrayPatternOptions(_trayPanel, slot);
                }
            };
            return tools;
        }
        private IReadOnlyList<DeskPlateAction> DeskTrayPatternActions(
            TemplateSettingsViewModel vm,
            string slot,
            string face)
        {
            // The favorite action is based on the slot's current selection, or "none" when nothing
            // is selected. With no favorite action, the tools get an empty action list.
            var favorite = FavoritePatternAction(
                "Design.DeskTray",
                face,
                vm.Fields[slot].Parameter.SelectedOption ?? "none");
            return favorite is null ? Array.Empty<DeskPlateAction>() : new[] { favorite };
        }
        /// <summary>
        /// Updates actions and options on tools that already exist, but only when they were built
        /// for the current panel. Otherwise the caches are stale and are left for the next refresh
        /// to rebuild.
        /// </summary>
        private void RefreshDeskTrayFavoritePatterns()
        {
            var vm = _trayPanel;
            if (vm is null || _trayPatternToolsPanel != vm)
            {
                return;
            }
            foreach (var (slot, face, tools) in new[]
            {
                ("flPat", "floor", _trayFloorPatternTools),
                ("frPat", "front", _trayFrontPatternTools),
            })
            {
                if (tools is not null)
                {
                    tools.Actions = DeskTrayPatternActions(vm, slot, face);
                    RefreshDeskTrayPatternOptions(vm, slot);
                }
            }
        }
        /// <summary>
        /// Rebuilds a pattern field's graphic choices. "none" comes first, then the library
        /// patterns in the order the tools give. Unavailable patterns are dropped, and a pattern
        /// that fails the filter is kept only if it is the current selection, so the selected
        /// choice never disappears from the list.
        /// </summary>
        private void RefreshDeskTrayPatternOptions(TemplateSettingsViewModel vm, string slot)
        {
            var field = vm.Fields[slot];
            var tools = DeskTrayPatternTools(
                vm,
                slot == "flPat" ? "floor" : "front");
            var selected = field.Parameter.SelectedOption ?? "none";
            const string UnsetPattern = "none";
            var options = new List<TemplateSettingsGraphicOption>();
            var matchCount = 0;
            string? firstMatch = null;
            // "none" also passes through the filter check, so it is listed only when it matches or
            // is selected.
            foreach (var id in new[] { UnsetPattern }.Concat(tools.OrderPatterns(DeskTrayTemplateDefinition.PatternIds)))
            {
                if (id != UnsetPattern && !NameplatePatternLibrary.IsAvailable(id))
                {
                    continue;
                }
                var matches = tools.Matches(id, false, null);
                if (id != selected && !matches)
                {
                    continue;
                }
                // A pattern whose data raises InvalidDataException is still listed, just without a
                // thumbnail.
                Avalonia.Media.Geometry? thumb = null;
                try
                {
                    thumb = id == UnsetPattern
                        ? null
                        : NameplatePatternLibrary.Thumbnail(NameplatePatternLibrary.Load(id));
                }
                catch (InvalidDataException)
                {
                }
                var label = TemplateGraphicText.PatternLabel(id);
                // matchCount counts listed patterns that pass the filter, excluding "none". The
                // else branch can only run for the selected pattern when it fails the filter, and
                // stores its label for the empty-state text.
                if (id != UnsetPattern && matches)
                {
                    matchCount++;
                }
                else if (id != UnsetPattern)
                {
                    firstMatch = label;
                }
                options.Add(new TemplateSettingsGraphicOption(
                    id,
                    label,
                    thumb,
                    field.AutomationId + "." + id)
                {
                    IsSolid = true,
                });
            }
            // The options are applied before the resources are refreshed, and the empty text is
            // updated last with the final count.
            field.RefreshGraphicOptions(options);
            field.RefreshResources();
            tools.UpdateEmptyText(matchCount, firstMatch);
        }
}
