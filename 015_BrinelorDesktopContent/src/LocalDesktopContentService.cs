/*
 * Lists and imports files in a local model library rooted at LibraryRoot, and loads academy
 * articles from a knowledge JSON file. GetLibraryItems scans four fixed subfolders, classifies
 * files with TryClassify, and prefers gallery origin metadata for names and dates.
 * ImportModelsAsync copies STL files into Models under names chosen by CreateAvailablePath.
 * LoadAcademyAsync checks the knowledge file's size and language, then maps its items to localized
 * AcademyArticle records. The only state is the fixed root, so calls need no order.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.Content;

/// <summary>学院 JSON 与本地模型库只允许以数据驱动业务，不能携带可执行原生命令。</summary>
public sealed class LocalDesktopContentService
{
    /// <summary>
    /// Knowledge files may be up to 16 MiB and imported STL files up to 256 MiB; zero-length files
    /// are rejected for both.
    /// </summary>
    private const long MaximumKnowledgeBytes = 16L * 1024 * 1024;
    private const long MaximumStlBytes = 256L * 1024 * 1024;
    private static readonly string[] LibraryFolders =
    [
        "Projects",
        "Models",
        "Generated",
        "GCode",
    ];

    public LocalDesktopContentService(string? libraryRoot = null)
    {
        // Without an argument, the root is the product-named folder in the user's Documents. A
        // relative argument is resolved against the current directory once, here.
        LibraryRoot = Path.GetFullPath(
            libraryRoot ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                DesktopUserDataPaths.ProductDirectoryName));
    }

    public string LibraryRoot { get; }

    public IReadOnlyList<DesktopLibraryItem> GetLibraryItems(int maximumItems = 200)
    {
        // The count must be 1–2000. It is applied only after every folder has been scanned and
        // sorted.
        if (maximumItems is < 1 or > 2000)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumItems));
        }

        var items = new List<DesktopLibraryItem>();
        foreach (var folder in LibraryFolders)
        {
            var directory = Path.Combine(LibraryRoot, folder);
            if (!Directory.Exists(directory)) continue;
            foreach (var path in Directory.EnumerateFiles(
                directory,
                "*",
                SearchOption.TopDirectoryOnly))
            {
                if (!TryClassify(path, folder, out var kind)) continue;
                var info = new FileInfo(path);
                // Skips zero-length files and files deleted between enumeration and this check.
                if (!info.Exists || info.Length <= 0) continue;
                // Gallery metadata, when present, supplies the display name and download time and
                // marks the item Gallery. Otherwise the file name without extension, last-write
                // time and Local source are used.
                var origin = DesktopGalleryOriginMetadata.TryRead(info.FullName);
                items.Add(new DesktopLibraryItem(
                    origin?.ModelName ?? Path.GetFileNameWithoutExtension(info.Name),
                    info.FullName,
                    kind,
                    info.Length,
                    origin?.DownloadedAtUtc ?? info.LastWriteTimeUtc,
                    origin is null
                        ? DesktopLibraryItemSource.Local
                        : DesktopLibraryItemSource.Gallery));
            }
        }

        // Newest items come first, and ties sort case-insensitively by name, so "A" comes before
        // "b".
        return items
            .OrderByDescending(item => item.ModifiedAt)
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .Take(maximumItems)
            .ToArray();
    }

    public async Task<IReadOnlyList<string>> ImportModelsAsync(
        IReadOnlyList<string> sourcePaths,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourcePaths);
        // A batch holds 1–64 paths. Each file is checked inside the loop, so a bad file aborts the
        // batch while earlier copies stay in Models.
        if (sourcePaths.Count is < 1 or > 64)
            throw new ArgumentOutOfRangeException(
                nameof(sourcePaths),
                "一次必须导入 1-64 个 STL。");
        var modelsDirectory = Path.Combine(LibraryRoot, "Models");
        Directory.CreateDirectory(modelsDirectory);
        var imported = new List<string>();
        foreach (var sourcePath in sourcePaths)
        {
            var sourceFile = Path.GetFullPath(sourcePath);
            var info = new FileInfo(sourceFile);
            if (!info.Exists || !info.Extension.Equals(
                    ".stl",
                    StringComparison.OrdinalIgnoreCase)
                || info.Length <= 0
                || info.Length > MaximumStlBytes)
                throw new InvalidDataException("STL 不存在、为空或超过 256 MB：" + info.Name);
            // The name is chosen before opening. FileMode.CreateNew then throws if another file
            // claims that name in between, instead of overwriting it.
            var destination = CreateAvailablePath(
                modelsDirectory,
                info.Name);
            var created = false;
            try
            {
                await using var input = new FileStream(
                    sourceFile,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    128 * 1024,
                    FileOptions.Asynchronous | FileOptions.SequentialScan);
                await using var output = new FileStream(
                    destination,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    128 * 1024,
                    FileOptions.Asynchronous | FileOptions.WriteThrough);
                // Set only after the output exists, so the catch deletes this call's partial copy
                // but never a file CreateNew refused to replace.
                created = true;
                await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                if (created) File.Delete(destination);
                throw;
            }
            imported.Add(destination);
        }
        return imported;
    }

    public async Task<IReadOnlyList<AcademyArticle>> LoadAcademyAsync(
        string knowledgePath,
        CancellationToken cancellationToken = default,
        string? expectedLanguage = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(knowledgePath);
        var file = new FileInfo(Path.GetFullPath(knowledgePath));
        // The file must hold 1 byte to 16 MiB before it is parsed.
        if (!file.Exists || file.Length is <= 0 or > MaximumKnowledgeBytes)
        {
            throw new InvalidDataException("学院知识库不存在或大小超出安全范围。");
        }

        await using var stream = file.OpenRead();
        var document = await JsonSerializer.DeserializeAsync<KnowledgeDocument>(
            stream,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        if (document?.Items is null)
        {
            throw new InvalidDataException("学院知识库缺少 items。");
        }

        cancellationToken.ThrowIfCancellationRequested();
        // A null result from Normalize means the declared language is unsupported, so the document
        // is rejected.
        var language = DesktopLanguageCatalog.Normalize(document.Language)
            ?? throw new InvalidDataException("学院知识库未声明受支持语言。");
        // A requested code that does not normalize is compared as en-US. For example, an
        // unsupported request against an en-US file passes.
        if (expectedLanguage is not null
            && language != (DesktopLanguageCatalog.Normalize(expectedLanguage)
                ?? "en-US"))
        {
            throw new InvalidDataException("学院知识库语言与请求不一致。");
        }
        var texts = new DesktopLocalizationService(language);
        // Items with a blank id or title are dropped before the 200 cap, and each item keeps at
        // most 30 non-blank steps. The normalized category is stored as is and also, prefixed with
        // Academy.Category., used as the localization key.
        return document.Items
            .Where(item => !string.IsNullOrWhiteSpace(item.Id)
                           && !string.IsNullOrWhiteSpace(item.Title))
            .Take(200)
            .Select(item => new AcademyArticle(
                item.Id,
                item.Title,
                texts["Academy.Category." + AcademyCategoryCatalog.Normalize(item.SupportCategory)],
                item.Summary ?? string.Empty,
                item.PrimaryProduct ?? texts["Academy.Generic"],
                (item.Steps ?? [])
                    .Where(step => !string.IsNullOrWhiteSpace(step))
                    .Take(30)
                    .ToArray(),
                AcademyCategoryCatalog.Normalize(item.SupportCategory),
                language))
            .ToArray();
    }

    /// <summary>
    /// .3mf files are Projects in any folder, and .gcode and .gco files are GCode. Other extensions
    /// return false, with kind set only to satisfy the out parameter.
    /// </summary>
    private static bool TryClassify(
        string path,
        string folder,
        out DesktopLibraryItemKind kind)
    {
        var extension = Path.GetExtension(path);
        if (extension.Equals(".3mf", StringComparison.OrdinalIgnoreCase))
        {
            kind = DesktopLibraryItemKind.Project;
            return true;
        }

        if (extension.Equals(".stl", StringComparison.OrdinalIgnoreCase))
        {
            // The same STL extension becomes GeneratedModel only when it comes from the Generated
            // folder.
            kind = folder.Equals("Generated", StringComparison.OrdinalIgnoreCase)
                ? DesktopLibraryItemKind.GeneratedModel
                : DesktopLibraryItemKind.Model;
            return true;
        }

        if (extension.Equals(".gcode", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".gco", StringComparison.OrdinalIgnoreCase))
        {
            kind = DesktopLibraryItemKind.GCode;
            return true;
        }

        kind = DesktopLibraryItemKind.Project;
        return false;
    }

    /// <summary>
    /// Returns the plain name if it is free, else the first free "stem (n)ext" for n from 2 to
    /// 9999. For example, if part.stl and part (2).stl exist, it returns part (3).stl.
    /// </summary>
    private static string CreateAvailablePath(string directory, string fileName)
    {
        var path = Path.Combine(directory, fileName);
        if (!File.Exists(path)) return path;
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        for (var index = 2; index <= 9999; index++)
        {
            path = Path.Combine(directory, $"{stem} ({index}){extension}");
            if (!File.Exists(path)) return path;
        }
        throw new IOException("本地模型库存在过多同名文件。");
    }

    private sealed record KnowledgeDocument(
        [property: JsonPropertyName("items")]
        List<KnowledgeItem>? Items,
        [property: JsonPropertyName("language")] string? Language);

    private sealed record KnowledgeItem(
        [property: JsonPropertyName("id")]
        string Id,
        [property: JsonPropertyName("title")]
        string Title,
        [property: JsonPropertyName("summary")]
        string? Summary,
        [property: JsonPropertyName("primary_product")]
        string? PrimaryProduct,
        [property: JsonPropertyName("support_category")]
        string? SupportCategory,
        [property: JsonPropertyName("steps")]
        List<string>? Steps);
}
