namespace PriraFen.Core.Transfers;

/// <summary>
/// Request purposes that decide a transfer's business result. A Database request may have written
/// the business record, so an interrupted transfer that sent one has an unknown result.
/// </summary>
public static class TransferDecisions
{
    public const string Database = "database";
}
