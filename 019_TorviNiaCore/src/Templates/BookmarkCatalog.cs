/*
 * Describes bookmark form fields as immutable records: numeric ones with bounds and step, and
 * choice ones.
 */
namespace TorviNia.Core.Templates;

/// <summary>
/// Records compare by value, so two specs are equal only when every field matches.
/// </summary>
public sealed record BookmarkFieldSpec(
    string Key, string Label, string Unit, double Default, double Min, double Max,
    string Tab, string Group, string Source, double Step,
    string StepWhy, string Role, string ActiveWhen,
    string Manufacturing, string Suggest);

public sealed record BookmarkEnumFieldSpec(string Key, string Label, string Control, string Default, string Values, string Tab, string Note);
