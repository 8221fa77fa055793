/*
 * Pulls a printer serial and an optional hardware code out of scanned QR text. Either URL prefix
 * is first stripped case-insensitively. The rest must start with W and be at least 14 characters
 * long. Exactly 14 gives the serial with empty hardware, 18 or more adds the next four characters
 * as hardware, and 15 to 17 is rejected.
 */
namespace PriraFen.Core.Printers;

public readonly record struct PrinterSerialScanData(string Serial, string Hardware);

public static class PrinterSerialQrCodeParser
{
    private const string OverseasQrUrlPrefix = "HTTPS://3DPR.CC/";
    private const string ChinaQrUrlPrefix = "HTTPS://3DPW.CN/";
    private const int SerialLength = 14;
    private const int HardwareLength = 4;

    public static bool TryParse(string? rawValue, out PrinterSerialScanData result)
    {
        // The result stays default on every false return.
        result = default;
        if (string.IsNullOrWhiteSpace(rawValue)) return false;
        var value = rawValue.Trim();
        if (value.StartsWith(OverseasQrUrlPrefix, StringComparison.OrdinalIgnoreCase))
            value = value[OverseasQrUrlPrefix.Length..];
        else if (value.StartsWith(ChinaQrUrlPrefix, StringComparison.OrdinalIgnoreCase))
            value = value[ChinaQrUrlPrefix.Length..];
        // The W check is case-sensitive, unlike the prefix checks.
        if (!value.StartsWith('W') || value.Length < SerialLength) return false;
        var serial = value[..SerialLength];
        if (value.Length == SerialLength)
        {
            result = new PrinterSerialScanData(serial, string.Empty);
            return true;
        }
        // Complete Creality QR strings append a four-character printer hardware identifier. Reject a partial tail.
        if (value.Length < SerialLength + HardwareLength) return false;
        // Characters after the first 18 are ignored.
        var hardware = value.Substring(SerialLength, HardwareLength);
        result = new PrinterSerialScanData(serial, hardware);
        return true;
    }
}
