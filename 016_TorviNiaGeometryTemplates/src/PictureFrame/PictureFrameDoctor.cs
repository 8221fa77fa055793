/*
 * Records that carry a suggested picture-frame parameter fix and a style-switch draft. A fix turns
 * its Changes into a compact action string. Its Verify text uses
 * PictureFrameParameterResolver.Phrase to report either the remaining count or success, then
 * appends any new warning texts joined with an ideographic comma.
 */
using System.Globalization;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PictureFrame;

/// <summary>
/// Action is built from Changes, and Verify from RemainingCount and NewWarningTexts, so these
/// fields shape the text shown to users.
/// </summary>
public sealed record PictureFrameFix(
    string IssueCode,
    string Field,
    string Code,
    IReadOnlyList<string> Args,
    string Label,
    IReadOnlyDictionary<string, TemplateParameterValue> Changes,
    int RemainingCount,
    IReadOnlyList<string> NewWarnings,
    IReadOnlyList<string> NewWarningTexts)
{
    /// <summary>
    /// Produces "set:" followed by key=value pairs joined with ';', in the dictionary's enumeration
    /// order, using invariant culture; numbers use round-trip R, e.g. set:width=0.1;locked=true.
    /// </summary>
    public string Action => "set:" + string.Join(
        ';', Changes.Select(c => c.Key + "=" + c.Value switch
        {
            TemplateNumberValue number => number.Value.ToString("R", CultureInfo.InvariantCulture),
            TemplateIntegerValue integer => integer.Value.ToString(CultureInfo.InvariantCulture),
            TemplateEnumValue enumValue => enumValue.Value,
            TemplateBooleanValue boolean => boolean.Value ? "true" : "false",
            TemplateTextValue text => text.Value,
            _ => c.Value.ToString(),
        }));

    /// <summary>再判定の結果の短い記述。
    /// <see cref="NewWarningTexts"/> があれば付け加える。</summary>
    public string Verify =>
        (RemainingCount > 0
            ? PictureFrameParameterResolver.Phrase("fix.rest", RemainingCount)
            : PictureFrameParameterResolver.Phrase("fix.verified"))
        + (NewWarningTexts.Count > 0
            ? PictureFrameParameterResolver.Phrase("fix.newNotes", string.Join("、", NewWarningTexts))
            : "");
}

/// <summary>
/// Every field is stored as given; nothing here checks Ok against Problems.
/// </summary>
public sealed record PictureFrameStyleSwitch(
    string Title,
    IReadOnlyList<string> Lines,
    IReadOnlyDictionary<string, TemplateParameterValue> Draft,
    bool Ok,
    IReadOnlyList<string> Added,
    IReadOnlyList<string> Removed,
    IReadOnlyList<string> Problems);
