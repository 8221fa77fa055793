/*
 * Builds the readout blocks for the bag clip template's settings panel: style notes, bag width and
 * height, a stack figure, derived sizes, and one fit readout for the rod, slide or elastic style.
 * Each block is fetched by key with BgcBlock, reset with BgcClear, filled with lines, an optional
 * figure and notices, then handed back through vm.SetBlock under the same key. The style code
 * comes from the parameter values, and the numbers come from the source model. BagClipSourceNotice
 * builds an optional state notice, "bag" or "fit", which is appended after the rule notice of each
 * data block. Fit blocks for styles that are not selected are set to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Used as a small positive threshold, so a value such as 1e-12 counts as zero in the checks
    /// below. A short height or cover diameter of that size therefore selects the plain text, and a
    /// flare that small does not thin the sleeve wall.
    /// </summary>
    private const double SplitCollarAxisRotationTolerance = 1e-9;

    /// <summary>
    /// Always sets all four blocks: style-note, bag-readout, stack-figure and size-readout. When
    /// source is null or lacks geometry, a block keeps only its rule notice plus any state notice,
    /// with no lines or figure.
    /// </summary>
    private void RefreshBagClipBagBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        BagClipModel? current,
        bool pending,
        BagClipModel? source,
        CadPartSetTemplateInstance? shown)
    {
        // The style is read from the parameter values rather than from source, so the note follows
        // the current selection. The value also becomes part of a text key, so "S03" looks up
        // "BagClip.Panel.StyleRule.S03".
        var style = BagClipParameterResolver.E(values, "style");

        var noteBlock = BgcBlock("style-note");
        BgcClear(noteBlock);
        var noteNotices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["BagClip.Panel.StyleRule." + style], "Design.BagClip.Note.style"),
        };

        // The candidate warning is inserted between the style rule and the not-seal note, so the
        // note order is rule, warning, then not-seal.
        if (style == "S03")
        {
            noteNotices.Add(new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["BagClip.Panel.Candidate"], "Design.BagClip.Note.candidate"));
        }

        noteNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["BagClip.Panel.NotSeal"], "Design.BagClip.Note.notSeal"));
        noteBlock.Notices = noteNotices;
        vm.SetBlock("style-note", noteBlock);

        // When BagClipSourceNotice returns null, stateNotices is an empty array, and spreading it
        // into the notice lists below adds nothing.
        var sourceNotice = BagClipSourceNotice(current, pending, source, shown, "bag");
        var stateNotices = sourceNotice is null ? Array.Empty<DeskPlateNotice>() : new[] { sourceNotice };

        var bagBlock = BgcBlock("bag-readout");
        BgcClear(bagBlock);
        var lines = new List<DeskPlateLine>();
        var notices = new List<DeskPlateNotice>();
        if (source is not null)
        {
            var value = source;
            // A bag that is not in use gets only an off notice and no width or height lines.
            if (!value.Bag.Use)
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["BagClip.Bag.Off"], "Design.BagClip.Bag.Off"));
            }
            else
            {
                // The "sides" fold shows three figures: Wflat, Sf and W. Any other fold shows W
                // together with the display name of the fold choice.
                lines.Add(new DeskPlateLine(
                    CadTexts["BagClip.Bag.Width"],
                    value.Bag.Fold == "sides"
                        ? CadTexts.Format("BagClip.Bag.WidthSides", BgcMm(value.Bag.Wflat), BgcMm(value.Bag.Sf), BgcMm(value.Bag.W))
                        : CadTexts.Format("BagClip.Bag.WidthValue", BgcMm(value.Bag.W), BagClipChoiceName("bag.fold", value.Bag.Fold)),
                    "Design.BagClip.Bag.Width"));
                // Hfree matches only when it holds three values. The format arguments are passed
                // as second, first, short. HeightShort is chosen only when the short value exceeds
                // the tolerance. Without Hfree, HneedValue is shown if it is finite, otherwise a
                // dash.
                lines.Add(new DeskPlateLine(
                    CadTexts["BagClip.Bag.Height"],
                    value.Hfree is (var heightFirst, var heightSecond, var heightShort)
                        ? CadTexts.Format(heightShort > SplitCollarAxisRotationTolerance ? "BagClip.Bag.HeightShort" : "BagClip.Bag.HeightValue", BgcMm(heightSecond), BgcMm(heightFirst), BgcMm(heightShort))
                        : CadTexts.Format("BagClip.Bag.HeightUnknown", double.IsFinite(value.HneedValue) ? BgcMm(value.HneedValue) : "—"),
                    "Design.BagClip.Bag.Height"));
            }
        }

        notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["BagClip.Bag.Rule"], "Design.BagClip.Bag.Rule"));
        bagBlock.Lines = lines;
        bagBlock.Notices = [.. notices, .. stateNotices];
        vm.SetBlock("bag-readout", bagBlock);

        var stackBlock = BgcBlock("stack-figure");
        BgcClear(stackBlock);
        // The stack readout and figure need both geometry and a bag in use. Otherwise only the
        // notices below are set.
        if (source is { HasGeometry: true } stackSource && stackSource.Bag.Use)
        {
            var sourceLines = new List<DeskPlateLine>();
            // A "meas" bag shows the measured T. Otherwise the text shows the raw thickness
            // rounded through R with 4, the unit label ("μm" for "um", "mm" for anything else),
            // the layer count (0 when N is null), and the resulting T.
            sourceLines.Add(new DeskPlateLine(
                CadTexts["BagClip.Stack.Value"],
                stackSource.Bag.By == "meas"
                    ? CadTexts.Format("BagClip.Stack.Meas", BgcMm3(stackSource.Bag.T))
                    : CadTexts.Format("BagClip.Stack.Layers", BagClipParameterResolver.R(stackSource.Bag.TRaw, 4), stackSource.Bag.Unit == "um" ? "μm" : "mm", stackSource.Bag.N ?? 0, BgcMm3(stackSource.Bag.T)),
                "Design.BagClip.Stack.Value"));
            // Only the first zone whose kind is "seal" is shown. Its width is U1 - U0, so U0 = 2
            // and U1 = 10 give 8.
            foreach (var zone in stackSource.Bag.Zones.Where(z => z.Kind == "seal").Take(1))
            {
                sourceLines.Add(new DeskPlateLine(
                    CadTexts["BagClip.Stack.Seal"],
                    zone.T is double sealStackThickness
                        ? CadTexts.Format("BagClip.Stack.SealValue", BgcMm(zone.U1 - zone.U0), BgcMm3(sealStackThickness))
                        : CadTexts["BagClip.Stack.Unknown"],
                    "Design.BagClip.Stack.Seal"));
            }

            // The zip line appears only when Zip is set. It shows the start Y0 and the height Y1 -
            // Y0.
            if (stackSource.Bag.Zip is { } zipZone)
            {
                sourceLines.Add(new DeskPlateLine(
                    CadTexts["BagClip.Stack.Zip"],
                    zipZone.T is double zipThickness
                        ? CadTexts.Format("BagClip.Stack.ZipValue", BgcMm(zipZone.Y0), BgcMm(zipZone.Y1 - zipZone.Y0), BgcMm3(zipThickness))
                        : CadTexts["BagClip.Stack.Unknown"],
                    "Design.BagClip.Stack.Zip"));
            }

            // Cover matches only when it holds four values. A diameter above the tolerance shows
            // half of it in place of the height, so a diameter of 6 gives 3.
            if (stackSource.Cover is (var coverWidth, var coverDepth, var coverHeight, var coverDiameter))
            {
                sourceLines.Add(new DeskPlateLine(
                    CadTexts["BagClip.Stack.Cover"],
                    coverDiameter > SplitCollarAxisRotationTolerance
                        ? CadTexts.Format("BagClip.Stack.CoverShort", BgcMm(coverWidth), BgcMm(coverDepth), BgcMm(coverDiameter / 2.0))
                        : CadTexts.Format("BagClip.Stack.CoverValue", BgcMm(coverWidth), BgcMm(coverDepth), BgcMm(coverHeight)),
                    "Design.BagClip.Stack.Cover"));
            }

            stackBlock.Lines = sourceLines;
            // BagClipCoverFigure returns the figure and also supplies the accent through its out
            // parameter.
            stackBlock.Figure = BagClipCoverFigure(stackSource, out var figureAccent);
            stackBlock.FigureAccent = figureAccent;
            stackBlock.FigureCaption = CadTexts["BagClip.Stack.FigureCaption"];
        }

        // Notices are assigned whether or not lines were built, so the rule notice always shows.
        stackBlock.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["BagClip.Stack.Rule"], "Design.BagClip.Stack.Rule"), .. stateNotices];
        vm.SetBlock("stack-figure", stackBlock);

        var sizeBlock = BgcBlock("size-readout");
        BgcClear(sizeBlock);
        // Besides geometry, a Length value is required. Without it the size block has no lines.
        if (source is { HasGeometry: true } sizeSource && sizeSource.Length is { } length)
        {
            // The key is the reverse of By: "total" selects DerivedEff and anything else selects
            // DerivedTotal, with Le, Lt and K passed in that order. One extra line per MemberSizes
            // entry follows, and each entry's key becomes the suffix of that line's id.
            sizeBlock.Lines = new DeskPlateLine[]
            {
                new(CadTexts["BagClip.Size.Derived"], CadTexts.Format(length.By == "total" ? "BagClip.Size.DerivedEff" : "BagClip.Size.DerivedTotal", BgcMm(length.Le), BgcMm(length.Lt), BgcMm(length.K)), "Design.BagClip.Size.Derived"),
                new(CadTexts["BagClip.Size.Envelope"], CadTexts.Format(sizeSource.Two ? "BagClip.Size.EnvelopeAssembly" : "BagClip.Size.EnvelopeUnloaded", BgcT3(sizeSource.EnvelopeSize)), "Design.BagClip.Size.Envelope"),
                new(CadTexts["BagClip.Size.Segment"], CadTexts.Format("BagClip.Size.SegmentValue", BgcMm(sizeSource.Segment.Item1), BgcMm(sizeSource.Segment.Item2), BgcMm(sizeSource.Leff)), "Design.BagClip.Size.Segment"),
            }.Concat(sizeSource.MemberSizes.Select(kv => new DeskPlateLine(CadTexts.Format("BagClip.Summary.Member", BagClipRoleName(kv.Key)), BgcT3(kv.Value), "Design.BagClip.Size.Member." + kv.Key))).ToArray();
        }

        sizeBlock.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["BagClip.Size.Rule"], "Design.BagClip.Size.Rule"), .. stateNotices];
        vm.SetBlock("size-readout", sizeBlock);
    }

    /// <summary>
    /// Shows at most one of three style blocks. A block is set only when the selected style,
    /// source.Style and HasGeometry all agree. If the selected style differs from the source
    /// model's style, all three blocks are set to null.
    /// </summary>
    private void RefreshBagClipFitBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, BagClipModel? current, bool pending, BagClipModel? source, CadPartSetTemplateInstance? shown)
    {
        var style = BagClipParameterResolver.E(values, "style");
        var fitSourceNotice = BagClipSourceNotice(current, pending, source, shown, "fit");
        var fitStateNotices = fitSourceNotice is null ? Array.Empty<DeskPlateNotice>() : new[] { fitSourceNotice };

        // The && chain stops at a null source, so source.HasGeometry is read only when source
        // exists.
        if (style == "S01" && source?.Style == "S01" && source.HasGeometry)
        {
            var value = source;
            var rod = BgcBlock("rod-readout");
            BgcClear(rod);
            var rodLines = new List<DeskPlateLine>();
            // The third figure is the difference Ds - D, so D = 8 and Ds = 8.2 give 0.2.
            rodLines.Add(new DeskPlateLine(CadTexts["BagClip.Rod.Inner"], CadTexts.Format("BagClip.Rod.InnerValue", BgcMm(value.D), BgcMm3(value.Ds), BgcMm3(value.Ds - value.D)), "Design.BagClip.Rod.Inner"));
            rodLines.Add(new DeskPlateLine(CadTexts["BagClip.Rod.Seat"], CadTexts.Format("BagClip.Rod.SeatValue", BgcMm(value.ShoulderDiameter), BgcMm(value.ShoulderLength)), "Design.BagClip.Rod.Seat"));
            // The last argument subtracts Flare from the wall only when both Flare and FlareLength
            // exceed the tolerance, so a wall of 1.5 with a flare of 0.3 gives 1.2.
            rodLines.Add(new DeskPlateLine(CadTexts["BagClip.Rod.Sleeve"], CadTexts.Format("BagClip.Rod.SleeveValue", BgcMm(value.SleeveLength), BgcMm(value.SleeveWall), BgcMm3(value.Slit), value.Flare > SplitCollarAxisRotationTolerance && value.FlareLength > SplitCollarAxisRotationTolerance ? BgcMm(value.SleeveWall - value.Flare) : BgcMm(value.SleeveWall)), "Design.BagClip.Rod.Sleeve"));
            {
                var wrap = value.Wrap;
                if (wrap is not null)
                {
                    // The block text is chosen only for a gap below -0.005. A gap of -0.003 still
                    // uses WrapValue, while -0.01 uses WrapBlock. Half the gap is passed as a
                    // fourth value.
                    rodLines.Add(new DeskPlateLine(CadTexts["BagClip.Rod.Wrap"], CadTexts.Format(wrap.Gap < -0.005 ? "BagClip.Rod.WrapBlock" : "BagClip.Rod.WrapValue", BgcMm3(wrap.Span), BgcMm3(value.Ds), BgcMm3(wrap.Gap), BgcMm3(wrap.Gap / 2.0)), "Design.BagClip.Rod.Wrap"));
                    // The slit uses the same -0.005 cutoff on SlitGap and shows the model slit,
                    // the wrap slit and their gap.
                    rodLines.Add(new DeskPlateLine(CadTexts["BagClip.Rod.Slit"], CadTexts.Format(wrap.SlitGap < -0.005 ? "BagClip.Rod.SlitBlock" : "BagClip.Rod.SlitValue", BgcMm3(value.Slit), BgcMm3(wrap.Slit), BgcMm3(wrap.SlitGap)), "Design.BagClip.Rod.Slit"));
                }
                else
                {
                    // Without a wrap, a single off line replaces both the wrap and slit lines.
                    rodLines.Add(new DeskPlateLine(CadTexts["BagClip.Rod.Wrap"], CadTexts["BagClip.Rod.WrapOff"], "Design.BagClip.Rod.Wrap"));
                }
                rod.Lines = rodLines;
                rod.Figure = BagClipRodFigure(value, out var rodFigureAccent);
                rod.FigureAccent = rodFigureAccent;
                rod.FigureCaption = CadTexts["BagClip.Rod.FigureCaption"];
                rod.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["BagClip.Rod.Rule"], "Design.BagClip.Rod.Rule"), .. fitStateNotices];
                vm.SetBlock("rod-readout", rod);
            }
        }
        else
        {
            // When the condition fails, the rod key is set to null instead of a block.
            vm.SetBlock("rod-readout", null);
        }

        if (style == "S02" && source?.Style == "S02" && source.HasGeometry)
        {
            var value = source;
            var slide = BgcBlock("slide-readout");
            BgcClear(slide);
            var slideLines = new List<DeskPlateLine>();
            slideLines.Add(new DeskPlateLine(CadTexts["BagClip.Slide.Where"], CadTexts["BagClip.Slide.WhereValue"], "Design.BagClip.Slide.Where"));
            slideLines.Add(new DeskPlateLine(CadTexts["BagClip.Slide.Guide"], CadTexts.Format("BagClip.Slide.GuideValue", BgcMm3(value.Guide), BgcMm3(value.GuideHalf)), "Design.BagClip.Slide.Guide"));
            slideLines.Add(new DeskPlateLine(CadTexts["BagClip.Slide.Enter"], CadTexts.Format("BagClip.Slide.EnterValue", BgcMm(value.Travel), BgcMm(value.SliderLength), BgcMm(value.BaseLength)), "Design.BagClip.Slide.Enter"));
            // The Delta state string is appended to the text key, and D is shown as an absolute
            // value. Without Delta, only the clamp gap is shown.
            slideLines.Add(new DeskPlateLine(CadTexts["BagClip.Slide.Clamp"], value.Delta is { } delta ? CadTexts.Format("BagClip.Slide.Clamp." + delta.State, BgcMm3(value.ClampGap), BgcMm3(delta.T), BgcMm3(Math.Abs(delta.D))) : CadTexts.Format("BagClip.Slide.ClampOff", BgcMm3(value.ClampGap)), "Design.BagClip.Slide.Clamp"));
            slideLines.Add(new DeskPlateLine(CadTexts["BagClip.Slide.Rib"], CadTexts.Format("BagClip.Slide.RibValue", BgcMm3(value.RibHeight), BgcMm(value.RibY), BgcMm(value.RibWidth)), "Design.BagClip.Slide.Rib"));
            // The detent line tests Bump > 0 directly, not against the tolerance.
            slideLines.Add(new DeskPlateLine(CadTexts["BagClip.Slide.Detent"], value.Bump > 0 ? CadTexts.Format("BagClip.Slide.DetentValue", BgcMm3(value.Bump), BgcMm(value.BumpAt)) : CadTexts["BagClip.Slide.DetentNone"], "Design.BagClip.Slide.Detent"));
            slide.Lines = slideLines;
            slide.Figure = BagClipSlideFigure(value, out var slideFigureAccent);
            slide.FigureAccent = slideFigureAccent;
            slide.FigureCaption = CadTexts["BagClip.Slide.FigureCaption"];
            slide.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["BagClip.Slide.Rule"], "Design.BagClip.Slide.Rule"), .. fitStateNotices];
            vm.SetBlock("slide-readout", slide);
        }
        else
        {
            // When the condition fails, the slide key is set to null.
            vm.SetBlock("slide-readout", null);
        }

        if (style == "S03" && source?.Style == "S03" && source.HasGeometry)
        {
            var value = source;
            var elasticFigure = BgcBlock("elastic-figure");
            BgcClear(elasticFigure);
            // LoopOuter and LoopInner are shown doubled, with their difference as the loop wall,
            // so 5 and 3.5 give 10, 7 and 1.5. The gap line shows G0 and G0 + Toe.
            var elasticLines = new DeskPlateLine[]
            {
                new(CadTexts["BagClip.Elastic.Gap"], CadTexts.Format("BagClip.Elastic.GapValue", BgcMm3(value.G0), BgcMm3(value.G0 + value.Toe), BgcMm(value.JawStart), BgcMm(value.JawEnd)), "Design.BagClip.Elastic.Gap"),
                new(CadTexts["BagClip.Elastic.Loop"], CadTexts.Format("BagClip.Elastic.LoopValue", BgcMm(2.0 * value.LoopOuter), BgcMm(2.0 * value.LoopInner), BgcMm(value.LoopOuter - value.LoopInner), BgcMm(value.RootRadius)), "Design.BagClip.Elastic.Loop"),
                new(CadTexts["BagClip.Elastic.Arm"], CadTexts.Format("BagClip.Elastic.ArmValue", BgcMm(value.ArmThickness), BgcMm(value.JawWidth), BgcMm(value.GripLength), BgcMm(value.GripFlare)), "Design.BagClip.Elastic.Arm"),
            };
            elasticFigure.Lines = elasticLines;
            elasticFigure.Figure = BagClipElasticFigure(value, out var elasticFigureAccent);
            elasticFigure.FigureAccent = elasticFigureAccent;
            elasticFigure.FigureCaption = CadTexts["BagClip.Elastic.FigureCaption"];
            elasticFigure.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["BagClip.Elastic.Rule"], "Design.BagClip.Elastic.Rule"), .. fitStateNotices];
            vm.SetBlock("elastic-figure", elasticFigure);
        }
        else
        {
            // When the condition fails, the elastic key is set to null.
            vm.SetBlock("elastic-figure", null);
        }
    }
}
