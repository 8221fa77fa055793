using System;

// The license storage and product table LicenseManager reads. The first commit has no license file format,
// no signing key and no product table: nothing is stored, no payload unwraps and no product is known,
// so the license check keeps failing closed (DEVELOPERS.md: no key, no decoder).

internal sealed class TraceFile
{
    public static readonly TraceFile Instance = new();

    private DateTime _date = DateTime.MinValue;

    public string[]? LoadRecords() => null;

    public DateTime ReadDate() => _date;

    public void WriteDate(DateTime date) => _date = date;
}

internal static class PayloadCodec
{
    public static byte[]? FromHex(string? text)
    {
        if (string.IsNullOrEmpty(text) || text.Length % 2 != 0)
            return null;

        try
        {
            return Convert.FromHexString(text);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public static bool TryUnwrap(byte[] packedData, out byte[]? recordData, int headerLength)
    {
        recordData = null;
        return false;
    }
}

internal static class CodeTable
{
    public static void TryLookup(string? productName, out int productRevision, out BinaryRecord.RecordKind productKind)
    {
        productRevision = -1;
        productKind = BinaryRecord.RecordKind.Unknown;
    }
}
