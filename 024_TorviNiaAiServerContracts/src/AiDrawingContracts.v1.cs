namespace TorviNia.AiServer.Contracts;

public static class CadDrawingLimits
{
    /// <summary>
    /// Limits in bytes; 10 * 1024 * 1024 is 10,485,760.
    /// </summary>
    public const int MaximumOriginalBytes = 10 * 1024 * 1024;
    public const int MaximumImageBytes = 6 * 1024 * 1024;
    public const int MaximumRequestBytes = 32 * 1024 * 1024;
    /// <summary>
    /// 16 * 1024 * 1024 pixels equals a 4096 by 4096 image.
    /// </summary>
    public const int MaximumPixels = 16 * 1024 * 1024;
    public const int MaximumDimension = 8192;
    public const int MaximumImages = 3;
}
