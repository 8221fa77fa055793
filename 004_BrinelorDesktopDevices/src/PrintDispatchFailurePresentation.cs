namespace Brinelor.Desktop.Devices;

/// <summary>
/// A translated dispatch failure: the operator message, the technical detail line and the stable
/// failure code that <see cref="PrintDispatchFailureTranslator"/> sets after building it.
/// </summary>
public sealed record PrintDispatchFailurePresentation(string Message, string TechnicalDetails)
{
    public string Code { get; set; } = "dispatch.failed";
}
