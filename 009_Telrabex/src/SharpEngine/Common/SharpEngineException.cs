namespace Telrabex.SharpEngine.Common;

/// <summary>
/// SharpEngineException is thrown when the engine cannot do what it was asked to (for example when no Vulkan device can be created).
/// </summary>
[Serializable]
public class SharpEngineException : Exception
{
    public SharpEngineException(string message) : base(message)
    {
    }

    public SharpEngineException(string message, Exception? innerException) : base(message, innerException)
    {
    }
}
