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

/// <summary>
/// An uploaded drawing as the server records it. OriginalHash is the hash of the uploaded bytes,
/// ImageHash that of the normalized image served back under the asset's id.
/// </summary>
public sealed record CadDrawingAsset(Guid Id, string OriginalHash, string ImageHash, int Width, int Height, DateTimeOffset ExpiresAt);

/// <summary>
/// The drawing basis of an interaction or job: the assets it was built from.
/// </summary>
public sealed record CadDrawingSnapshot(IReadOnlyList<CadDrawingAsset> Assets);

/// <summary>
/// The drawing part of a design message: the uploaded assets, the drawing basis it follows on
/// from, and the answers to the drawing's dimension questions by question id.
/// </summary>
public sealed record CadDrawingInput(
    Guid Id,
    IReadOnlyList<Guid> AssetIds,
    Guid? PreviousId = null,
    IReadOnlyDictionary<string, double>? Answers = null);
