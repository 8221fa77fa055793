using TorviNia.Core.Models;
using TorviNia.Core.Services;

namespace TorviNia.Core.Operations;

/// <summary>Checks made before an operation is previewed.</summary>
public static class CadOperationRules
{
    /// <summary>
    /// One target of an advanced geometry command: its shape parameters and generated source must
    /// validate; the first failing rule comes back as the operation failure, null when it passes.
    /// </summary>
    public static CadOperationFailure? ValidateGeometryCommandTarget(CadDocument document, Guid objectId)
    {
        ArgumentNullException.ThrowIfNull(document);
        try
        {
            var target = document.GetRequiredObject(objectId);
            CadShapeParameterValidator.Validate(target);
            CadGeneratedSourceValidator.Validate(target);
            return null;
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or ArgumentException or KeyNotFoundException)
        {
            return CadOperationFailure.FromException(exception);
        }
    }
}
