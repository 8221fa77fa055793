/*
 * An InvalidOperationException whose message is always the fixed Code string, optionally wrapping
 * a causing exception.
 */
namespace Brinelor.Desktop.Cad;

public sealed class CadOperationsSourceDetachRequiredException(Exception? inner = null)
    : InvalidOperationException(Code, inner)
{
    public const string Code = "OPERATIONS_SOURCE_DETACH_REQUIRED";
}
