namespace TorviNia.Core.Templates;

/// <summary>Correction proposée pour un diagnostic : code du diagnostic, champ, code, arguments, libellé, changements de paramètres, nombre restant et nouveaux avertissements.</summary>
public sealed record ShimWedgeFix(string IssueCode, string Field, string Code, IReadOnlyList<string> Args, string Label, IReadOnlyDictionary<string, TemplateParameterValue> Changes, int RemainingCount, IReadOnlyList<string> NewWarnings)
{
    /// <summary>chaîne d'action <c>set:clé=valeur;…</c>, valeurs numériques en culture invariante.</summary>
    public string Action => "set:" + string.Join(';', Changes.Select(c => c.Key + "=" + (c.Value switch { TemplateNumberValue n => n.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture), TemplateIntegerValue i => i.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), TemplateEnumValue en => en.Value, TemplateBooleanValue b => b.Value ? "true" : "false", TemplateTextValue s => s.Value, _ => c.Value.ToString() })));
    /// <summary>plusieurs champs changent ensemble.</summary>
    public bool ChangesSeveral => Changes.Count > 1;
}
