namespace TorviNia.Core.Exporting;

/// <summary>Thrown when the estimated native working set of a Boolean operation exceeds the platform budget.</summary>
public sealed class CadBooleanResourceException(string message) : InvalidOperationException(message);

/// <summary>Thrown when the Boolean kernel cannot be used.</summary>
public sealed class CadBooleanKernelUnavailableException(CadBooleanKernelUnavailableReason reason, string message, Exception? innerException = null) : InvalidOperationException(message, innerException)
{
    /// <summary>
    /// This tells callers why the kernel is unusable, so each case can be handled differently.
    /// </summary>
    public CadBooleanKernelUnavailableReason Reason { get; } = reason;
}
