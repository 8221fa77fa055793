namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Thrown when a design is started while a template preview is still pending.
/// The preview must be applied or cancelled first.
/// </summary>
public sealed class DesignPendingPreviewException : InvalidOperationException
{
    /// <summary>
    /// Deriving from InvalidOperationException lets existing handlers for that type also catch this
    /// case.
    /// </summary>
    public DesignPendingPreviewException()
        : base("Template preview is pending; apply or cancel it before replacing the design.")
    {
    }
}
