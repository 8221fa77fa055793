/*
 * Tracks a signup verification flow. Each send returns a generation ticket, and only the latest
 * send may set the verification id, tied to the scope that was current when sending began.
 * Submission needs that id, the same scope and a valid code.
 */
namespace PriraFen.Core.Compliance;

public sealed class SignupVerificationState
{
    private long generation;
    private string scope = "";
    public string VerificationId { get; private set; } = "";
    public bool Sending { get; private set; }
    public bool Submitting { get; private set; }

    public void Invalidate()
    {
        generation++;
        scope = "";
        VerificationId = "";
        Sending = false;
    }

    public long? BeginSend(string currentScope)
    {
        if (Sending || Submitting) return null;
        // Raising the generation makes any earlier in-flight ticket stale.
        Invalidate();
        scope = currentScope;
        Sending = true;
        return generation;
    }

    public bool FinishSend(long ticket, string currentScope, string? id)
    {
        if (ticket != generation) return false;
        Sending = false;
        // If the scope changed since BeginSend, the returned id is dropped.
        VerificationId = scope == currentScope ? id?.Trim() ?? "" : "";
        return VerificationId.Length > 0;
    }

    /// <summary>
    /// The code must be exactly six ASCII digits: 012345 passes, while 12345 and 12a456 fail.
    /// </summary>
    public bool CanSubmit(string currentScope, string? code) => !Sending && !Submitting &&
        scope == currentScope && VerificationId.Length > 0 && code?.Length == 6 && code.All(char.IsAsciiDigit);

    public bool BeginSubmit(string currentScope, string code)
    {
        if (!CanSubmit(currentScope, code)) return false;
        Submitting = true;
        return true;
    }

    public void FinishSubmit() => Submitting = false;
}
