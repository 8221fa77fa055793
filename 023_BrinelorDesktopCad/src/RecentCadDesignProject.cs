/*
 * Holds one recently opened CAD design and derives its display text, colour and UI automation id
 * from it. Only the constructor values and ProjectId reach JSON, while the preview bytes and
 * computed properties are skipped. Colour and id both hash the upper-cased path with SHA-256, so
 * paths differing only in letter case share them.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace Brinelor.Desktop.Cad;

public sealed record RecentCadDesignStatus(
    RecentCadDesignStatusCode Code,
    int Count = 0,
    string Detail = "");

/// <summary>Local file metadata and optional project id for one CAD design.</summary>
public sealed record RecentCadDesignProject(
    string Path,
    string Name,
    int ObjectCount,
    DateTimeOffset LastOpenedUtc,
    DateTimeOffset LastModifiedUtc,
    long FileSizeBytes)
{
    public Guid? ProjectId { get; init; }
    [JsonIgnore] public byte[]? PreviewPng { get; init; }

    [JsonIgnore]
    public string FileName => System.IO.Path.GetFileName(Path);

    [JsonIgnore]
    public string Summary => $"{ObjectCount} 个对象 · {FormatSize(FileSizeBytes)}";

    [JsonIgnore]
    public string FileSizeText => FormatSize(FileSizeBytes);

    /// <summary>
    /// The stored UTC instant is shown in the machine's local time zone.
    /// </summary>
    [JsonIgnore]
    public string LastOpenedText => $"最近打开 {LastOpenedUtc.ToLocalTime():MM-dd HH:mm}";

    [JsonIgnore]
    public string Accent
    {
        get
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(Path.ToUpperInvariant()));
            // The first hash byte picks one of six colours by remainder, so a byte of 200 gives
            // index 2.
            return AccentPalette[hash[0] % AccentPalette.Length];
        }
    }

    [JsonIgnore]
    public string AutomationId
    {
        get
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(Path.ToUpperInvariant()));
            // The twelve hex characters are the first six hash bytes.
            return "DesignRecent_" + Convert.ToHexString(hash)[..12];
        }
    }

    [JsonIgnore]
    public string RemoveAutomationId => AutomationId + "_Remove";

    private static readonly string[] AccentPalette =
    [
        "#CDB8FF", "#A8CCF2", "#AEE4BA", "#F6D995", "#F2BBD0", "#91DDD3"
    ];

    /// <summary>
    /// Units are binary, so 1536 bytes becomes "1.5 KB".
    /// </summary>
    private static string FormatSize(long size) => size switch
    {
        >= 1024 * 1024 => $"{size / 1024d / 1024d:0.0} MB",
        >= 1024 => $"{size / 1024d:0.0} KB",
        _ => $"{size} B"
    };
}
