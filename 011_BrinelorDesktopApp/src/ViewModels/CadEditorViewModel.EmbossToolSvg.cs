/*
 * Imports an SVG into the emboss tool either as the outer outline or as inner artwork. The user
 * may be asked for a unit and whether to adopt a lossy read. The parsed role result is then turned
 * into template parameter changes, evaluated and written. The commit step rebuilds its changes
 * from fresh values until nothing changed while it awaited. A caller-supplied owned() check runs
 * after each await and calls drop() to abandon an import that lost ownership meanwhile.
 */
using CommunityToolkit.Mvvm.Input;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.EmbossTool;
using TorviNia.Core.Templates;
using TorviNia.HostContracts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Copied into _emtImportCommittedSerial when an import commits, so the two match after a
    /// successful commit.
    /// </summary>
    private long _emtImportSerial;

    /// <summary>
    /// For the "art" role, when a panel is open and the current values resolve to a roller, the
    /// "unroll" wording key is used instead of "art".
    /// </summary>
    private string EmbossToolRoleText(string role)
        => EmtT("Design.EmbossTool.Import.Role." + (role == "art" && _emtPanel is not null && EmbossToolParameterResolver.IsRoller(EmbossToolValues()) ? "unroll" : role));

    /// <summary>
    /// Outer results count ring points; other results count each line's points plus one closing
    /// edge if closed, plus every fill ring's points. Example: a closed 4-point line and one
    /// 3-point fill ring give 5 + 3 = 8.
    /// </summary>
    private static int EmbossToolSvgEdges(CookieCutterSvgRoleResult result)
        => result.Role == "outer"
            ? result.OuterRings.Sum(static r => r.Count)
            : result.Lines.Sum(static l => l.Points.Count + (l.Closed ? 1 : 0))
              + result.Fills.Sum(static f => f.Rings.Sum(static r => r.Count));

    private static string EmbossToolSvgCoreRole(string role) => role == "outer" ? "outer" : "inner";

    /// <summary>
    /// Returns the shorter side of the bounds of the allowed face domains. For bounds of 40 × 25 it
    /// returns 25. It falls back to 30 when domains are missing or not Ok, bounds are null, the
    /// side is not positive, or one of the caught exceptions is thrown.
    /// </summary>
    private static double EmbossToolFitSide(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        try
        {
            var domains = EmbossToolFace.Domains(EmbossToolParameterResolver.Resolve(values));
            if (domains is not null && domains.Ok)
            {
                var bounds = CookieCutterPlanar.Bounds(domains.Allowed);
                if (bounds is not null)
                {
                    var side = Math.Min(bounds.Value.Width, bounds.Value.Height);
                    if (side > 0) return side;
                }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or InvalidDataException) { }
        return 30;
    }

    private async Task<string?> AskEmbossToolSvgUnitAsync(string name)
    {
        var choices = EmbossToolParameterResolver.SvgUnitChoices
            .Select(u => ("unit:" + u.Value, EmtT("Design.EmbossTool.Import.Unit." + u.Value), "soft"))
            .Append(("unit:fit", EmtT("Design.EmbossTool.Import.Unit.fit"), "soft")).ToArray();
        var chosen = await AskEmbossToolAsync(EmtF("Design.EmbossTool.Import.UnitTitle", name),
            EmtT("Design.EmbossTool.Import.UnitBody"), "", "", choices, null, true, EmtT("Design.EmbossTool.Import.Adopt.Cancel"));
        // Cancelling, or any answer without the "unit:" prefix, yields null so the caller can
        // stop.
        if (chosen is null || !chosen.StartsWith("unit:", StringComparison.Ordinal)) return null;
        var unit = chosen[5..];
        // The text after the prefix is accepted only as "fit" or a listed unit value. For example,
        // "unit:mm" returns "mm" only if "mm" is among SvgUnitChoices.
        return unit == "fit" || EmbossToolParameterResolver.SvgUnitChoices.Any(u => u.Value == unit) ? unit : null;
    }

    private async Task<bool> AskEmbossToolSvgAdoptAsync(string name, string role, CookieCutterSvgRoleResult result)
    {
        var desc = EmbossToolParameterResolver.SvgDescribe(result.Read);
        var lines = new List<DeskPlateLine>
        {
            new(EmtT("Design.EmbossTool.Import.Adopt.Role"), EmbossToolRoleText(role), "Design.EmbossTool.Import.Adopt.Role")
        };
        // Prefers the explicit millimetres per unit. Only art falls back to Scale, and non-finite
        // values are left off the summary.
        var mm = result.MillimetersPerUnit ?? (role == "art" ? result.Scale : null);
        if (mm is { } m && double.IsFinite(m))
            lines.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Import.Adopt.Unit"), EmtF("Design.EmbossTool.Import.Adopt.UnitValue", EmbossToolParameterResolver.R(m, 4)), "Design.EmbossTool.Import.Adopt.Unit"));
        var width = EmbossToolSvgWidthText(result);
        if (width is not null)
            lines.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Import.Adopt.Width"), width, "Design.EmbossTool.Import.Adopt.Width"));
        // The index is appended to the automation key so that repeated kept or dropped items stay
        // distinct.
        foreach (var (line, i) in desc.Keep.Select((k, i) => (k, i)))
            lines.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Import.Adopt.Keep"), EmtF("Design.EmbossTool.Import.Adopt.Item", line.Item1, EmbossToolArgumentText(line.Item2)), "Design.EmbossTool.Import.Adopt.Keep." + i));
        foreach (var (line, i) in desc.Loss.Select((d, i) => (d, i)))
            lines.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Import.Adopt.Drop"), EmtF("Design.EmbossTool.Import.Adopt.Item", line.Item1, EmbossToolArgumentText(line.Item2)), "Design.EmbossTool.Import.Adopt.Drop." + i));

        var answer = await AskEmbossToolAsync(
            EmtF("Design.EmbossTool.Import.Adopt.Title", name),
            EmtF("Design.EmbossTool.Import.Adopt.Body", EmbossToolRoleText(role), desc.Loss.Count),
            "adopt", EmtT("Design.EmbossTool.Import.Adopt.Confirm"), [], lines, true, EmtT("Design.EmbossTool.Import.Adopt.Cancel"));
        // Only the explicit "adopt" answer counts as consent; cancel or any other answer returns
        // false.
        return answer == "adopt";
    }

    private string? EmbossToolSvgWidthText(CookieCutterSvgRoleResult result)
    {
        // Non-positive and non-finite widths are ignored. Outer results, or results with no usable
        // width, get no width text.
        var widths = result.Lines.Select(l => l.ScaledWidth).Where(w => w > 0 && double.IsFinite(w)).ToList();
        if (result.Role == "outer" || widths.Count == 0) return null;
        var thinnest = widths.Min();
        // The slightly-below-0.6 threshold keeps values that are 0.6 up to rounding from being
        // flagged as thin. A thinnest width of 0.45 produces the thin message with 0.45 and 0.6.
        return thinnest >= 0.5999999
            ? EmtF("Design.EmbossTool.Import.Widths", EmbossToolParameterResolver.R(thinnest, 3))
            : EmtF("Design.EmbossTool.Import.WidthsThin", EmbossToolParameterResolver.R(thinnest, 3),
                EmbossToolParameterResolver.R(0.6, 1));
    }

    private static Dictionary<string, TemplateParameterValue> EmbossToolSvgChanges(
        IReadOnlyDictionary<string, TemplateParameterValue> before, string role, string id, string name,
        CookieCutterSvgRoleResult result, CookieCutterSvgAdoption? adopt)
    {
        var changes = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        if (role == "outer")
        {
            var old = EmbossToolParameterResolver.SvgOutline(before);
            // The keep flag from the previous import carries over only when it referenced the same
            // resource id.
            var keep = old?.Resource == id && old.Keep;
            changes["o.src"] = new TemplateEnumValue("svg");
            changes["o.svg"] = new TemplateTextValue(CookieCutterSvgOutline.Create(id, name, result.OuterRings, keep, adopt, result.MillimetersPerUnit).Json);
        }
        else
        {
            var old = EmbossToolParameterResolver.SvgReference(before);
            var keep = old?.Resource == id && old.Keep;
            // Previous items whose namespace starts with "svg:" are replaced by the items from
            // this result, and all other items are kept.
            var items = (EmbossToolParameterResolver.Items(before) ?? [])
                .Where(i => !i.Namespace.StartsWith("svg:", StringComparison.Ordinal))
                .Concat(EmbossToolParameterResolver.SvgItems(result, id));
            // Importing inner art also switches the inner layer on and sets its source to svg.
            changes["i.on"] = new TemplateBooleanValue(true);
            changes["i.src"] = new TemplateEnumValue("svg");
            changes["i.items"] = new TemplateTextValue(EmbossToolParameterResolver.FormatItems(items));
            changes["i.svg"] = new TemplateTextValue(CookieCutterSvgReference.Create(id, name, keep, adopt, result.MillimetersPerUnit, result.Scale).Json);
        }
        return changes;
    }

    private async Task CommitEmbossToolSvgImportAsync(string name, string role, string source, string id,
        CookieCutterSvgRoleResult result, CookieCutterSvgAdoption? adopt, Func<bool> owned, Action drop)
    {
        Dictionary<string, TemplateParameterValue> before;
        Dictionary<string, TemplateParameterValue> changes;
        EmbossToolEvaluation evaluation;
        // The values may change while text resolution or evaluation is awaited. The loop repeats
        // with fresh values until the values read before match the current ones canonically, so
        // the written changes are based on up-to-date state.
        while (true)
        {
            before = EmbossToolValues();
            changes = EmbossToolSvgChanges(before, role, id, name, result, adopt);
            var next = EmbossToolParameterResolver.Apply(before, changes);
            var resolved = await EmbossToolTextAsync(next, CancellationToken.None);
            // Ownership is rechecked after every await; a superseded import only calls drop() and
            // writes nothing.
            if (!owned()) { drop(); return; }
            var inputs = EmbossToolInputsFor(next, resolved);
            var device = EmbossToolCurrentDevice();
            evaluation = await Task.Run(() => EmbossToolEvaluator.EvaluateCached(inputs, device));
            if (!owned()) { drop(); return; }
            if (EmbossToolParameterResolver.Canonical(EmbossToolValues()) == EmbossToolParameterResolver.Canonical(before)) break;
        }

        // Reached only after a stable evaluation. Pending import and adopt state are cleared
        // before the note is built.
        AddEmbossToolSvgSource(source);
        _emtImportCommittedSerial = _emtImportSerial;
        _emtImport = null;
        _emtAdopt = null;
        var valid = evaluation.IsValid;
        var roleName = EmbossToolRoleText(role);
        var dropped = result.Read.Loss.Count;
        var width = EmbossToolSvgWidthText(result);
        var widths = width is null ? "" : EmtT("Design.EmbossTool.Arg.ClauseSeparator") + width;
        // The note is a deferred function so its text is produced when it is shown. Invalid
        // evaluations get the warning wording, adopted imports report the dropped count, and
        // otherwise the valid wording is used. Any width clause is appended after the separator.
        Func<string> note = !valid ? () => EmtF("Design.EmbossTool.Import.Invalid", roleName, name) + widths
            : adopt != null ? () => EmtF("Design.EmbossTool.Import.Adopted", roleName, name, dropped) + widths
            : () => EmtF("Design.EmbossTool.Import.Valid", roleName, name) + widths;
        _emtImportNote = (valid ? PpNoticeKind.Info : PpNoticeKind.Warning, note, role);
        _emtNote = note;

        // If the content write fails, the note is cleared, while the import note itself stays
        // recorded.
        if (!WriteEmbossToolContent(changes, "import")) _emtNote = null;
        RefreshEmbossToolImportState();
    }
}
