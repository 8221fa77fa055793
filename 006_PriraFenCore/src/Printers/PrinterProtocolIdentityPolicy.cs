namespace PriraFen.Core.Printers;

/// <summary>
/// Encapsulates PrintBoard's exact Creality Plus V4 identifier rules. Consumers must use this policy rather than
/// adding another equivalent string comparison or making firmware-version assumptions.
/// </summary>
public static class PrinterProtocolIdentityPolicy
{
    public const string PlusV4UdpCode = "TP31";
    public const string Tina2Sv14UdpCode = "TP34";
    public const string PlusV4CloudModel = "TINA2PLUSV4";
    public const string PlusV4ManifestModel = "TINA2SV14";

    /// <summary>
    /// Both UDP codes map to WpcpV2; anything else, including null, is Legacy.
    /// </summary>
    public static PrinterCommunicationProtocol ResolveUdpCode(string? udpCode) =>
        EqualsIdentity(udpCode, PlusV4UdpCode) || EqualsIdentity(udpCode, Tina2Sv14UdpCode)
            ? PrinterCommunicationProtocol.WpcpV2
            : PrinterCommunicationProtocol.Legacy;

    public static PrinterCommunicationProtocol ResolveCloudModel(string? model) =>
        EqualsIdentity(model, PlusV4CloudModel) || EqualsIdentity(model, PlusV4ManifestModel)
            ? PrinterCommunicationProtocol.WpcpV2
            : PrinterCommunicationProtocol.Legacy;

    public static PrinterCommunicationProtocol ResolveDevice(
        string? udpCode,
        params string?[] cloudModelCandidates)
    {
        // A WpcpV2 UDP code decides the result before any cloud model is consulted.
        if (ResolveUdpCode(udpCode) == PrinterCommunicationProtocol.WpcpV2)
            return PrinterCommunicationProtocol.WpcpV2;
        // Any single matching candidate is enough; null or empty candidates just resolve to
        // Legacy.
        return cloudModelCandidates.Any(candidate =>
                   ResolveCloudModel(candidate) == PrinterCommunicationProtocol.WpcpV2)
            ? PrinterCommunicationProtocol.WpcpV2
            : PrinterCommunicationProtocol.Legacy;
    }

    /// <summary>
    /// Accepts every wpcp v2.1+ manifest whose identity is the exact TINA2PLUSV4 or TINA2SV14 model.
    /// No firmware-version upper bound and no substring or open-schema fallback are permitted.
    /// </summary>
    public static bool IsCompatiblePlusV4Manifest(
        string? protocolName,
        int major,
        int minor,
        string? deviceModel) =>
        EqualsIdentity(protocolName, "wpcp") &&
        major == 2 &&
        minor >= 1 &&
        (EqualsIdentity(deviceModel, PlusV4CloudModel) || EqualsIdentity(deviceModel, PlusV4ManifestModel));

    /// <summary>
    /// Only surrounding whitespace and letter case are forgiven; substrings never match.
    /// </summary>
    private static bool EqualsIdentity(string? actual, string expected) =>
        string.Equals(actual?.Trim(), expected, StringComparison.OrdinalIgnoreCase);
}
