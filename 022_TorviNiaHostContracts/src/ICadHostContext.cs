/*
 * These records and the interface define what a desktop or embedded host supplies to the CAD
 * editor: the current printer, AI design entries and links, template launches, and a set of
 * optional capabilities. Implementers must provide the session lifecycle, printer list and close
 * members. Every other member has a default body, so a host overrides only what it supports. With
 * the defaults, the capability flags report false and the matching rebuild methods throw
 * NotSupportedException. Quota texts are empty, queries return null, and notifications complete at
 * once.
 */
using System.Globalization;
using System.Text.Json;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Printing;
using TorviNia.Core.Services;

namespace TorviNia.HostContracts;

/// <summary>绑定用独立主机或所在网站当前打印机所需的最小信息。</summary>
public sealed record CadHostPrinter(string Id, string DisplayName, BuildVolume BuildVolume)
{
    /// <summary>
    /// Defaults to "host" unless an initializer sets it.
    /// </summary>
    public string ConfigurationSource { get; init; } = "host";
}

/// <summary>独立主机向所在网站设计工作区传递的一条条目。</summary>
public sealed record CadAiDesignEntry(int ObjectCount)
{
    /// <summary>
    /// The optional members stay null when not set, so HasUnsavedChanges being null is distinct
    /// from an explicit false.
    /// </summary>
    public CadProjectSnapshot? Snapshot { get; init; }

    public string? DisplayName { get; init; }

    public string? LocationToken { get; init; }

    public bool? HasUnsavedChanges { get; init; }
}

/// <summary>所在网站分配给独立编辑器当前页面的设计链接。</summary>
public sealed record CadAiProjectLink(
    string DesignId,
    int? CandidateVersion,
    CadAiDirtyReason Dirty,
    DateTimeOffset? SavedAt,
    DateTimeOffset? SaveFailedAt,
    bool ShowApplyingOnce);

/// <summary>打印机下拉框声明的一个选项。</summary>
public sealed record CadHostPrinterChoice(CadHostPrinter Printer, string DisplayLabel, bool IsSelected);

/// <summary>桌面在内存启动缓冲中交给预览页的一次模板入口。</summary>
public sealed record CadTemplateLaunch(string TemplateId, string PresetId);

/// <summary>
/// 桌面宿主现存的能力清单：会话生命周期、打印机声明与关闭请求。
/// </summary>
public interface ICadHostContext
{
    bool IsEmbedded { get; }

    CultureInfo CurrentCulture { get; }

    CadHostPrinter CurrentPrinter { get; }

    IReadOnlyList<CadHostPrinter> AvailablePrinters { get; }

    void BeginEditorSession();

    void CompleteEditorSession();

    Task CloseAsync(CancellationToken cancellationToken = default);

    /// <summary>宿主是否能将一个提交选区重建为新的操作源工程。</summary>
    bool CanRebuildOperations => false;

    /// <summary>宿主是否能核对提交选区中本版实际独立引用的操作源工程。</summary>
    bool CanCheckCurrentOperations => false;

    /// <summary>
    /// The defaults pair this throwing body with a false CanCheckCurrentOperations, so a host that
    /// turns the flag on must also override this method.
    /// </summary>
    Task<CadDocument> CheckCurrentOperationsAsync(
        CadDocument baseline,
        CancellationToken token = default) =>
        throw new NotSupportedException("当前宿主尚未支持当版检查。");

    /// <summary>
    /// An empty string is returned when the host has no quota to show.
    /// </summary>
    Task<string> OperationsQuotaTextAsync(
        CadDocument document,
        CancellationToken token = default) =>
        Task.FromResult(string.Empty);

    /// <summary>
    /// The defaults pair this with a false CanRebuildOperations; enabling one without overriding
    /// the other leaves callers with a NotSupportedException.
    /// </summary>
    Task<CadDocument> RebuildOperationsAsync(
        CadDocument baseline,
        JsonElement graph,
        CancellationToken token = default) =>
        throw new NotSupportedException("当前宿主尚未配置操作源重建服务。");

    /// <summary>
    /// Throws by default with a message that the original project can still be viewed and saved.
    /// </summary>
    Task<CadDocument> RebuildFeaturePlanAsync(
        CadDocument baseline,
        JsonElement graph,
        CadFeaturePlanSource plan,
        CancellationToken token = default) =>
        throw new NotSupportedException("当前宿主尚未支持通用计划重建，可查看和保存原工程。");

    /// <summary>
    /// Notification hooks like this one complete immediately unless overridden.
    /// </summary>
    Task NotifyOperationsAppliedAsync(CadProjectSnapshot snapshot) => Task.CompletedTask;

    /// <summary>宿主是否能将结构化智能体计划重建为真实主体。</summary>
    bool CanRebuildCadQuery => false;

    Task<string> CadQueryQuotaTextAsync(
        CadDocument document,
        CancellationToken token = default) =>
        Task.FromResult(string.Empty);

    Task NotifyCadQueryAppliedAsync(CadProjectSnapshot snapshot) =>
        Task.CompletedTask;

    /// <summary>
    /// The defaults pair this with a false CanRebuildCadQuery.
    /// </summary>
    Task<CadDocument> RebuildCadQueryAsync(
        CadDocument baseline,
        IReadOnlyList<CadQueryParameter> parameters,
        CancellationToken token = default) =>
        throw new NotSupportedException("当前宿主尚未配置源工程重建服务。");

    /// <summary>
    /// The default accepts the candidate unchanged and ignores the baseline.
    /// </summary>
    Task<CadDocument> AcceptCadQueryCandidateAsync(
        CadDocument baseline,
        CadDocument candidate,
        CancellationToken token = default) =>
        Task.FromResult(candidate);

    /// <summary>宿主是否启用按当前可用宽度折行的大按钮工具栏。</summary>
    bool UseAdaptiveToolbar => false;

    /// <summary>宿主是否在相机框选前显式等待渲染视口初始化。</summary>
    bool UseViewportReadyCameraFraming => false;

    /// <summary>
    /// Like the other feature switches, this defaults to off.
    /// </summary>
    bool EnableUnifiedDesignFeatures => false;

    /// <summary>宿主是否支持在应用配置与浏览本机注册表后保存自定义模板。</summary>
    bool EnableDesignTemplates => false;

    /// <summary>取出并清空待打开的配置模板入口；普通新建与直接图例必须返回空。</summary>
    CadTemplateLaunch? TakeTemplateLaunch() => null;

    /// <summary>当前配置注册表使用的账户名；非空时才允许浏览账户组与发布。</summary>
    string DesignAccountScope => "standalone";

    /// <summary>
    /// Falls back to DesignAccountScope, so overriding only that property ("standalone" by default)
    /// changes both scopes.
    /// </summary>
    string ParameterAccountScope => DesignAccountScope;

    /// <summary>
    /// The failure is only logged as a trace warning built by CadDataFailure.Diagnostic; nothing is
    /// rethrown.
    /// </summary>
    void ReportParameterFailure(Exception exception) =>
        System.Diagnostics.Trace.TraceWarning(CadDataFailure.Diagnostic(exception));

    bool EnableDesignWorkspace => false;

    Task<bool> OpenAiDesignAsync(CadAiDesignEntry entry) => Task.FromResult(false);

    CadAiProjectLink? GetAiProjectLink() => null;

    /// <summary>
    /// The documentId is ignored, so a host overriding only the parameterless overload returns the
    /// same link for every document.
    /// </summary>
    CadAiProjectLink? GetAiProjectLink(Guid documentId) => GetAiProjectLink();

    Task OpenAiDesignViewAsync(string designId) => Task.CompletedTask;

    /// <summary>
    /// Null means there was no AI apply to undo.
    /// </summary>
    Task<CadDocument?> UndoAiApplyAsync() => Task.FromResult<CadDocument?>(null);

    Task NotifyAiProjectSavedAsync(string displayName, bool saveAs) =>
        Task.CompletedTask;

    /// <summary>
    /// The snapshot and location token are dropped, and only the display name and saveAs flag reach
    /// the two-argument overload.
    /// </summary>
    Task NotifyAiProjectSavedAsync(
        CadProjectSnapshot snapshot,
        string displayName,
        string locationToken,
        bool saveAs) =>
        NotifyAiProjectSavedAsync(displayName, saveAs);

    Task NotifyAiProjectSaveFailedAsync() => Task.CompletedTask;

    /// <summary>
    /// Identity by default: text passes through untranslated.
    /// </summary>
    string LocalizeCadParameterText(string text) => text;

    CadBooleanKernelMode BooleanKernelMode => CadBooleanKernelMode.Disabled;

    /// <summary>
    /// A shared null sink stands in for telemetry when the host does not collect it.
    /// </summary>
    ICadOperationTelemetrySink OperationTelemetrySink =>
        NullCadOperationTelemetrySink.Instance;

    /// <summary>
    /// Both stage hooks do nothing by default.
    /// </summary>
    void BeginNativeOperation(string stage) { }

    void CompleteNativeOperation(string stage) { }

    /// <summary>
    /// 注册宿主在窗口关闭早退之前必须执行的编辑器副作用。
    /// </summary>
    void RegisterForcedExitHandler(Func<Task> handler) { }

    /// <summary>移除 <see cref="RegisterForcedExitHandler"/> 登记的 handler。</summary>
    void UnregisterForcedExitHandler(Func<Task> handler) { }

    /// <summary>
    /// 将仍处于活动状态的中间编辑器完成为已批准数据。
    /// </summary>
    Task PrepareActiveEditorForForcedExitAsync() => Task.CompletedTask;
}
