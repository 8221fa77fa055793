using PriraFen.Core.Printers.Legacy.Belraren;

namespace Brinelor.Desktop.Devices;

/// <summary>
/// A legacy printer identity resolved by <see cref="BelrarenPrinterRegistry"/>; IsKnown is false
/// for a machine type the registry does not list.
/// </summary>
public sealed record BelrarenPrinterIdentityDefinition(
    string CanonicalMachineType,
    string? BroadcastCode,
    BelrarenLegacyWifiKind PreferredLegacyKind,
    IReadOnlyList<int> UsbBaudRates,
    string? RequiredWpcpModel,
    bool IsKnown);
