/*
 * Turns border and pattern values into display labels using the current language's texts. A "none"
 * pattern uses its own key, and every other pattern id goes to TemplatePatternText.
 */
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

public static class TemplateGraphicText
{
    public static string BorderLabel(string value) => Text("Template.Border." + Key(value));
    public static string BorderDescription(string value) => Text("Template.Border.Description." + Key(value));
    public static string PatternLabel(string value) =>
        value == "none" ? Text("Template.Pattern.None") : TemplatePatternText.Label(value);

    /// <summary>
    /// Any value other than the three listed, including unexpected strings, falls through to the
    /// Double keys.
    /// </summary>
    private static string Key(string value) => value switch
    {
        "none" => "None",
        "flat" => "Flat",
        "rounded" => "Rounded",
        _ => "Double"
    };

    private static string Text(string key) => ControlLanguageSubscription.ResolveTexts()[key];
}
