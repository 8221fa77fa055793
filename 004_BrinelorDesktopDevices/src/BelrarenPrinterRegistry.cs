/*
 * Maps the names, model strings and TP broadcast codes that legacy Belraren printers report to one
 * identity: canonical machine type, broadcast code, preferred Wi-Fi kind, USB baud rates and an
 * optional WPCP model. Nearly every lookup goes through TryResolveAlias, which normalizes the
 * input, strips one vendor prefix and then matches the Aliases table either exactly or with a
 * trailing V<digits>. Resolve builds the full identity at discovery time and falls back first to
 * the TP code table, then to an unknown identity. The other public helpers answer single questions
 * from a raw model string, and the class never changes its static tables after building them.
 */
using System.Collections.ObjectModel;
using PriraFen.Core.Printers.Legacy.Belraren;

namespace Brinelor.Desktop.Devices;

/// <summary>
/// Protocol identity registry for legacy Belraren printers.
/// A null RequiredWpcpModel means no WPCP marker is enforced.
/// </summary>
public static class BelrarenPrinterRegistry
{
    /// <summary>
    /// Fallback list: used by GetUsbBaudRates for unresolved models and by Resolve for TP-only or
    /// unknown identities, so 250000 comes first there.
    /// </summary>
    private static readonly IReadOnlyList<int> DefaultUsbBaudRates = Array.AsReadOnly([250000, 115200, 57600]);
    private static readonly IReadOnlyList<int> StandardUsbBaudRates = Array.AsReadOnly([115200, 57600]);
    private static readonly IReadOnlyList<int> Tina2UsbBaudRates = Array.AsReadOnly([1000000, 115200, 57600]);

    /// <summary>
    /// Two-digit, two-letter hardware family codes; only ResolveSalesModelName consults them, and
    /// it also accepts a code followed by V and anything, e.g. "24WDV3".
    /// </summary>
    private static readonly string[] Tina2sHardwareFamilies =
    [
        "22WD", "24WD", "25WD",
        "22ET", "24ET", "25ET",
        "22WF", "24WF", "25WF",
        "22HP", "24HP", "25HP",
        "24KR",
        "22JP", "24JP", "25JP",
    ];

    /// <summary>
    /// Keys are TP codes compared case-insensitively. Values are model names, and each is resolved
    /// again through TryResolveAlias, so only those that also normalize to an alias key (e.g. TP8
    /// to X40) get full alias data.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> BroadcastCodes =
        new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase)
        {
            ["TP1"] = "TINA2",
            ["TP2"] = "F150S",
            ["TP3"] = "F152S",
            ["TP4"] = "TWOMINI",
            ["TP5"] = "L40S",
            ["TP6"] = "TINA2PRO",
            ["TP7"] = "D210",
            ["TP8"] = "X40",
            ["TP9"] = "D120",
            ["TP10"] = "hephi3",
            ["TP11"] = "F150SE",
            ["TP12"] = "F370",
            ["TP13"] = "THREE-M",
            ["TP14"] = "F370X",
            ["TP15"] = "THREE-MPRO",
            ["TP16"] = "F500",
            ["TP17"] = "TINA2S",
            ["TP18"] = "F152SP",
            ["TP21"] = "STARRYPRO",
            ["TP31"] = "TINA2PLUSV4",
            ["TP32"] = "TINA3",
            ["TP33"] = "TINA3PRO",
            ["TP34"] = "TINA2SV14",
        });

    /// <summary>
    /// Keys must already be in Normalize form (ASCII upper-case letters and digits), because
    /// lookups use normalized input with ordinal comparison. For example, the key "STARRYPLUS"
    /// serves the canonical "Starry Plus". TINA2S and TINA2C share TP17, which
    /// IsReportedModelCompatible treats as a match.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, AliasDefinition> Aliases =
        new Dictionary<string, AliasDefinition>(StringComparer.Ordinal)
        {
            ["TINA2"] = new(
                CanonicalMachineType: "TINA2",
                BroadcastCode: "TP1",
                PreferredLegacyKind: BelrarenLegacyWifiKind.EspUdpTcp,
                UsbBaudRates: Tina2UsbBaudRates),
            ["TINA2S"] = new(
                CanonicalMachineType: "TINA2S",
                BroadcastCode: "TP17",
                PreferredLegacyKind: BelrarenLegacyWifiKind.OctoLikeHttp,
                UsbBaudRates: StandardUsbBaudRates),
            ["TINA2C"] = new(
                CanonicalMachineType: "TINA2C",
                BroadcastCode: "TP17",
                PreferredLegacyKind: BelrarenLegacyWifiKind.OctoLikeHttp,
                UsbBaudRates: StandardUsbBaudRates),
            ["TINA2PLUS"] = new(
                CanonicalMachineType: "TINA2Plus",
                BroadcastCode: null,
                PreferredLegacyKind: BelrarenLegacyWifiKind.OctoLikeHttp,
                UsbBaudRates: StandardUsbBaudRates),
            ["TINA2PLUSV4"] = new(
                CanonicalMachineType: "TINA2PlusV4",
                BroadcastCode: "TP31",
                PreferredLegacyKind: BelrarenLegacyWifiKind.OctoLikeHttp,
                UsbBaudRates: StandardUsbBaudRates,
                RequiredWpcpModel: "TINA2PLUSV4",
                SalesModelName: null),
            ["TINA2SV14"] = new(
                CanonicalMachineType: "TINA2SV14",
                BroadcastCode: "TP34",
                PreferredLegacyKind: BelrarenLegacyWifiKind.OctoLikeHttp,
                UsbBaudRates: StandardUsbBaudRates,
                RequiredWpcpModel: "TINA2SV14",
                SalesModelName: "TINA2S V14"),
            ["X40"] = new(
                CanonicalMachineType: "X40",
                BroadcastCode: "TP8",
                PreferredLegacyKind: BelrarenLegacyWifiKind.OctoLikeHttp,
                UsbBaudRates: Array.AsReadOnly([115200, 57600, 1000000])),
            ["STARRYPLUS"] = new(
                CanonicalMachineType: "Starry Plus",
                BroadcastCode: null,
                PreferredLegacyKind: BelrarenLegacyWifiKind.OctoLikeHttp,
                UsbBaudRates: StandardUsbBaudRates),
            ["STARRYPRO"] = new(
                CanonicalMachineType: "Starry Pro",
                BroadcastCode: "TP21",
                PreferredLegacyKind: BelrarenLegacyWifiKind.OctoLikeHttp,
                UsbBaudRates: StandardUsbBaudRates),
            ["ME40"] = new(
                CanonicalMachineType: "ME40",
                BroadcastCode: null,
                PreferredLegacyKind: BelrarenLegacyWifiKind.OctoLikeHttp,
                UsbBaudRates: DefaultUsbBaudRates),
            ["TINA3"] = new(
                CanonicalMachineType: "TINA3",
                BroadcastCode: "TP32",
                PreferredLegacyKind: BelrarenLegacyWifiKind.OctoLikeHttp,
                UsbBaudRates: DefaultUsbBaudRates),
            ["TINA3PRO"] = new(
                CanonicalMachineType: "TINA3PRO",
                BroadcastCode: "TP33",
                PreferredLegacyKind: BelrarenLegacyWifiKind.OctoLikeHttp,
                UsbBaudRates: DefaultUsbBaudRates),
        };

    public static IReadOnlyDictionary<string, string> UdpBroadcastCodes => BroadcastCodes;

    /// <summary>Resolves a bounded, read-only legacy LAN identity.</summary>
    /// <remarks>Name → MachineType → TP code. Unknown values are marked as not known.</remarks>
    public static BelrarenPrinterIdentityDefinition Resolve(BelrarenDiscoveryRecord discovery)
    {
        ArgumentNullException.ThrowIfNull(discovery);
        // Name wins over MachineType, so a record named "Tina 2S" resolves to TINA2S even when its
        // MachineType is a TP code.
        if (TryResolveAlias(discovery.Name, out var alias) ||
            TryResolveAlias(discovery.MachineType, out alias))
        {
            return Known(alias!);
        }

        // Example: MachineType "tp-8" normalizes to "TP8", maps to "X40", and the alias lookup
        // then returns the full X40 definition.
        var normalized = Normalize(discovery.MachineType);
        if (BroadcastCodes.TryGetValue(normalized, out var code))
        {
            if (TryResolveAlias(code, out var byCode))
                return Known(byCode!);
            // TP code found but no alias, e.g. "TP2" gives canonical "F150S" with BroadcastCode
            // "TP2", the default Wi-Fi kind and the default baud rates. The identity is still
            // marked known.
            return new BelrarenPrinterIdentityDefinition(
                CanonicalMachineType: code,
                BroadcastCode: normalized,
                PreferredLegacyKind: default,
                UsbBaudRates: DefaultUsbBaudRates,
                RequiredWpcpModel: null,
                IsKnown: true);
        }
        // Keeps the raw MachineType untouched, not normalized, so callers see what the printer
        // sent.
        return new BelrarenPrinterIdentityDefinition(
            CanonicalMachineType: discovery.MachineType,
            BroadcastCode: null,
            PreferredLegacyKind: default,
            UsbBaudRates: DefaultUsbBaudRates,
            RequiredWpcpModel: null,
            IsKnown: false);
    }

    public static BelrarenLegacyWifiKind GetPreferredLegacyKind(string? machineType)
    {
        // Unresolved models get the enum's default value rather than a guess.
        if (!TryResolveAlias(machineType, out var alias)) return default;
        return alias!.PreferredLegacyKind;
    }

    public static IReadOnlyList<int> GetUsbBaudRates(string? machineType)
    {
        if (!TryResolveAlias(machineType, out var alias)) return DefaultUsbBaudRates;
        return alias!.UsbBaudRates;
    }

    /// <summary>
    /// Unresolved input is only trimmed, so its case and punctuation are kept; null becomes an
    /// empty string.
    /// </summary>
    public static string ResolveCanonicalMachineType(string? machineType)
        => TryResolveAlias(machineType, out var alias) ? alias!.CanonicalMachineType : machineType?.Trim() ?? string.Empty;

    /// <summary>TINA2S, TINA2C and TINA2Plus use the Hello2 HTTP upload mode;
    /// all other models use the classic HTTP upload.</summary>
    public static BelrarenLegacyUploadMode GetLegacyHttpUploadMode(string? machineType)
    {
        var normalized = ResolveCanonicalMachineType(machineType);
        // Compares canonical names exactly and case-sensitively. "tina2s v3" resolves to TINA2S
        // and gets Continuous, while TINA2SV14 and TINA2PlusV4 have their own canonical names and
        // stay CompatibilityPaced.
        return normalized is "TINA2S" or "TINA2C" or "TINA2Plus"
            ? BelrarenLegacyUploadMode.Continuous
            : BelrarenLegacyUploadMode.CompatibilityPaced;
    }

    public static string ResolveSalesModelName(string? machineType, string? displayName = null)
    {
        // A resolvable display name takes priority over the machine type. SalesModelName is
        // preferred when set, e.g. TINA2SV14 yields "TINA2S V14".
        if (TryResolveAlias(displayName, out var byDisplay))
            return byDisplay!.SalesModelName ?? byDisplay.CanonicalMachineType;
        if (TryResolveAlias(machineType, out var byMachine))
            return byMachine!.SalesModelName ?? byMachine.CanonicalMachineType;
        var normalized = Normalize(machineType);
        // Checked before the TP table, so a bare hardware family code such as "22ET" is reported
        // as TINA2S.
        if (IsTina2sHardwareCode(normalized)) return "TINA2S";
        // Example: "TP17" maps to TINA2S, which resolves as an alias. "TP2" maps to F150S, which
        // has no alias, so "F150S" is returned as it is.
        if (BroadcastCodes.TryGetValue(normalized, out var tpModel))
            return TryResolveAlias(tpModel, out var byTp)
                ? byTp!.SalesModelName ?? byTp.CanonicalMachineType
                : tpModel;
        // Blank input, or a code shaped like "TP99" or "23AB", gets the fixed unknown-model label
        // instead of being shown raw. Anything else is returned trimmed.
        return string.IsNullOrWhiteSpace(machineType) || LooksLikeInternalModelCode(normalized)
            ? "未知型号"
            : machineType.Trim();
    }

    public static bool IsReportedModelCompatible(BelrarenPrinterIdentityDefinition discovered, string? reportedModel)
    {
        // A reported model that does not resolve to an alias is never compatible, whatever was
        // discovered.
        if (!TryResolveAlias(reportedModel, out var reported)) return false;
        // Normalizing both sides lets "Starry Plus" match "STARRYPLUS".
        if (Normalize(discovered.CanonicalMachineType) == Normalize(reported!.CanonicalMachineType)) return true;
        // Falls back to a shared TP code, e.g. a discovered TINA2S (TP17) accepts a reported
        // TINA2C. A blank discovered code, or an alias whose code is null such as TINA2PLUS,
        // cannot match this way.
        return !string.IsNullOrWhiteSpace(discovered.BroadcastCode)
               && string.Equals(discovered.BroadcastCode, reported.BroadcastCode, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Prefers the reported model over the discovered one when the two
    /// are compatible.</summary>
    public static string ResolveConfirmedMachineType(
        BelrarenPrinterIdentityDefinition discovered,
        string? reportedModel)
    {
        // Example: a discovered TINA2S with reported "TINA2C" returns "TINA2C"; a reported "X40"
        // is incompatible, so "TINA2S" is kept.
        if (!TryResolveAlias(reportedModel, out var reported)
            || !IsReportedModelCompatible(discovered, reportedModel))
        {
            return discovered.CanonicalMachineType;
        }

        return reported!.CanonicalMachineType;
    }

    /// <summary>
    /// Copies the alias fields into an identity marked known; SalesModelName is not passed.
    /// </summary>
    private static BelrarenPrinterIdentityDefinition Known(AliasDefinition alias)
        => new(
            CanonicalMachineType: alias.CanonicalMachineType,
            BroadcastCode: alias.BroadcastCode,
            PreferredLegacyKind: alias.PreferredLegacyKind,
            UsbBaudRates: alias.UsbBaudRates,
            RequiredWpcpModel: alias.RequiredWpcpModel,
            IsKnown: true);

    private static bool TryResolveAlias(string? value, out AliasDefinition? alias)
    {
        var normalized = Normalize(value);
        // WEEDO3D is listed before WEEDO so "WEEDO3DTINA2" loses the whole prefix. At most one
        // prefix is removed.
        foreach (var vendorPrefix in new[] { "ENTINA", "BELRAREN", "WEEDO3D", "WEEDO" })
        {
            if (!normalized.StartsWith(vendorPrefix, StringComparison.Ordinal)) continue;
            normalized = normalized[vendorPrefix.Length..];
            break;
        }

        // An exact match is tried first, so a key such as TINA2SV14 is never read as TINA2S plus
        // the suffix V14.
        if (Aliases.TryGetValue(normalized, out alias)) return true;

        // Accept a known alias followed by a V<digits> suffix, longest alias first.
        foreach (var (prefix, knownAlias) in Aliases.OrderByDescending(item => item.Key.Length))
        {
            // Longest keys are tried first, so the most specific alias wins. Example: "TINA2SV3"
            // skips TINA2SV14 (not a prefix) and matches TINA2S with suffix "V3"; a suffix of just
            // "V" or "V1A" is rejected.
            if (!normalized.StartsWith(prefix, StringComparison.Ordinal)) continue;
            var suffix = normalized[prefix.Length..];
            if (suffix.Length >= 2 && suffix[0] == 'V' && suffix.Skip(1).All(char.IsAsciiDigit))
            {
                alias = knownAlias;
                return true;
            }
        }

        alias = null;
        return false;
    }

    /// <summary>
    /// Drops every character that is not an ASCII letter or digit and upper-cases the rest, e.g.
    /// "Tina-2 s" becomes "TINA2S". Null and empty input give an empty string, which matches no
    /// alias or code.
    /// </summary>
    private static string Normalize(string? value)
        => new(
            (value ?? string.Empty)
            .Where(char.IsAsciiLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());

    private static bool IsTina2sHardwareCode(string normalized)
        => Tina2sHardwareFamilies.Any(code => normalized == code
                                              || normalized.StartsWith(code + "V", StringComparison.Ordinal));

    private static bool LooksLikeInternalModelCode(string normalized)
    {
        // "TP" followed only by digits, e.g. "TP99", including unmapped codes that reach this
        // check.
        if (normalized.Length > 2
            && normalized.StartsWith("TP", StringComparison.Ordinal)
            && normalized[2..].All(char.IsAsciiDigit))
            return true;
        // Otherwise it needs at least four characters: two digits, then two letters, as in "22XY".
        if (normalized.Length < 4
            || !char.IsAsciiDigit(normalized[0])
            || !char.IsAsciiDigit(normalized[1])
            || !char.IsAsciiLetter(normalized[2])
            || !char.IsAsciiLetter(normalized[3]))
            return false;
        // The rest must be empty or V plus at least one digit, so "22XYV2" counts while "22XYV"
        // and "22XYZ" do not.
        var suffix = normalized[4..];
        return suffix.Length == 0
               || suffix.Length > 1 && suffix[0] == 'V' && suffix.Skip(1).All(char.IsAsciiDigit);
    }

    /// <summary>
    /// Alias data. RequiredWpcpModel and SalesModelName default to null, and only TINA2PLUSV4 and
    /// TINA2SV14 set them.
    /// </summary>
    private sealed record AliasDefinition(
        string CanonicalMachineType,
        string? BroadcastCode,
        BelrarenLegacyWifiKind PreferredLegacyKind,
        IReadOnlyList<int> UsbBaudRates,
        string? RequiredWpcpModel = null,
        string? SalesModelName = null);
}
