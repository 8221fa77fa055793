using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <param name="Draft">
/// Die Werte im geöffneten Fenster nach der Änderung.
/// </param>
/// <param name="From">Die Art vor der Änderung.</param>
/// <param name="To">Die angeforderte Ziel‑Art.</param>
/// <param name="ResultValid">Ob <see cref="Draft"/> gültig ist.</param>
/// <param name="EnvelopeBefore">Rechteckhülle des aktuellen Stücks.</param>
/// <param name="EnvelopeAfter">Prognostizierte Rechteckhülle, sonst <c>null</c>.</param>
/// <param name="FirstIssues">Die Folgemeldungen des Ergebnistests.</param>
/// <param name="DormantPending">Die ruhenden, noch offenen Einträge.</param>
public sealed record KnobPullStyleChange(
    IReadOnlyDictionary<string, TemplateParameterValue> Draft,
    string From, string To, bool ResultValid,
    double[]? EnvelopeBefore, double[]? EnvelopeAfter,
    IReadOnlyList<TemplateValidationIssue> FirstIssues,
    IReadOnlyList<string> DormantPending)
{
    /// <summary>
    /// Ob die neue Art Positionen hinzufügt.
    /// </summary>
    public bool AddsPositions => From != "S03" && To == "S03";

    /// <summary>
    /// Ob die Positionen der alten Art verloren gehen.
    /// </summary>
    public bool RemovesPositions => From == "S03" && To != "S03";

    /// <summary>
    /// Ob keine der beiden Arten Positionen hat.
    /// </summary>
    public bool KeepsNeck => From != "S03" && To != "S03";
}
