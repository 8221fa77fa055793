/*
 * ParametricTemplateService only exposes its DesignTemplateCatalogService and forwards
 * GetTemplates to it. RecentModelFile records a recently opened model; its display properties are
 * computed on access and left out of JSON.
 */
using Brinelor.Desktop.Content.DesignTemplates;

namespace Brinelor.Desktop.Content;

public sealed class ParametricTemplateService
{
    private readonly DesignTemplateCatalogService _catalog;

    public ParametricTemplateService(DesignTemplateCatalogService catalog)
    {
        _catalog = catalog;
    }

    public DesignTemplateCatalogService Catalog => _catalog;

    public IReadOnlyList<DesignTemplateDefinition> GetTemplates() => _catalog.GetTemplates();
}

public sealed record RecentModelFile(
    string Path,
    string Name,
    DateTimeOffset LastOpenedUtc,
    DateTimeOffset LastModifiedUtc,
    long FileSizeBytes)
{
    [System.Text.Json.Serialization.JsonIgnore]
    public string FileName => System.IO.Path.GetFileName(Path);

    [System.Text.Json.Serialization.JsonIgnore]
    public string Summary => $"{LastOpenedUtc.ToLocalTime():MM-dd} · STL 模型 · {FormatSize(FileSizeBytes)}";

    [System.Text.Json.Serialization.JsonIgnore]
    public string AutomationId
    {
        get
        {
            // Upper-casing first gives the same id for paths that differ only in letter case. The
            // id keeps 12 hex digits, which is 6 of the 32 hash bytes.
            var bytes = System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(Path.ToUpperInvariant()));
            return "RecentModel_" + Convert.ToHexString(bytes)[..12];
        }
    }

    private static string FormatSize(long size)
    {
        // The thresholds are binary. For example, 1536 bytes shows "1.5 KB", 1048575 shows "1024.0
        // KB" and 5242880 shows "5.0 MB".
        return size switch
        {
            >= 1024L * 1024 => $"{size / 1024d / 1024d:0.0} MB",
            >= 1024L => $"{size / 1024d:0.0} KB",
            _ => $"{size} B",
        };
    }
}
