/*
 * Chooses between a ZIP-based resource archive and a JSON envelope when saving and loading project
 * snapshots, with a 50 MiB cap on mobile and 256 MiB elsewhere. Write picks the format from the
 * snapshot. Read detects it from the leading bytes and, for JSON, from the root version number.
 * Async archive calls are blocked on synchronously.
 */
using System.Text.Json;
using TorviNia.Core.Models;

namespace TorviNia.Core.Services;

/// <summary>正式保存项目版本在磁盘和移动端 50MB 恢复包之间的纯函数选择。</summary>
public static class CadDesignSourceStorage
{
    /// <summary>
    /// Tests for the ZIP local file header signature PK\x03\x04; input shorter than four bytes is
    /// treated as JSON.
    /// </summary>
    internal static bool IsResourceContainer(byte[] bytes) => bytes.Length >= 4 && bytes[0] == 'P' && bytes[1] == 'K' && bytes[2] == 3 && bytes[3] == 4;

    public static byte[] Write(CadProjectSnapshot snapshot, bool mobile)
    {
        if (CadProjectArchive.UsesResourceSource(snapshot))
        {
            using var output = new MemoryStream();
            // The limited stream bounds the archive while it is written, and the length is checked
            // again before the bytes are returned.
            using var limited = new CadProjectSerializer.ProjectSizeLimitedWriteStream(output, MaximumBytes(mobile));
            CadProjectArchive.SaveResourceSourceAsync(snapshot, limited, CadProjectResourceBudget.Default with { MobileDesignAssets = mobile }, CancellationToken.None).GetAwaiter().GetResult();
            return output.Length <= MaximumBytes(mobile) ? output.ToArray() : throw new InvalidDataException("RESOURCE_LIMIT");
        }
        // OperationsSource takes precedence over CadQuery; when neither is set, the V6 contract is
        // used.
        object envelope = snapshot.Document.OperationsSource is not null ? CadOperationsProjectContract.Write(snapshot) : snapshot.Document.CadQuery is not null ? CadQueryProjectContract.Write(snapshot) : CadProjectV6Contract.FromDomain(snapshot, mobile);
        var raw = JsonSerializer.SerializeToUtf8Bytes(envelope, CadProjectSerializer.CreateContainerOptions());
        return raw.Length <= MaximumBytes(mobile) ? raw : throw new InvalidDataException("RESOURCE_LIMIT");
    }

    public static CadProjectSnapshot Read(byte[] bytes, bool mobile)
    {
        // The size check comes before any parsing, so oversized input is rejected unread.
        if (bytes.Length > MaximumBytes(mobile)) throw new InvalidDataException("RESOURCE_LIMIT");
        if (IsResourceContainer(bytes))
        {
            using var stream = new MemoryStream(bytes, writable: false);
            return CadProjectArchive.LoadAsync(stream, CadProjectResourceBudget.Default with { MobileDesignAssets = mobile }).GetAwaiter().GetResult();
        }
        using var document = JsonDocument.Parse(bytes);
        var budget = CadProjectResourceBudget.Default with { MobileDesignAssets = mobile };
        // Versions 7 and 8 go to their own contracts and any other number falls back to V6; a
        // missing version property makes GetProperty throw.
        return document.RootElement.GetProperty("version").GetInt32() switch
        {
            7 => CadQueryProjectContract.Read(bytes, budget, CancellationToken.None),
            8 => CadOperationsProjectContract.Read(bytes, budget, CancellationToken.None),
            _ => CadProjectV6Contract.Read(bytes, mobile)
        };
    }

    /// <summary>
    /// 50 * 1024 * 1024 is 52,428,800 bytes; 256 * 1024 * 1024 is 268,435,456.
    /// </summary>
    private static int MaximumBytes(bool mobile) => mobile ? 50 * 1024 * 1024 : 256 * 1024 * 1024;
}
