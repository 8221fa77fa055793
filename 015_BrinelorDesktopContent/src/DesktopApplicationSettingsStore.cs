/*
 * Loads, repairs, migrates and writes the desktop application's user settings as one JSON file.
 * Load reads the file at most once per instance and caches the result in _current, recording the
 * outcome of that read in Status, which StatusMessage turns into display text. During reading,
 * malformed list and colour fields are cleaned in place. Bad versions, enums, runtime IDs or
 * profile data replace the whole file with defaults, and older versions are upgraded field by
 * field. SaveAsync and UpdateAsync share a one-slot semaphore and both run Validate before writing
 * through SaveCoreAsync, which replaces the file from a temporary copy and only then updates the
 * cache and Status.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.Content;

public sealed class DesktopApplicationSettingsStore
{
    /// <summary>
    /// Upper bound in bytes (64 KiB) on the file Load will parse. Larger files never reach the JSON
    /// parser, and neither do zero-length ones; both yield InvalidSizeFallback.
    /// </summary>
    private const long MaximumSettingsBytes = 65_536;
    /// <summary>
    /// One options instance is used for both reading and writing, so the property names and enum
    /// text written by SaveCoreAsync are the ones Load expects.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = CreateSerializerOptions();
    /// <summary>
    /// Single-slot semaphore taken by SaveAsync and UpdateAsync, so only one write or
    /// read-modify-write runs at a time. Load does not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Culture passed to CreateDefault and to region resolution during migration. It is captured
    /// once, so later changes to the thread culture do not alter defaults.
    /// </summary>
    private readonly CultureInfo _systemUiCulture;
    /// <summary>
    /// Cached snapshot, null until the first Load or successful save. Once it is set, Load returns
    /// it without touching the disk, so later edits to the file are not seen by this instance.
    /// </summary>
    private DesktopApplicationSettings? _current;

    public DesktopApplicationSettingsStore(string? settingsPath = null, CultureInfo? systemUiCulture = null)
    {
        _systemUiCulture = systemUiCulture ?? CultureInfo.CurrentUICulture;
        // GetFullPath resolves a relative argument against the current directory at construction
        // time, so later directory changes do not move the file.
        SettingsPath = Path.GetFullPath(settingsPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Brinelor Desktop Global",
            "settings.json"));
    }

    public string SettingsPath { get; }

    public CultureInfo SystemUiCulture => _systemUiCulture;

    /// <summary>
    /// Starts as NotLoaded and is replaced by the first real read and by every successful save. A
    /// failed save leaves the previous value.
    /// </summary>
    public DesktopApplicationSettingsStoreStatus Status { get; private set; }
        = new(DesktopApplicationSettingsStoreStatusCode.NotLoaded);

    /// <summary>
    /// Computed from the current Status on each access, so it tracks the latest read or save.
    /// </summary>
    public string StatusMessage => FormatStatusMessage(Status);

    /// <summary>
    /// Returns the cached snapshot if present. Otherwise it reads the file and returns defaults, a
    /// migrated copy or the file's contents, recording which in Status. Only JSON, I/O and
    /// access-denied exceptions are caught; any other exception escapes with _current still null.
    /// </summary>
    public DesktopApplicationSettings Load()
    {
        if (_current is not null)
        {
            return _current;
        }

        // One FileInfo serves both the existence test and the size guard.
        var file = new FileInfo(SettingsPath);
        // A missing file is treated as a first run and gets its own status, distinct from a broken
        // file.
        if (!file.Exists)
        {
            Status = new DesktopApplicationSettingsStoreStatus(
                DesktopApplicationSettingsStoreStatusCode.FirstRunDefaults);
            _current = DesktopApplicationSettings.CreateDefault(_systemUiCulture);
            return _current;
        }

        // 设置文件是用户可编辑 JSON；发现未知、过长或空文件时安全回退默认值，不尝试信任其内容。
        if (file.Length is <= 0 or > MaximumSettingsBytes)
        {
            Status = new DesktopApplicationSettingsStoreStatus(
                DesktopApplicationSettingsStoreStatusCode.InvalidSizeFallback);
            _current = DesktopApplicationSettings.CreateDefault(_systemUiCulture);
            return _current;
        }

        try
        {
            var json = File.ReadAllText(SettingsPath);
            // A JSON literal null deserializes to a null reference. It passes through the cleanup
            // steps via the null-conditional reads and ends in IncompatibleVersionFallback at the
            // version check.
            var settings = JsonSerializer.Deserialize<DesktopApplicationSettings>(
                json,
                SerializerOptions);

            // EditorMode is compared against its two allowed members rather than with
            // Enum.IsDefined, so any other member is also reset to Simple.
            if (settings is not null
                && settings.EditorMode is not (DesktopCadEditorModePreference.Simple or DesktopCadEditorModePreference.Professional))
            {
                // 非法设置文件中的编辑模式可能绑定成合法枚举之外的值；兼容读取时安全回到简易模式。
                settings = settings with { EditorMode = DesktopCadEditorModePreference.Simple };
            }

            // Recent fonts are repaired only when the list breaks a rule: more than 8 entries, or
            // any null or invalid entry. Repair keeps valid entries in order and cuts to the first
            // 8, so 10 valid fonts become the first 8, and 5 fonts with one invalid become 4.
            var recentFonts = settings?.RecentTemplateFonts;
            if (recentFonts is not null
                && (recentFonts.Count > 8
                    || recentFonts.Any(font => font is null || !font.IsValid)))
            {
                // 用户数据必须可回退：非法字体列表只清洗本字段，已验证的基础偏好仍然有效。
                settings = settings! with
                {
                    RecentTemplateFonts = recentFonts
                        .Where(font => font is not null && font.IsValid)
                        .Take(8)
                        .ToArray()
                };
            }

            // Favourites allow up to 24 entries and must also be free of duplicates, as judged by
            // the font type's equality. Repair filters, drops later duplicates while keeping
            // first-occurrence order, then takes 24, so [A, B, A] becomes [A, B].
            var favoriteFonts = settings?.FavoriteTemplateFonts;
            if (favoriteFonts is not null
                && (favoriteFonts.Count > 24
                    || favoriteFonts.Any(font => font is null || !font.IsValid)
                    || favoriteFonts.Distinct().Count() != favoriteFonts.Count))
            {
                settings = settings! with
                {
                    FavoriteTemplateFonts = favoriteFonts
                        .Where(font => font is not null && font.IsValid)
                        .Distinct()
                        .Take(24)
                        .ToArray()
                };
            }

            // Pattern lists delegate both the check and the repair to
            // DesktopTemplatePatternPreference, with a limit of 12 recent entries here and 48
            // favourites below.
            var recentPatterns = settings?.RecentTemplatePatterns;
            if (recentPatterns is not null
                && !DesktopTemplatePatternPreference.IsValidList(
                    recentPatterns,
                    12))
            {
                settings = settings! with
                {
                    RecentTemplatePatterns = DesktopTemplatePatternPreference.Sanitize(
                        recentPatterns,
                        12)
                };
            }

            var favoritePatterns = settings?.FavoriteTemplatePatterns;
            if (favoritePatterns is not null
                && !DesktopTemplatePatternPreference.IsValidList(
                    favoritePatterns,
                    48))
            {
                settings = settings! with
                {
                    FavoriteTemplatePatterns = DesktopTemplatePatternPreference.Sanitize(
                        favoritePatterns,
                        48)
                };
            }

            // These field repairs run before the version and ID checks, so their results are
            // thrown away whenever a later check falls back to defaults.
            if (settings is not null
                && !DesktopApplicationSettings.IsValidAccentColor(settings.TemplateAccentColorHex))
            {
                // 主题字色是用户可编辑数据；损坏值只清空并沿用现有主色，不影响已验证设置。
                settings = settings with { TemplateAccentColorHex = null };
            }

            // Whole-file fallbacks are tried in a fixed order: version or enum problems, then
            // runtime IDs, then profile IDs and CAD dimensions. A file failing several checks
            // reports only the first. Versions outside 1 to 19 are rejected, and the four later
            // enums are checked only from version 17 on. The string enum converter also accepts
            // plain numbers, so a value such as 99 can bind; Enum.IsDefined catches it.
            if (settings is null
                || settings.Version is < 1 or > 19
                || !Enum.IsDefined(settings.Theme)
                || !Enum.IsDefined(settings.StartupPage)
                || !Enum.IsDefined(settings.Mode)
                || (settings.Version >= 17
                    && (!Enum.IsDefined(settings.AccountRegion)
                        || !Enum.IsDefined(settings.UiScale)
                        || !Enum.IsDefined(settings.RenderingMode)
                        || !Enum.IsDefined(settings.LastCadReferenceMode))))
            {
                Status = new DesktopApplicationSettingsStoreStatus(
                    DesktopApplicationSettingsStoreStatusCode.IncompatibleVersionFallback);
                _current = DesktopApplicationSettings.CreateDefault(_systemUiCulture);
            }
            else if (!IsValidRuntimeId(settings.CuraRuntimeId) || !IsValidRuntimeId(settings.OrcaRuntimeId))
            {
                Status = new DesktopApplicationSettingsStoreStatus(
                    DesktopApplicationSettingsStoreStatusCode.InvalidRuntimeFallback);
                _current = DesktopApplicationSettings.CreateDefault(_systemUiCulture);
            }
            else if (!IsValidProfileId(settings.LastPrinterProfileId)
                || !IsValidProfileId(settings.LastMaterialProfileId)
                || !IsValidProfileId(settings.LastQualityProfileId)
                || !IsValidProfileId(settings.LastOrcaBedTypeId)
                || !IsValidProfileId(settings.LastCadReferenceSourceId)
                || !AreValidCadReferenceDimensions(settings))
            {
                Status = new DesktopApplicationSettingsStoreStatus(
                    DesktopApplicationSettingsStoreStatusCode.InvalidProfileFallback);
                _current = DesktopApplicationSettings.CreateDefault(_systemUiCulture);
            }
            else if (settings.Version is >= 1 and <= 2)
            {
                Status = new DesktopApplicationSettingsStoreStatus(
                    DesktopApplicationSettingsStoreStatusCode.Migrated,
                    settings.Version);
                // Versions 1 and 2 are also forced into local mode and must choose a mode again.
                // Version 1 loses CuraRuntimeId while version 2 keeps it. A startup page left at
                // the enum's default value becomes Library, and any other page is kept.
                _current = settings with
                {
                    Version = DesktopApplicationSettings.Default.Version,
                    StartupPage = settings.StartupPage == default
                        ? DesktopStartupPage.Library
                        : settings.StartupPage,
                    CuraRuntimeId = settings.Version == 1 ? null : settings.CuraRuntimeId,
                    OrcaRuntimeId = null,
                    Mode = DesktopAppMode.Local,
                    HasCompletedModeSelection = false,
                    AccountRegion = DesktopAccountRegionPolicy.ResolveInitialRegion(
                        _systemUiCulture),
                    UiScale = DesktopUiScalePreference.Scale100,
                    HasShownSlicingFirstUseDemo = true
                };
            }
            else if (settings.Version == 3)
            {
                // 兼容迁移是一次状态转换，不应伪装成“已加载用户设置”。
                Status = new DesktopApplicationSettingsStoreStatus(
                    DesktopApplicationSettingsStoreStatusCode.Migrated,
                    settings.Version);
                // Same startup-page rule as above. Region is resolved from the captured culture,
                // since version 3 files predate that field.
                _current = settings with
                {
                    Version = 19,
                    StartupPage = settings.StartupPage == default
                        ? DesktopStartupPage.Library
                        : settings.StartupPage,
                    AccountRegion = DesktopAccountRegionPolicy.ResolveInitialRegion(
                        _systemUiCulture),
                    UiScale = DesktopUiScalePreference.Scale100,
                    HasShownSlicingFirstUseDemo = true
                };
            }
            else if (settings.Version == 4)
            {
                // v3.2 的外观页已从设置项重组为独立 Theme 页；归一化持久化的原启动页语义，
                // 不能把设置内部页面误认为用户想固定打开的某个工作页面。
                Status = new DesktopApplicationSettingsStoreStatus(
                    DesktopApplicationSettingsStoreStatusCode.Migrated,
                    settings.Version);
                _current = settings with
                {
                    Version = 19,
                    StartupPage = settings.StartupPage == default
                        ? DesktopStartupPage.Library
                        : settings.StartupPage,
                    UiScale = DesktopUiScalePreference.Scale100,
                    HasShownSlicingFirstUseDemo = true
                };
            }
            else if (settings.Version == 5)
            {
                // v5 曾存储无任何实际消费入口的 PrusaSlicer 运行时选择。新增 OrcaSlicer
                // 后改为单一已验收默认选择；旧选择不代表本次升级时的某个可用 ID，不能继续残留。
                Status = new DesktopApplicationSettingsStoreStatus(
                    DesktopApplicationSettingsStoreStatusCode.Migrated,
                    settings.Version);
                _current = settings with
                {
                    Version = 19,
                    OrcaRuntimeId = null,
                    HasShownSlicingFirstUseDemo = true
                };
            }
            else if (settings.Version == 6)
            {
                // v6 有已验证但刻意未持久化打印机/耗材/Profile 的临时状态。不能再从 Orca 首选项
                // 的最后选择推断 Brinelor 意图，否则会把未使用 Profile 变成默认。
                Status = new DesktopApplicationSettingsStoreStatus(
                    DesktopApplicationSettingsStoreStatusCode.Migrated,
                    settings.Version);
                _current = settings with
                {
                    Version = 19,
                    LastPrinterProfileId = null,
                    LastMaterialProfileId = null,
                    LastQualityProfileId = null,
                    LastOrcaBedTypeId = null,
                    HasShownSlicingFirstUseDemo = true
                };
            }
            else if (settings.Version == 7)
            {
                Status = new DesktopApplicationSettingsStoreStatus(
                    DesktopApplicationSettingsStoreStatusCode.Migrated,
                    settings.Version);
                // Version 7 files get project autosave and auto-reopen switched on and the
                // first-use demo marked as shown, whatever the file held for those fields.
                _current = settings with
                {
                    Version = 19,
                    AutoSaveSlicingProjects = true,
                    AutoOpenRecentSlicingProject = true,
                    HasShownSlicingFirstUseDemo = true
                };
            }
            else if (settings.Version == 8)
            {
                Status = new DesktopApplicationSettingsStoreStatus(
                    DesktopApplicationSettingsStoreStatusCode.Migrated,
                    settings.Version);
                // Version 8 only marks the first-use demo as shown.
                _current = settings with
                {
                    Version = 19,
                    HasShownSlicingFirstUseDemo = true
                };
            }
            else if (settings.Version == 9)
            {
                Status = new DesktopApplicationSettingsStoreStatus(
                    DesktopApplicationSettingsStoreStatusCode.Migrated,
                    settings.Version);
                // Version 9 turns on both automatic check switches.
                _current = settings with
                {
                    Version = 19,
                    AutomaticPrintPreparationChecksEnabled = true,
                    AutomaticMeshDiagnosisEnabled = true
                };
            }
            else if (settings.Version == 10)
            {
                // v10->v11 只引入旧版没有的本地自动搜索开关。
                Status = new DesktopApplicationSettingsStoreStatus(
                    DesktopApplicationSettingsStoreStatusCode.Migrated,
                    settings.Version);
                _current = settings with
                {
                    Version = 19,
                    AutomaticLocalDeviceDiscoveryEnabled = true
                };
            }
            else if (settings.Version == 11)
            {
                // v11->v12 是一次真实、成功的本地迁移；不能伪装成“已读取用户设置”。
                Status = new DesktopApplicationSettingsStoreStatus(
                    DesktopApplicationSettingsStoreStatusCode.Migrated,
                    settings.Version);
                _current = settings with
                {
                    Version = 19,
                    PrintQueueEnabled = true
                };
            }
            else if (settings.Version == 12)
            {
                // v13 新增正式渲染字段。这里的成功状态标记 v12->v13，不能伪装成已验证的
                // v13 负载。
                Status = new DesktopApplicationSettingsStoreStatus(
                    DesktopApplicationSettingsStoreStatusCode.Migrated,
                    settings.Version);
                // Both the debug GPU switch and RenderingMode are set here, so version 12 files do
                // not go through the version 13 mapping below.
                _current = settings with
                {
                    Version = 19,
                    DebugGpuRenderingEnabled = true,
                    RenderingMode = DesktopRenderingModePreference.Automatic
                };
            }
            else if (settings.Version == 13)
            {
                // 只有旧 Debug GPU 子开关是真实 v13 数据；保留本机 Debug 构建中的选择，
                // 并用成功迁移状态替代误导性的 Loaded。
                var renderingMode = settings.DebugGpuRenderingEnabled
                    ? DesktopRenderingModePreference.Automatic
                    : DesktopRenderingModePreference.SoftwareCompatibility;
                // For example, a version 13 file with DebugGpuRenderingEnabled false ends with
                // SoftwareCompatibility, while true gives Automatic.
                Status = new DesktopApplicationSettingsStoreStatus(
                    DesktopApplicationSettingsStoreStatusCode.Migrated,
                    settings.Version);
                _current = settings with
                {
                    Version = 19,
                    RenderingMode = renderingMode
                };
            }
            else if (settings.Version == 14)
            {
                Status = new DesktopApplicationSettingsStoreStatus(
                    DesktopApplicationSettingsStoreStatusCode.Migrated,
                    settings.Version);
                // All three invert flags are reset to false, discarding any stored values.
                _current = settings with
                {
                    Version = 19,
                    InvertViewportHorizontalRotation = false,
                    InvertViewportVerticalRotation = false,
                    InvertViewportWheelZoom = false
                };
            }
            else if (settings.Version == 15)
            {
                Status = new DesktopApplicationSettingsStoreStatus(
                    DesktopApplicationSettingsStoreStatusCode.Migrated,
                    settings.Version);
                // Only the vertical flag is reset; the horizontal and wheel flags keep their
                // stored values.
                _current = settings with
                {
                    Version = 19,
                    InvertViewportVerticalRotation = false
                };
            }
            else if (settings.Version == 16)
            {
                Status = new DesktopApplicationSettingsStoreStatus(
                    DesktopApplicationSettingsStoreStatusCode.Migrated,
                    settings.Version);
                // The CAD reference is reset to follow the slicing target, with the source and all
                // dimensions cleared. This is the combination AreValidCadReferenceDimensions
                // accepts for a non-dimension mode.
                _current = settings with
                {
                    Version = 19,
                    LastCadReferenceMode = DesktopCadReferenceModePreference.FollowSlicingTarget,
                    LastCadReferenceSourceId = null,
                    LastCadReferenceWidth = null,
                    LastCadReferenceDepth = null,
                    LastCadReferenceHeight = null
                };
            }
            else
            {
                // Versions 17 to 19 reach this branch. They are reported as Loaded, stamped as 19,
                // and have the language code passed through Normalize, which Validate later
                // requires to be unchanged.
                Status = new DesktopApplicationSettingsStoreStatus(
                    DesktopApplicationSettingsStoreStatusCode.Loaded);
                _current = settings with
                {
                    Version = 19,
                    LanguageCode = DesktopLanguageCatalog.Normalize(settings.LanguageCode)
                };
            }
        }
        catch (JsonException)
        {
            // JsonException covers malformed text as well as values that cannot bind to a
            // property's type.
            Status = new DesktopApplicationSettingsStoreStatus(
                DesktopApplicationSettingsStoreStatusCode.CorruptFallback);
            _current = DesktopApplicationSettings.CreateDefault(_systemUiCulture);
        }
        catch (IOException)
        {
            // IOException includes a file locked by another process or removed after the existence
            // check. Defaults are cached, so later Loads return them and the next save overwrites
            // the unreadable file.
            Status = new DesktopApplicationSettingsStoreStatus(
                DesktopApplicationSettingsStoreStatusCode.IoFallback);
            _current = DesktopApplicationSettings.CreateDefault(_systemUiCulture);
        }
        catch (UnauthorizedAccessException)
        {
            // Access denied on read is reported separately from other I/O failures so the message
            // can name permissions.
            Status = new DesktopApplicationSettingsStoreStatus(
                DesktopApplicationSettingsStoreStatusCode.PermissionFallback);
            _current = DesktopApplicationSettings.CreateDefault(_systemUiCulture);
        }

        return _current;
    }

    /// <summary>
    /// Validates before waiting on the gate, so an invalid snapshot throws at once without
    /// queueing. The snapshot replaces the stored settings wholesale; use UpdateAsync when a change
    /// must build on the latest state.
    /// </summary>
    public async Task SaveAsync(
        DesktopApplicationSettings settings,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        Validate(settings);

        // The wait sits outside the try, so a cancelled wait throws without reaching the Release
        // in finally, which it never acquired.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await SaveCoreAsync(settings, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// 在一次互斥、确定性写入期间对最新快照应用一个局部偏好变更。
    /// </summary>
    public async Task UpdateAsync(
        Func<DesktopApplicationSettings, DesktopApplicationSettings> update,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(update);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Load runs inside the gate, so the delegate sees the snapshot left by the previous
            // save, or causes the first disk read if nothing is cached. A null result, or a
            // snapshot failing Validate, throws before anything is written and leaves _current
            // unchanged.
            var snapshot = update(Load())
                ?? throw new InvalidOperationException("应用设置更新函数返回了空快照。");
            Validate(snapshot);
            await SaveCoreAsync(snapshot, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Writes a fresh temporary file in the same directory and then moves it over the target, so
    /// the target itself is never opened for writing. The cache and Status change only after the
    /// move succeeds. On any exception the temporary file is deleted and the exception propagates.
    /// </summary>
    private async Task SaveCoreAsync(
        DesktopApplicationSettings settings,
        CancellationToken cancellationToken)
    {
        // 切片准备面板宽度在保存前集中规范化。
        settings = settings with
        {
            SlicingPreparePanelWidthDip =
                DesktopLayoutPreferences.NormalizePanelWidth(
                    settings.SlicingPreparePanelWidthDip)
        };

        string? temporaryPath = null;
        try
        {
            var directory = Path.GetDirectoryName(SettingsPath)
                ?? throw new InvalidOperationException("设置路径缺少父目录。");
            Directory.CreateDirectory(directory);

            // The leading dot, the file name and a 32-digit hex GUID in "N" format give a unique
            // name. CreateNew makes creation fail rather than reuse an existing file.
            temporaryPath = Path.Combine(
                directory,
                $".{Path.GetFileName(SettingsPath)}.{Guid.NewGuid():N}.tmp");

            // WriteThrough asks the operating system to pass writes straight to storage.
            // FlushAsync empties the 16 KiB buffer before the stream closes and the file is moved.
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 16 * 1024,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer
                    .SerializeAsync(stream, settings, SerializerOptions, cancellationToken)
                    .ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // This is the last cancellation point. Cancelling after serialization still leaves the
            // old settings file in place, and finally removes the temporary file.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporaryPath, SettingsPath, overwrite: true);
            // Clearing the path marks the temporary file as consumed, so finally does not delete
            // the moved settings file.
            temporaryPath = null;

            _current = settings;
            Status = new DesktopApplicationSettingsStoreStatus(
                DesktopApplicationSettingsStoreStatusCode.Saved);
        }
        finally
        {
            if (temporaryPath is not null)
            {
                // File.Delete does nothing for a missing file, so this also covers failures that
                // occur before the stream created it.
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Maps each status code to the Chinese text shown to the user. Migrated defers to
    /// FormatMigratedStatusMessage with the source version, and an unknown code reads as not
    /// loaded.
    /// </summary>
    private static string FormatStatusMessage(DesktopApplicationSettingsStoreStatus status)
        => status.Code switch
        {
            DesktopApplicationSettingsStoreStatusCode.NotLoaded => "尚未读取应用设置",
            DesktopApplicationSettingsStoreStatusCode.FirstRunDefaults => "首次运行，使用默认应用设置",
            DesktopApplicationSettingsStoreStatusCode.InvalidSizeFallback
                => "应用设置为空或超过 64 KB，已安全回退默认值",
            DesktopApplicationSettingsStoreStatusCode.IncompatibleVersionFallback
                => "应用设置版本不兼容，已安全回退默认值",
            DesktopApplicationSettingsStoreStatusCode.InvalidRuntimeFallback
                => "应用设置包含无效运行时 ID，已安全回退默认值",
            DesktopApplicationSettingsStoreStatusCode.InvalidProfileFallback
                => "应用设置包含无效切片 Profile ID，已安全回退默认值",
            DesktopApplicationSettingsStoreStatusCode.Migrated
                => FormatMigratedStatusMessage(status.SourceVersion),
            DesktopApplicationSettingsStoreStatusCode.Loaded => "已读取本机应用设置",
            DesktopApplicationSettingsStoreStatusCode.CorruptFallback
                => "应用设置格式损坏，已安全回退默认值",
            DesktopApplicationSettingsStoreStatusCode.IoFallback
                => "应用设置暂不可读，已安全回退默认值",
            DesktopApplicationSettingsStoreStatusCode.PermissionFallback
                => "应用设置无读取权限，已安全回退默认值",
            DesktopApplicationSettingsStoreStatusCode.Saved => "应用设置已保存到本机",
            _ => "尚未读取应用设置"
        };

    /// <summary>
    /// Chooses text by the source version stored in the status. Versions 1 and 2 share a message,
    /// and any other value, including null, gets the generic one.
    /// </summary>
    private static string FormatMigratedStatusMessage(int? sourceVersion)
        => sourceVersion switch
        {
            1 or 2 => "已读取旧版应用设置；首次进入新版时需要选择本地或账户模式",
            3 => "已读取旧版应用设置；登录区域已按系统语言初始化",
            4 => "已迁移 v3.2 页面语义；原模型库启动页已保留",
            5 => "已移除 PrusaSlicer 运行时选择；OrcaSlicer 将使用当前已验收默认版本",
            6 => "已读取旧版应用设置；切片机型、耗材与工艺将在首次选择后记忆",
            7 => "已读取旧版应用设置；切片项目自动保存与自动恢复已按默认值开启",
            8 => "已读取旧版应用设置；切片示例不会在升级后重复出现",
            9 => "已读取旧版应用设置；智能辅助功能已按默认值开启",
            10 => "已读取旧版应用设置；本地设备自动搜索已按默认值开启",
            11 => "已读取旧版应用设置；打印队列已按默认值开启",
            12 => "已读取旧版应用设置；渲染模式已按自动模式初始化",
            13 => "已迁移旧版 Debug GPU 开关；渲染模式将在 Debug 与 Release 中共同生效",
            14 => "已读取旧版应用设置；纵向视角拖动已采用新的默认方向",
            15 => "已校正纵向视角方向设置；默认方向不再显示为反转",
            16 => "已读取旧版应用设置；设计页参考平台默认跟随切片目标",
            _ => "已迁移旧版应用设置"
        };

    /// <summary>
    /// Gate for every write, stricter than Load: it repairs nothing, checks the later-added enums
    /// regardless of version, and rejects over-long lists instead of trimming them. The version
    /// must equal the current default version, otherwise ArgumentOutOfRangeException is thrown.
    /// </summary>
    private static void Validate(DesktopApplicationSettings settings)
    {
        if (settings.Version != DesktopApplicationSettings.Default.Version)
        {
            throw new ArgumentOutOfRangeException(
                nameof(settings),
                "只允许保存当前设置格式版本。");
        }

        // A language code passes only if Normalize returns it unchanged under ordinal comparison,
        // so a code that Normalize would alter is rejected rather than rewritten. A null code is
        // allowed.
        if (!Enum.IsDefined(settings.Theme)
            || settings.EditorMode is not (DesktopCadEditorModePreference.Simple or DesktopCadEditorModePreference.Professional)
            || (settings.LanguageCode is not null
                && !string.Equals(
                    settings.LanguageCode,
                    DesktopLanguageCatalog.Normalize(settings.LanguageCode),
                    StringComparison.Ordinal))
            || !Enum.IsDefined(settings.StartupPage)
            || !Enum.IsDefined(settings.Mode)
            || !Enum.IsDefined(settings.AccountRegion)
            || !Enum.IsDefined(settings.UiScale)
            || !Enum.IsDefined(settings.RenderingMode)
            || !Enum.IsDefined(settings.LastCadReferenceMode)
            || !IsValidRuntimeId(settings.CuraRuntimeId)
            || !IsValidRuntimeId(settings.OrcaRuntimeId)
            || !IsValidProfileId(settings.LastPrinterProfileId)
            || !IsValidProfileId(settings.LastMaterialProfileId)
            || !IsValidProfileId(settings.LastQualityProfileId)
            || !IsValidProfileId(settings.LastOrcaBedTypeId)
            || !IsValidProfileId(settings.LastCadReferenceSourceId)
            || !AreValidCadReferenceDimensions(settings)
            || (settings.RecentTemplateFonts is not null
                && (settings.RecentTemplateFonts.Count > 8
                    || settings.RecentTemplateFonts.Any(font => font is null || !font.IsValid)))
            || (settings.FavoriteTemplateFonts is not null
                && (settings.FavoriteTemplateFonts.Count > 24
                    || settings.FavoriteTemplateFonts.Any(font => font is null || !font.IsValid)))
            || !DesktopTemplatePatternPreference.IsValidList(
                settings.RecentTemplatePatterns,
                12)
            || !DesktopTemplatePatternPreference.IsValidList(
                settings.FavoriteTemplatePatterns,
                48)
            || !DesktopApplicationSettings.IsValidAccentColor(
                settings.TemplateAccentColorHex))
        {
            // One message covers every failed rule, so the exception does not say which field
            // broke it.
            throw new ArgumentException("应用设置包含无效枚举或切片运行时 ID。", nameof(settings));
        }
    }

    /// <summary>
    /// Uses camelCase property names, indented output, and enum names written as strings. The
    /// default string enum converter still accepts integers when reading.
    /// </summary>
    private static JsonSerializerOptions CreateSerializerOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true
        };
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }

    /// <summary>
    /// Null means unset and passes. Otherwise the ID must be 1 to 96 characters drawn only from
    /// ASCII letters, digits, '-', '.' and '_'. For example, "abc-1.2_x" passes, while an empty
    /// string and "a b" fail.
    /// </summary>
    private static bool IsValidRuntimeId(string? value)
        => value is null
           || (value.Length is >= 1 and <= 96
               && value.All(character => char.IsAsciiLetterOrDigit(character)
                                         || character == '-'
                                         || character == '.'
                                         || character == '_'));

    /// <summary>
    /// Looser than runtime IDs: any characters except control characters, 1 to 192 long. Spaces and
    /// non-ASCII text pass, while a tab or newline fails.
    /// </summary>
    private static bool IsValidProfileId(string? value)
        => value is null || (value.Length is >= 1 and <= 192 && value.All(character => !char.IsControl(character)));

    /// <summary>
    /// Modes other than Custom and PrinterProfile must carry no dimensions at all. The two
    /// dimension modes need all three values valid, and PrinterProfile also needs a non-blank
    /// source ID. For example, Custom with 200, 200, 250 passes, Custom with a null width fails,
    /// and PrinterProfile with those sizes but a whitespace source ID fails.
    /// </summary>
    private static bool AreValidCadReferenceDimensions(DesktopApplicationSettings settings)
    {
        if (settings.LastCadReferenceMode is not (
            DesktopCadReferenceModePreference.Custom or DesktopCadReferenceModePreference.PrinterProfile))
        {
            return settings.LastCadReferenceWidth is null
                   && settings.LastCadReferenceDepth is null
                   && settings.LastCadReferenceHeight is null;
        }

        return IsValidCadReferenceDimension(settings.LastCadReferenceWidth)
               && IsValidCadReferenceDimension(settings.LastCadReferenceDepth)
               && IsValidCadReferenceDimension(settings.LastCadReferenceHeight)
               && (settings.LastCadReferenceMode != DesktopCadReferenceModePreference.PrinterProfile
                   || !string.IsNullOrWhiteSpace(settings.LastCadReferenceSourceId));
    }

    /// <summary>
    /// Null, NaN and infinities fail. The range is inclusive, so 1 and 1000 pass while 0.5 and
    /// 1000.1 fail.
    /// </summary>
    private static bool IsValidCadReferenceDimension(double? value)
        => value is { } measured
           && double.IsFinite(measured)
           && measured is >= 1 and <= 1000;
}
