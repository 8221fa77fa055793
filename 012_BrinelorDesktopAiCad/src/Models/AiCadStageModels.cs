/*
 * Holds stage condition flags and an action plan: an optional primary action with its enabled
 * state, plus secondary and menu actions.
 */
namespace Brinelor.Desktop.AiCad.Models;

public sealed record AiCadStageContext(
    bool IsOnline, bool IsAuthValid, bool HasUnsent, bool IsVerifying,
    bool AnswerReady, bool PrinterChanged, bool LocalEditedDuringBuild,
    bool ViewingOldVersion, bool HasLateResult, bool RerunAllowed, int UnknownAttempts)
{
    /// <summary>
    /// Init-only and outside the constructor, so it stays false unless set in an object
    /// initializer.
    /// </summary>
    public bool CanSaveEditableDraft { get; init; }
}

public sealed record AiCadActionPlan(
    AiCadUiAction? Primary, bool PrimaryEnabled,
    IReadOnlyList<AiCadUiAction> Secondary, IReadOnlyList<AiCadUiAction> MenuItems);
