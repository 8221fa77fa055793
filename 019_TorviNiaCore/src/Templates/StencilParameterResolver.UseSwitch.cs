namespace TorviNia.Core.Templates;

public static partial class StencilParameterResolver
{
    /// <summary>
    /// A reference's use toggle (BookmarkParameterResolver.UseSwitch form): the candidate holds only
    /// the toggled key, and the one line names the reference (the text before the key's first dot)
    /// and what it checks.
    /// </summary>
    public static (Dictionary<string, TemplateParameterValue> Values, IReadOnlyList<string> Lines) UseSwitch(string key, bool on)
    {
        ArgumentNullException.ThrowIfNull(key);
        var reference = key.Split('.')[0];
        var candidate = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            [key] = new TemplateBooleanValue(on)
        };
        return (candidate, [
            Phrase(on ? "switch.use.on" : "switch.use.off", Phrase("ref." + reference), Phrase("ref." + reference + ".what"))
        ]);
    }
}
