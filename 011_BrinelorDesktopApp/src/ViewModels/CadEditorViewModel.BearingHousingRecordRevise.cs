/*
 * Revises a linked bearing-housing record after the user edits one of its version fields. The
 * edited field name is matched to its record kind. The resolver is handed the pre-edit values plus
 * the one new value, and only the follow-up changes it derives are written back. A note is then
 * left recording the version step.
 */
using System.Globalization;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

// Content revision of a linked bearing-housing record, in the CadEditorViewModel.Bushing.RecordLinks.cs form
// (ReviseBushingRecordContentCore / BushingRecordStamp / BushingRecordName) over
// 019 BearingHousingParameterResolver.RecordRevise and 016 BearingHousingEvaluation.RecordFacts.
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The stamp uses local time with second precision and invariant digits, for example
    /// "2024-01-31 14:05:09".
    /// </summary>
    private static string BearingHousingRecordStamp() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    private static string BearingHousingRecordName(string kind) =>
        BearingHousingCatalogText("recname." + kind, BearingHousingTemplateDefinition.RecordName(kind));

    private void ReviseBearingHousingRecordContent(string field)
    {
        if (_brhEdit is null || _brhPanel is null) return;
        // The kind is the first one whose version fields include the edited field in the form
        // "<kind>.<field>"; an edit to any other field matches nothing and returns below.
        var kind = BearingHousingTemplateDefinition.RecordKinds.FirstOrDefault(k => BearingHousingTemplateDefinition.RecordVersionFields(k).Any(f => field == k + "." + f));
        if (kind is null) return;
        var values = BearingHousingValues();
        if (!BearingHousingParameterResolver.RecordLinked(values, kind) || !values.TryGetValue(field, out var newValue)) return;
        // The input is rebuilt as it was before the edit by putting the field's previous value
        // back. The resolver then sees the old record plus a single requested change.
        var before = BearingHousingInputBeforeClick(values);
        var input = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        if (before.TryGetValue(field, out var oldValue)) input[field] = oldValue;
        var facts = (BearingHousingCachedEvaluation(input) ?? _brhLastEvaluation)?.RecordFacts ?? BearingHousingRecordFacts.None;
        // The edited field itself is filtered out of the result because it already holds the new
        // value; only the derived entries, such as the version, are applied.
        var changes = BearingHousingParameterResolver.RecordRevise(input, BearingHousingRecordBase(), facts,
            new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { [field] = newValue }, BearingHousingRecordStamp()).Where(p => p.Key != field)
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // When the resolver derives nothing beyond the field itself, no values are written and no
        // note is set.
        if (changes.Count == 0) return;
        SetBearingHousingValues(changes);
        var name = BearingHousingRecordName(kind);
        // The old version is read from the pre-edit input. The new one is the "<kind>.v" text in
        // the changes, and is "" when the version was not bumped.
        var from = BearingHousingParameterResolver.RecordVersion(input, kind).ToString(CultureInfo.InvariantCulture);
        var to = (changes.GetValueOrDefault(kind + ".v") as TemplateTextValue)?.Value ?? "";
        _brhNote = () => BrhF("Design.BearingHousing.Record.Revised", name, from, to);
    }
}
