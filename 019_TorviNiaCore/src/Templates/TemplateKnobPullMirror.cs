namespace TorviNia.Core.Templates;

/// <summary>
/// Nota attivabile di "tiro la manopola" (S59-9 d, NOTA-TRAPIANTO-TECN/AREA-PULL):
/// uno slice NUOVO al fianco del parser del mirror (TemplateMirror), mai un fork. Espone alla UI
/// quali note erano <c>maybe</c> sotto il pull corrente — la SOLA classificazione "Direct dall'ultima
/// analisi della vista" non posso stantìa con lo slider; BasisCheck/ApplyParameters hanno l'hook
/// sotto) e propone il FIX per cliccata. Il tiro <c>maybe</c> è in uno SLIDER: una nota
/// la valuto al VALORE RILASCIATO (in-gesto = preview), poi
/// rd applico il fix al rilascio; un clic sulla nota applica subito (←CLIC-=CONDIZIONE, chiuso
/// 2026-06-22). Slice NUOVO, parser fisso. PURO, stessa ape+spago di TemplateMirror (mai fork)
/// — dato solo query SENZA MUTAZIONE (Evaluate/ApplyParameters non toccano lo stato dell'ape).
/// NESSUN TOCCO a TemplateMirror.cs.
/// </summary>

/// <summary>
/// Una nota resa TESTO PIATTO (contratto §1 del dono): SPIEGAZIONE = CAUSA + FIX
/// orientato, nessun concetto di post-modellazione, in-gesto resta valida.
/// </summary>


public sealed record KnobPullNote(string Field, string Code, string Message, string Level = "info",
                                  string? FixGen = null, string? Position = null);

/// <summary>
/// "Direct dall'ultima analisi della vista" — slider chosen le SUE domande solo se AppliedToView.
/// Anti-stantìo accertato sul codice runtime: BasisCheck.cs:216/363 e ApplyParameters.cs:218/295
/// IgnoredKeys hook solo PARTE — una view FRESCA (corrente) = DIRETTO.
/// </summary>

public sealed record KnobPullIssueContext(IReadOnlyList<string>? Also = null, string? FixGen = null,
                                          string? PathKey = null, string? Position = null,
                                          double Progress = double.NaN, string? Phase = null, bool AfterMaybe = false);

/// <summary>
/// Un FIX proposto (valori SUGGERITI dall'ape, chiave#=. UN'AZIONE ORIENTATA(chiar.courier, dov.ult.manop).
/// </summary>

public sealed record KnobPullFix(string? IssueCode, string Field, string Code, IReadOnlyList<string> Args,
                                 string Label,
                                 IReadOnlyDictionary<string, TemplateParameterValue> Changes,
                                 int RemainingCount, IReadOnlyList<string> NewWarnings)
{
    // UN'AZIONE ORIENTATA(chiar.courier, dov.ult.manop): codina stessa della sorella
    public string Action => "set:" + string.Join(';', Changes.Select(kv => kv.Key + "=" +
        (kv.Value switch
        {
            TemplateNumberValue num => num.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            TemplateIntegerValue i => i.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
            TemplateEnumValue en => en.Value,
            TemplateBooleanValue b => b.Value ? "true" : "false",
            TemplateTextValue t => t.Value,
            _ => kv.Value.ToString()
        })));

    /// <summary>Cosa sta per cambiare (§5.2/°c.1): la proposta può toccare PIÙ parametri — lo scopre al
    /// suo hover PRIMA del click (Changes != null e != del corrente)</summary>
    public bool ChangesSeveral => Changes.Count > 1;
}

/// <summary>
/// Le TUE tasche del pezzo, misure PULITE (= ApplyParameters: Wp=Size-t, Hp=Depth-t+Slack;
/// teresi IN/pettine — cinture da sotto). PRIMA: NOTTURNA-TREGUA — Q7 DICE QUEL CHE VUOLE.
/// S59-9c: pocket.Top (PocketVertical) = S + Hp (non wp-2t). B = best sul piano (kerf, come B fast).
/// </summary>

public sealed record KnobPullPocket(double Wp, double Hp, double We, double S, double Dc, double B, string Basis)
{
    /// <summary>
    /// Top is the pocket's upper edge: the start offset S plus the clean pocket height Hp. For
    /// example, S = 18 and Hp = 350 give Top = 368. The value is derived on each read and never
    /// stored, so it always tracks the current S and Hp. Wp is not part of the sum, and neither are
    /// We, Dc or B. A change to how S or Hp is measured moves Top with it. Any caller that keeps
    /// its own copy of the top edge must recompute it from these two fields, or the copy will
    /// drift. Both values are plain doubles with no range check here, so a negative S or Hp passes
    /// straight through into Top. NaN in either field likewise makes Top NaN.
    /// </summary>
    public double Top => S + Hp;
}
