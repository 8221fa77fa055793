/*
 * Rebuilds the bookmark settings panel's readouts for name text, layout, art and trace from the
 * resolved parameter values, the text shaping cache and the source evaluation, and stores each one
 * in the panel under a fixed key. The editor's draft state and the pending-import flag decide
 * which actions get a command: some need only a draft with no errors, while others also need no
 * bookmark import in progress. The source notice built once at the start is added to the name,
 * layout and art blocks but not to the trace block.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Resources;
using TorviNia.AiClient;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using Clipper2Lib;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.Bookmark;
using SkiaSharp;
using Brinelor.Desktop.Accounts;
using TorviNia.Importing;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Content;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Numerics;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Utilities;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Rebuilds the bookmark panel's name, layout, art and trace readout blocks.
    /// </summary>
    private void RefreshBookmarkArtBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        BookmarkEvaluation? current, bool pending,
        BookmarkEvaluation? source, CadPartSetTemplateInstance? shown)
    {
        // The notice becomes a zero- or one-element array, so each block can spread it into its
        // notice list without a null check.
        var notice = BookmarkSourceNotice(current, pending, source, shown, "art");
        var noticeArr = notice == null ? Array.Empty<DeskPlateNotice>() : new[] { notice };
        // A null _bmkEdit fails the property pattern, so draftClean is false both when there is no
        // edit state and when the draft has errors.
        var draftClean = _bmkEdit?.DraftErrors is { Count: 0 };
        var locked = draftClean && !IsBookmarkImportPending;
        var draftFirst = BmkT("Design.Bookmark.Panel.DraftFirst");
        // When an action has no command, this tooltip gives the reason: a busy import takes
        // priority over the draft message.
        var lockedTip = IsBookmarkImportPending
            ? BmkT("Design.Bookmark.Panel.ImportBusy")
            : draftFirst;

        {
            var nameLines = new List<DeskPlateLine>();
            // Name rows are listed only when the name is on, but the notices below are built
            // either way.
            if (TorviNia.Core.Templates.BookmarkParameterResolver.NameOn(values))
            {
                // The glyph status falls through in order: cache not filled yet, name not shaped,
                // missing glyphs, then ready. If any missing glyph has the "nofont" kind, the
                // whole line reports an unavailable font instead of listing characters. Otherwise
                // each missing glyph is shown as its scalar followed by its code-point text,
                // joined with the localized separator.
                var glyphs = BookmarkTextCached(values)?.Name;
                var glyphLine = BookmarkTextCached(values) == null
                    ? BmkT("Design.Bookmark.Text.Fetching")
                    : glyphs == null
                        ? BmkT("Design.Bookmark.Text.NotShaped")
                        : glyphs.Missing.Count > 0
                            ? BmkF(glyphs.Missing.Any(g => g.Kind == BookmarkFontUnavailableKind)
                                    ? "Design.Bookmark.Text.FontUnavailable"
                                    : "Design.Bookmark.Text.Missing",
                                string.Join(BmkT("Design.Bookmark.Arg.ListSeparator"), glyphs.Missing.Select(g => $"{g.Scalar} {g.CodePointText}")))
                            : BmkF("Design.Bookmark.Text.Ready", BookmarkChoiceName("t1.f", BookmarkParameterResolver.NameFont(values)), BookmarkParameterResolver.ScalarLength(BookmarkParameterResolver.NameText(values)));
                nameLines.Add(new DeskPlateLine(BmkT("Design.Bookmark.Text.Glyphs"), glyphLine, "Design.Bookmark.Text.Glyphs"));
                // The height row appears only once the source evaluation has an actual height. Ink
                // size falls back to a dash unless both ink width and ink height are present.
                if (source?.Derived.ActualHeight is { } hact)
                    nameLines.Add(new DeskPlateLine(
                        BookmarkDerivedName("d.hact"),
                        BmkF(BookmarkParameterResolver.HeightMode(values) == "auto" ? "Design.Bookmark.Text.HeightAuto" : "Design.Bookmark.Text.HeightManual",
                            BmkMm(hact), source.Dims is { InkWidth: { } iw, InkHeight: { } ih } ? BmkT2(iw, ih) : "—"),
                        "Design.Bookmark.Text.Height"));
            }
            var nameNotices = new List<DeskPlateNotice>();
            nameNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, BmkF("Design.Bookmark.Text.Rule", 32), "Design.Bookmark.Text.Rule"));
            nameNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, BmkT("Design.Bookmark.Text.Cavity"), "Design.Bookmark.Text.Cavity"));
            // The cleared notice is inserted at index 0 so it comes before the two rule notices.
            // It checks NameEnabled and a scalar length of zero, which is a different test from
            // the NameOn check used for the rows above.
            if (BookmarkParameterResolver.NameEnabled(values)
                && BookmarkParameterResolver.ScalarLength(BookmarkParameterResolver.NameText(values)) == 0)
                nameNotices.Insert(0, new DeskPlateNotice(PpNoticeKind.Info, BmkT("Design.Bookmark.Text.Cleared"), "Design.Bookmark.Text.Cleared"));
            // Notice order is the name notices first, then the shared source notice.
            var nameBlock = BmkReadout("name-readout", nameLines, [.. nameNotices, .. noticeArr]);
            // Locate needs only a clean draft, not the absence of a pending import, so it is
            // offered with the draftFirst tip rather than lockedTip.
            nameBlock.Actions =
            [
                new DeskPlateAction(
                    BmkT("Design.Bookmark.Text.Locate"),
                    draftClean ? new AsyncRelayCommand(StartBookmarkTextFlowAsync) : null,
                    "Design.Bookmark.Text.Locate", "ghost", draftFirst),
            ];
            vm.SetBlock("name-readout", nameBlock);
        }
        // The display name of the "lr" layout choice depends on the body, so it is refreshed here.
        if (vm.Fields.TryGetValue("lay", out var layField))
            foreach (var choice in layField.Parameter.DisplayChoices.Where(c => c.Value == "lr"))
                choice.RefreshDisplayName(BookmarkLayoutChoiceName(BookmarkSlipAlongAxis(values), "lr"));
        {
            // The current-layout row uses the same body-dependent naming as the "lr" choice
            // refreshed just above.
            var lines = new List<DeskPlateLine>
            {
                new DeskPlateLine(BmkT("Design.Bookmark.Lay.Current"), BookmarkLayoutChoiceName(BookmarkSlipAlongAxis(values), BookmarkParameterResolver.Layout(values)), "Design.Bookmark.Lay.Current"),
            };
            // For S01 bodies the direction row is inserted above the layout row, and the rule
            // notice switches from the plaque wording to the slip wording.
            if (BookmarkParameterResolver.IsS01(values))
                lines.Insert(0, new DeskPlateLine(BmkT("Design.Bookmark.Lay.Direction"), BookmarkChoiceName("t1.dir", BookmarkParameterResolver.Direction(values)), "Design.Bookmark.Lay.Direction"));
            vm.SetBlock("lay-readout", BmkReadout("lay-readout", lines, [new DeskPlateNotice(PpNoticeKind.Info, BmkT(BookmarkParameterResolver.IsS01(values) ? "Design.Bookmark.Lay.RuleSlip" : "Design.Bookmark.Lay.RulePlaque"), "Design.Bookmark.Lay.Rule"), .. noticeArr]));
        }
        // A null item list counts as empty. An item is counted as lib or svg by namespace prefix
        // and as draw only on an exact match, so for namespaces lib:a, draw, svg:b and x the
        // totals are 4, 1, 1, 1, and x appears only in the total.
        var items = BookmarkParameterResolver.Items(values) ?? Array.Empty<CookieCutterItem>();
        var libCount = items.Count(i => i.Namespace.StartsWith("lib:", StringComparison.Ordinal));
        var drawCount = items.Count(i => i.Namespace == "draw");
        var svgCount = items.Count(i => i.Namespace.StartsWith("svg:", StringComparison.Ordinal));
        {
            // The items value gets a dormant suffix when art is off, so the items are still
            // counted but marked unused.
            var lines = new List<DeskPlateLine>
            {
                new DeskPlateLine(BmkT("Design.Bookmark.Art.Current"), BookmarkArgumentText(BookmarkParameterResolver.ArtLabel(values)), "Design.Bookmark.Art.Current"),
                new DeskPlateLine(
                    BmkT("Design.Bookmark.Art.Items"),
                    BmkF("Design.Bookmark.Art.ItemsValue", items.Count, libCount, drawCount, svgCount) + (BookmarkParameterResolver.ArtOn(values) ? "" : BmkT("Design.Bookmark.Art.ItemsDormant")),
                    "Design.Bookmark.Art.Items"),
            };
            // Per-item rows follow the two summary rows.
            lines.AddRange(BookmarkItemRowLines(values));
            // The graphic row needs all three conditions: art on, library source, and a key that
            // the template definition resolves to a graphic.
            if (BookmarkParameterResolver.ArtOn(values)
                && BookmarkParameterResolver.ArtSource(values) == "lib"
                && BookmarkTemplateDefinition.Graphic(BookmarkParameterResolver.GraphicKey(values)) is { } g)
                lines.Add(new DeskPlateLine(BmkT("Design.Bookmark.Art.Graphic"), BookmarkGraphicName(g.Key), "Design.Bookmark.Art.GraphicName"));
            // An SVG reference counts as kept only when its keep flag is set and _bmkSvgSources
            // holds its resource.
            if (BookmarkParameterResolver.SvgReference(values) is { } art)
                lines.Add(new DeskPlateLine(BmkT("Design.Bookmark.Art.Svg"), BmkF("Design.Bookmark.Resource.SvgValue", art.Name, art.Resource, BmkT(art.Keep && _bmkSvgSources.ContainsKey(art.Resource) ? "Design.Bookmark.Resource.Kept" : "Design.Bookmark.Resource.NotKept")), "Design.Bookmark.Art.SvgLine"));
            if (BmkLayerLine(source, "tex", "Design.Bookmark.Art.Status") is { } artItem)
                lines.Add(artItem);
            // Art notice order is the rule, then the shared source notice, then any import notices
            // for the "art" target.
            var artNotices = new List<DeskPlateNotice>();
            artNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, BmkT("Design.Bookmark.Art.Rule"), "Design.Bookmark.Art.Rule"));
            artNotices.AddRange(noticeArr);
            artNotices.AddRange(BookmarkImportNotices("art"));
            var artBlock = BmkReadout("art-source", lines, artNotices);
            // Pick graphic needs only a clean draft, but editing in 2D, SVG import and fit also
            // need no pending import. Fit is added only while art is on, and import-specific
            // actions come last.
            var artActions = new List<DeskPlateAction>();
            artActions.Add(new DeskPlateAction(BmkT("Design.Bookmark.Art.PickGraphic"), draftClean ? new AsyncRelayCommand(PickBookmarkGraphicAsync) : null, "Design.Bookmark.Art.PickGraphic", "soft", draftFirst));
            artActions.Add(new DeskPlateAction(BmkT("Design.Bookmark.Art.Edit2D"), locked ? new RelayCommand(() => OpenBookmark2D("art")) : null, "Design.Bookmark.Edit2D.Art", "soft", lockedTip));
            artActions.Add(new DeskPlateAction(BmkT("Design.Bookmark.Art.ImportSvg"), locked ? new RelayCommand(() => ImportBookmarkSvg("art")) : null, "Design.Bookmark.Import.Art", "ghost", lockedTip));
            if (BookmarkParameterResolver.ArtOn(values))
                artActions.Add(new DeskPlateAction(BmkT("Design.Bookmark.Art.Fit"), locked ? new AsyncRelayCommand(FitBookmarkArtAsync) : null, "Design.Bookmark.Art.Fit", "ghost", lockedTip));
            artActions.AddRange(BookmarkImportActions("art", values));
            artBlock.Actions = artActions;
            vm.SetBlock("art-source", artBlock);
        }

        // The trace block has no current row when no trace is set, but it still gets its rule
        // notice and import action.
        var traceLines = new List<DeskPlateLine>();
        if (TorviNia.Core.Templates.BookmarkParameterResolver.Trace(values) is { } trace)
        {
            // "Kept" needs both the tr.keep flag, which defaults to false, and an image for that
            // resource in _bmkTraceImages.
            var kept = BookmarkParameterResolver.Flag(values, "tr.keep", false) && _bmkTraceImages.ContainsKey(trace.Resource);
            traceLines.Add(new DeskPlateLine(
                BmkT("Design.Bookmark.Trace.Current"),
                BmkF("Design.Bookmark.Trace.CurrentValue", trace.Name, trace.Resource,
                    BmkT(kept ? "Design.Bookmark.Resource.Kept" : "Design.Bookmark.Resource.NotKept")),
                "Design.Bookmark.Trace.Current"));
        }
        // Unlike the other three blocks, the trace notices leave out the shared source notice.
        var traceNotices = new List<DeskPlateNotice>();
        traceNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, BmkT("Design.Bookmark.Trace.Rule"), "Design.Bookmark.Trace.Rule"));
        traceNotices.AddRange(BookmarkImportNotices("trace"));
        var traceBlock = BmkReadout("trace-readout", traceLines, traceNotices);
        var traceActions = new List<DeskPlateAction>();
        traceActions.Add(new DeskPlateAction(BmkT("Design.Bookmark.Trace.Import"), locked ? new RelayCommand(ImportBookmarkTrace) : null, "Design.Bookmark.Import.Trace", "ghost", lockedTip));
        traceActions.AddRange(BookmarkImportActions("trace", values));
        traceBlock.Actions = traceActions;
        vm.SetBlock("trace-readout", traceBlock);
    }

    /// <summary>The missing-glyph kind reported when the line's font itself is unavailable.</summary>
    private static string BookmarkFontUnavailableKind => "nofont";
}
