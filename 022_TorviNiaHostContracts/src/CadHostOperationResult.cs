namespace TorviNia.HostContracts;

/// <summary>
/// Represents the outcome of a host workflow request.
/// </summary>
public sealed record CadHostOperationResult(bool IsSuccess, string Message)
{
    /// <summary>
    /// Creates a successful operation result.
    /// </summary>
    public static CadHostOperationResult Success(string message)
    {
        // The message is stored as given; no null check is made here.
        return new CadHostOperationResult(true, message);
    }

    /// <summary>
    /// Creates a failed operation result.
    /// </summary>
    public static CadHostOperationResult Failure(string message)
    {
        return new CadHostOperationResult(false, message);
    }
}
