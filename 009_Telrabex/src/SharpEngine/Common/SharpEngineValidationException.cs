namespace Telrabex.SharpEngine.Common;

/// <summary>
/// Thrown when a validation of the engine's resources (EngineRuntimeOptions.IsMeshValidationActive) finds a problem
/// and EngineRuntimeOptions.ThrowExceptionOnValidationError is set.
/// </summary>
public class SharpEngineValidationException : SharpEngineException
{
    public SharpEngineValidationException(string message) : base(message)
    {
    }
}
