/*
 * Finds a local slicer runtime bundle, reads its JSON catalog and builds validated descriptors for
 * the slicing engines that match the current OS and CPU architecture. TryLoad resolves the bundle
 * root, checks the catalog's size and schema version, builds the profile pack, then filters the
 * runtime entries by platform and architecture. Every catalog path goes through
 * ResolveApprovedPath, which rejects absolute paths and any result outside its root. Each matching
 * executable is hashed with SHA-256 and compared to the catalog value. TryCreateInstallation
 * reloads the catalog on every call and picks the saved Cura and Orca versions from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brinelor.Desktop.Slicing;

/// <summary>读取本地版本化切片引擎目录；所有可执行文件路径均以 catalog 内相对路径校验。</summary>
public sealed class SlicerRuntimeRegistry
{
    /// <summary>
    /// Upper limit of 1 MiB (1,048,576 bytes). It is checked against the file length before
    /// reading, so an oversized catalog is never loaded.
    /// </summary>
    private const int MaximumCatalogBytes = 1024 * 1024;
    private const string CatalogFileName = "runtime-catalog.json";
    /// <summary>
    /// Built once and shared by all instances: property names match case-insensitively and enums
    /// are read from strings.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = CreateSerializerOptions();
    /// <summary>
    /// Constructor overrides, stored as full paths, or null when not supplied. Null means the
    /// environment variable or search order decides.
    /// </summary>
    private readonly string? _explicitBundleRoot;
    private readonly string? _explicitCuraComponentRoot;
    private readonly string? _explicitOrcaComponentRoot;
    public const string SlicerRootEnvironmentVariable = "BRINELOR_SLICER_ROOT";
    public const string CuraComponentRootEnvironmentVariable = "BRINELOR_CURA_COMPONENT_ROOT";
    public const string OrcaComponentRootEnvironmentVariable = "BRINELOR_ORCA_COMPONENT_ROOT";

    /// <summary>
    /// Overwritten by every TryLoad and TryCreateInstallation call, on success and on failure, so
    /// it only describes the latest attempt.
    /// </summary>
    public string StatusMessage { get; private set; } = "尚未读取本地切片运行时";
    public SlicerRuntimeRegistry(string? bundleRoot = null, string? curaComponentRoot = null, string? orcaComponentRoot = null)
    {
        // Blank arguments count as not supplied. A relative path is resolved against the working
        // directory at construction time, not at load time.
        _explicitBundleRoot = string.IsNullOrWhiteSpace(bundleRoot) ? null : Path.GetFullPath(bundleRoot);
        _explicitCuraComponentRoot = string.IsNullOrWhiteSpace(curaComponentRoot) ? null : Path.GetFullPath(curaComponentRoot);
        _explicitOrcaComponentRoot = string.IsNullOrWhiteSpace(orcaComponentRoot) ? null : Path.GetFullPath(orcaComponentRoot);
    }

    /// <summary>
    /// Returns true only when the catalog parses, has at least one Orca runtime for this platform
    /// and no engine declares two defaults. Every other handled outcome returns false with the
    /// reason in StatusMessage.
    /// </summary>
    public bool TryLoad(out SlicerRuntimeCatalogSnapshot? catalog)
    {
        catalog = null;
        try
        {
            var bundleRoot = ResolveBundleRoot();
            var catalogPath = ResolveApprovedPath(bundleRoot, CatalogFileName, mustExist: true);
            var fileInfo = new FileInfo(catalogPath);
            // Empty and oversized files are both rejected: exactly 1,048,576 bytes passes,
            // 1,048,577 fails.
            if (fileInfo.Length is <= 0 or > MaximumCatalogBytes)
            {
                StatusMessage = "运行时目录超过 1 MB 或为空";
                return false;
            }

            var catalogJson = File.ReadAllText(catalogPath);
            var document = JsonSerializer.Deserialize<RuntimeCatalogDocument>(catalogJson, SerializerOptions);
            // Only schema version 2 is accepted. A catalog without a profile pack fails even if
            // its runtimes are valid.
            if (document is null || document.SchemaVersion != 2 || document.ProfilePack is null)
            {
                StatusMessage = "运行时目录格式或版本无效";
                return false;
            }
            var profilePack = CreateProfilePack(bundleRoot, document.ProfilePack!);
            // Any OS other than Windows is matched against catalog entries labelled "macos".
            var platform = OperatingSystem.IsWindows() ? "windows" : "macos";
            // Other architectures fall through to the lowercase enum name, so X86 becomes "x86"
            // and can still match a catalog entry by that text.
            var architecture = RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.X64 => "x64",
                Architecture.Arm64 => "arm64",
                var value => value.ToString().ToLowerInvariant()
            };
            var descriptors = new List<SlicerRuntimeDescriptor>();
            // A missing Runtimes array is treated as empty, which then fails the Orca check below
            // instead of throwing.
            foreach (var runtimeDocument in document.Runtimes ?? [])
            {
                // Entries for other platforms or architectures are skipped before CreateRuntime,
                // so their paths and hashes are never checked.
                if (!string.Equals(runtimeDocument.Platform, platform, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(runtimeDocument.Architecture, architecture, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var descriptor = CreateRuntime(bundleRoot, runtimeDocument);
                // IDs are compared case-insensitively, so "orca-a" and "ORCA-A" collide and the
                // whole load fails through the catch below.
                var duplicateRuntimeExists = descriptors.Any(candidate =>
                    string.Equals(candidate.RuntimeId, descriptor.RuntimeId, StringComparison.OrdinalIgnoreCase));
                if (duplicateRuntimeExists)
                {
                    throw new InvalidDataException($"运行时 ID 重复：{descriptor.RuntimeId}");
                }

                descriptors.Add(descriptor);
            }

            // Cura runtimes are optional, but at least one Orca runtime for this platform is
            // required.
            if (!descriptors.Any(runtime => runtime.Engine == SlicerEngineKind.Orca))
            {
                StatusMessage = "当前平台缺少 OrcaSlicer 本地运行时";
                return false;
            }
            // An engine with no default is allowed; only two or more defaults for one engine fail.
            foreach (var engine in Enum.GetValues<SlicerEngineKind>())
            {
                var defaultCount = descriptors.Count(runtime => runtime.Engine == engine && runtime.IsDefault);
                if (defaultCount > 1)
                {
                    throw new InvalidDataException($"同一引擎只能声明一个默认运行时：{engine}");
                }
            }

            catalog = new SlicerRuntimeCatalogSnapshot(bundleRoot, profilePack, descriptors);
            StatusMessage = $"已读取 {descriptors.Count} 个本地引擎版本";
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or ArgumentException)
        {
            StatusMessage = $"本地切片运行时不可用：{exception.Message}";
            return false;
        }
    }

    /// <summary>
    /// Reloads and revalidates the whole catalog on each call, including rehashing executables. A
    /// null or blank curaRuntimeId means no Cura engine, while an Orca ID must resolve.
    /// </summary>
    public bool TryCreateInstallation(string? curaRuntimeId, string orcaRuntimeId, out LocalSlicerInstallation? installation)
    {
        installation = null;
        if (!TryLoad(out var catalog) || catalog is null) return false;
        var cura = string.IsNullOrWhiteSpace(curaRuntimeId) ? null : catalog.Resolve(SlicerEngineKind.Cura, curaRuntimeId);
        var orca = catalog.Resolve(SlicerEngineKind.Orca, orcaRuntimeId);
        // Since && binds tighter than ||, this fails when Orca did not resolve, or when a Cura ID
        // was given but did not resolve.
        if (orca is null || !string.IsNullOrWhiteSpace(curaRuntimeId) && cura is null)
        {
            StatusMessage = "无法解析保存的 OrcaSlicer 版本";
            return false;
        }

        installation = new LocalSlicerInstallation(catalog.BundleRootDirectory, cura, orca, catalog.ProfilePack);
        // On success the status shows the chosen Orca runtime's display name.
        StatusMessage = orca.DisplayName;
        return true;
    }

    /// <summary>
    /// Search order: constructor argument, then BRINELOR_SLICER_ROOT, then SlicerRuntime beside the
    /// app, then third_party/slicer/runtime-bundle in the base directory or its ancestors. The
    /// first two throw if the catalog is missing instead of falling through.
    /// </summary>
    private string ResolveBundleRoot()
    {
        if (_explicitBundleRoot is not null) return RequireCatalog(_explicitBundleRoot);
        var environmentRoot = Environment.GetEnvironmentVariable(SlicerRootEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(environmentRoot)) return RequireCatalog(Path.GetFullPath(environmentRoot));

        var packagedRoot = Path.Combine(AppContext.BaseDirectory, "SlicerRuntime");
        if (File.Exists(Path.Combine(packagedRoot, CatalogFileName))) return Path.GetFullPath(packagedRoot);

        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Depth 0 is the base directory itself, so at most ten directories are checked. The loop
        // also stops at the filesystem root, where Parent is null.
        for (var depth = 0; depth < 10 && directory is not null; depth++, directory = directory.Parent)
        {
            var root = Path.Combine(directory.FullName, "third_party", "slicer", "runtime-bundle");
            if (File.Exists(Path.Combine(root, CatalogFileName))) return Path.GetFullPath(root);
        }
        throw new DirectoryNotFoundException("未找到项目本地 SlicerRuntime；请运行 scripts/setup-orca242-runtime.ps1 并确认 OrcaSlicer 运行时已就绪。");
    }

    /// <summary>
    /// Used only for roots chosen explicitly, so a wrong argument or environment value throws
    /// instead of quietly using another bundle.
    /// </summary>
    private static string RequireCatalog(string root)
    {
        var normalized = Path.GetFullPath(root);
        if (!File.Exists(Path.Combine(normalized, CatalogFileName)))
        {
            throw new FileNotFoundException("指定目录缺少 runtime-catalog.json。", normalized);
        }
        return normalized;
    }

    /// <summary>
    /// Profile paths resolve inside the pack root, not the bundle root. Cura profiles and the
    /// machine registry are optional and become null when blank.
    /// </summary>
    private static SlicerProfilePack CreateProfilePack(string bundleRoot, ProfilePackDocument document)
    {
        ValidateIdentifier(document.ProfilePackId, "Profile Pack ID");
        var root = ResolveApprovedPath(bundleRoot, document.RootRelativePath, mustExist: true);
        var curaProfiles = string.IsNullOrWhiteSpace(document.CuraProfilesRelativePath)
            ? null : ResolveApprovedPath(root, document.CuraProfilesRelativePath, mustExist: true);
        var orcaProfiles = ResolveApprovedPath(root, document.OrcaProfilesRelativePath, mustExist: true);
        var machineRegistry = string.IsNullOrWhiteSpace(document.MachineRegistryRelativePath)
            ? null : ResolveApprovedPath(root, document.MachineRegistryRelativePath, mustExist: true);
        // ResolveApprovedPath accepts either a file or a directory, so this re-check enforces the
        // kind: profile paths must be directories and the machine registry a file.
        if (!Directory.Exists(orcaProfiles) ||
            curaProfiles is not null && !Directory.Exists(curaProfiles) ||
            machineRegistry is not null && !File.Exists(machineRegistry))
        {
            throw new InvalidDataException("Profile Pack 缺少机型目录或 machine.xml。");
        }
        return new SlicerProfilePack(
            document.ProfilePackId, RequireText(document.DisplayName, "Profile Pack 名称"),
            root, curaProfiles, orcaProfiles, machineRegistry);
    }

    /// <summary>
    /// Instance method because it reads the constructor's component-root overrides.
    /// </summary>
    private SlicerRuntimeDescriptor CreateRuntime(string bundleRoot, RuntimeDocument document)
    {
        ValidateIdentifier(document.RuntimeId, "Runtime ID");
        if (!Enum.TryParse<SlicerEngineKind>(document.Engine, ignoreCase: true, out var engine))
        {
            throw new InvalidDataException($"未知切片引擎：{document.Engine}");
        }
        // A component root replaces the bundle root for that engine only, and the constructor
        // value wins over the environment variable. A blank environment value falls back to the
        // bundle root on the next line.
        var externalRoot = engine == SlicerEngineKind.Cura
            ? _explicitCuraComponentRoot
                ?? Environment.GetEnvironmentVariable(CuraComponentRootEnvironmentVariable)
            : _explicitOrcaComponentRoot
                ?? Environment.GetEnvironmentVariable(OrcaComponentRootEnvironmentVariable);
        var runtimeBundleRoot = string.IsNullOrWhiteSpace(externalRoot) ? bundleRoot : Path.GetFullPath(externalRoot);
        // The runtime root is confined to its base directory, and the executable is then confined
        // to the runtime root.
        var runtimeRoot = ResolveApprovedPath(runtimeBundleRoot, document.RootRelativePath, mustExist: true);
        var executablePath = ResolveApprovedPath(runtimeRoot, document.ExecutableRelativePath, mustExist: true);
        // Kind re-check: the root must be a directory and the executable a file.
        if (!Directory.Exists(runtimeRoot) || !File.Exists(executablePath))
        {
            throw new InvalidDataException($"运行时不完整：{document.RuntimeId}");
        }
        // The expected hash is validated before the file is opened, so a malformed value fails
        // without reading the executable.
        var expectedSha = ValidateSha256(document.ExecutableSha256, document.RuntimeId);
        using var stream = File.OpenRead(executablePath);
        var actualSha = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        if (!actualSha.Equals(expectedSha, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"运行时可执行文件校验失败：{document.RuntimeId}");
        }
        // Features are copied into a new array and wrapped read-only, so the descriptor does not
        // share the parsed document's array.
        return new SlicerRuntimeDescriptor(
            document.RuntimeId, engine, RequireText(document.DisplayName, "运行时名称"),
            RequireText(document.Version, "运行时版本"), runtimeRoot, executablePath, expectedSha,
            NormalizeOptional(document.SourceCommit), NormalizeOptional(document.SourceTag),
            document.IsLegacy, document.IsDefault,
            document.Features is null ? null : Array.AsReadOnly(document.Features.ToArray()));
    }

    /// <summary>
    /// Rejects blank or rooted paths and turns '/' into the platform separator. GetFullPath
    /// resolves "..", and the result must then start with the root plus a separator. Example: root
    /// C:\b with "../bx/run.exe" resolves to C:\bx\run.exe, which fails because the prefix is
    /// "C:\b\". A path that resolves to the root itself, such as ".", also fails.
    /// </summary>
    private static string ResolveApprovedPath(string root, string relativePath, bool mustExist)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
        {
            throw new InvalidDataException("运行时目录只允许非空相对路径。");
        }
        var normalizedRoot = Path.GetFullPath(root);
        var candidate = Path.GetFullPath(Path.Combine(
            normalizedRoot, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        var rootWithSeparator = normalizedRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                                Path.DirectorySeparatorChar;
        // The prefix check ignores case on every platform. The existence check accepts either a
        // file or a directory.
        if (!candidate.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) ||
            mustExist && !File.Exists(candidate) && !Directory.Exists(candidate))
        {
            throw new InvalidDataException($"运行时路径越界或不存在：{relativePath}");
        }
        return candidate;
    }

    /// <summary>
    /// A valid identifier has 1 to 96 characters, each an ASCII letter, a digit, '-', '.' or '_'.
    /// </summary>
    private static void ValidateIdentifier(string value, string label)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 96 || value.Any(character =>
                !char.IsAsciiLetterOrDigit(character) && character != '-' && character != '.' && character != '_'))
        {
            throw new InvalidDataException($"{label} 无效。");
        }
    }

    /// <summary>
    /// Null counts as empty. After trimming, 1 to 160 characters are required, and the trimmed
    /// value is returned.
    /// </summary>
    private static string RequireText(string? value, string label)
    {
        var normalized = value?.Trim() ?? string.Empty;
        if (normalized.Length is < 1 or > 160)
        {
            throw new InvalidDataException($"{label} 无效。");
        }
        return normalized;
    }

    /// <summary>
    /// Exactly 64 hex digits are required after trimming. The lowercase form is returned so the
    /// stored and compared values are uniform.
    /// </summary>
    private static string ValidateSha256(string? value, string runtimeId)
    {
        var normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
        if (normalized.Length != 64 || normalized.Any(character => !char.IsAsciiHexDigit(character)))
        {
            throw new InvalidDataException($"运行时缺少有效 SHA-256：{runtimeId}");
        }
        return normalized;
    }

    private static string? NormalizeOptional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static JsonSerializerOptions CreateSerializerOptions()
    {
        return new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };
    }

    /// <summary>
    /// Positional records filled through constructor parameter names, so with case-insensitive
    /// matching "schemaVersion" in JSON binds to SchemaVersion. Runtimes can still be null if the
    /// JSON omits it, which TryLoad treats as empty.
    /// </summary>
    private sealed record RuntimeCatalogDocument(
        int SchemaVersion, ProfilePackDocument? ProfilePack, IReadOnlyList<RuntimeDocument> Runtimes);
    private sealed record ProfilePackDocument(
        string ProfilePackId, string DisplayName, string RootRelativePath,
        string? CuraProfilesRelativePath, string OrcaProfilesRelativePath,
        string? MachineRegistryRelativePath);
    /// <summary>
    /// Engine stays a string here and is parsed in CreateRuntime, so an unknown engine gives a
    /// specific InvalidDataException instead of a JsonException. Features is null when absent.
    /// </summary>
    private sealed record RuntimeDocument(
        string RuntimeId, string Engine, string DisplayName, string Version,
        string Platform, string Architecture, string RootRelativePath,
        string ExecutableRelativePath, string ExecutableSha256, string? SourceCommit,
        string? SourceTag, bool IsLegacy, bool IsDefault, string[]? Features = null);
}
