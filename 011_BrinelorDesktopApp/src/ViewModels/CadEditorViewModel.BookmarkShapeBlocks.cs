/*
 * Builds the read-only rows and notices that the bookmark template settings panel shows: record
 * settings, card content, detach and delete details, and the shape readouts.
 * RefreshBookmarkShapeBlocks reads the parameter values and evaluations and assembles localized
 * DeskPlateLine rows through BmkT and BmkF. It stores each block in the settings view model by id,
 * and passes null to hide a block that does not apply. RevealBookmarkBatchGroupOnce keeps the last
 * view model and batch id in a field, so the batch groups open only once per pending batch. The
 * remaining helpers are static and return rows for their callers to place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brinelor.Desktop.App.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bookmark;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Holds the view model instance and batch id whose "batch" groups were last expanded. It is
    /// null when no batch is pending, so the same groups are not forced open again on every
    /// refresh.
    /// </summary>
    private (TemplateSettingsViewModel Vm, string Bid)? _bmkBatchGroupOpened;

    /// <summary>
    /// Every parameter key is prefixed by kind; for kind "x" it reads "x.st", "x.lk" and "x.prev".
    /// The link and conditions rows appear only when the ".st" enum value is "rec". The scope row
    /// is always yielded, and always last.
    /// </summary>
    private static IEnumerable<DeskPlateLine> BookmarkRecordLines(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        var linked = values.GetValueOrDefault(kind + ".st") is TemplateEnumValue st && st.Value == "rec";
        if (linked)
        {
            // The link row is skipped when the ".lk" text is null or empty.
            var enKohde = BookmarkParameterResolver.T(values, kind + ".lk");
            if (!string.IsNullOrEmpty(enKohde)) yield return new DeskPlateLine(BmkT("Design.Bookmark.Record.Link"), enKohde, "Design.Bookmark.Record." + kind + ".LinkInfo");
        }
        if (linked) yield return new DeskPlateLine(BmkT("Design.Bookmark.Record.Conditions"), BookmarkArgumentText(BookmarkParameterResolver.RecordConditionText(values, kind)), "Design.Bookmark.Record." + kind + ".Conditions");
        var n = BookmarkParameterResolver.T(values, kind + ".prev");
        if (!string.IsNullOrEmpty(n))
        {
            // The ".prev" text is pipe-separated. The first field picks the label, and the last
            // field is a reason only when there are at least three fields. For example, "a|b|c"
            // gives label "a" with reason "c", while "a|b" gives no reason.
            var p = n.Split('|');
            // The label resolves from the resource key, then from the phrase table, and finally
            // falls back to the raw first field.
            var label = BookmarkResolve(BookmarkParameterResolver.ResourceKey("rec." + kind + "." + p[0]), BookmarkParameterResolver.Phrases.GetValueOrDefault("rec." + kind + "." + p[0], p[0]));
            var why = p.Length > 2 ? p[^1] : "";
            yield return new DeskPlateLine(BmkT("Design.Bookmark.Record.Previous"),
                BmkF("Design.Bookmark.Record.PreviousValue", label) + (why.Length > 0 ? BmkF("Design.Bookmark.Record.PreviousWhy", BookmarkArgumentText(why)) : ""),
                "Design.Bookmark.Record." + kind + ".Previous");
        }
        yield return new DeskPlateLine(BmkT("Design.Bookmark.Record.Scope"), BmkT("Design.Bookmark.Record.Scope." + kind), "Design.Bookmark.Record." + kind + ".Scope");
    }

    private static IEnumerable<DeskPlateLine> BookmarkCardContentLines(CadPartSetTemplateInstance instance)
    {
        var values = instance.Parameters;
        // Because && binds tighter than ||, the source counts as kept in two cases: when the SVG
        // reference says Keep, or when the "tr.keep" flag is set and a trace exists.
        var keep = (BookmarkParameterResolver.SvgReference(values)?.Keep ?? false) || BookmarkParameterResolver.Flag(values, "tr.keep", false) && BookmarkParameterResolver.Trace(values) != null;
        yield return new DeskPlateLine(BmkT("Design.Bookmark.Card.Content"),
            BmkF("Design.Bookmark.Card.ContentValue", BookmarkArgumentText(BookmarkParameterResolver.ArtLabel(values)), BmkT(keep ? "Design.Bookmark.Card.SourceKept" : "Design.Bookmark.Card.SourceNotKept")), "Design.Bookmark.Card.Content");
        // A group source name is shown only when the "pg" reference is on; otherwise the localized
        // "not used" text is shown.
        var group = BookmarkParameterResolver.RefOn(values, "pg") ? BookmarkChoiceName("pg.src", BookmarkParameterResolver.Source(values, "pg")) : BmkT("Design.Bookmark.Group.NotUsed");
        // The depth value is "k.d" when Neg is true and "k.h" otherwise, rounded to 3 places.
        yield return new DeskPlateLine(BmkT("Design.Bookmark.Card.Structure"),
            BmkF("Design.Bookmark.Card.StructureValue", BookmarkStyleName(BookmarkParameterResolver.Style(values)), BookmarkChoiceName("k.pol", BookmarkParameterResolver.Polarity(values)), BookmarkParameterResolver.R(BookmarkParameterResolver.N(values, BookmarkParameterResolver.Neg(values) ? "k.d" : "k.h"), 3), group), "Design.Bookmark.Card.Structure");
    }

    private static IReadOnlyList<DeskPlateLine> BookmarkDetachDetails() =>
    [
        new DeskPlateLine(BmkT("Design.Bookmark.Card.DetachOutput"), BmkT("Design.Bookmark.Card.DetachOutputValue"), "Design.Bookmark.Card.DetachOutput"),
        new DeskPlateLine(BmkT("Design.Bookmark.Card.DetachSource"), BmkT("Design.Bookmark.Card.DetachSourceValue"), "Design.Bookmark.Card.DetachSource")
    ];

    /// <summary>
    /// Each member is shown as its role name plus the first 8 hex digits of its item id. Format "N"
    /// has no hyphens. Members are joined with the localized separator.
    /// </summary>
    private static IReadOnlyList<DeskPlateLine> BookmarkDeleteDetails(CadPartSetTemplateInstance instance) =>
    [
        new DeskPlateLine(BmkT("Design.Bookmark.Card.DeleteMembers"), string.Join(BmkT("Design.Bookmark.Arg.ListSeparator"), instance.Outputs.Select(o => BookmarkRoleName(o.Role) + " " + o.ItemId.ToString("N")[..8])), "Design.Bookmark.Card.DeleteMembers"),
        new DeskPlateLine(BmkT("Design.Bookmark.Card.DeleteKeeps"), BmkT("Design.Bookmark.Card.DeleteKeepsValue"), "Design.Bookmark.Card.DeleteKeeps")
    ];

    private void RevealBookmarkBatchGroupOnce(TemplateSettingsViewModel vm, TorviNia.Core.Templates.BookmarkBatch? pending)
    {
        // Clearing the field when nothing is pending means a later batch, even one with the same
        // id, is expanded again.
        if (pending is null) { _bmkBatchGroupOpened = null; return; }
        // If this is the same view model instance and the same batch id, the groups were already
        // revealed, and the user's current expanded state is left alone.
        if (_bmkBatchGroupOpened is (var v, var bid) && ReferenceEquals(v, vm) && bid == pending.Bid) return;
        _bmkBatchGroupOpened = (vm, pending.Bid);
        // Expands every group, in every tab, whose BlockId is "batch".
        foreach (var group in vm.Tabs.SelectMany(t => t.Groups).Where(g => g.BlockId == "batch")) group.IsExpanded = true;
    }

    /// <summary>
    /// The label resolves from the resource key first, then from the definition's label, and
    /// finally falls back to the key itself.
    /// </summary>
    private static string BookmarkDerivedName(string key) =>
        BookmarkResolve(BookmarkParameterResolver.ResourceKey("derived." + key), BookmarkTemplateDefinition.Derived.FirstOrDefault(d => d.Key == key)?.Label ?? key);

    /// <summary>
    /// The style and length blocks are always set. The slip block is set only for S01. For S01, the
    /// plaque and rod blocks are cleared and the method returns early, so the order of these steps
    /// matters.
    /// </summary>
    private void RefreshBookmarkShapeBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, BookmarkEvaluation? current, bool pending, BookmarkEvaluation? source, CadPartSetTemplateInstance? shown)
    {
        // The source notice, when there is one, is appended to every block's notices except the
        // style block's.
        DeskPlateNotice[] notice = BookmarkSourceNotice(current, pending, source, shown, "shape") is { } sourceNotice ? [sourceNotice] : [];
        var style = BookmarkParameterResolver.Style(values);
        var s01 = BookmarkParameterResolver.IsS01(values);
        var s03 = BookmarkParameterResolver.IsS03(values);
        // While an evaluation is pending, the spec comes only from source. Otherwise current takes
        // precedence, with source as the fallback.
        var spec = pending ? source?.Spec : (current ?? source)?.Spec;
        var block = BmkReadout("style-readout",
            [
                new DeskPlateLine(BmkT("Design.Bookmark.Style.Current"), BmkF("Design.Bookmark.Style.CurrentValue", BookmarkStyleName(style), BookmarkResolve(BookmarkParameterResolver.ResourceKey($"style.{style}.sub"), BookmarkTemplateDefinition.StyleSummary(style))), "Design.Bookmark.Style.Current")
            ],
            [new DeskPlateNotice(PpNoticeKind.Info, BmkT("Design.Bookmark.Style.Rule"), "Design.Bookmark.Style.Rule")]);
        ApplyBookmarkStyleFigure(block, values);
        vm.SetBlock("style-readout", block);

        var lengthRows = new List<DeskPlateLine>();
        // The actual-length row is added only when source is drawable and its envelope has exactly
        // three entries. The entry at index 1 is the one shown.
        if (source != null && source.Drawable && source.Dims is { Envelope: { Count: 3 } env })
            lengthRows.Add(new DeskPlateLine(BmkT("Design.Bookmark.Len.Actual"), BmkF("Design.Bookmark.Len.ActualValue", BmkMm(env[1])), "Design.Bookmark.Len.Actual"));
        vm.SetBlock("len-readout", BmkReadout("len-readout",
            lengthRows,
            [new DeskPlateNotice(PpNoticeKind.Info, BmkF("Design.Bookmark.Len.Rule", BookmarkParameterResolver.R(90, 2)), "Design.Bookmark.Len.Rule"), .. notice]));

        if (!s01)
            vm.SetBlock("slip-readout", null);
        else
        {
            var rows = new List<DeskPlateLine>
            {
                new DeskPlateLine(BmkT("Design.Bookmark.Slip.End"), BookmarkChoiceName("b.end", BookmarkParameterResolver.End(values)), "Design.Bookmark.Slip.End")
            };
            var rc = BookmarkRadiusLine(spec, "b.rc");
            if (rc != null) rows.Add(rc);
            vm.SetBlock("slip-readout", BmkReadout("slip-readout",
                rows,
                [new DeskPlateNotice(PpNoticeKind.Info, BmkT("Design.Bookmark.Slip.Rule"), "Design.Bookmark.Slip.Rule"), .. notice]));
        }

        // For S01 there is no plaque or rod, so both blocks are hidden and nothing further is
        // built.
        if (s01)
        {
            vm.SetBlock("plaque-readout", null);
            vm.SetBlock("rod-readout", null);
            return;
        }

        var plaqueRows = new List<DeskPlateLine> { new DeskPlateLine(BmkT("Design.Bookmark.Plaque.Head"), BookmarkChoiceName("q.sh", BookmarkParameterResolver.Head(values)), "Design.Bookmark.Plaque.Head") };
        // The Yj and Y0 rows are added together, and only when both derived values are present.
        if (source?.Derived is { Yj: { } yj, Y0: { } y0 })
        {
            plaqueRows.Add(new DeskPlateLine(BookmarkDerivedName("d.Yj"), BmkF("Design.Bookmark.Plaque.YValue", BmkMm(yj)), "Design.Bookmark.Plaque.Yj"));
            plaqueRows.Add(new DeskPlateLine(BookmarkDerivedName("d.Y0"), BmkF("Design.Bookmark.Plaque.YValue", BmkMm(y0)), "Design.Bookmark.Plaque.Y0"));
        }
        var plaqueRadius = BookmarkRadiusLine(spec, "q.rc");
        if (plaqueRadius != null) plaqueRows.Add(plaqueRadius);
        var plaqueBlock = BmkReadout("plaque-readout",
            plaqueRows,
            [new DeskPlateNotice(PpNoticeKind.Info, BmkT("Design.Bookmark.Plaque.Rule"), "Design.Bookmark.Plaque.Rule"), .. notice]);
        ApplyBookmarkPlaqueFigure(plaqueBlock, values);
        vm.SetBlock("plaque-readout", plaqueBlock);

        var rodRows = new List<DeskPlateLine>();
        var rt = BookmarkRadiusLine(spec, "b.rt");
        if (rt != null) rodRows.Add(rt);
        // The rod rule text depends on S03. With S03 it shows the frame rule; otherwise it shows
        // the slip rule, using "q.ov" rounded to 2 places.
        vm.SetBlock("rod-readout", BmkReadout("rod-readout",
            rodRows,
            [new DeskPlateNotice(PpNoticeKind.Info, s03 ? BmkT("Design.Bookmark.Rod.RuleFrame") : BmkF("Design.Bookmark.Rod.RuleSlip", BookmarkParameterResolver.R(BookmarkParameterResolver.N(values, "q.ov"), 2)), "Design.Bookmark.Rod.Rule"), .. notice]));
    }

    private DeskPlateLine? BookmarkRadiusLine(BookmarkSpec? spec, string field)
    {
        // Returns null, so the row is omitted, when there is no spec, no limit for the field, or
        // the limit is NaN or infinite. Otherwise it returns a row whose value is formatted by
        // BmkMm3.
        if (spec is null || BookmarkParameterResolver.RadiusLimit(spec, field) is not { } qcr || !double.IsFinite(qcr)) return null;
        return new DeskPlateLine(BmkF("Design.Bookmark.Radius.Limit", BookmarkFieldLabel(field)), BmkF("Design.Bookmark.Radius.LimitValue", BmkMm3(qcr)), "Design.Bookmark.Radius." + field);
    }
}
