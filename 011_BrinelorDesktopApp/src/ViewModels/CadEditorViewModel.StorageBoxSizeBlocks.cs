/*
 * Fills the storage box settings panel with its blocks from a StorageBoxModel, each written
 * through vm.SetBlock, where null clears a block. RefreshStorageBoxSizeBlocks covers the basis,
 * the derived sizes, the space budget or space reference, the shape and thickness notes, and a
 * summary that flags when the edited values differ from the shown instance.
 * RefreshStorageBoxGridBlocks covers the layout notes, the cell map, the selected region's detail
 * and the low-front help, falling back to the shown model when the current layout has no regions.
 * The selection lives in _boxRegion and the map object in the shared _boxCellMap; RegionTag and
 * RegionScope supply per-region wording.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Runtime.InteropServices;
using Avalonia.Media;
using Avalonia.Threading;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using TorviNia.AiClient;
using TorviNia.Core.Importing;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using PriraFen.Modeling;

namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel : ObservableObject
    {
        /// <summary>
        /// Id of the selected region, matched against region ids to mark the selected cell and row
        /// and to pick the region detail; when no region in the layout has this id, the region
        /// block is cleared.
        /// </summary>
        private string _boxRegion = "";

        /// <summary>
        /// Rebuilds every size block on each call. values are the current edits, and shown is the
        /// displayed instance. When shown is null, the summary has no lines and no pending notice.
        /// </summary>
        private void RefreshStorageBoxSizeBlocks(TemplateSettingsViewModel vm,
            IReadOnlyDictionary<string, TemplateParameterValue> values,
            StorageBoxModel model, CadPartSetTemplateInstance? shown)
        {
            // basis: ТОЛЬКО пояснение к тому, какой размер можно задать.
            vm.SetBlock("basis-note", BoxNote("basis-note", Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                CadTexts[model.Basis switch
                {
                    "outer" => "StorageBox.Panel.BasisNote.Outer",
                    "inner" => "StorageBox.Panel.BasisNote.Inner",
                    _ => "StorageBox.Panel.BasisNote.Space",
                }] + CadTexts["StorageBox.Panel.BasisNote.Switch"]));

            // dims-derived: то, что сейчас считается из Ш/Г/В (не задания).
            var derived = BoxBlock("dims-derived");
            // Lines go outer, inner, envelope; since the envelope line is always added, the list
            // holds three lines for a space basis and two for outer or inner.
            var derivedLines = new List<DeskPlateLine>();
            // Whichever size the basis fixes is not repeated as derived: outer basis hides the
            // outer line, inner basis hides the inner line, and space basis shows both.
            if (model.Basis != "outer")
                derivedLines.Add(new DeskPlateLine(
                    CadTexts[model.LowFront ? "StorageBox.Derived.OuterLow" : "StorageBox.Derived.Outer"], B3(model.W, model.D, model.Hb), "Design.StorageBox.Derived.Outer"));
            if (model.Basis != "inner")
                derivedLines.Add(new DeskPlateLine(
                    CadTexts[model.LowFront ? "StorageBox.Derived.InnerLow" : "StorageBox.Derived.Inner"], B3(model.Wi, model.Di, model.Hi), "Design.StorageBox.Derived.Inner"));
            derivedLines.Add(new DeskPlateLine(CadTexts["StorageBox.Panel.EnvelopeCurrent"],
                B3(model.Body.EnvelopeX, model.Body.EnvelopeY, model.Body.EnvelopeZ), "Design.StorageBox.Derived.Envelope"));
            derived.Lines = derivedLines;
            // The inner-corner warning takes precedence over the low-front note; the notices array
            // holds at most one entry.
            derived.Notices = model.Basis == "inner" && model.Ri > 0.0
                ? new[]
                {
                    new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Warning,
                        CadTexts.Format("StorageBox.Panel.InnerCornerNote", StorageBoxParameterResolver.F(model.Ri), StorageBoxParameterResolver.F(model.R),
                            StorageBoxParameterResolver.F(model.Tw)), "Design.StorageBox.Derived.InnerCorner")
                }
                : model.LowFront
                    ? new[]
                    {
                        new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["StorageBox.Panel.LowFrontNote"],
                            "Design.StorageBox.Derived.LowFront")
                    }
                    : Array.Empty<DeskPlateNotice>();
            // The derived block holds at most one notice: an inner basis with Ri 0 and a low
            // front, for example, shows only the low-front note.
            vm.SetBlock("dims-derived", derived);

            // space-budget: задача «вставка в корпус» — остаток и Y-боковины; фигура = сечение корпуса.
            var space = model.Space;
            // These axis labels are used only by the space-reference branch, to name the axes
            // whose Over flag is set.
            var axes = new[] { CadTexts["StorageBox.Panel.AxisWidth"], CadTexts["StorageBox.Panel.AxisDepth"], CadTexts["StorageBox.Panel.AxisHeight"] };
            // Only one of space-budget and space-reference is ever set; the other is cleared to
            // null so the panel never shows both.
            if (model.Basis == "space")
            {
                // Space basis: five lines give the maximum envelope, the current envelope, the
                // protrusions, the body size and the remaining space.
                var budget = BoxBlock("space-budget");
                budget.Lines = new[]
                {
                    new DeskPlateLine(CadTexts["StorageBox.Panel.Space.Max"],
                        CadTexts.Format("StorageBox.Panel.Space.MaxValue", B3(space.MaximumEnvelope[0], space.MaximumEnvelope[1], space.MaximumEnvelope[2])), "Design.StorageBox.Space.Max"),
                    new DeskPlateLine(CadTexts["StorageBox.Panel.Envelope"],
                        B3(model.Body.EnvelopeX, model.Body.EnvelopeY, model.Body.EnvelopeZ), "Design.StorageBox.Space.Envelope"),
                    new DeskPlateLine(CadTexts["StorageBox.Panel.Protrusion"],
                        CadTexts.Format("StorageBox.Panel.Space.ProtrusionValue", StorageBoxParameterResolver.F(model.Body.Xp),
                            StorageBoxParameterResolver.F(model.Body.Yf), StorageBoxParameterResolver.F(model.Body.Yb)), "Design.StorageBox.Space.Protrusion"),
                    new DeskPlateLine(CadTexts["StorageBox.Panel.Space.Body"], B3(model.W, model.D, model.Hb), "Design.StorageBox.Space.Body"),
                    new DeskPlateLine(CadTexts["StorageBox.Panel.Space.Remaining"],
                        CadTexts.Format("StorageBox.Panel.Space.RemainingValue", StorageBoxParameterResolver.F(space.Remaining[0]),
                            StorageBoxParameterResolver.F(space.Remaining[1]), StorageBoxParameterResolver.F(space.Remaining[2])),
                        "Design.StorageBox.Space.Remaining"),
                };
                // The budget block carries no notices, unlike the reference block, which always
                // has exactly one.
                budget.Notices = Array.Empty<DeskPlateNotice>();
                // SpaceFigure returns the accent through its out parameter, so the figure and its
                // accent are always assigned as a pair.
                budget.Figure = SpaceFigure(model, out var accent);
                budget.FigureAccent = accent;
                budget.FigureCaption = CadTexts["StorageBox.Panel.Space.Caption"];
                vm.SetBlock("space-budget", budget);
                vm.SetBlock("space-reference", null);
            }
            else
            {
                vm.SetBlock("space-budget", null);
                // Other bases show the space only for reference, with its gaps and the remaining
                // space.
                var byRef = BoxBlock("space-reference");
                byRef.Lines = new[]
                {
                    new DeskPlateLine(CadTexts["StorageBox.Panel.SpaceRef.Space"],
                        CadTexts.Format("StorageBox.Panel.SpaceRef.SpaceValue", B3(space.Space[0], space.Space[1], space.Space[2]),
                            StorageBoxParameterResolver.F(space.Gaps[0]), StorageBoxParameterResolver.F(space.Gaps[1]), StorageBoxParameterResolver.F(space.Gaps[2])),
                        "Design.StorageBox.SpaceRef.Space"),
                    new DeskPlateLine(CadTexts["StorageBox.Panel.SpaceRef.Remaining"],
                        CadTexts.Format("StorageBox.Panel.Space.RemainingValue", StorageBoxParameterResolver.F(space.Remaining[0]),
                            StorageBoxParameterResolver.F(space.Remaining[1]), StorageBoxParameterResolver.F(space.Remaining[2])),
                        "Design.StorageBox.SpaceRef.Remaining"),
                };
                // Indexes 0..2 follow the axes array order width, depth, height, so the over-size
                // flags map straight to axis names.
                var tight = Enumerable.Range(0, 3).Where(i => space.Over[i]).ToArray();
                // There is always one notice. If any axis is over size, it is a warning naming
                // those axes: Over flags false, true, true give indexes 1 and 2, so the depth and
                // height labels are joined by the separator. With no axis over, it is an info
                // note. The hint is appended either way.
                byRef.Notices = new[]
                {
                    new DeskPlateNotice(tight.Length > 0 ? Brinelor.Desktop.App.Controls.PpNoticeKind.Warning : Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                        (tight.Length > 0
                            ? CadTexts.Format("StorageBox.Panel.SpaceRef.Over", string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], tight.Select(i => axes[i])))
                            : CadTexts["StorageBox.Panel.SpaceRef.Only"]) + CadTexts["StorageBox.Panel.SpaceRef.Hint"],
                        "Design.StorageBox.SpaceRef.Note")
                };
                vm.SetBlock("space-reference", byRef);
            }

            // shape-note: что даёт скругление поворотом, а что — контуром.
            vm.SetBlock("shape-note", BoxNote("shape-note", Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                model.R > 0.0
                    ? CadTexts.Format("StorageBox.Panel.ShapeRounded", StorageBoxParameterResolver.F(Math.Min(model.W, model.D) / 2.0), StorageBoxParameterResolver.F(model.Ri))
                    : CadTexts["StorageBox.Panel.ShapeRect"]));

            // Like the basis note, any basis other than "outer" or "inner", including an
            // unexpected value, gets the space text.
            vm.SetBlock("thick-note", BoxNote("thick-note", Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                CadTexts[model.Basis switch
                {
                    "outer" => "StorageBox.Panel.Thick.Outer",
                    "inner" => "StorageBox.Panel.Thick.Inner",
                    _ => "StorageBox.Panel.Thick.Space",
                }]));

            // summary: сводка расчёта + ожидание пересчёта.
            var summary = BoxBlock("summary");
            // Summary lines come from the shown instance, so they describe the last result rather
            // than the edited values.
            summary.Lines = shown is null ? Array.Empty<DeskPlateLine>() : StorageBoxSummaryLines(shown);
            // The hash compares parameters sorted by ordinal key so dictionary order cannot cause
            // a false mismatch; "font" is left out of both sides, so changing only the font never
            // raises the pending-rebuild notice.
            var pending = shown is not null && CadTemplateInstance.Hash(values.Where(p => p.Key != "font").OrderBy(p => p.Key, StringComparer.Ordinal))
                != CadTemplateInstance.Hash(shown.Parameters.Where(p => p.Key != "font").OrderBy(p => p.Key, StringComparer.Ordinal));
            // The notice exists only when pending is true, which requires shown to be non-null, so
            // shown! holds here. A valid model gives an info note and an invalid one a warning;
            // both end with the expected sizes and the shown ResultVersion.
            summary.Notices = !pending ? Array.Empty<DeskPlateNotice>() : new[]
            {
                new DeskPlateNotice(model.IsValid ? Brinelor.Desktop.App.Controls.PpNoticeKind.Info : Brinelor.Desktop.App.Controls.PpNoticeKind.Warning,
                    CadTexts[model.IsValid ? "StorageBox.Panel.Expected.Pending" : "StorageBox.Panel.Expected.Conflict"]
                    + CadTexts.Format("StorageBox.Panel.Expected.Value", B3(model.W, model.D, model.Hb), B3(model.Body.EnvelopeX, model.Body.EnvelopeY, model.Body.EnvelopeZ), shown!.ResultVersion),
                    "Design.StorageBox.Summary.Expected")
            };
            vm.SetBlock("summary", summary);
        }

        /// <summary>
        /// Rebuilds the layout, cell map, region and low-front blocks; shownModel is the model of
        /// the displayed result and may be null.
        /// </summary>
        private void RefreshStorageBoxGridBlocks(TemplateSettingsViewModel vm,
            IReadOnlyDictionary<string, TemplateParameterValue> values,
            StorageBoxModel model, StorageBoxModel? shownModel)
        {
            // Any layout id not listed falls through to the L06 text.
            vm.SetBlock("layout-note", BoxNote("layout-note", Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                CadTexts[model.LayoutId switch
                {
                    "L01" => "StorageBox.Panel.Layout.L01",
                    "L02" => "StorageBox.Panel.Layout.L02",
                    "L03" => "StorageBox.Panel.Layout.L03",
                    "L04" => "StorageBox.Panel.Layout.L04",
                    "L05" => "StorageBox.Panel.Layout.L05",
                    _ => "StorageBox.Panel.Layout.L06",
                }] + CadTexts["StorageBox.Panel.Layout.Switch"]));
            // The layout parameters note also carries the cavity width and depth, Wi and Di, of
            // the current model.
            vm.SetBlock("layout-params-note", BoxNote("layout-params-note", Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                CadTexts.Format("StorageBox.Panel.LayoutParams", StorageBoxParameterResolver.F(10.0), StorageBoxParameterResolver.F(model.Wi),
                    StorageBoxParameterResolver.F(model.Di))));

            // The cell map shows the model that matches what is in the viewport; until a build
            // succeeds it shows the last valid layout and says so.
            var source = model.Layout.Regions.Count > 0 ? model : shownModel;
            // The map object is changed in place. When source is null, only Caption and Diagnostic
            // change, and the cells, rows, footer and cavity sizes keep their values from the
            // previous refresh.
            var map = _boxCellMap;
            // The select command is created once and reused on later refreshes, because the map
            // object is a shared field.
            map.SelectCommand ??= new RelayCommand<string>(SelectStorageBoxRegion);
            // L03 gets the grid caption; every other layout id gets the plain caption.
            map.Caption = CadTexts[model.LayoutId == "L03" ? "StorageBox.Panel.Map.GridCaption" : "StorageBox.Panel.Map.Caption"];
            // The "last valid" diagnostic appears only when the fallback is actually in use; with
            // no fallback available it stays empty.
            map.Diagnostic = model.Layout.Regions.Count == 0 && source is not null
                ? CadTexts["StorageBox.Panel.Map.LastValid"] : "";
            if (source is not null)
            {
                // Cavity size and inner radius come from source, so they describe the fallback
                // model whenever it is in use.
                map.CavityWidth = source.Wi;
                map.CavityDepth = source.Di;
                map.InnerRadius = source.Ri;
                // Each cell's width and depth are rounded to two decimals before being passed to
                // F; a width of 41.256, for example, becomes 41.26.
                map.Cells = source.Layout.Regions
                    .Select(r => new Brinelor.Desktop.App.Controls.PpStorageBoxCell(
                        r.Id, r.X0, r.Y0, r.X1, r.Y1,
                        $"{StorageBoxParameterResolver.F(Math.Round(r.Width, 2))}×{StorageBoxParameterResolver.F(Math.Round(r.Depth, 2))}",
                        r.IsFixed))
                    .ToArray();
                // SelectedId and each row's selected flag both come from _boxRegion, so the map
                // and the list agree on the selection.
                map.SelectedId = _boxRegion;
                // A row gets a corner suffix only when it is a corner cell and Ri is positive.
                // Each row gets its own command, which captures that row's region id.
                map.Rows = source.Layout.Regions
                    .Select(r => new StorageBoxRegionRow(r.Id, string.Concat(
                            CadTexts.Format("StorageBox.Panel.Map.Row", StorageBoxParameterResolver.F(Math.Round(r.Width, 2)), StorageBoxParameterResolver.F(Math.Round(r.Depth, 2))),
                            r.Corner && source.Ri > 0 ? CadTexts.Format("StorageBox.Panel.Map.RowCorner", StorageBoxParameterResolver.F(source.Ri)) : ""),
                        RegionTag(source.LayoutId, r), r.Id == _boxRegion, new RelayCommand(() => SelectStorageBoxRegion(r.Id)), "Design.StorageBox.Region." + r.Id))
                    .ToArray();
                // The footer reports region count, divider thickness Td and divider count of the
                // model being shown, which may be the fallback.
                map.Footer = CadTexts.Format("StorageBox.Panel.Map.Footer", source.Layout.Regions.Count,
                    StorageBoxParameterResolver.F(source.Td), source.Layout.Dividers.Count);
            }
            // The map block is set on every call, even when there is no source to draw from.
            vm.SetBlock("cell-map", map);

            var region2 = BoxBlock("region");
            // The selection survives a layout change only if a region with the same id still
            // exists; otherwise the detail block is cleared rather than showing a stale cell.
            var region = source?.Layout.Regions.FirstOrDefault(r => r.Id == _boxRegion);
            if (region is null || source is null)
            {
                vm.SetBlock("region", null);
            }
            else
            {
                // The size label switches to its last-valid wording when source is the fallback,
                // detected by reference comparison with model. For a low front, the usable height
                // is given at the region's Y0 and Y1 edges less Tb; otherwise it is the flat Hi.
                var rows = new List<DeskPlateLine>
                {
                    new(CadTexts.Format(ReferenceEquals(source, model) ? "StorageBox.Panel.Region.Size" : "StorageBox.Panel.Region.SizeLast", region.Id),
                        CadTexts.Format("StorageBox.Panel.Region.SizeValue",
                            BoxMm(region.Width), BoxMm(region.Depth), RegionTag(source.LayoutId, region)), "Design.StorageBox.Region.Size"),
                    new(CadTexts["StorageBox.Panel.Usable"], source.LowFront
                        ? CadTexts.Format("StorageBox.Panel.Region.HeightSlope", BoxMm(source.TopAt(region.Y0) - source.Tb), BoxMm(source.TopAt(region.Y1) - source.Tb))
                        : CadTexts.Format("StorageBox.Panel.Region.HeightFlat", StorageBoxParameterResolver.F(source.Hi)), "Design.StorageBox.Region.Height"),
                    new(CadTexts["StorageBox.Region.Owner"], CadTexts["StorageBox.Region.OwnerValue"],
                        "Design.StorageBox.Region.Owner"),
                };
                // The allocation line appears only for layouts that produce an allocation; its
                // wording follows the "alloc4" parameter, ratio or equal.
                if (source.Layout.Allocation is { } allocation)
                    rows.Add(new DeskPlateLine(CadTexts["StorageBox.Panel.Region.Allocation"],
                        CadTexts.Format(StorageBoxParameterResolver.E(values, "alloc4") == "ratio"
                            ? "StorageBox.Panel.Region.AllocationRatio" : "StorageBox.Panel.Region.AllocationEqual",
                            BoxMm(allocation.Available), BoxMm(allocation.Locked), BoxMm(allocation.Remaining), allocation.Unlocked),
                        "Design.StorageBox.Region.Allocation"));
                region2.Lines = rows;
                // The scope notice always comes first. A corner note, when added, becomes a
                // warning once Ri exceeds half the smaller cell side: Ri 6 on a 10 by 30 cell
                // exceeds 5 and warns, while Ri 4 stays info.
                var regionNotices = new List<DeskPlateNotice>
                {
                    new(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, RegionScope(source, values, region), "Design.StorageBox.Region.Scope")
                };
                // Corner notes apply only to cells touching a rounded cavity corner and only when
                // the inner radius is positive.
                if (region.Corner && source.Ri > 0)
                    regionNotices.Add(new DeskPlateNotice(
                        source.Ri > 0.5 * Math.Min(region.Width, region.Depth) ? Brinelor.Desktop.App.Controls.PpNoticeKind.Warning : Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                        CadTexts.Format("StorageBox.Panel.Region.Corner", StorageBoxParameterResolver.F(source.Ri)), "Design.StorageBox.Region.Corner"));
                region2.Notices = regionNotices;
                vm.SetBlock("region", region2);
            }

            // Without a low front the help block is cleared and the method returns early; anything
            // added after this point runs only for low-front boxes.
            if (!model.LowFront)
            {
                vm.SetBlock("low-help", null);
                return;
            }
            // Low-front help lists the heights Hf and Hb, the front and back usable heights, the
            // slope, and the top taken from EnvelopeZ.
            var low = BoxBlock("low-help");
            // The slope line converts Slope to degrees with atan: 0.1 gives about 0.0997 rad, or
            // about 5.71 degrees, before it is passed to BoxMm.
            low.Lines = new[]
            {
                new DeskPlateLine(CadTexts["StorageBox.Panel.Low.Heights"],
                    CadTexts.Format("StorageBox.Panel.Low.HeightsValue", StorageBoxParameterResolver.F(model.Hf), StorageBoxParameterResolver.F(model.Hb)), "Design.StorageBox.Low.Heights"),
                new DeskPlateLine(CadTexts["StorageBox.Panel.Usable"], CadTexts.Format("StorageBox.Panel.Low.UsableValue", BoxMm(model.FrontUsableHeight), BoxMm(model.BackUsableHeight)),
                    "Design.StorageBox.Low.Usable"),
                new DeskPlateLine(CadTexts["StorageBox.Panel.Low.Slope"], CadTexts.Format("StorageBox.Panel.Low.SlopeValue", BoxMm(Math.Atan(model.Slope) * 180.0 / Math.PI)),
                    "Design.StorageBox.Low.Slope"),
                new DeskPlateLine(CadTexts["StorageBox.Panel.Low.Top"], CadTexts.Format("StorageBox.Panel.Low.TopValue", StorageBoxParameterResolver.F(model.Body.EnvelopeZ)), "Design.StorageBox.Low.Top"),
            };
            // Only an inner basis gets the inner rule text; outer and space bases both get the
            // outer rule.
            low.Notices = new[]
            {
                new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                    CadTexts[model.Basis == "inner" ? "StorageBox.Panel.Low.RuleInner" : "StorageBox.Panel.Low.RuleOuter"],
                    "Design.StorageBox.Low.Rule")
            };
            // LowFrontFigure hands back its accent through the out parameter, assigned together
            // with the figure.
            low.Figure = LowFrontFigure(model, out var accentFigure);
            low.FigureAccent = accentFigure;
            low.FigureCaption = CadTexts["StorageBox.Panel.Low.Caption"];
            vm.SetBlock("low-help", low);
        }

        /// <summary>
        /// L02, L03 and L06 share the generic equal-cell tag, as does any unrecognised layout id.
        /// </summary>
        private static string RegionTag(string layout, StorageBoxRegion region) => UiTexts[layout switch
        {
            "L01" => "StorageBox.Panel.Tag.Single",
            "L04" => region.Kind == "lock" ? "StorageBox.Panel.Tag.Locked" : "StorageBox.Panel.Tag.Derived",
            "L05" => region.Kind == "long" ? "StorageBox.Panel.Tag.Long" : "StorageBox.Panel.Tag.Small",
            _ => "StorageBox.Panel.Tag.Equal",
        }];

        /// <summary>
        /// Scope text per layout. L01 reuses the layout note. L02 and L06 name the region together
        /// with the L04 layout name. L03 gives a row letter and a 1-based column, so Row 1, Column
        /// 2 gives B and 3. L04 picks ratio or equal wording and names the depth axis when ax4 is
        /// "x", width otherwise. Any other id, L05 included, uses the long or small text according
        /// to the region's Kind.
        /// </summary>
        private static string RegionScope(StorageBoxModel model, IReadOnlyDictionary<string, TemplateParameterValue> values, StorageBoxRegion region) => model.LayoutId switch
        {
            "L01" => UiTexts["StorageBox.Panel.Layout.L01"],
            "L02" or "L06" => UiTexts.Format("StorageBox.Panel.Scope.Equal", region.Id, StorageBoxLayoutName("L04")),
            "L03" => UiTexts.Format("StorageBox.Panel.Scope.Grid", region.Id, "ABCDEF"[region.Row], region.Column + 1),
            "L04" => UiTexts.Format(StorageBoxParameterResolver.E(values, "alloc4") == "ratio" ? "StorageBox.Panel.Scope.LockRatio" : "StorageBox.Panel.Scope.LockEqual",
                region.Id, UiTexts[StorageBoxParameterResolver.E(values, "ax4") == "x" ? "StorageBox.Panel.AxisDepth" : "StorageBox.Panel.AxisWidth"]),
            _ => region.Kind == "long" ? UiTexts["StorageBox.Panel.Scope.Long"] : UiTexts.Format("StorageBox.Panel.Scope.Small", region.Id),
        };
    }
}
