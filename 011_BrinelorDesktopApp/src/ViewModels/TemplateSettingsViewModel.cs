/*
 * Keeps the editable state of one template instance's settings panel. It holds one field per
 * non-reference parameter and re-resolves every value through the injected resolve delegate
 * whenever any field changes. The resolution is then pushed into the fields, the tab error state,
 * the visible-tab layout and a reusable issue-summary block. Status text is stored as a render
 * delegate, so a language switch through RefreshLocalizedPresentation re-renders it along with
 * tab, group, choice and graphic-option labels. Uncommitted drafts and composition input are
 * tracked in two id sets that gate finishing and rebuilding. Generation issues reported by the
 * host are layered over the resolution issues and replayed only while the parameter values still
 * match the snapshot taken when they were reported.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using System.Windows.Input;

namespace Brinelor.Desktop.App.ViewModels;
/// <summary>
/// 模板铭牌设置面板的显示状态；编辑中的参数更新可绑定。
/// </summary>
public sealed partial class TemplateSettingsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// 面板标题。
    /// </summary>
    [ObservableProperty] private string _title = ControlLanguageSubscription.ResolveTexts()["Nameplate.Ui.PanelTitle"];

    /// <summary>
    /// 所属模板的强调色显示模型。
    /// </summary>
    [ObservableProperty] private TemplateAccentViewModel _accent = null!;

    /// <summary>
    /// 面板状态文字。
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayStatus))] private string _status = ControlLanguageSubscription.ResolveTexts()["Nameplate.Ui.Preparing"];

    /// <summary>
    /// Renders the current status in the current language; RefreshLocalizedStatus re-invokes it,
    /// and OnStatusChanged sets it to null whenever Status is assigned directly.
    /// </summary>
    private Func<string>? _statusPresentation;

    /// <summary>底部附加动作。</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFooterAction))] private DeskPlateAction? _footerAction;

    /// <summary>是否正在重建。</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusKind))] private bool _isBuilding;

    /// <summary>是否已应用。</summary>
    [ObservableProperty] private bool _isApplied;

    /// <summary>是否可应用。</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusKind))] private bool _canApply;

    /// <summary>是否可完成。</summary>
    [ObservableProperty] private bool _canFinish;

    /// <summary>完成按钮文字。</summary>
    [ObservableProperty] private string _finishLabel = "";

    /// <summary>是否可复制。</summary>
    [ObservableProperty] private bool _canDuplicate;

    /// <summary>是否可重建。</summary>
    [ObservableProperty] private bool _canRebuild = true;

    /// <summary>是否显示放弃输入。</summary>
    [ObservableProperty] private bool _showDiscardDraft;

    /// <summary>
    /// Backing field for the lazily created UserRebuildCommand, so the same command instance is
    /// returned on every read.
    /// </summary>
    private ICommand? _userRebuildCommand;
    /// <summary>
    /// Receives a map from every field's parameter id to its contract value; the result becomes
    /// Resolution in RefreshResolution.
    /// </summary>
    private readonly Func<IReadOnlyDictionary<string, TemplateParameterValue>, TemplateParameterResolution> _resolve;
    /// <summary>
    /// Keyed by parameter id with ordinal comparison and built only from non-reference presentation
    /// fields; every group in Tabs takes its field objects from here.
    /// </summary>
    private readonly Dictionary<string, TemplateSettingsFieldViewModel> _fields;
    private bool _disposed;
    /// <summary>
    /// Tab id to visibility rule; a null rule means the tab is always visible in RefreshLayout.
    /// </summary>
    private readonly IReadOnlyDictionary<string, TemplateFieldPresentationRule?> _tabRules;
    private readonly TemplateSettingsPresentation _presentation;
    /// <summary>
    /// Ids with uncommitted input; while non-empty, DisplayStatus shows the pending text,
    /// StatusKind is Warning unless building, and UserRebuildCommand only focuses a field.
    /// </summary>
    private readonly HashSet<string> _pendingDraftFields = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids of fields currently in composition input; IsUncommittedInput excludes them, and
    /// OnValueChanged re-raises DraftChanged for them.
    /// </summary>
    private readonly HashSet<string> _composingFields = new(StringComparer.Ordinal);
    /// <summary>
    /// Marks an issue code that carries the host's typed code; LocalizeIssue strips the prefix
    /// before the lookup.
    /// </summary>
    private const string TypedGenerationIssuePrefix = "geometry:typed:";

    /// <summary>当前选中的页签。</summary>
    [ObservableProperty] private TemplateSettingsTabViewModel _selectedTab;

    /// <summary>需要聚焦的字段。</summary>
    [ObservableProperty] private string? _focusedFieldId;

    /// <summary>需要显示的块。</summary>
    [ObservableProperty] private string? _revealedBlockId;

    /// <summary>
    /// 状态始终来自当前界面语言；调用方传入条件和底层诊断，不能传入已经翻译的长文本。
    /// </summary>
    public void SetLocalizedStatus(Func<string> presentation)
    {
        // Assigning Status runs OnStatusChanged, which clears the delegate, so the delegate has to
        // be stored after this assignment; in the reverse order it would be lost at once.
        ArgumentNullException.ThrowIfNull(presentation);
        Status = presentation();
        _statusPresentation = presentation;
    }

    /// <summary>直接写入状态文字时放弃语言渲染委托。</summary>
    partial void OnStatusChanged(string value) => _statusPresentation = null;

    /// <summary>
    /// 用资源键和参数生成状态；结果保存在当前语言属性内，语言变化后不会残留旧句子。
    /// </summary>
    internal void SetStatusResource(string key, params object[] arguments)
    {
        // The params array can be the caller's own array, so it is copied; later writes to that
        // array then cannot change the text rendered on a language refresh.
        var frozen = arguments.ToArray();
        SetLocalizedStatus(() => ControlLanguageSubscription.ResolveTexts().Format(key, frozen));
    }

    /// <summary>
    /// 失败时优先使用宿主异常登记的显示消息，否则翻译底层诊断。
    /// </summary>
    internal void SetFailureStatus(Exception error, bool previewStale = false)
    {
        var cause = DesktopErrorPresentation.CreateMessage(error);
        // Host failure exceptions carry their own display message, formatted with the current
        // texts; for any other error the message is translated as a diagnostic.
        var text = error is TemplateHostFailureException hostCause ? hostCause.Presentation : null;
        // The raw message is captured once, and the closure translates it again on every language
        // refresh.
        var diagnostic = error.Message;
        SetLocalizedStatus(() =>
        {
            var texts = ControlLanguageSubscription.ResolveTexts();
            var message = text?.Format(texts)
                ?? TemplateSharedText.ResolveFailure(
                    diagnostic,
                    "Error.Detail.InvalidState",
                    LocalizeArgument);
            // When the preview is stale, the translated message is wrapped in a further resource
            // template.
            return previewStale ? texts.Format("Template.Host.PreviewStale", message) : message;
        });
    }

    /// <summary>
    /// 继续追加尾缀时保存原始渲染委托，避免把已经翻译出的句子当作追加文句重复保存。
    /// </summary>
    public void AppendLocalizedStatus(Func<string> suffix)
    {
        ArgumentNullException.ThrowIfNull(suffix);
        // When the status was assigned directly and has no delegate, its literal text at this
        // moment becomes the basis, so only the suffix follows later language changes.
        var current = Status;
        var basis = _statusPresentation ?? (() => current);
        // The basis and the suffix are rendered again on each refresh and joined by one space; for
        // example, a basis rendering "Built" and a suffix rendering "2 warnings" give "Built 2
        // warnings".
        SetLocalizedStatus(() => basis() + " " + suffix());
    }

    private void RefreshLocalizedStatus()
    {
        // Only delegate-backed status is re-rendered; text assigned directly stays as it was.
        if (_statusPresentation is not null)
            SetLocalizedStatus(_statusPresentation);
    }

    /// <summary>
    /// 存在未提交输入时显示待输入提示，否则显示状态文字。
    /// </summary>
    public string DisplayStatus => _pendingDraftFields.Count != 0
        ? PendingStatusText?.Invoke()
          ?? ControlLanguageSubscription.ResolveTexts()["Nameplate.Ui.PendingInput"]
        : Status;
    /// <summary>
    /// 存在未提交输入时的状态文字来源。
    /// </summary>
    public Func<string>? PendingStatusText { get; set; }

    /// <summary>是否存在底部附加动作。</summary>
    public bool HasFooterAction => FooterAction is not null;

    /// <summary>
    /// 重新通知显示状态与状态级别。
    /// </summary>
    public void RefreshDisplayStatus()
    {
        // DisplayStatus and StatusKind are computed and not backed by observable fields, so
        // callers must raise their notifications after changing PendingStatusText or the state
        // they read.
        OnPropertyChanged(nameof(DisplayStatus));
        // StatusKind checks in order: building gives Info, any pending draft gives Warning,
        // otherwise CanApply decides between Info and Warning.
        OnPropertyChanged(nameof(StatusKind));
    }
    /// <summary>
    /// 状态提示的级别。
    /// </summary>
    public PpNoticeKind StatusKind => IsBuilding
        ? PpNoticeKind.Info
        : _pendingDraftFields.Count > 0
            ? PpNoticeKind.Warning
            : CanApply
                ? PpNoticeKind.Info
                : PpNoticeKind.Warning;

    /// <summary>
    /// 放弃未提交输入。
    /// </summary>
    public ICommand? DiscardDraftCommand { get; set; }

    /// <summary>
    /// 底部取消。
    /// </summary>
    public ICommand? CancelCommand { get; set; }

    /// <summary>
    /// 底部完成。
    /// </summary>
    public ICommand? ApplyAndCloseCommand { get; set; }
    /// <summary>
    /// 继续编辑。
    /// </summary>
    public ICommand? ContinueEditingCommand { get; set; }

    /// <summary>
    /// 底部重建模型。
    /// </summary>
    public ICommand? RebuildCommand { get; set; }

    /// <summary>
    /// 存在未提交输入时只定位首个字段；否则请求失败定位后执行宿主重建命令。
    /// </summary>
    public ICommand UserRebuildCommand => _userRebuildCommand ??= new AsyncRelayCommand(async () =>
    {
        // With drafts pending, the command only focuses the first id the set enumerates and does
        // not rebuild, so the user fixes the input first.
        if (_pendingDraftFields.Count > 0)
        {
            var pending = _pendingDraftFields.First();
            LocateError(pending);
            return;
        }
        // Arms the one-shot flag so that a ReportBuildFailure during this rebuild moves focus to
        // the failing field.
        RequestErrorLocation();
        try
        {
            // An async rebuild is awaited, so the finally block runs only after it completes; a
            // plain command is executed synchronously.
            if (RebuildCommand is IAsyncRelayCommand asyncRebuild)
                await asyncRebuild.ExecuteAsync(null);
            else RebuildCommand?.Execute(null);
        }
        finally
        {
            // Disarms the flag whether the rebuild succeeded, failed or threw; if
            // ReportBuildFailure ran, it has already consumed the flag.
            CancelErrorLocation();
        }
    });

    /// <summary>
    /// 宿主动作实现的兼容入口。
    /// </summary>
    public ICommand? ApplyCommand { get; set; }

    /// <summary>
    /// 宿主动作实现的兼容入口。
    /// </summary>
    public ICommand? CloseCommand { get; set; }

    /// <summary>
    /// 复制。
    /// </summary>
    public ICommand? DuplicateCommand { get; set; }

    /// <summary>
    /// 校验修正。
    /// </summary>
    public ICommand? CorrectCommand { get; set; }

    /// <summary>
    /// 字段草稿状态变化。
    /// </summary>
    public event EventHandler<(string Parameter, bool Pending, string? Error)>? DraftChanged;

    /// <summary>编辑结束。</summary>
    public event EventHandler? EditEnded;

    /// <summary>
    /// 图像选项被选中。
    /// </summary>
    public event EventHandler<(string Parameter, string Value)>? GraphicSelected;

    /// <summary>
    /// 登记或清除字段的未提交输入草稿。
    /// </summary>
    public void NotifyDraft(string parameter, bool pending, string? error, string? rawText = null)
    {
        // Membership in this set drives DisplayStatus, StatusKind, IsUncommittedInput and
        // UserRebuildCommand.
        if (pending) _pendingDraftFields.Add(parameter); else _pendingDraftFields.Remove(parameter);
        // The indexer throws KeyNotFoundException for an unknown id; the error is kept on the
        // field only while the draft is pending.
        _fields[parameter].SetRawDraftError(pending ? error : null);
        // Clearing a draft also drops its raw text, while a pending call with null rawText keeps
        // the raw text stored earlier.
        if (!pending) _fields[parameter].SetRawDraftText(null);
        else if (rawText is not null) _fields[parameter].SetRawDraftText(rawText);
        // Every tab recomputes its error state, because the field may appear in groups of more
        // than one tab.
        foreach (var tab in Tabs) tab.RefreshErrors();
        OnPropertyChanged(nameof(DisplayStatus));
        OnPropertyChanged(nameof(StatusKind));
        // Raised last, so handlers see the updated sets, field state and notifications.
        DraftChanged?.Invoke(this, (parameter, pending, error));
    }

    /// <summary>
    /// 放弃这一个字段的输入草稿；未知字段不处理。
    /// </summary>
    public void DiscardDraft(string parameter)
    {
        // Unknown ids are ignored here, whereas NotifyDraft indexes _fields directly.
        if (!_fields.TryGetValue(parameter, out var field)) return;
        // Checked before DiscardDraftText, so the state before the discard decides whether to
        // notify.
        var wasPending = _pendingDraftFields.Contains(parameter) || field.RawDraftText is not null;
        field.DiscardDraftText();
        // Notifying with pending false removes the id from the set and clears the field's error
        // and raw text.
        if (wasPending) NotifyDraft(parameter, false, null);
    }

    /// <summary>
    /// 登记字段是否处于组合输入期。
    /// </summary>
    public void NotifyComposition(string parameter, bool composing)
    {
        // Throws ObjectDisposedException after Dispose.
        ObjectDisposedException.ThrowIf(_disposed, this);
        // HashSet Add and Remove return false when the id is already present or already absent, so
        // a repeated report of the same state raises nothing; unknown ids are ignored as well.
        if (!_fields.ContainsKey(parameter) || (composing
            ? !_composingFields.Add(parameter) : !_composingFields.Remove(parameter))) return;
        // Reuses DraftChanged with Pending set to the composing flag and no error.
        DraftChanged?.Invoke(this, (parameter, composing, null));
    }

    /// <summary>判断字段是否处于组合输入期。</summary>
    public bool IsComposing(string parameter) => _composingFields.Contains(parameter);

    /// <summary>
    /// 编辑状态允许、草稿错误都是未提交的数值输入且解析有效时，重建后可以完成。
    /// </summary>
    public bool CanFinishAfterBuild(ITemplateEditGate edit)
    {
        ArgumentNullException.ThrowIfNull(edit);
        // The pattern test binds tighter than &&: the state must be Draft, Building or Valid,
        // every draft error must be uncommitted input, and the resolution must be valid; with no
        // draft errors All is true.
        return edit.State is TemplateEditState.Draft or TemplateEditState.Building
                                or TemplateEditState.Valid
            && edit.DraftErrors.Keys.All(IsUncommittedInput) && Resolution.IsValid;
    }

    /// <summary>
    /// 编辑状态允许且存在草稿错误、这些错误都是未提交的数值输入时，修正后可以完成。
    /// </summary>
    public bool CanFinishAfterCorrection(ITemplateEditGate edit)
    {
        ArgumentNullException.ThrowIfNull(edit);
        // Unlike CanFinishAfterBuild, this also accepts Invalid, requires at least one draft
        // error, and does not check Resolution.IsValid.
        return edit.State is TemplateEditState.Draft or TemplateEditState.Building
                               or TemplateEditState.Invalid
                               or TemplateEditState.Valid
            && edit.DraftErrors.Count > 0 && edit.DraftErrors.Keys.All(IsUncommittedInput);
    }

    /// <summary>
    /// Counts as uncommitted only when the field is pending, not composing, known, numeric and has
    /// no raw draft error; for example, a pending numeric field with no raw error qualifies, but
    /// the same field during composition does not.
    /// </summary>
    private bool IsUncommittedInput(string parameter) =>
        _pendingDraftFields.Contains(parameter) && !IsComposing(parameter)
        && _fields.TryGetValue(parameter, out var field) && field.Parameter.IsNumeric
        && !field.HasRawDraftError;

    /// <summary>
    /// 结束编辑。
    /// </summary>
    public void EndEdit() => EditEnded?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// 通知父窗口选中的图像选项。
    /// </summary>
    public void SelectGraphic(string parameter, string value) =>
        GraphicSelected?.Invoke(this, (parameter, value));

    /// <summary>
    /// 当前可见的页签。
    /// </summary>
    public IReadOnlyList<TemplateSettingsTabViewModel> VisibleTabs { get; private set; } = [];
    /// <summary>
    /// Generation issues with no known target field, kept once per distinct message.
    /// </summary>
    private readonly List<TemplateGenerationIssueReport> _generalIssues = [];
    /// <summary>
    /// Fallback message per raw issue message; LocalizeIssue uses it for geometry codes that have
    /// no host presentation and no typed code.
    /// </summary>
    private readonly Dictionary<string, DesktopDisplayMessage> _generationFallbacks = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps synthetic "geometry:host:N" codes to the host's display messages; GenerationIssueStatus
    /// also appends the first of them as a reason.
    /// </summary>
    private readonly Dictionary<string, DesktopDisplayMessage> _generationPresentations = new(StringComparer.Ordinal);
    /// <summary>
    /// The last reported batch, which RestoreUnchangedGenerationIssues replays after a resolution
    /// with unchanged values.
    /// </summary>
    private TemplateGenerationIssueReport[] _generationReports = [];
    /// <summary>
    /// A single block instance is reused, so IssueSummary keeps its reference while only the
    /// caption, notices and actions change.
    /// </summary>
    private readonly DeskPlateBlockViewModel _issueBlock = new("template.issues");
    /// <summary>
    /// The summary is shown by default; switching it off keeps IssueCount up to date but sets
    /// IssueSummary to null.
    /// </summary>
    private bool _showsIssueSummary = true;
    /// <summary>
    /// 创建实例化的铭牌显示模型。
    /// </summary>
    /// <param name="definition">定义。</param>
    /// <param name="presentation">呈现。</param>
    /// <param name="values">值集合。</param>
    /// <param name="resolve">解析。</param>
    public TemplateSettingsViewModel(
        ParametricTemplateDefinition definition, TemplateSettingsPresentation presentation,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, TemplateParameterResolution> resolve)
    {
        _presentation = presentation;
        // The presentation is validated against the definition before any field is built.
        _presentation.Validate(definition);
        _resolve = resolve ?? throw new ArgumentNullException(nameof(resolve));
        ArgumentNullException.ThrowIfNull(values);
        // Equal counts plus every definition id being present means values holds exactly the
        // definition's ids; for example, three parameters and three values with one different key
        // fail the containment test.
        if (values.Count != definition.Parameters.Count
            || definition.Parameters.Any(p => !values.ContainsKey(p.Id)))
            throw new ArgumentException("实例必须提供完整参数集合。", nameof(values));
        // Only issues with code "type" reject the instance; other validation issues surface later
        // through the resolution.
        if (TemplateParameterValidator.Validate(definition, values).Issues
            .Any(i => i.Code == "type")) throw new ArgumentException("实例参数类型与 Schema 不一致。", nameof(values));
        // ToDictionary throws on a repeated parameter id, and Single throws unless the definition
        // has exactly one matching parameter; each field gets a copy of the parameter whose
        // default is the instance value.
        _fields = presentation.Tabs.SelectMany(t => t.Groups).SelectMany(g => g.Fields).Where(f => !f.IsReference)
            .ToDictionary(f => f.ParameterId, f => new TemplateSettingsFieldViewModel(
                presentation.AutomationPrefix, f, new DesignTemplateParameterViewModel(definition.Id,
                    definition.Parameters.Single(p => p.Id == f.ParameterId) with
                    { DefaultValue = values[f.ParameterId] },
                    false, false)), StringComparer.Ordinal);
        // An optional field is bound to its flag only when the flag is itself a non-reference
        // field; otherwise the binding is skipped without error.
        foreach (var f in presentation.Tabs.SelectMany(t => t.Groups).SelectMany(g => g.Fields).Where(f => !f.IsReference && f.OptionalFlag is not null))
            if (_fields.TryGetValue(f.OptionalFlag!, out var flag))
                _fields[f.ParameterId].BindOptional(flag.Parameter);
        // ToDictionary also requires unique tab ids, which the Single lookups in
        // RefreshLocalizedPresentation rely on.
        _tabRules = presentation.Tabs.ToDictionary(t => t.Id, t => t.VisibleWhen, StringComparer.Ordinal);
        var prefix = presentation.AutomationPrefix;
        // Groups look up reference entries in _fields by parameter id as well, so one field object
        // can appear in several groups and tabs.
        Tabs = presentation.Tabs.Select(t => new TemplateSettingsTabViewModel(t.Id,
            TemplateUiText.Resolve(TemplateUiText.TabKey(prefix, t.Id), t.Label),
            [.. t.Groups.Select(g => new TemplateSettingsGroupViewModel(g.Id,
                TemplateUiText.Resolve(TemplateUiText.GroupKey(prefix, g.Id), g.Label),
                [.. g.Fields.Select(f => _fields[f.ParameterId])], g.Collapsed,
                g.BlockId, g.BlockFirst))]))
            .ToArray();
        // The first tab is selected initially; Tabs[0] throws when the presentation has no tabs.
        _selectedTab = Tabs[0];
        // Each tab's error refresh calls back into RefreshIssues, which keeps the summary in step
        // with the tab errors.
        foreach (var tab in Tabs) tab.ErrorsRefreshed = RefreshIssues;
        // 选项显示名与页签、分组共用同一前缀，语言切换重用这里登记的键。
        foreach (var item in presentation.Tabs.SelectMany(t => t.Groups).SelectMany(g => g.Fields).Where(f => !f.IsReference))
            foreach (var choice in _fields[item.ParameterId].Parameter.DisplayChoices)
            {
                // The presentation's label for the value wins over the parameter's display name;
                // the winner serves as fallback text for the resource lookup.
                var label = item.ChoiceLabels?.GetValueOrDefault(choice.Value) ?? choice.DisplayName;
                choice.RefreshDisplayName(
                    TemplateUiText.Resolve(TemplateUiText.ChoiceKey(prefix, item.ParameterId, choice.Value), label));
            }
        // The handlers are removed again in Dispose; IssueText routes every field issue through
        // LocalizeIssue, so it follows the current language and generation lookups.
        foreach (var field in _fields.Values)
        {
            field.Parameter.ValueChanged += OnValueChanged;
            field.IssueText = LocalizeIssue;
        }
        // The first resolution also computes VisibleTabs and the issue summary before the view
        // binds.
        RefreshResolution();
    }

    /// <summary>
    /// 按当前语言重新生成页签、分组、字段、选项与图像选项的显示文字，模板身份与布局不变。
    /// </summary>
    /// <remarks>已释放时不执行。</remarks>
    public void RefreshLocalizedPresentation()
    {
        // Does nothing after disposal.
        if (_disposed) return;
        // Accent starts as null! and may still be unset, hence the null-conditional call.
        Accent?.RefreshLocalizedPresentation();
        var prefix = _presentation.AutomationPrefix;
        foreach (var config in _presentation.Tabs)
        {
            var tab = Tabs.Single(t => t.Id == config.Id);
            tab.Label = TemplateUiText.Resolve(TemplateUiText.TabKey(prefix, config.Id), config.Label);
            foreach (var groupConfig in config.Groups)
            {
                tab.Groups.Single(g => g.Id == groupConfig.Id).Label =
                    TemplateUiText.Resolve(TemplateUiText.GroupKey(prefix, groupConfig.Id), groupConfig.Label);
                foreach (var item in groupConfig.Fields.Where(f => !f.IsReference))
                {
                    var field = _fields[item.ParameterId];
                    // Presentation is updated from the current resolution values before the unit
                    // and labels are refreshed.
                    field.UpdatePresentation(Resolution.Values);
                    field.RefreshLocalizedUnit();
                    // When no resource exists, the raw choice value is passed as fallback text.
                    foreach (var choice in field.Parameter.DisplayChoices)
                        // 参数值是模板契约的一部分，只刷新显示名。
                        choice.RefreshDisplayName(
                            TemplateUiText.Resolve(TemplateUiText.ChoiceKey(prefix, item.ParameterId, choice.Value), choice.Value));
                    // Graphic options run after the choices above, because an option without its
                    // own label delegate takes the display name of the choice with the same value.
                    if (field.IsGraphic)
                    {
                        field.RefreshGraphicOptions([.. field.GraphicOptions.Select(option =>
                        {
                            // Label precedence: the option's own delegate, then the matching
                            // choice's display name, then the existing label; the description uses
                            // its delegate or keeps its current text.
                            var localized = option with
                            {
                                Label = option.LabelPresentation?.Invoke()
                                        ?? field.Parameter.DisplayChoices
                                             .FirstOrDefault(choice => choice.Value == option.Value)?.DisplayName
                                        ?? option.Label,
                                Description = option.DescriptionPresentation?.Invoke()
                                              ?? option.Description
                            };
                            return localized;
                        })]);
                        // Resources are refreshed after the options list has been replaced.
                        field.RefreshResources();
                    }
                    field.RefreshLocalizedErrors();
                }
            }
            // Refreshed after all of the tab's fields, so the tab's error state reads re-rendered
            // messages.
            tab.RefreshErrors();
        }
        // The issue summary and the status are rendered last, after every label they quote has
        // been updated.
        RefreshIssues();
        RefreshLocalizedStatus();
    }

    /// <summary>全部页签。</summary>
    public IReadOnlyList<TemplateSettingsTabViewModel> Tabs { get; }

    /// <summary>
    /// 自定义页头内容。
    /// </summary>
    [ObservableProperty] private object? _headerContent;

    /// <summary>把内容挂到指定块的分组。</summary>
    public void SetBlock(string blockId, object? content)
    {
        // Applies to every group with that block id across all tabs; when none match, nothing
        // changes.
        foreach (var group in Tabs.SelectMany(t => t.Groups).Where(g => g.BlockId == blockId))
            group.Block = content;
    }

    /// <summary>设置指定块的状态文字。</summary>
    public void SetBlockStatus(string blockId, string status)
    {
        foreach (var group in Tabs.SelectMany(t => t.Groups).Where(g => g.BlockId == blockId))
            group.BlockStatus = status;
    }

    /// <summary>
    /// 按页签的可见条件刷新可见页签，只隐藏页签，不改变模板身份或字段顺序。
    /// </summary>
    public void RefreshLayout()
    {
        // A tab is visible when it has no rule, or when the rule's source parameter resolves to an
        // enum value equal to EqualsValue; for example, a rule on "mode" equal to "advanced" hides
        // the tab for any other or non-enum value.
        var values = Resolution?.Values;
        var next = Tabs.Where(t => _tabRules[t.Id] is not { } rule || values is { }
            && values.GetValueOrDefault(rule.SourceParameter) is TemplateEnumValue enumeration
            && enumeration.Value == rule.EqualsValue).ToArray();
        // Group visibility is refreshed on every call, even when the set of visible tabs is
        // unchanged.
        foreach (var group in Tabs.SelectMany(t => t.Groups)) group.RefreshVisibility();
        // 可见页签未变化时不通知，避免视图重建。
        if (!next.SequenceEqual(VisibleTabs)) { VisibleTabs = next; OnPropertyChanged(nameof(VisibleTabs)); }
        // A hidden selection moves to the visible tab at the selected tab's index in Tabs, clamped
        // to the visible range; with tabs A, B, C, D, C selected and only A and D visible, min(2,
        // 1) = 1 selects D, and with no visible tabs the selection stays.
        if (!VisibleTabs.Contains(SelectedTab) && VisibleTabs.Count > 0) SelectedTab = VisibleTabs[Math.Max(0, Math.Min(Tabs.ToList().IndexOf(SelectedTab), VisibleTabs.Count - 1))];
    }

    /// <summary>
    /// 按参数标识索引的字段。
    /// </summary>
    public IReadOnlyDictionary<string, TemplateSettingsFieldViewModel> Fields => _fields;
    /// <summary>
    /// 把问题代码与消息翻译为当前语言。
    /// </summary>
    public string LocalizeIssue(string? code, string message)
    {
        // Geometry codes are tried in order: host presentation by code, typed prefix, fallback by
        // message, then the code's suffix as the resource key; only the other codes reach the
        // plain lookup.
        var geometry = code?.StartsWith("geometry:", StringComparison.Ordinal) == true;
        if (geometry && _generationPresentations.TryGetValue(code!, out var host))
            return host.Format(ControlLanguageSubscription.ResolveTexts());
        if (geometry && code!.StartsWith(TypedGenerationIssuePrefix, StringComparison.Ordinal))
            return TemplateSharedText.Resolve(code[TypedGenerationIssuePrefix.Length..], message, LocalizeArgument);
        if (geometry && _generationFallbacks.TryGetValue(message, out var fallback))
            return TemplateSharedText.ResolveFailure(message, fallback, LocalizeArgument);
        // For example, "geometry:Foo" with no host entry, typed prefix or fallback is resolved
        // with "Foo" as its key; a bare "geometry:" falls through to the plain lookup with a null
        // code.
        if (geometry && code!.Length > "geometry:".Length)
            return TemplateSharedText.ResolveFailure(message, code[("geometry:".Length)..], LocalizeArgument);
        // 几何输出错误文本不做以参数为键的翻译：其内容为运行时诊断，不是设计期词汇。
        return TemplateSharedText.Resolve(geometry ? null : code, message, LocalizeArgument);
    }
    /// <summary>
    /// 翻译任意消息中的已知片段。
    /// </summary>
    public string LocalizeAny(string message) => TemplateSharedText.ResolveAny(message, LocalizeArgument);
    /// <summary>
    /// 把消息片段翻译为参数标签或选项显示名；都不匹配时交给宿主回退。
    /// </summary>
    public string LocalizeArgument(string piece)
    {
        // This one fixed piece maps to a resource of its own before any field is searched.
        if (piece == "导入图案")
            return ControlLanguageSubscription.ResolveTexts()["Template.Pattern.DefaultImportName"];
        foreach (var field in _fields.Values)
        {
            // Compares against the parameter's design label and returns the field's label in the
            // current language.
            if (field.Parameter.Label == piece)
                return field.Label;
            // Drops the parameter id and one separator character from the end of the automation
            // id; for example, "P.width" with id "width" gives "P".
            var prefix = field.AutomationId[..^(field.Parameter.Id.Length + 1)];
            // A piece equal to the Chinese text of a choice's resource key returns that choice's
            // current display name.
            foreach (var choice in field.Parameter.DisplayChoices)
                if (TemplateUiText.ChoiceKey(prefix, field.Parameter.Id, choice.Value) is var key
                    && TemplateSharedText.ChineseText(key) == piece)
                    return choice.DisplayName;
        }
        // When neither matches, the host fallback decides; without one, the piece is returned
        // unchanged.
        return ArgumentFallback?.Invoke(piece) ?? piece;
    }

    /// <summary>宿主提供的片段翻译回退。</summary>
    public Func<string, string>? ArgumentFallback { get; set; }

    /// <summary>
    /// 重新触发显示指定块；同一块也会再次通知。
    /// </summary>
    public void RevealBlock(string blockId)
    {
        // Resetting to null first means that revealing the same block again still raises a change.
        RevealedBlockId = null;
        RevealedBlockId = blockId;
    }

    /// <summary>
    /// The view reports that it has laid out and shown the revealed block; the request is then
    /// consumed, unless another block was revealed meanwhile.
    /// </summary>
    public void RevealedBlockPrepared(string blockId)
    {
        // Cleared only when it still names this block, so a newer reveal request survives.
        if (RevealedBlockId == blockId)
            RevealedBlockId = null;
    }

    /// <summary>模板参数解析结果（铭牌显示态）。</summary>
    public TemplateParameterResolution Resolution { get; private set; }

    /// <summary>
    /// 参数值变化。
    /// </summary>
    public event EventHandler<string>? FieldChanged;

    /// <summary>
    /// 选中字段所在页签、展开其分组并聚焦字段。
    /// </summary>
    public void LocateError(string fieldId)
    {
        // Throws ObjectDisposedException after Dispose.
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Prefers the visible tabs and falls back to all tabs when none have been computed.
        var visible = VisibleTabs.Count > 0 ? VisibleTabs : Tabs;
        // A field found only in a hidden tab selects that hidden tab from Tabs; First throws when
        // no tab holds the field.
        SelectedTab = visible.FirstOrDefault(t => t.Groups.Any(g => g.Fields.Any(f => f.Parameter.Id == fieldId))) ?? Tabs.First(t => t.Groups.Any(g => g.Fields.Any(f => f.Parameter.Id == fieldId)));
        // Expands the first group in the selected tab that holds the field.
        if (SelectedTab.Groups.FirstOrDefault(g => g.Fields.Any(f => f.Parameter.Id == fieldId)) is { } group) group.IsExpanded = true;
        // 先清空再赋值，同一字段也会重新通知。
        FocusedFieldId = null;
        // Resetting to null first means that focusing the same field again still raises a change.
        FocusedFieldId = fieldId;
    }

    /// <summary>
    /// A one-shot flag cleared by ReportBuildFailure, CancelErrorLocation and any parameter value
    /// change.
    /// </summary>
    private bool _locateNextFailure;
    /// <summary>
    /// 下一次构建失败时定位到出错字段。
    /// </summary>
    public void RequestErrorLocation() => _locateNextFailure = true;

    /// <summary>
    /// 取消失败定位请求。
    /// </summary>
    public void CancelErrorLocation() => _locateNextFailure = false;

    /// <summary>
    /// 已请求定位且字段存在时定位到出错字段，返回是否已定位；请求只生效一次。
    /// </summary>
    public bool ReportBuildFailure(string? fieldId)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var locate = _locateNextFailure;
        // The request is consumed whatever the outcome; for example, an armed flag with a null
        // fieldId returns false and is still cleared.
        _locateNextFailure = false;
        if (!locate || fieldId is null || !_fields.ContainsKey(fieldId)) return false;
        LocateError(fieldId);
        return true;
    }

    /// <summary>
    /// 用当前参数值重新解析，并刷新字段、页签、布局与问题。
    /// </summary>
    public void RefreshResolution()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Every field contributes its contract value, so the resolver always sees the complete
        // parameter set.
        Resolution = _resolve(_fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(),
            StringComparer.Ordinal));
        foreach (var field in _fields.Values)
        {
            field.UpdatePresentation(Resolution.Values);
            // Indexes Resolution.Fields by id, which throws when the resolver omits a field; this
            // update replaces any generation issues on the field.
            field.Update(Resolution.Fields[field.Parameter.Id],
                Resolution.Issues.Where(issue => issue.ParameterId == field.Parameter.Id).ToArray());
            field.CorrectionAction = Resolution.CorrectionActions.GetValueOrDefault(field.Parameter.Id);
            field.Parameter.UpdateRelatedValues(Resolution.Values);
        }
        foreach (var tab in Tabs) tab.RefreshErrors();
        OnPropertyChanged(nameof(Resolution));
        // The layout runs after the fields are updated, because the tab rules read
        // Resolution.Values.
        RefreshLayout();
        // Generation issues overwritten above come back only while the values match their
        // snapshot; otherwise they are cleared, and only then is the summary rebuilt.
        RestoreUnchangedGenerationIssues();
        RefreshIssues();
    }

    /// <summary>取消订阅参数变化。</summary>
    public void Dispose()
    {
        // Idempotent; later calls to the guarded methods throw ObjectDisposedException.
        if (_disposed) return;
        _disposed = true;
        // Detaching from every parameter stops further re-resolution, and FieldChanged handlers
        // are dropped.
        foreach (var field in _fields.Values) field.Parameter.ValueChanged -= OnValueChanged;
        FieldChanged = null;
    }

    private void OnValueChanged(object? sender, EventArgs e)
    {
        // Ignored after disposal or when the sender is not a parameter view model.
        if (_disposed || sender is not DesignTemplateParameterViewModel parameter) return;
        // Any edit cancels a pending failure location, since the requested build no longer matches
        // the values.
        _locateNextFailure = false;
        // FieldChanged fires before re-resolution, and composing fields re-raise DraftChanged as
        // pending.
        FieldChanged?.Invoke(this, parameter.Id);
        if (IsComposing(parameter.Id))
            DraftChanged?.Invoke(this, (parameter.Id, true, null));
        RefreshResolution();
    }
    /// <summary>是否显示问题汇总。</summary>
    public bool ShowsIssueSummary
    {
        get => _showsIssueSummary;
        // SetProperty returns true only on a real change, so the summary is rebuilt only then.
        set { if (SetProperty(ref _showsIssueSummary, value)) RefreshIssues(); }
    }
    /// <summary>问题汇总块；不显示或没有问题时为空。</summary>
    public DeskPlateBlockViewModel? IssueSummary { get; private set; }
    /// <summary>问题数量。</summary>
    public int IssueCount { get; private set; }
    /// <summary>
    /// 清除生成问题，字段恢复为解析结果中的问题与修正动作。
    /// </summary>
    public void ClearGenerationIssues()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Fields go back to the resolution's issues and correction actions, dropping every
        // generation issue.
        foreach (var field in _fields.Values)
        {
            field.Update(Resolution.Fields[field.Parameter.Id],
                Resolution.Issues.Where(issue => issue.ParameterId == field.Parameter.Id).ToArray());
            field.CorrectionAction = Resolution.CorrectionActions.GetValueOrDefault(field.Parameter.Id);
        }
        _generalIssues.Clear();
        _generationFallbacks.Clear();
        _generationPresentations.Clear();
        _generationReports = [];
        // Clearing the snapshot stops RestoreUnchangedGenerationIssues from replaying this batch.
        _generationInput = null;
        foreach (var tab in Tabs) tab.RefreshErrors();
        RefreshIssues();
    }

    /// <summary>以同一 Host 诊断通道写入错误，UI 只决定文字与定位动作。</summary>
    public int ReportGenerationIssues(IEnumerable<TemplateGenerationIssueReport> issues, bool activate = false)
    {
        // Materialized before clearing, because the clear resets the stored reports that a replay
        // passes in.
        var copied = issues.ToArray();
        ClearGenerationIssues();
        _generationReports = copied;
        // Snapshot of the values these issues were reported for; RestoreUnchangedGenerationIssues
        // compares against it.
        _generationInput = _fields.ToDictionary(
            p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);
        _generationActivate = activate;
        var rendered = 0;
        var corrected = new HashSet<string>(StringComparer.Ordinal);
        foreach (var issue in copied)
        {
            if (issue.FallbackMessage is { } fallback)
                _generationFallbacks[issue.Message] = fallback;
            // Issues with no id or an unknown field become general issues, once per distinct
            // message, and are not counted in the return value.
            if (issue.Field is not { } id || !_fields.TryGetValue(id, out var field))
            {
                if (_generalIssues.All(existing => existing.Message != issue.Message)) _generalIssues.Add(issue);
                continue;
            }
            // Starts from the field's resolution issues plus geometry issues already added to it
            // by earlier entries of this batch, so several issues on one field accumulate.
            var fieldIssues = Resolution.Issues.Where(i => i.ParameterId == id).ToList();
            fieldIssues.AddRange(field.Issues.Where(i => i.Code.StartsWith("geometry", StringComparison.Ordinal)));
            // The code is chosen as follows: a host presentation gets "geometry:host:N" with N the
            // count before insertion (0, 1, 2, ...), a typed code gets the typed prefix, and
            // otherwise the fallback resource key is used.
            var code = $"geometry:{issue.FallbackResourceKey}";
            if (issue.PresentationMessage is { } presentation)
            {
                code = $"geometry:host:{_generationPresentations.Count}";
                _generationPresentations[code] = presentation;
            }
            else if (issue.Code is { Length: > 0 } typedCode)
                code = TypedGenerationIssuePrefix + typedCode;
            // An issue whose message is already present on the field is not added twice.
            if (fieldIssues.All(i => i.Message != issue.Message))
                fieldIssues.Add(new TemplateValidationIssue(id, code, issue.Message));
            var resolved = Resolution.Fields[id];
            // With activate set, the field's resolved state is marked active.
            field.Update(activate ? resolved with { IsActive = true } : resolved, fieldIssues);
            // The first issue for a field decides its correction action; later issues for the same
            // field leave it as it is.
            if (corrected.Add(id))
                field.CorrectionAction = issue.Correction ?? Resolution.CorrectionActions.GetValueOrDefault(id);
            // Counts every issue that reached a known field, including those skipped as duplicate
            // messages.
            rendered++;
        }
        foreach (var tab in Tabs) tab.RefreshErrors();
        RefreshIssues();
        return rendered;
    }

    /// <summary>
    /// 状态投影只接受完全相同的正式键与值。单个值变化就转为重建前状态，避免宿主把上一轮集合误用于事务尚未提交的新实例。
    /// </summary>
    private void RestoreUnchangedGenerationIssues()
    {
        // Replays only when the snapshot has the same count and an equal value for every field
        // key; for example, a snapshot with width 10 and a current width of 11 clears the issues.
        if (_generationInput is null
            || _generationInput.Count != _fields.Count
            || _fields.Any(p => !Equals(_generationInput!.GetValueOrDefault(p.Key), p.Value.Parameter.ToContractValue())))
        {
            // Without a snapshot there is nothing to clear.
            if (_generationInput is not null) ClearGenerationIssues();
            return;
        }
        // Replays with the same activate flag; the report takes a new snapshot of the same values.
        ReportGenerationIssues(_generationReports, _generationActivate);
    }

    /// <summary>
    /// Values at the time of the last report; null after a clear or before any report.
    /// </summary>
    private Dictionary<string, TemplateParameterValue>? _generationInput;

    /// <summary>
    /// Activate flag of the last report, reused on replay.
    /// </summary>
    private bool _generationActivate;

    /// <summary>在保留文字后附加生成问题摘要。</summary>
    public string GenerationIssueStatus(string kept)
    {
        var texts = ControlLanguageSubscription.ResolveTexts();
        // Counts fields with any issue, whether from the resolution or from generation.
        var count = _fields.Values.Where(f => f.Issues.Count > 0).ToArray();
        // With no field issues, kept is returned as it is, or combined with the first general
        // issue when there is one.
        if (count.Length == 0)
            return _generalIssues.Count == 0
                ? kept
                : texts.Format("Template.Issues.KeptReason", kept, LocalizeGenerationIssue(_generalIssues[0]));
        // Exactly one field and no general issues names its tab and label, with an empty tab label
        // when the field sits only in a hidden tab; otherwise the total of fields and general
        // issues is shown.
        var summary = count.Length == 1 && _generalIssues.Count == 0
            ? texts.Format("Template.Issues.Status.One", kept, TabOf(count[0].Parameter.Id)?.Label ?? "",
                count[0].Label)
            : texts.Format("Template.Issues.Status.Many", kept, count.Length + _generalIssues.Count);
        // The first host presentation found is appended as the reason when present.
        var reason = _generationPresentations.Values.FirstOrDefault();
        return reason is null ? summary : texts.Format("Template.Host.KeptWithReason", summary, reason.Format(texts));
    }

    private void RefreshIssues()
    {
        if (_disposed) return;
        var texts = ControlLanguageSubscription.ResolveTexts();
        var notices = new List<DeskPlateNotice>();
        var actions = new List<DeskPlateAction>();
        var visible = VisibleTabs.Count > 0 ? VisibleTabs : Tabs;
        // Only fields in visible tabs are listed; Distinct removes repeats among one tab's groups.
        foreach (var tab in visible)
            foreach (var field in tab.Groups.SelectMany(g => g.Fields).Distinct().Where(f => f.Issues.Count > 0))
            {
                var id = field.Parameter.Id;
                notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                    texts.Format("Template.Issues.Place", tab.Label, field.Label,
                        string.Join(texts["Template.Issues.Separator"], field.Issues.Select(field.IssueMessage))),
                    "Design.Template.Issue." + id));
                // Each listed field gets a locate action; a correct action is added only for a
                // non-empty correction action, which is passed to CorrectCommand.
                actions.Add(new DeskPlateAction(texts.Format("Template.Issues.Locate", field.Label), new RelayCommand(() => LocateError(id)),
                    "Design.Template.Issue." + id + ".Locate", "ghost"));
                if (field.CorrectionAction is { Length: > 0 } action)
                    actions.Add(new DeskPlateAction(texts.Format("Template.Issues.Fix", field.Label, field.CorrectionText), new RelayCommand(
                        () => CorrectCommand?.Execute(action)), "Design.Template.Issue." + id + ".Correct", "soft"));
            }
        // General issues follow the field notices, with their index in the automation id.
        for (var index = 0; index < _generalIssues.Count; index++)
            notices.Add(new DeskPlateNotice(
                PpNoticeKind.Danger,
                LocalizeGenerationIssue(_generalIssues[index]),
                $"Design.Template.Issue.General{index}"));
        // Counts every notice even when the summary is hidden.
        IssueCount = notices.Count;
        if (!ShowsIssueSummary || notices.Count == 0)
        {
            // A hidden or empty summary raises a notification only when it was showing before.
            if (IssueSummary is not null)
            {
                IssueSummary = null;
                OnPropertyChanged(nameof(IssueSummary));
            }
        }
        else
        {
            // The reused block is updated in place, and a notification is raised only when
            // IssueSummary was not this block already.
            _issueBlock.Caption = texts.Format("Template.Issues.Caption", notices.Count);
            _issueBlock.Notices = notices;
            _issueBlock.Actions = actions;
            if (!ReferenceEquals(IssueSummary, _issueBlock))
            {
                IssueSummary = _issueBlock;
                OnPropertyChanged(nameof(IssueSummary));
            }
        }
        // IssueCount is notified on every rebuild.
        OnPropertyChanged(nameof(IssueCount));
    }

    private TemplateSettingsTabViewModel? TabOf(string fieldId)
    {
        // Returns null when the field sits only in a tab that is hidden.
        var visible = VisibleTabs.Count > 0 ? VisibleTabs : Tabs;
        return visible.FirstOrDefault(tab => tab.Groups.Any(g => g.Fields.Any(f => f.Parameter.Id == fieldId)));
    }

    private string LocalizeGenerationIssue(TemplateGenerationIssueReport issue)
    {
        // A host presentation wins; otherwise the code is built as in ReportGenerationIssues,
        // except that host codes are not used.
        var presentation = issue.PresentationMessage?.Format(ControlLanguageSubscription.ResolveTexts());
        return presentation ?? LocalizeIssue(
            issue.Code is { Length: > 0 } code ? TypedGenerationIssuePrefix + code : $"geometry:{issue.FallbackResourceKey}",
            issue.Message);
    }
}
