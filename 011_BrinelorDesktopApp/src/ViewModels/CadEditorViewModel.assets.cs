/*
 * Builds the wording for the cable organizer's confirmation dialogs and translates its parameter
 * text into the session language. A D-mode switch either asks whether to expand or restore dormant
 * routes, or offers a pick list of adopt options whose keys carry a route index. The
 * equal-diameter pick sets the shared confirm serial, flag and pending task, and
 * EndCableOrganizerConfirm closes it afterwards. The entry, mount and basis helpers turn a switch
 * description into DeskPlateLine rows, each with its own automation id. CableOrganizerArgument
 * tries a whole known fragment, then the all-routes word, then a separated list, then a reverse
 * phrase match, and returns null when any piece cannot be read.
 */
using System.Globalization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>切 D 的确认。切到混合时按路线摆出会一起改的值;切到等径时列出可采用的路线,让用户挑一条。
    /// 不需要选择时直接返回唯一选项的代码。</summary>
    private async Task<string?> AskCableOrganizerDModeAsync(CableOrganizerDModeSwitch change)
    {
        // Switching to mixed: a single option is returned without asking. Otherwise the user picks
        // between the primary expand action and the soft restore action, with one line per dormant
        // route listing the values that would change.
        if (change.To == "mixed")
        {
            if (!change.NeedsChoice)
                return change.Options[0].Code;
            var restore = CadTexts["CableOrganizer.DMode.Restore"];
            // Automation ids count dormant routes from 1, so route index 0 gets the suffix
            // Dormant.1.
            var lines = change.Dormant
                .Select(p => new DeskPlateLine(
                    ClipColumnLabel(p.Index),
                    ClipChangesText(p.Values),
                    "Design.CableOrganizer.DMode.Dormant." + (p.Index + 1).ToString(CultureInfo.InvariantCulture)))
                .ToArray();
            return await AskCableOrganizerAsync(
                CadTexts["CableOrganizer.DMode.ToMixedTitle"], CadTexts["CableOrganizer.DMode.ToMixedBody"],
                "expand", CadTexts["CableOrganizer.DMode.Expand"],
                [("restore", restore, "soft")], lines, true);
        }

        // Switching to equal diameter with only one option: an adopt option is answered as
        // "adopt:" plus its first route index, such as "adopt:2". Any other code is passed through
        // unchanged.
        if (!change.NeedsChoice)
        {
            var code = change.Options[0].Code;
            return code == "adopt" ? "adopt:" + change.Options[0].Indices[0].ToString() : code;
        }

        // Only adopt options become rows. Each row shows the routes sharing the source values, the
        // source's D and hole, and an opening width chosen by the current entry mode: the narrow
        // width when entry is "narrow", otherwise the open width.
        var rows = change.Options.Where(o => o.Code == "adopt").ToArray().Select(o =>
        {
            var source = o.Source!;
            var opening = CableOrganizerParameterResolver.E(CableOrganizerValues(), "entry") == "narrow"
                ? ClipMm(source.Wn) : ClipMm(source.Wo);
            // The affected summary has three cases. With no affected routes it shows a fixed text,
            // and when every affected route has no changed values it shows the dormant-only text.
            // Otherwise it lists each route, either with its dormant phrase or with its changed
            // values in full-width parentheses.
            var affected = o.Affected.Count == 0
                ? CadTexts["CableOrganizer.DMode.AffectedNone"]
                : o.Affected.All(a => a.Values.Count == 0)
                    ? CadTexts["CableOrganizer.DMode.AffectedDormantOnly"]
                    : CadTexts.Format("CableOrganizer.DMode.Affected",
                        string.Join(CadTexts["Template.Host.ListSeparator"], o.Affected.Select(a => a.Values.Count == 0
                            ? CadTexts.Format("CableOrganizer.DMode.AffectedRouteDormant", ClipColumnLabel(a.Index))
                            : ClipColumnLabel(a.Index) + "（" + ClipChangesText(a.Values) + "）")));
            var pick = string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], o.Indices.Select(ClipColumnLabel));
            // The key is "adopt:" plus the first index in invariant culture. The confirm callback
            // below parses it back with row.Key[6..], which skips the six characters of "adopt:",
            // so "adopt:3" yields 3.
            return new DeskPlatePickRow(
                "adopt:" + o.Indices[0].ToString(CultureInfo.InvariantCulture),
                CadTexts.Format("CableOrganizer.DMode.Adopt", pick, ClipMm(source.D), ClipMm(source.Hole), opening),
                affected, "Design.DeskPlate.Dialog.PickList." + (o.Indices[0] + 1).ToString(CultureInfo.InvariantCulture));
        }).ToArray();
        // Raises the serial, marks a confirmation as open and cancels any pending delayed action
        // before the dialog appears. The same serial is handed to EndCableOrganizerConfirm once
        // the answer is in.
        var serial = ++_clipConfirmSerial; _clipConfirming = true; _clipDelay?.Cancel();
        var confirm = DeskPlateDialog.AskPickAsync(
            CadTexts["CableOrganizer.DMode.ToEqualTitle"],
            CadTexts.Format("CableOrganizer.DMode.ToEqualBody", rows.Length),
            rows, CadTexts["CableOrganizer.DMode.PickFirst"],
            row => CadTexts.Format("CableOrganizer.DMode.AdoptConfirm",
                ClipColumnLabel(int.Parse(row.Key[6..], CultureInfo.InvariantCulture))),
            options: []);
        // Keeps the pending answer in the shared field while the dialog is open.
        _clipConfirmTask = confirm;
        // The finally block runs EndCableOrganizerConfirm even when awaiting the dialog throws.
        try { return await confirm; } finally { EndCableOrganizerConfirm(serial); }
    }

    /// <summary>一条字段的用户语言名:技术 id 不该在对话框里露出来。</summary>
    private string ClipFieldName(string field) => CadTexts[field switch
    {
        "d" => "CableOrganizer.Field.cable",
        "D" => "CableOrganizer.Field.hole",
        "wo" => "CableOrganizer.Field.open",
        _ => "CableOrganizer.Field.narrow",
    }];

    /// <summary>枚举参数值的用户语言名:按选项词条解出,词典里没有这一条时退回原值。</summary>
    internal static string CableOrganizerChoiceName(string field, string value)
        => TemplateUiText.Resolve(
            TemplateUiText.ChoiceKey(CableOrganizerSettingsPresentation.Definition.AutomationPrefix, field, value), value);

    /// <summary>身份句里的字段名共用面板自己的名字,免得它改称"口边距"这里还叫"边距"。</summary>
    private string CableOrganizerFieldLabel(string id)
        => _clipPanel?.Fields.TryGetValue(id, out var f) == true
            ? f.Label
            : TemplateUiText.Resolve(
                TemplateUiText.FieldKey(CableOrganizerSettingsPresentation.Definition.AutomationPrefix, id),
                CableOrganizerParameterResolver.Label(id));

    /// <summary>把一段参数片换成会话语种的说法:认得出的程序块、"全部路线"、
    /// 以分号或顿号分隔的列表、单独一项。读不出来时返回 null。</summary>
    internal static string? CableOrganizerArgument(string piece)
    {
        // A piece that matches a known program fragment as a whole is translated directly, before
        // any attempt to split it as a list.
        var whole = CableOrganizerFragmentKey(piece);
        if (whole != null) return UiTexts[whole];
        if (piece == "全部路线") return UiTexts["CableOrganizer.Arg.allRoutes"];
        // The full-width semicolon is tried before the enumeration comma. A piece containing both
        // is split only at the semicolons, and each part is then matched whole rather than split
        // again.
        foreach (var sep in new[] { "；", "、" })
        {
            if (!piece.Contains(sep, StringComparison.Ordinal)) continue;
            // Each part is one of three things: a known fragment, a route label kept as is, or a
            // phrase reversed by CableOrganizerListItem, which may yield null.
            var parts = piece.Split(sep).Select(i =>
            {
                var fragment = CableOrganizerFragmentKey(i);
                return fragment != null ? UiTexts[fragment]
                    : IsRouteLabel(i) ? i : CableOrganizerListItem(i);
            }).ToArray();
            // 任一项译不出来就整列表交回 null,
            // 绝不把能翻译的半截和读不出的原始片拼成一段。
            return parts.All(p => p != null)
                ? string.Join(UiTexts[sep == "；"
                    ? "DeviceStand.Arg.ItemSeparator" : "Template.Host.ListSeparator"], parts!)
                : null;
        }
        // With no separator, the whole piece is tried as a single phrase, and a failed match gives
        // null.
        return CableOrganizerListItem(piece);
    }

    /// <summary>
    /// Accepts "C" followed by one or more ASCII digits. "C12" passes, while "C", "c1" and "C1a" do
    /// not.
    /// </summary>
    private static bool IsRouteLabel(string piece)
        => piece.Length >= 2 && piece[0] == 'C' && piece[1..].All(char.IsAsciiDigit);

    /// <summary>认得出来的程序块片换成它的词条键;认不出返回 null。</summary>
    private static string? CableOrganizerFragmentKey(string piece) =>
        CableOrganizerParameterResolver.Fragments.FirstOrDefault(p => p.Value == piece).Key is { } id
            ? "CableOrganizer.Arg." + id : null;

    /// <summary>按词条反解:从插值句取不变的部分当分隔符做正则,匹配上就按同一个 id 的词条重新拼出来。</summary>
    private static string? CableOrganizerListItem(string item)
    {
        // Only phrases whose key starts with "item." are tried, in enumeration order, and the
        // first pattern that matches wins.
        foreach (var (id, template) in CableOrganizerParameterResolver.Phrases
                     .Where(p => p.Key.StartsWith("item.", StringComparison.Ordinal)))
        {
            // The template is split at single-digit placeholders and its literal pieces are
            // escaped and joined with lazy groups, so "x{0}y{1}" becomes ^x(.+?)y(.+?)$. Each
            // regex is cached per template, and Singleline lets a capture span newlines. A match
            // running past 200 ms throws RegexMatchTimeoutException.
            var match = CableOrganizerPhrases.GetOrAdd(template,
                static t => new System.Text.RegularExpressions.Regex(
                    "^" + string.Join("(.+?)", System.Text.RegularExpressions.Regex.Split(t, @"\{\d\}")
                        .Select(System.Text.RegularExpressions.Regex.Escape)) + "$",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.Singleline,
                    TimeSpan.FromMilliseconds(200)))
                .Match(item);
            if (!match.Success) continue;
            // The captures, minus group 0, become arguments to the same id under
            // CableOrganizer.Arg, in capture order. A placeholder that appears more than once
            // yields one argument for each appearance.
            return UiTexts.Format("CableOrganizer.Arg." + id, [.. match.Groups.Cast<System.Text.RegularExpressions.Group>().Skip(1).Select(g => g.Value)]);
        }
        return null;
    }

    /// <summary>
    /// Yields one line per entry with its width, where an empty route name means all routes. Next
    /// comes the dormant note, which names the side the switch puts to rest, and an extra note
    /// follows only when switching to narrow.
    /// </summary>
    private IEnumerable<DeskPlateLine> CableOrganizerEntryDetails(CableOrganizerEntrySwitch change)
    {
        foreach (var (route, width) in change.Entries)
            yield return new DeskPlateLine(
                route.Length == 0 ? CadTexts["CableOrganizer.Arg.allRoutes"] : route,
                CadTexts.Format("CableOrganizer.EntryChange.Enabled", ClipMm(width)),
                "Design.CableOrganizer.EntryChange." + (route.Length == 0 ? "All" : route));
        yield return new DeskPlateLine(CadTexts["CableOrganizer.EntryChange.DormantLabel"], CadTexts[
            change.To == "narrow"
                ? "CableOrganizer.EntryChange.DormantOpen" : "CableOrganizer.EntryChange.DormantNarrow"]!,
            "Design.CableOrganizer.EntryChange.Dormant");
        if (change.To == "narrow")
            yield return new DeskPlateLine(CadTexts["CableOrganizer.EntryChange.NarrowLabel"],
                CadTexts["CableOrganizer.EntryChange.NarrowNote"]!, "Design.CableOrganizer.EntryChange.Narrow");
    }

    private IEnumerable<DeskPlateLine> CableOrganizerMountDetails(CableOrganizerMountSwitch change,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        // A NaN new position means the position is gone after the switch. A change smaller than
        // 1e-6 is shown as unchanged, and anything else shows the old and new values.
        foreach (var (route, nx, ny) in change.Positions)
            yield return new DeskPlateLine(
                route,
                double.IsNaN(ny) ? CadTexts.Format("CableOrganizer.MountChange.PositionGone", ClipMm(nx))
                    : Math.Abs(ny - nx) < 1e-6 ? CadTexts.Format("CableOrganizer.MountChange.PositionSame", ClipMm(nx))
                    : CadTexts.Format("CableOrganizer.MountChange.Position", ClipMm(nx), ClipMm(ny)),
                "Design.CableOrganizer.MountChange." + route);
        // Only the screw mount adds the block line, pairing the block length with the "mh" value
        // read from the values before the switch.
        if (change.To == "screw")
            yield return new DeskPlateLine(CadTexts["CableOrganizer.MountChange.Block"],
                CadTexts.Format("CableOrganizer.MountChange.BlockValue", ClipMm(change.BlockLength),
                    ClipMm(CableOrganizerParameterResolver.N(before, "mh"))), "Design.CableOrganizer.MountChange.Block");
        yield return new DeskPlateLine(CadTexts["CableOrganizer.MountChange.DormantLabel"], CadTexts[
            change.To == "screw" ? "CableOrganizer.MountChange.DormantPad" : "CableOrganizer.MountChange.DormantScrew"]!,
            "Design.CableOrganizer.MountChange.Dormant");
        // The result warning line appears only when the switch leaves an invalid result.
        if (!change.ResultValid)
            yield return new DeskPlateLine(CadTexts["CableOrganizer.MountChange.ResultLabel"],
                CadTexts["CableOrganizer.MountChange.ResultInvalid"]!, "Design.CableOrganizer.MountChange.Result");
    }

    /// <summary>
    /// The length or mount wording is chosen by field, and the target choice is named through the
    /// choice dictionary, which falls back to the raw value.
    /// </summary>
    private string CableOrganizerBasisTitle(string field, string to)
        => CadTexts.Format("CableOrganizer.Basis.TitlePart",
            CadTexts[field == "lenMode" ? "CableOrganizer.Basis.Length" : "CableOrganizer.Basis.Mount"],
            CableOrganizerChoiceName(field, to));

    private string CableOrganizerBasisBlockedBody(CableOrganizerBasisSwitch change)
        => CadTexts.Format("CableOrganizer.Basis.BlockedBody", CableOrganizerChoiceName(change.Field, change.From));

    private IEnumerable<DeskPlateLine> CableOrganizerBasisBlockedLines(CableOrganizerBasisSwitch change)
    {
        // The current positions are joined with " / " after mm formatting.
        var xs = string.Join(" / ", change.Xs.Select(ClipMm));
        // The screw text is used when Xm is present and shows twice Xm. When Xm is null the 0
        // fallback is still passed, but the plain text is chosen.
        yield return new DeskPlateLine(CadTexts["CableOrganizer.Basis.Current"],
            CadTexts.Format(change.Xm is null ? "CableOrganizer.Basis.CurrentPlain" : "CableOrganizer.Basis.CurrentScrew", ClipMm(change.W), change.Count, xs, ClipMm(change.EndActual), ClipMm(2 * (change.Xm ?? 0))),
            "Design.CableOrganizer.Basis.Current");
        // Lists each needed field with its value, using the panel's own field label. An empty set
        // shows the none text instead.
        var set = string.Join(CadTexts["Template.Host.ListSeparator"], change.Set.Select(p => CadTexts.Format("PenHolder.Panel.FixSet", CableOrganizerFieldLabel(p.Key), ClipMm(p.Value))));
        yield return new DeskPlateLine(CadTexts["CableOrganizer.Basis.Needs"], set.Length > 0 ? set : CadTexts["Template.None"], "Design.CableOrganizer.Basis.Needs");
        // Yields one reason line per issue, with ids numbered from 0, and each message is
        // translated piece by piece through CableOrganizerArgument. With no reasons, a single
        // generic line reuses the id Reason.0.
        if (change.Reasons.Count > 0)
            foreach (var (issue, index) in change.Reasons.Select((issue, index) => (issue, index)))
                yield return new DeskPlateLine(CadTexts["CableOrganizer.Basis.Reason"], TemplateSharedText.Resolve(
                    issue.Code, issue.Message, CableOrganizerArgument), "Design.CableOrganizer.Basis.Reason." + index.ToString(CultureInfo.InvariantCulture));
        else
            yield return new DeskPlateLine(CadTexts["CableOrganizer.Basis.Reason"], CadTexts["CableOrganizer.Basis.ReasonDiffers"], "Design.CableOrganizer.Basis.Reason.0");
    }

    /// <summary>
    /// Uses the screw wording whenever Xm is present, mirroring the current line above.
    /// </summary>
    private string CableOrganizerBasisSameText(CableOrganizerBasisSwitch change)
        => CadTexts.Format(change.Xm is null ? "CableOrganizer.Basis.Same" : "CableOrganizer.Basis.SameScrew", string.Join(" / ", change.Xs.Select(ClipMm)), ClipMm(change.W));
}
