/*
 * Runs the workspace for one AI-assisted CAD design. OpenAsync picks the design, refreshes it and
 * starts a polling loop. RefreshAsync reads the design view, the candidate model snapshots and the
 * quota from the service, and Render then rebuilds every displayed property from the design's
 * stage and an action plan filtered by what the server allows. Before each await, a generation
 * counter, the owning account scope and the design id are captured, and IsCurrent checks them
 * again so that late results are dropped after a switch of design or account. Command sheets send
 * through the service, restart observation and refresh. Answer, revise and edit texts are kept as
 * per-design drafts through GetDraft and SetDraft.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.AiCad.Models;
using Brinelor.Desktop.App.Controls;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>AIクラウド設計ブロックの主ワークスペース。</summary>
public sealed partial class AiCadDesignViewModel : ObservableObject
{
    private readonly IAiCadDesignService _service;
    private readonly IAiCadEditorTarget _editor;
    private readonly AiCadText _text;
    /// <summary>
    /// Candidate model snapshots keyed by version number. LoadCandidatesAsync fills only versions
    /// not yet present, and only ClearDesign empties it, so each version is fetched once per opened
    /// design unless its read fails or returns null.
    /// </summary>
    private readonly Dictionary<int, CadProjectSnapshot> _candidates = new();
    /// <summary>
    /// A single-slot gate that serializes RefreshAsync, so calls from opening, commands and the
    /// polling loop never interleave their reads and renders.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    /// <summary>UI スレッドへ操作を渡す。既定値は Dispatcher.UIThread.Post。</summary>
    public Action<Action> Dispatch { get; set; } = action => Dispatcher.UIThread.Post(action);
    /// <summary>状態確認ループの間隔（2.5 秒）</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(2_500);
    /// <summary>
    /// Sentinel stored in _answerChoice when the extra "other" option is picked. It is written
    /// before the '|' in the answer draft, and AnswerValue uses it to return the free text instead
    /// of a choice.
    /// </summary>
    private const string OtherToken = "__other";

    /// <summary>
    /// Account scope that the open design belongs to. CheckAccount and IsCurrent compare it with
    /// the service's current scope.
    /// </summary>
    private string? _owner;
    /// <summary>
    /// Null means the current candidate is shown. ShowVersion sets it only for a non-current
    /// version, and RefreshAsync resets it when the revision or the current candidate changes.
    /// </summary>
    private int? _viewingVersion;
    /// <summary>
    /// Value of the picked question option, or OtherToken. It stays null until the user chooses or
    /// a saved draft restores it, and ClearDesign resets it.
    /// </summary>
    private string? _answerChoice;
    /// <summary>
    /// Token source of the running observation loop. While it is non-null, StartObservation will
    /// not start a second loop.
    /// </summary>
    private CancellationTokenSource? _observation;
    /// <summary>
    /// While true, RenderActions builds the primary button disabled.
    /// </summary>
    private bool _primaryRunning;
    /// <summary>
    /// Starts true. When false, the editor is given no candidate model even if one is cached.
    /// </summary>
    private bool _dockShown = true;
    /// <summary>
    /// Last quota reading for the open design. A failed quota read leaves the previous value in
    /// place.
    /// </summary>
    private AiCadQuotaReading? _quota;
    /// <summary>
    /// Bumped only by ClearDesign. Every async path captures it first and discards its result when
    /// the value has moved on.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Stopwatch timestamp taken when the queue info last differed from the previous read.
    /// QueueText hides the queue once this is 30 seconds old.
    /// </summary>
    private long _queueObservedTick;
    /// <summary>
    /// Set when a design read fails and cleared on the next successful read, so a queue position
    /// from before the failure is not shown.
    /// </summary>
    private bool _queueReadFailed;

    /// <summary>候補のモデル表示を保留しているか</summary>
    private bool _candidateDeferred;

    /// <summary>
    /// Each [ObservableProperty] field below generates a public notifying property, such as
    /// IsLoading from _isLoading. The partial On…Changed methods further down hook into some of
    /// them.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;
    [ObservableProperty]
    private bool _isReviseOpen;
    [ObservableProperty]
    private string _reviseTitle = string.Empty;
    [ObservableProperty]
    private string _reviseSubtitle = string.Empty;
    [ObservableProperty]
    private string _reviseQuota = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSubmitRevise))]
    private string _reviseText = string.Empty;
    [ObservableProperty]
    private bool _isEditOpen;
    [ObservableProperty]
    private string _editTitle = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSubmitEdit))]
    private string _editText = string.Empty;
    [ObservableProperty]
    private bool _isRejectOpen;
    [ObservableProperty]
    private string _rejectTitle = string.Empty;
    [ObservableProperty]
    private bool _isEndOpen;
    [ObservableProperty]
    private bool _isRerunOpen;
    [ObservableProperty]
    private bool _isChatOpen;
    [ObservableProperty]
    private bool _isTechOpen;
    [ObservableProperty]
    private bool _isChecksExpanded;
    [ObservableProperty]
    private bool _isMenuOpen;

    /// <summary>
    /// Whitespace-only text counts as empty. SubmitReviseAsync checks this again before it sends.
    /// </summary>
    public bool CanSubmitRevise => !string.IsNullOrWhiteSpace(ReviseText);
    public bool CanSubmitEdit => !string.IsNullOrWhiteSpace(EditText);
    /// <summary>
    /// Rebuilt only when the revise sheet opens.
    /// </summary>
    public IReadOnlyList<AiCadActionItem> RevisePicks { get; private set; } = Array.Empty<AiCadActionItem>();
    /// <summary>
    /// Filled only by OpenChat, so it shows the conversation as it was when the sheet was opened,
    /// not later updates.
    /// </summary>
    public IReadOnlyList<AiCadChatRow> ChatRows { get; private set; } = Array.Empty<AiCadChatRow>();
    public string ChatSubtitle { get; private set; } = string.Empty;
    /// <summary>
    /// Filled only by OpenTech, and like ChatRows it is a snapshot taken at open time.
    /// </summary>
    public IReadOnlyList<AiCadKeyValueRow> TechRows { get; private set; } = Array.Empty<AiCadKeyValueRow>();

    public AiCadDesignViewModel(IAiCadDesignService service, IAiCadEditorTarget editor, AiCadText text)
    {
        _service = service;
        _editor = editor;
        _text = text;
        // The account scope at construction becomes the first owner. OpenAsync captures it again
        // for each newly opened design.
        _owner = service.AccountScope;
        // The handler is routed through Dispatch, which is read at event time and posts to the UI
        // thread by default, so OnServiceChanged runs there whichever thread raises Changed.
        service.Changed += (_, _) => Dispatch(OnServiceChanged);
    }

    public event EventHandler<string>? ComposeRequested;

    // ---- 状態 ----

    public string? DesignId { get; private set; }
    /// <summary>
    /// Assigned only after a successful, still-current read, so it can lag behind DesignId.
    /// </summary>
    public AiCadDesignView? Design { get; private set; }
    /// <summary>
    /// HasDesign and IsEmpty are not opposites. Right after OpenAsync sets a new DesignId and
    /// before the first read returns, IsEmpty is false and HasDesign is also false.
    /// </summary>
    public bool HasDesign => Design is not null;
    public bool IsEmpty => DesignId is null;
    public string StageLabel { get; private set; } = string.Empty;
    public PpSemanticTone StageTone { get; private set; }
    public string Title { get; private set; } = string.Empty;
    public string ModifyOfText { get; private set; } = string.Empty;
    public string UpdatedAtText { get; private set; } = string.Empty;
    public string SyncText { get; private set; } = string.Empty;
    /// <summary>
    /// Taken from the stage rules during Render.
    /// </summary>
    public bool IsWorking { get; private set; }

    /// <summary>順番待ちの表示。オンラインで解析中・造形中かつ queued のときだけ出す。
    /// 観測から 30 秒以上経った値や 60 秒より古い応答の順位は出さない</summary>
    public string QueueText
    {
        get
        {
            // The getter is evaluated on every binding read, so its time checks are re-run each
            // time it is notified.
            AiCadQueueInfo? queueInfo = Design?.Queue;
            // The queue text is live only with a healthy last read, the service online, no sync
            // issue, an analyzing or building stage and a queue state of "queued".
            bool live = !_queueReadFailed && _service.IsOnline
                        && Design is { SyncIssue: null, Stage: AiCadStage.Analyzing or AiCadStage.Building }
                        && queueInfo is { State: "queued" };
            // Three time guards apply. The local age since the queue value last changed must be
            // under 30 seconds, the server's ObservedAt must be under 60 seconds old, and
            // ObservedAt may be at most 10 seconds ahead of now. For example, info that arrived
            // just now but was observed 70 seconds ago is hidden.
            if (live
                && Stopwatch.GetElapsedTime(_queueObservedTick) < TimeSpan.FromSeconds(30)
                && DateTimeOffset.UtcNow - queueInfo!.ObservedAt < TimeSpan.FromSeconds(60)
                && queueInfo.ObservedAt <= DateTimeOffset.UtcNow.AddSeconds(10))
            {
                // With no Ahead count, a generic waiting text is shown instead of a position.
                string ahead = queueInfo.Ahead is { } count
                    ? _text.F("Queue.Ahead", count)
                    : _text.T("Queue.Waiting");
                // These estimate statuses make the time range unreliable, so it is replaced by the
                // unknown text.
                bool uncertain = queueInfo.EstimateStatus is "paused" or "deadline_risk" or "deadline_unreachable";
                // A range is shown only when both bounds exist, are finite, are not negative and
                // are in order. Seconds are rounded up to whole minutes, so minimum 61 and maximum
                // 150 become 2 and 3.
                string estimate = uncertain || queueInfo.MinimumSeconds is not { } minimum
                                  || queueInfo.MaximumSeconds is not { } maximum
                                  || !double.IsFinite(minimum) || !double.IsFinite(maximum)
                                  || minimum < 0 || maximum < minimum
                    ? _text.T("Queue.Unknown")
                    : _text.F("Queue.Estimate", Math.Ceiling(minimum / 60), Math.Ceiling(maximum / 60));
                // The position text and the estimate are joined with a single space.
                return ahead + " " + estimate;
            }
            return string.Empty;
        }
    }
    /// <summary>依頼文（または再設計の要望）の引用を出すか</summary>
    public bool HasQuote { get; private set; }
    public string QuoteLabel { get; private set; } = string.Empty;
    public string QuoteText { get; private set; } = string.Empty;
    public string FullChatText { get; private set; } = string.Empty;
    public string AiNoteText { get; private set; } = string.Empty;
    public PpNoticeKind NoticeKind { get; private set; }
    public string NoticeTitle { get; private set; } = string.Empty;
    public string NoticeText { get; private set; } = string.Empty;
    /// <summary>
    /// Only the non-empty parts of title and text are joined by a newline. When both are empty the
    /// result is empty and HasNotice is false.
    /// </summary>
    public string NoticeMessage => string.Join("\n", new[] { NoticeTitle, NoticeText }.Where(s => s.Length > 0));
    public bool HasNotice => NoticeMessage.Length > 0;
    public IReadOnlyList<string> VerdictMissing { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> VerdictExpressible { get; private set; } = Array.Empty<string>();
    public bool HasVerdictMissing => VerdictMissing.Count > 0;
    public bool HasVerdictExpressible => VerdictExpressible.Count > 0;
    public string AlternativeText { get; private set; } = string.Empty;

    public bool HasQuestion { get; private set; }
    public string QuestionText { get; private set; } = string.Empty;
    public string QuestionWhy { get; private set; } = string.Empty;
    /// <summary>
    /// Cleared and refilled on every RenderQuestion, so options and their selection always come
    /// from the latest design and _answerChoice.
    /// </summary>
    public ObservableCollection<AiCadChoiceItem> QuestionOptions { get; } = new();
    /// <summary>選択肢が無いか[その他]を選んだときだけ入力欄を出す</summary>
    public bool ShowAnswerInput { get; private set; }
    public string AnswerPlaceholder { get; private set; } = string.Empty;
    public IReadOnlyList<string> KnownFacts { get; private set; } = Array.Empty<string>();
    public bool HasKnownFacts => KnownFacts.Count > 0;
    /// <summary>
    /// Edits are saved to the answer draft by OnAnswerOtherChanged, except when SetAnswerOther
    /// restores a value.
    /// </summary>
    [ObservableProperty]
    private string _answerOther = string.Empty;

    public string PlanLabel { get; private set; } = string.Empty;
    public bool HasPlan { get; private set; }
    public string PlanWhat { get; private set; } = string.Empty;
    public string PlanParts { get; private set; } = string.Empty;
    public string PlanPrinter { get; private set; } = string.Empty;
    public IReadOnlyList<AiCadKeyValueRow> PlanDims { get; private set; } = Array.Empty<AiCadKeyValueRow>();
    public string PlanPrintNote { get; private set; } = string.Empty;
    public IReadOnlyList<string> PlanTradeoffs { get; private set; } = Array.Empty<string>();
    public bool HasTradeoffs => PlanTradeoffs.Count > 0;
    public string PlanDefaults { get; private set; } = string.Empty;
    public string PlanRequirements { get; private set; } = string.Empty;
    public IReadOnlyList<AiCadKeyValueRow> PlanChanges { get; private set; } = Array.Empty<AiCadKeyValueRow>();
    /// <summary>
    /// RenderPlan resets this on each render, expanded in the confirm stage and collapsed
    /// otherwise, so a manual toggle lasts only until the next render.
    /// </summary>
    [ObservableProperty]
    private bool _isPlanExpanded = true;

    public bool HasPhases { get; private set; }
    public string PhaseTitle { get; private set; } = string.Empty;
    public string PhaseNote { get; private set; } = string.Empty;
    /// <summary>
    /// One step per phase label, rebuilt in RenderPhases.
    /// </summary>
    public IReadOnlyList<PpStepIndicatorItem> PhaseSteps { get; private set; } = Array.Empty<PpStepIndicatorItem>();

    public bool HasReview { get; private set; }
    public ObservableCollection<AiCadChoiceItem> VersionPills { get; } = new();
    /// <summary>
    /// The candidate version actually rendered. When the viewed version has disappeared, this can
    /// differ from _viewingVersion.
    /// </summary>
    public int? ShownVersion { get; private set; }
    public bool IsCandidateShown { get; private set; }
    /// <summary>
    /// Keeps a failure text across renders. RenderReview writes the loading text only when this is
    /// empty and clears it once a snapshot is available.
    /// </summary>
    public string CandidateLoadText { get; private set; } = string.Empty;
    public IReadOnlyList<string> ReviewNotices { get; private set; } = Array.Empty<string>();
    public string ReviewSummary { get; private set; } = string.Empty;
    public IReadOnlyList<AiCadKeyValueRow> ReviewDims { get; private set; } = Array.Empty<AiCadKeyValueRow>();
    public IReadOnlyList<AiCadKeyValueRow> ReviewChanges { get; private set; } = Array.Empty<AiCadKeyValueRow>();
    public IReadOnlyList<string> ToJudge { get; private set; } = Array.Empty<string>();
    public bool HasToJudge => ToJudge.Count > 0;
    public IReadOnlyList<string> Checks { get; private set; } = Array.Empty<string>();
    public string ChecksMeta { get; private set; } = string.Empty;
    public string QuotaText { get; private set; } = string.Empty;

    public bool HasSaved { get; private set; }
    public string SavedFileText { get; private set; } = string.Empty;
    public string SavedMetaText { get; private set; } = string.Empty;

    /// <summary>
    /// Rebuilt by RenderActions. Render notifies it through RaiseAll, and OnAnswerOtherChanged
    /// notifies it explicitly.
    /// </summary>
    public AiCadActionItem? Primary { get; private set; }
    public bool HasPrimary => Primary is not null;
    public IReadOnlyList<AiCadActionItem> SecondaryActions { get; private set; } = Array.Empty<AiCadActionItem>();
    public IReadOnlyList<AiCadActionItem> MenuItems { get; private set; } = Array.Empty<AiCadActionItem>();
    /// <summary>
    /// Requires both a stage that allows ending and this design being the service's active design.
    /// </summary>
    public bool CanEndDesign { get; private set; }
    public string BottomHint { get; private set; } = string.Empty;
    /// <summary>
    /// The last server-filtered action plan used to build the buttons.
    /// </summary>
    public AiCadActionPlan? Plan { get; private set; }
    [ObservableProperty]
    private string _statusMessage = string.Empty;
    /// <summary>
    /// Derived from StatusMessage and notified by OnStatusMessageChanged.
    /// </summary>
    public bool HasStatusMessage => StatusMessage.Length > 0;
    /// <summary>エディタのアンドゥ状態が変わったときに呼び、ボタンの活性を更新する</summary>
    public bool CanUndoApply => _editor.CanUndoApply;
    public void NotifyEditorChanged() => OnPropertyChanged(nameof(CanUndoApply));

    /// <summary>
    /// HasStatusMessage has no setter of its own, so it is raised here whenever StatusMessage
    /// changes.
    /// </summary>
    partial void OnStatusMessageChanged(string value) => OnPropertyChanged(nameof(HasStatusMessage));

    // ---- 読込・観測 ----

    public async Task OpenAsync(string designId, CancellationToken token = default)
    {
        // Reopening the same id keeps the current view, the cached candidates and the draft state.
        // A different id clears everything, including a generation bump and stopping observation,
        // first.
        if (DesignId != designId)
        {
            ClearDesign();
            DesignId = designId;
            // Taken after ClearDesign, so the new design belongs to the scope that is signed in
            // right now.
            _owner = _service.AccountScope;
        }
        // The loading indicator appears only when there is nothing to show yet. Reopening a design
        // that is already loaded refreshes without it.
        IsLoading = Design is null;
        // Pushes the cleared or loading state to the bindings before the read is awaited.
        RaiseAll();
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI context, because the code
            // after it sets bound properties.
            await RefreshAsync(token).ConfigureAwait(true);
        }
        finally
        {
            // Reset even when the refresh throws. An exception still propagates, and in that case
            // StartObservation is not reached.
            IsLoading = false;
        }
        // Starts polling only after the first refresh, and does nothing if a loop is already
        // running.
        StartObservation();
    }

    /// <summary>
    /// Clearing bumps the generation, so any refresh or command still in flight for the closed
    /// design discards its result.
    /// </summary>
    public void Close()
    {
        ClearDesign();
        RaiseAll();
    }

    public async Task RefreshAsync(CancellationToken token = default)
    {
        // The target design is captured before any await, so IsCurrent can tell later whether the
        // user has switched away.
        string? target = DesignId;
        if (target is null)
        {
            return;
        }
        // If the account changed, CheckAccount has already cleared the view, so there is nothing
        // to read.
        if (!CheckAccount())
        {
            return;
        }
        string owner = _owner!;
        // The generation is captured before waiting on the gate. A refresh queued behind another
        // one for a design that has since closed still does one read, then drops it in IsCurrent.
        int generation = _generation;
        // If the token is cancelled while waiting, WaitAsync throws before the try, so Release is
        // correctly not called for a slot that was never taken.
        await _refreshGate.WaitAsync(token).ConfigureAwait(true);
        try
        {
            AiCadDesignView? design;
            try
            {
                // Only the four listed exception types are handled here. Any other exception
                // propagates, and the finally still releases the gate.
                design = await _service.ReadAsync(target, token).ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidOperationException or InvalidDataException)
            {
                // 読取り失敗は表示を残したまま状態行に出し、古い順番待ちは隠す
                if (IsCurrent(generation, owner, target))
                {
                    // Marks the queue stale and notifies QueueText, so an old position disappears
                    // while the rest of the display stays as it was.
                    _queueReadFailed = true;
                    StatusMessage = _text.Error(ex, "Common.LoadFailed");
                    OnPropertyChanged(nameof(QueueText));
                }
                // The previous Design and its rendering are left untouched after a failed read.
                return;
            }
            // A stale result or a null design changes nothing, so the old display remains.
            if (!IsCurrent(generation, owner, target) || design is null)
            {
                return;
            }
            _queueReadFailed = false;
            // A new revision or a different current candidate drops the manual version choice. For
            // example, while viewing v1 with v2 current, a new revision makes the view follow the
            // current candidate again.
            if (Design is null || design.Revision != Design.Revision
                || Design.CurrentCandidate != design.CurrentCandidate)
            {
                _viewingVersion = null;
                _candidateDeferred = false;
            }
            // The age window restarts only when the queue value differs from the last one.
            // Identical repeats keep aging and hide after 30 seconds.
            if (Design?.Queue != design.Queue)
            {
                _queueObservedTick = Stopwatch.GetTimestamp();
            }
            // Design is replaced before the candidates and the quota are loaded, but Render runs
            // only once, after both.
            Design = design;
            // Candidate snapshots are fetched only in the review stage, and only for versions that
            // are not cached yet.
            if (design.Stage == AiCadStage.Review)
            {
                // The lambda lets the loader stop as soon as the design, account or generation
                // changes between candidate reads.
                await LoadCandidatesAsync(design, () => IsCurrent(generation, owner, target),
                                          token).ConfigureAwait(true);
            }
            try
            {
                // 利用枠は段階によらず読む（再設計の枠表示に使う）
                AiCadQuotaReading quotaReading = await _service.QuotaAsync(target, token).ConfigureAwait(true);
                if (IsCurrent(generation, owner, target))
                {
                    _quota = quotaReading;
                }
            }
            catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidOperationException)
            {
                // 利用枠は表示の補助なので、読めなくても続ける
            }
            // Checked again because the quota await can span a design switch.
            if (!IsCurrent(generation, owner, target))
            {
                return;
            }
            // Only a read that is still current reaches Render.
            Render();
        }
        finally
        {
            // Released in finally, so a failed or abandoned refresh never blocks later ones.
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Fetches snapshots one after another. A stale check after each await stops the loop early.
    /// </summary>
    private async Task LoadCandidatesAsync(AiCadDesignView design, Func<bool> current,
                                           CancellationToken token)
    {
        // The filter consults the cache while the loop adds to it. This is fine because the loop
        // enumerates design.Candidates, not the dictionary.
        foreach (AiCadCandidate candidate in design.Candidates.Where(c => !_candidates.ContainsKey(c.Version)))
        {
            try
            {
                CadProjectSnapshot? modelView = await _service.CandidateAsync(design.DesignId, candidate.Version,
                                                                              token).ConfigureAwait(true);
                if (!current())
                {
                    return;
                }
                // A null snapshot is not cached, so that version is requested again on the next
                // refresh.
                if (modelView is not null)
                {
                    _candidates[candidate.Version] = modelView;
                }
            }
            catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidOperationException
                                           or InvalidDataException)
            {
                if (!current())
                {
                    return;
                }
                // A failure only sets the not-loaded text and continues with the remaining
                // versions. The failed version stays uncached and is tried again on the next
                // refresh.
                CandidateLoadText = _text.T("ModelView.NotLoaded");
            }
        }
    }

    /// <summary>
    /// All three must match: the generation, the owner against the live account scope, and the
    /// target against DesignId.
    /// </summary>
    private bool IsCurrent(int generation, string? owner, string target) =>
        generation == _generation && owner == _service.AccountScope && target == DesignId;

    /// <summary>段階ルールへ渡す表示側の文脈</summary>
    public AiCadStageContext Context(AiCadDesignView d) => new(
        IsOnline: _service.IsOnline, IsAuthValid: _service.IsAuthValid,
        HasUnsent: _service.OutboxFor(d.DesignId).Count > 0, IsVerifying: false,
        AnswerReady: !string.IsNullOrEmpty(AnswerValue()),
        PrinterChanged: d.PrinterChanged, LocalEditedDuringBuild: d.LocalSourceChanged,
        ViewingOldVersion: _viewingVersion is { } viewed && viewed != d.CurrentCandidate,
        HasLateResult: d.Late is not null,
        RerunAllowed: d.AllowedActions.Contains(AiCadCommandType.Rerun),
        UnknownAttempts: d.UnknownCheck?.Attempts ?? 0)
    {
        // True only when the current candidate's snapshot is already cached and counts as a draft,
        // so it is false while snapshots are still loading.
        CanSaveEditableDraft = d.CurrentCandidate is { } current
                               && _candidates.TryGetValue(current, out CadProjectSnapshot? snapshot)
                               && IsDraft(snapshot.Document),
    };

    /// <summary>
    /// A native CadQuery document counts as a draft straight away. Otherwise the draft policy
    /// decides from the operations graph, and a document with neither is not a draft.
    /// </summary>
    private static bool IsDraft(CadDocument document)
    {
        if (document.CadQuery is { IsNative: true })
        {
            return true;
        }
        return document.OperationsSource is { } source && CadDraftPolicy.IsDraft(source.Graph);
    }

    private void Render()
    {
        AiCadDesignView? design = Design;
        // With no design there is nothing to derive, so the bindings are only notified.
        if (design is null)
        {
            RaiseAll();
            return;
        }
        // The stage context, and with it the plan, is computed once and shared by every render
        // step below.
        AiCadStageContext context = Context(design);
        // サーバーが許す操作だけに絞る
        AiCadActionPlan plan = AiCadStageRules.FilterByServer(AiCadStageRules.Actions(design, context), design.AllowedActions);
        Plan = plan;
        StageLabel = _text.StageLabel(design.Stage);
        StageTone = AiCadText.Tone(design.Stage);
        // Drives the working indicator from the stage rules.
        IsWorking = AiCadStageRules.IsWorking(design.Stage);
        Title = design.Title;
        // Set only for modify-project designs that name a source project.
        ModifyOfText = design.Kind == AiCadDesignKind.ModifyProject && design.SourceProjectName is { } sourceName
            ? _text.F("Design.ModifyOf", sourceName) : string.Empty;
        // Unsent commands for this design change both the updated-at line and the notice.
        bool hasOutbox = _service.OutboxFor(design.DesignId).Count > 0;
        // The last-updated time is shown only when commands are still unsent or the stage is
        // AwaitingSource, Service or Unknown.
        UpdatedAtText = hasOutbox || design.Stage is AiCadStage.AwaitingSource or AiCadStage.Service or AiCadStage.Unknown
            ? _text.F("Design.UpdatedAt", _text.When(design.UpdatedAt))
            : string.Empty;
        // The sync issue message is localized and placed after the issue title and a full-width
        // colon.
        SyncText = design.SyncIssue is { } issue ? _text.T("SyncIssue.Title") + "：" + _text.Localize(issue.Message)
                                                 : string.Empty;

        // Each Render* step sets only its own group of properties. RenderReview and RenderActions
        // receive the same plan.
        RenderQuote(design);
        RenderNotice(design, hasOutbox);
        RenderQuestion(design);
        RenderPlan(design);
        RenderPhases(design);
        RenderReview(design, plan);
        RenderSaved(design);
        RenderActions(design, plan);
        // A single notification with an empty property name refreshes every binding after all
        // values are set.
        RaiseAll();
    }

    private void RenderQuote(AiCadDesignView d)
    {
        // The most recent user message. When that message was a revise command, it is quoted
        // instead of the original text.
        AiCadMessage? modifyRequest = d.Messages.LastOrDefault(m => m.Role == AiCadMessageRole.User);
        AiCadMessage? aiMessage = d.Messages.LastOrDefault(m => m.Role == AiCadMessageRole.Ai);
        bool modifyReply = modifyRequest?.Kind == AiCadCommandType.Revise;
        // The quote is hidden in the listed stages. For example, in NeedsInfo after a revise, the
        // label becomes Quote.Revision and the text is that revise message.
        HasQuote = d.Stage is not (AiCadStage.AwaitingSource or AiCadStage.Building or AiCadStage.Review
            or AiCadStage.Applied or AiCadStage.Saved or AiCadStage.Cancelled);
        QuoteLabel = _text.T(modifyReply ? "Quote.Revision"
                                         : d.Stage is AiCadStage.Rejected or AiCadStage.Unsupported
                                             ? "Quote.Original" : "Quote.Requirement");
        QuoteText = modifyReply ? modifyRequest!.Text : d.OriginalText;
        FullChatText = _text.F("Quote.FullChat", d.Messages.Count);
        // NeedsInfo uses the last AI message, Confirm prefers AiNote and falls back to that
        // message, Review uses AiNote, and every other stage has no note.
        string? noteText = d.Stage switch
        {
            // 質問中は AI の最後の発言を状況文として出す
            AiCadStage.NeedsInfo => aiMessage?.Text ?? string.Empty,
            AiCadStage.Confirm => d.AiNote ?? aiMessage?.Text ?? string.Empty,
            AiCadStage.Review => string.IsNullOrEmpty(d.AiNote) ? string.Empty : d.AiNote,
            _ => string.Empty,
        };
        AiNoteText = noteText;
    }

    private void RenderNotice(AiCadDesignView d, bool hasOutbox)
    {
        // The notice kind comes from the stage, though the outbox branch below can override it.
        NoticeKind = AiCadText.NoticeKind(d.Stage);
        // Verdict lists and the alternative are reset on every render, so they never carry over
        // from an earlier stage.
        VerdictMissing = Array.Empty<string>();
        VerdictExpressible = Array.Empty<string>();
        AlternativeText = string.Empty;
        (NoticeTitle, NoticeText) = d.Stage switch
        {
            AiCadStage.AwaitingSource => (_text.T("Await.NoticeTitle"), _text.T("Await.NoticeBody")),
            AiCadStage.Rejected when d.Verdict?.Type == AiCadVerdictType.Mixed => (_text.T("Reject.MixTitle"), _text.T("Reject.MixBody")),
            AiCadStage.Rejected => (_text.T("Reject.AppTitle"),
                                    (d.Verdict?.Note is { } note ? note + " " : string.Empty) + _text.T("Reject.AppBody")),
            AiCadStage.Unsupported => (_text.T("Unsup.Title"), d.Verdict?.Note ?? string.Empty),
            AiCadStage.SourceUnavailable => (_text.T("Stage.SourceUnavailable"), d.AiNote ?? string.Empty),
            // operations_v1 で fail_note があればそれを本文に出す
            AiCadStage.Service =>
                (_text.T("Service.Title"),
                 d.CapabilityVersion == "operations_v1"
                     && d.FailNote is { Length: > 0 }
                     ? d.FailNote : _text.T("Service.Body")),
            AiCadStage.Restoring => (_text.T("Restoring.Title"), _text.T("Restoring.Body")),
            AiCadStage.Incomplete =>
                (_text.T("Incomplete.DomesticTitle"),
                 d.FailedBeforeModeling && d.CapabilityVersion != "operations_v1"
                     ? _text.T("DiscussionFailed.Body") : d.FailNote ?? string.Empty),
            AiCadStage.Ended => (_text.T("Stage.Ended"), d.AiNote ?? string.Empty),
            AiCadStage.Cancelled => (_text.F("Cancelled.Title", d.Task?.CancelledAt is { } cancelledAt ? AiCadTimeFormat.HourMinute(cancelledAt) : "—"),
                                     _text.T("Cancelled.DomesticBody")),
            AiCadStage.Unknown => (_text.T("Unknown.Title"),
                                   d.AiNote ?? _text.T("Unknown.Body")),
            AiCadStage.Applied => (_text.F("Applied.Title", d.ProjectName ?? string.Empty),
                                    _text.F("Applied.Body", d.Accepted?.Version ?? d.CurrentCandidate ?? 1)),
            _ => (string.Empty, string.Empty),
        };
        // The missing and expressible lists are shown only for the unsupported stage.
        if (d.Stage == AiCadStage.Unsupported)
        {
            VerdictMissing = d.Verdict?.Missing ?? Array.Empty<string>();
            VerdictExpressible = d.Verdict?.Expressible ?? Array.Empty<string>();
        }
        // An alternative suggestion is shown only for rejected or unsupported designs.
        if (d.Stage is AiCadStage.Rejected or AiCadStage.Unsupported)
        {
            AlternativeText = d.Verdict?.Alternative ?? string.Empty;
        }
        // 送信待ちのときは一時断をお知らせし、エラー表示とは見分ける
        if (hasOutbox && d.Stage is not AiCadStage.Unknown && NoticeTitle.Length == 0)
        {
            // Stage notices take priority. For example, a review stage that has unsent commands
            // and no stage notice shows the outbox warning instead.
            NoticeKind = PpNoticeKind.Warning;
            string noticeTitle = _text.T("Outbox.Title");
            string noticeBody = _text.T("Outbox.Body");
            NoticeTitle = noticeTitle;
            NoticeText = noticeBody;
        }
    }

    private void RenderQuestion(AiCadDesignView d)
    {
        // Options are rebuilt from scratch so that selection reflects the current _answerChoice.
        QuestionOptions.Clear();
        // A question is shown only in the NeedsInfo stage and only when the design carries one.
        HasQuestion = d.Stage == AiCadStage.NeedsInfo && d.Question is not null;
        if (!HasQuestion)
        {
            ShowAnswerInput = false;
            KnownFacts = Array.Empty<string>();
            return;
        }
        AiCadQuestion question = d.Question!;
        // The draft key includes the revision, so a new revision starts with an empty answer.
        string draft = _service.GetDraft(AnswerDraftKey(d));
        // The draft is restored only while no choice is held in memory, so a choice made in this
        // session wins over the saved draft.
        if (_answerChoice is null && draft.Length > 0)
        {
            // |の左は選択肢か OtherToken。右は「その他を選んだ場合の自由記入」の控え
            string[] parts = draft.Split('|', 2);
            // An empty left part means no option had been picked. Splitting into at most two parts
            // keeps any '|' inside the free text.
            _answerChoice = parts[0].Length > 0 ? parts[0] : null;
            // SetAnswerOther suppresses the draft save, so the restore does not write the same
            // draft back.
            SetAnswerOther(parts.Length > 1 ? parts[1] : string.Empty);
        }
        QuestionText = question.Text;
        QuestionWhy = question.Why;
        // Each option string serves as both the value and the label.
        IEnumerable<(string Value, string Label)> items = question.Options.Select(o => (o, o)!);
        // プレースホルダーがある質問だけ[その他]を出す
        if (question.OtherPlaceholder is not null)
        {
            items = items.Append((OtherToken, _text.T("Question.Other")));
        }
        // The running index gives each option a stable automation id in display order.
        int index = 0;
        foreach ((string value, string label) in items)
        {
            // Clicking an option calls SelectOption with that item.
            QuestionOptions.Add(new AiCadChoiceItem(label, value, "Design.AiCad.Question.Option." + index++,
                                                    SelectOption)
            {
                IsSelected = _answerChoice == value,
            });
        }
        // The free-text box appears when the question has no options or when "other" is picked.
        ShowAnswerInput = question.Options.Count == 0 || _answerChoice == OtherToken;
        AnswerPlaceholder = question.OtherPlaceholder ?? _text.T("Question.OtherPlaceholder");
        KnownFacts = question.KnownFacts;
    }

    /// <summary>
    /// Saves the draft first, then does a full render so the selection marks and the primary
    /// button's enabled state follow the new choice.
    /// </summary>
    private void SelectOption(AiCadChoiceItem item)
    {
        _answerChoice = item.Value;
        SaveAnswerDraft();
        Render();
    }

    /// <summary>再描画で AnswerOther を書き戻すときに下書き保存へ飛ばさない</summary>
    private bool _restoringAnswer;

    /// <summary>
    /// The generated setter calls OnAnswerOtherChanged synchronously, and that handler returns
    /// early while the flag is set. The finally clears the flag even if a handler throws.
    /// </summary>
    private void SetAnswerOther(string value)
    {
        _restoringAnswer = true;
        try
        {
            AnswerOther = value;
        }
        finally
        {
            _restoringAnswer = false;
        }
    }

    /// <summary>回答の下書きの鍵。設計と Revision ごとに分ける</summary>
    private static string AnswerDraftKey(AiCadDesignView d) => $"answer.{d.DesignId}.r{d.Revision}";

    /// <summary>
    /// Stored as "choice|other text", for example "__other|30 mm" or "Option A|". RenderQuestion
    /// splits it back into those two parts.
    /// </summary>
    private void SaveAnswerDraft()
    {
        if (Design is not null)
        {
            _service.SetDraft(AnswerDraftKey(Design), (_answerChoice ?? string.Empty) + "|" + AnswerOther);
        }
    }

    /// <summary>
    /// Runs on every edit of the free-text box.
    /// </summary>
    partial void OnAnswerOtherChanged(string value)
    {
        if (_restoringAnswer)
        {
            return;
        }
        // Only the actions are rebuilt, because the answer text changes AnswerReady in the stage
        // context and so can enable or disable the send button.
        SaveAnswerDraft();
        // 回答のその他欄の入力で主ボタンの有効状態を更新する
        AiCadDesignView? d = Design;
        if (d is not null)
        {
            AiCadActionPlan p = AiCadStageRules.FilterByServer(AiCadStageRules.Actions(d, Context(d)), d.AllowedActions);
            RenderActions(d, p);
        }
        // RenderActions sets plain properties without notifying, so the primary button's bindings
        // are raised here by hand.
        OnPropertyChanged(nameof(Primary));
        OnPropertyChanged(nameof(HasPrimary));
    }

    /// <summary>質問が無ければ null、選択肢は選んだ値（未選択なら null）、その他は入力文</summary>
    public string? AnswerValue()
    {
        // Without a question there is no answer, so the result is null.
        AiCadQuestion? question = Design?.Question;
        if (question is null)
        {
            return null;
        }
        // When options exist and "other" is not picked, the picked value is returned, which may be
        // null. Otherwise the trimmed free text is returned, so "  12 " becomes "12".
        if (_answerChoice != OtherToken && question.Options.Count > 0)
        {
            return _answerChoice;
        }
        return AnswerOther.Trim();
    }

    private void RenderPlan(AiCadDesignView d)
    {
        // The plan panel shows only for the listed stages and only when the design has a plan.
        HasPlan = d.Plan is not null && d.Stage is AiCadStage.Confirm or AiCadStage.AwaitingSource
            or AiCadStage.Building or AiCadStage.Incomplete or AiCadStage.Cancelled;
        AiCadPlan? plan = d.Plan;
        // When hidden, only the list properties are emptied. The text fields keep stale values
        // that are not displayed.
        if (plan is null || !HasPlan)
        {
            PlanDims = Array.Empty<AiCadKeyValueRow>();
            PlanTradeoffs = Array.Empty<string>();
            PlanChanges = Array.Empty<AiCadKeyValueRow>();
            return;
        }
        // 案確認のときだけ展開し、トレードオフと既定値を出す
        bool confirmation = d.Stage == AiCadStage.Confirm;
        // Confirm shows the plan revision in its label, AwaitingSource and Building have their own
        // labels, and the remaining stages show the plan as the original.
        PlanLabel = d.Stage switch
        {
            AiCadStage.Confirm => _text.F("Plan.Label", plan.Rev),
            AiCadStage.AwaitingSource => _text.T("Await.Plan"),
            AiCadStage.Building => _text.T("Build.Plan"),
            _ => _text.T("Plan.Original"),
        };
        // Expanded only while confirming. Any manual toggle is overridden on each render.
        IsPlanExpanded = confirmation;
        PlanWhat = plan.What;
        PlanParts = plan.Parts;
        PlanPrinter = _text.F("Plan.PrinterLine", plan.Printer);
        PlanDims = plan.Dims.Select(k => new AiCadKeyValueRow(k.Key, k.Value, k.Note)).ToArray();
        PlanPrintNote = plan.PrintNote;
        // Tradeoffs and defaults appear only during confirmation. Defaults are joined with a
        // full-width semicolon.
        PlanTradeoffs = confirmation ? plan.Tradeoffs : Array.Empty<string>();
        PlanDefaults = confirmation ? string.Join("；", plan.Defaults) : string.Empty;
        // Requirements are separated by blank lines, and the text is empty when the plan has none.
        PlanRequirements = plan.Requirements is { Count: > 0 } reqs ? string.Join("\n\n", reqs) : string.Empty;
        // Each change becomes one row whose value reads "from → to".
        PlanChanges = plan.Changes.Select(c => new AiCadKeyValueRow(c.Key, c.From + " → " + c.To, c.Note)).ToArray();
    }

    private void RenderPhases(AiCadDesignView d)
    {
        // Phase steps are shown only while analyzing or building.
        HasPhases = d.Stage is AiCadStage.Analyzing or AiCadStage.Building;
        if (!HasPhases)
        {
            PhaseSteps = Array.Empty<PpStepIndicatorItem>();
            return;
        }
        // When the first phase label contains the fixed marker text, the analyzing title switches
        // to its merge variant.
        bool merging = d.Phase?.Labels.FirstOrDefault()?.Contains("整理", StringComparison.Ordinal) == true;
        PhaseTitle = _text.T(d.Stage == AiCadStage.Building ? "Build.Title"
                                                            : merging ? "Analyzing.TitleMerge" : "Analyzing.Title");
        PhaseNote = _text.T(d.Stage == AiCadStage.Building ? "Build.Note" : "Analyzing.Note");
        IReadOnlyList<string> labels = d.Phase?.Labels ?? Array.Empty<string>();
        // Without phase info, the index defaults to 0, so the first label counts as current.
        int current = d.Phase?.Index ?? 0;
        string progress = _text.T("Phase.InProgress");
        // Step numbers are 1-based. With index 1 and three labels, step 1 is Completed, step 2 is
        // Current and carries the progress text, and step 3 is Upcoming. An index past the end
        // marks every step Completed.
        PhaseSteps = labels.Select((label, i) => new PpStepIndicatorItem(
            i + 1, label,
            i < current ? PpWizardStepState.Completed : i == current ? PpWizardStepState.Current : PpWizardStepState.Upcoming,
            i == current ? progress : string.Empty, "Design.AiCad.Phase." + i)).ToArray();
    }

    private void RenderReview(AiCadDesignView d, AiCadActionPlan plan)
    {
        VersionPills.Clear();
        // The review panel needs the review stage and at least one candidate.
        HasReview = d.Stage == AiCadStage.Review && d.Candidates.Count > 0;
        if (!HasReview)
        {
            ShownVersion = null;
            IsCandidateShown = false;
            ReviewNotices = Array.Empty<string>();
            ReviewDims = Array.Empty<AiCadKeyValueRow>();
            ToJudge = Array.Empty<string>();
            Checks = Array.Empty<string>();
            ReviewChanges = Array.Empty<AiCadKeyValueRow>();
            // Leaving review also clears the candidate model from the editor.
            _editor.ShowCandidate(null);
            return;
        }
        // CurrentCandidate が無いときは最後の候補を現行とみなす
        int currentVersion = d.CurrentCandidate ?? d.Candidates[^1].Version;
        // A manual version choice takes priority over the current candidate.
        int shown = _viewingVersion ?? currentVersion;
        // If the viewed version is no longer listed, the last candidate is shown instead.
        AiCadCandidate candidate = d.Candidates.FirstOrDefault(c => c.Version == shown) ?? d.Candidates[^1];
        ShownVersion = candidate.Version;
        // isOld compares against the effective current version, including the last-candidate
        // fallback.
        bool isOld = candidate.Version != currentVersion;
        // One pill per candidate, labelled current or old, with the rendered version selected.
        // Each pill's callback captures its own version number.
        foreach (AiCadCandidate version in d.Candidates)
        {
            int number = version.Version;
            VersionPills.Add(new AiCadChoiceItem(
                _text.F(number == currentVersion ? "Review.VersionCurrent" : "Review.VersionOld", number),
                number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "Design.AiCad.Review.Version." + number,
                _ => ShowVersion(number)) { IsSelected = number == candidate.Version });
        }
        var notices = new List<string>();
        AiCadStageContext context = Context(d);
        // The old-version notice replaces the local-edit notice, and the printer notice is added
        // only for the current version.
        if (isOld)
        {
            notices.Add(_text.F("Review.OldTitle", candidate.Version) + "\n" + _text.T("Review.OldBody"));
        }
        else if (context.LocalEditedDuringBuild)
        {
            notices.Add(_text.T("Review.LocalEditTitle") + "\n" + _text.T("Review.LocalEditBody"));
        }
        if (!isOld && context.PrinterChanged)
        {
            notices.Add(_text.F("Review.PrinterTitle", DesktopAiCadPrinterContext.ReferencePrinter.Name)
                        + "\n" + _text.F("Review.PrinterBodyOps", candidate.Printer, candidate.PrinterAiRange ?? _text.T("Review.NoSafeRange")));
        }
        ReviewNotices = notices;
        ReviewSummary = candidate.ReviewSummary;
        ReviewDims = candidate.Dims.Select(k => new AiCadKeyValueRow(k.Key, k.Value, k.Note)).ToArray();
        ReviewChanges = candidate.Changes.Select(c => new AiCadKeyValueRow(c.Key, c.From + " → " + c.To, c.Note)).ToArray();
        ToJudge = candidate.ToJudge;
        // チェック行はサービス側の文言なので、表示前に現地語へ置き換える
        Checks = candidate.Checks.Select(_text.Localize).ToArray();
        ChecksMeta = _text.T("Review.ChecksMeta");
        // The quota line appears only when revise is offered as a secondary action.
        QuotaText = plan.Secondary.Contains(AiCadUiAction.OpenRevise) ? ReviewQuotaText() : string.Empty;

        // A cached snapshot is handed to the editor only while the dock is shown and display is
        // not deferred. Otherwise the editor is cleared.
        if (_candidates.TryGetValue(candidate.Version, out CadProjectSnapshot? modelView))
        {
            bool showModel = _dockShown && !_candidateDeferred;
            _editor.ShowCandidate(showModel ? modelView.Document : null);
            IsCandidateShown = showModel;
            // A shown snapshot clears any loading or failure text.
            CandidateLoadText = string.Empty;
        }
        else
        {
            _editor.ShowCandidate(null);
            IsCandidateShown = false;
            // 読込中のまま空白画面にしない
            if (CandidateLoadText.Length == 0)
            {
                CandidateLoadText = _text.T("Common.Loading");
            }
        }
    }

    /// <summary>
    /// A missing reading or missing model gives the unavailable text. An unlimited model gives the
    /// unlimited text, and any other model gives the remaining count.
    /// </summary>
    private string ReviewQuotaText() => _quota?.Model switch
    {
        null => _text.T("Review.QuotaUnavailable"),
        { IsUnlimited: true } => _text.T("Review.QuotaUnlimited"),
        var model => _text.F("Review.QuotaLeft", AiCadQuotaText.StructureRemaining(model)),
    };

    private void ShowVersion(int version)
    {
        // Choosing the current version stores null, so later changes of the current candidate are
        // followed automatically.
        _viewingVersion = version == Design?.CurrentCandidate ? null : version;
        _candidateDeferred = false;
        Render();
    }

    /// <summary>ドックの表示/非表示を伝える。非表示中は候補モデルを外し、表示に戻ったら描き直す</summary>
    public void SetDockShown(bool shown)
    {
        // A repeated call with the same value does nothing.
        if (_dockShown == shown)
        {
            return;
        }
        _dockShown = shown;
        if (!shown)
        {
            // Hiding only clears the editor's model, without a render.
            _editor.ShowCandidate(null);
            return;
        }
        // Showing the dock again re-renders, which puts the cached candidate model back.
        if (Design is not null)
        {
            Render();
        }
    }

    private void RenderSaved(AiCadDesignView d)
    {
        // The saved panel needs both the saved stage and saved-file info. Its texts are not
        // cleared when it is hidden.
        HasSaved = d.Stage == AiCadStage.Saved && d.Saved is not null;
        if (d.Saved is not { } saved || !HasSaved)
        {
            return;
        }
        SavedFileText = _text.F("Saved.File", saved.FileName);
        SavedMetaText = _text.F("Saved.Meta", _text.When(saved.At), saved.FromVersion);
    }

    // ---- アクション ----

    private void RenderActions(AiCadDesignView d, AiCadActionPlan plan)
    {
        Plan = plan;
        // The primary button comes from the plan's primary action. It is disabled when the plan
        // says so or while _primaryRunning is set, and running it calls RunActionAsync with that
        // action.
        AiCadActionItem? primary = plan.Primary is { } action
            ? new AiCadActionItem(PrimaryText(d, action), "Design.AiCad.Primary", new AsyncRelayCommand(() => RunActionAsync(action)),
                                  false, plan.PrimaryEnabled && !_primaryRunning)
            : null;
        Primary = primary;

        // Secondary actions without a text mapping are left out.
        var secondary = new List<AiCadActionItem>();
        foreach (AiCadUiAction item in plan.Secondary)
        {
            string? text = item switch
            {
                AiCadUiAction.OpenRevise => d.Stage == AiCadStage.Confirm ? _text.T("Confirm.Revise") : _text.T("Review.Revise"),
                AiCadUiAction.LaterReview => _text.T("Review.Later"),
                AiCadUiAction.OpenRerunSheet => _text.T("Rerun.Link"),
                AiCadUiAction.ContinueModify => _text.T("Saved.Continue"),
                _ => null,
            };
            if (text is not null)
            {
                // The automation id includes the action's enum name.
                secondary.Add(new AiCadActionItem(text, "Design.AiCad.Secondary." + item, new AsyncRelayCommand(() => RunActionAsync(item))));
            }
        }
        SecondaryActions = secondary;

        // The menu always starts with the chat and technical-details entries. The plan's menu
        // items are added after them.
        var menu = new List<AiCadActionItem>
        {
            new(_text.T("Menu.FullChat"), "Design.AiCad.Menu.Chat", new RelayCommand(OpenChat)),
            new(_text.T("Menu.Tech"), "Design.AiCad.Menu.Tech", new RelayCommand(OpenTech)),
        };
        // True only when the stage rules allow ending and the service's active design is this one.
        CanEndDesign = AiCadStageRules.CanOfferEndDesign(d.Stage, true)
                       && _service.ActiveDesignId == d.DesignId;
        foreach (AiCadUiAction menuAction in plan.MenuItems)
        {
            // The reject entry closes the menu and opens the confirm sheet, titled with the
            // current candidate number from this render (1 if none).
            if (menuAction == AiCadUiAction.OpenRejectCandidate)
            {
                menu.Add(new AiCadActionItem(_text.T("Menu.RejectCandidate"), "Design.AiCad.Menu.Reject",
                                             new RelayCommand(() =>
                {
                    IsMenuOpen = false;
                    RejectTitle = _text.F("RejectCand.Title", d.CurrentCandidate ?? 1); IsRejectOpen = true;
                }), IsDanger: true));
            }
            else if (menuAction == AiCadUiAction.Readapt)
            {
                // メニューの動作確認やり直し
                menu.Add(new AiCadActionItem(_text.T("Review.ReadaptCheck"), "Design.AiCad.Menu.Readapt",
                                             new AsyncRelayCommand(() => RunActionAsync(AiCadUiAction.Readapt))));
            }
        }
        MenuItems = menu;
        // The bottom hint shows the confirm hint when confirming the plan is primary, the
        // unknown-stage hint in the unknown stage, and nothing otherwise.
        BottomHint = plan.Primary == AiCadUiAction.ConfirmPlan ? _text.T("Confirm.Hint") : d.Stage == AiCadStage.Unknown ? _text.T("Domestic.Unknown.Hint") : string.Empty;
    }

    private string PrimaryText(AiCadDesignView d, AiCadUiAction action)
    {
        // The checks run in order, so the retry-original wording beats every other mapping for
        // OpenRevise.
        if (d.CanRetryOriginalRequirement && action == AiCadUiAction.OpenRevise)
        {
            // 同じ依頼を最初からやり直すのが主導線
            return _text.T("Action.RetryOriginal");
        }
        if (action == AiCadUiAction.Resend && !_service.IsOnline)
        {
            // オフライン時は同じ文面の再送が主導線
            return _text.T("Action.ResendOffline");
        }
        if (action == AiCadUiAction.ViewCurrentCandidate)
        {
            return _text.F("Review.ViewCurrent", d.CurrentCandidate ?? 1);
        }
        // 現行候補が下書きなら採用ではなく下書きを開く
        if (action is AiCadUiAction.Accept or AiCadUiAction.AcceptToNewProject
            && d.CurrentCandidate is { } current
            && _candidates.TryGetValue(current, out CadProjectSnapshot? draft)
            && draft.Document.OperationsSource is { } source
            && CadDraftPolicy.IsDraft(source.Graph))
        {
            return _text.T("Review.OpenDraft");
        }
        // Any action not listed falls back to the leave text.
        return _text.T(action switch
        {
            AiCadUiAction.SendAnswer => "Action.SendAnswer",
            AiCadUiAction.Resend => "Action.Resend",
            AiCadUiAction.ConfirmPlan => "Confirm.Primary",
            AiCadUiAction.ResumeUpload => "Await.Primary",
            AiCadUiAction.Accept => "Review.Accept",
            AiCadUiAction.AcceptToNewProject => "Review.AcceptNew",
            AiCadUiAction.Readapt => d.CapabilityVersion == "operations_v1"
                                                   ? "Review.ReadaptCheck" : "Review.Readapt",
            AiCadUiAction.OpenEditRequirement => "Action.EditRequirement",
            AiCadUiAction.OpenConvertStructure => "Action.ConvertStructure",
            AiCadUiAction.RetryService => "Service.Primary",
            AiCadUiAction.OpenRevise => "Action.RevisePlan",
            AiCadUiAction.RefreshUnknown => "Unknown.Refresh",
            AiCadUiAction.OpenProjectToSave => "Applied.Primary",
            AiCadUiAction.OpenProject => "Saved.Open",
            _ => "Action.Leave",
        });
    }

    /// <summary>
    /// The target, owner and generation are captured up front, so neither the follow-up refresh nor
    /// an error message lands on a design the user has since left.
    /// </summary>
    private async Task SendCommandAsync(AiCadCommandType type, AiCadCommandPayload payload)
    {
        string? target = DesignId;
        if (target is null)
        {
            return;
        }
        string? owner = _owner;
        int generation = _generation;
        try
        {
            await SendAsync(type, payload, () => IsCurrent(generation, owner, target)).ConfigureAwait(true);
            if (IsCurrent(generation, owner, target))
            {
                // CancellationToken.None lets the follow-up refresh finish even if no caller token
                // exists.
                await RefreshAsync(CancellationToken.None).ConfigureAwait(true);
            }
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidOperationException or InvalidDataException)
        {
            // An error is reported only if the same design is still open.
            if (IsCurrent(generation, owner, target))
            {
                StatusMessage = _text.Error(ex, "Error.Generic");
            }
        }
    }

    /// <summary>送信してから観測をやり直す共通流れ。応答が別の設計へ届かないよう current で照合する</summary>
    private async Task SendAsync(AiCadCommandType type, AiCadCommandPayload payload, Func<bool> current)
    {
        // Called only after SendCommandAsync has checked DesignId, hence the null-forgiving
        // operator.
        AiCadCommandReceipt receipt = await _service.SendAsync(type, DesignId!, payload);
        if (!current())
        {
            return;
        }
        // A command the server refused is shown as a localized reason in the status line, but
        // observation still restarts.
        if (!receipt.Accepted)
        {
            StatusMessage = _text.Reject(receipt.RejectReason);
        }
        // StartObservation returns early while a loop exists, so stopping first is what makes a
        // fresh loop start right away.
        StopObservation();
        StartObservation();
    }

    [RelayCommand]
    private async Task UndoApplyAsync()
    {
        try
        {
            // A false result means there was nothing to undo, and that is shown in the status
            // line.
            if (!await _editor.UndoApplyAsync().ConfigureAwait(true))
            {
                StatusMessage = _text.T("Undo.Unavailable");
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or InvalidDataException)
        {
            StatusMessage = _text.Error(ex, "Error.Generic");
        }
        // Raised on every outcome, because the editor's undo state may have changed either way.
        OnPropertyChanged(nameof(CanUndoApply));
    }

    [RelayCommand]
    private void ChangeViewAngle() => _editor.ChangeViewAngle();

    [RelayCommand]
    private void ToggleMenu() => IsMenuOpen = !IsMenuOpen;

    [RelayCommand]
    private void RequestEnd()
    {
        // Ignored unless the design can be ended right now.
        if (!CanEndDesign)
        {
            return;
        }
        IsMenuOpen = false;
        IsEndOpen = true;
    }

    [RelayCommand]
    private void OpenChat()
    {
        IsMenuOpen = false;
        // Closing the menu happens even when there is no design to show.
        AiCadDesignView? d = Design;
        if (d is null)
        {
            return;
        }
        // The subtitle and rows are built from the messages at open time.
        ChatSubtitle = _text.F("Chat.Sub", d.Messages.Count);
        ChatRows = d.Messages.Select(m => new AiCadChatRow(
            m.Text,
            AiCadTimeFormat.HourMinute(m.At),
            m.Role == AiCadMessageRole.User,
            m.Role == AiCadMessageRole.System)).ToArray();
        OnPropertyChanged(nameof(ChatRows));
        OnPropertyChanged(nameof(ChatSubtitle));
        IsChatOpen = true;
    }

    private void OpenTech()
    {
        IsMenuOpen = false;
        AiCadDesignView? d = Design;
        if (d is null)
        {
            return;
        }
        // Missing values are shown as a dash, and revisions are prefixed with "r".
        TechRows = new[]
        {
            new AiCadKeyValueRow(_text.T("Tech.Design"), d.DesignId),
            new AiCadKeyValueRow(_text.T("Tech.Revision"), "r" + d.Revision),
            new AiCadKeyValueRow(_text.T("Tech.Plan"), d.Plan is null ? "—" : "r" + d.Plan.Rev),
            new AiCadKeyValueRow(_text.T("Tech.Confirmed"), d.Confirmed is { } c
                ? $"r{c.PlanRev} · {AiCadTimeFormat.HourMinuteSecond(c.At)} · {c.CommandId}" : "—"),
            new AiCadKeyValueRow(_text.T("Tech.Capability"), d.CapabilityVersion),
            new AiCadKeyValueRow(_text.T("Tech.Task"),
                d.Task is { } task ? _text.F("Tech.GeometryTaskValue", task.TaskId, task.RequestsUsed) : "—"),
            new AiCadKeyValueRow(_text.T("Tech.Candidates"),
                d.Candidates.Count == 0 ? "—"
                    : string.Join(", ", d.Candidates.Select(x => "v" + x.Version + (x.Rejected ? _text.T("Tech.RejectedSuffix") : string.Empty)))),
            new AiCadKeyValueRow(_text.T("Tech.Issues"), d.TechnicalDetails ?? "—"),
            // 未確認の段階では、元の送信からやり直せるかを出す
            new AiCadKeyValueRow(_text.T("Tech.UnknownKind"), d.Stage == AiCadStage.Unknown
                ? _text.T(d.CanResendOriginalCommand ? "Domestic.Unknown.SubmissionStage" : "Domestic.Unknown.ModelStage") : "—"),
            new AiCadKeyValueRow(_text.T("Tech.Commands"), d.CommandIds.Count == 0 ? "—" : string.Join(", ", d.CommandIds)),
        };
        OnPropertyChanged(nameof(TechRows));
        IsTechOpen = true;
    }

    private void OpenRevise(AiCadDesignView d)
    {
        // Measured stages show the measured subtitle and the quota line in the sheet.
        bool measured = d.Stage is AiCadStage.Review or AiCadStage.Applied
            or AiCadStage.Saved;
        ReviseTitle = _text.T(d.Stage == AiCadStage.Review ? "Revise.TitleReview"
                                                              : d.Stage == AiCadStage.Confirm ? "Revise.TitleConfirm" : "Revise.TitlePlan");
        ReviseSubtitle = _text.T(measured ? "Revise.SubMeasured" : "Revise.SubConfirm");
        // Outside measured stages the quota line is empty. Inside them it shows unlimited, the
        // remaining count, or unavailable when no model reading exists.
        ReviseQuota = measured
            ? _quota?.Model is { } model
                ? (model.IsUnlimited
                    ? _text.T("Review.QuotaUnlimited")
                    : _text.F("Revise.QuotaLeft", AiCadQuotaText.StructureRemaining(model)))
                : _text.T("Revise.QuotaUnavailable")
            : string.Empty;
        // Quick picks fill ReviseText with their localized text, which also saves the draft
        // through OnReviseTextChanged.
        RevisePicks = new[] { "Revise.PickTaller", "Revise.PickWider" }.Select((key, i) =>
        {
            string text = _text.T(key);
            return new AiCadActionItem(text, "Design.AiCad.Revise.Pick." + i,
                                       new RelayCommand(() => ReviseText = text));
        }).ToArray();
        OnPropertyChanged(nameof(RevisePicks));
        // The sheet opens before the draft is restored, so the change handler may write the same
        // draft back under the same key.
        IsReviseOpen = true;
        ReviseText = _service.GetDraft("revise." + d.DesignId);
    }

    private void OpenEdit(string title, string preset)
    {
        if (DesignId is not { } designId)
        {
            return;
        }
        EditTitle = title;
        // A saved draft takes precedence over the preset text.
        string draft = _service.GetDraft("edit." + designId);
        IsEditOpen = true;
        EditText = draft.Length > 0 ? draft : preset;
    }

    partial void OnReviseTextChanged(string value)
    {
        // Drafts are saved only while their sheet is open, so clearing or resetting text while the
        // sheet is closed leaves the draft alone.
        if (DesignId is { } designId && IsReviseOpen)
        {
            _service.SetDraft("revise." + designId, value);
        }
    }

    partial void OnEditTextChanged(string value)
    {
        if (DesignId is { } designId && IsEditOpen)
        {
            _service.SetDraft("edit." + designId, value);
        }
    }

    [RelayCommand]
    private async Task SubmitReviseAsync()
    {
        AiCadDesignView? d = Design;
        if (d is null || !CanSubmitRevise)
        {
            return;
        }
        // The trimmed text is sent, and the stage is captured before closing so the payload
        // records where the revision came from.
        string text = ReviseText.Trim();
        AiCadStage stage = d.Stage;
        IsReviseOpen = false;
        // The draft is cleared before the send, whatever the send's outcome.
        _service.SetDraft("revise." + d.DesignId, string.Empty);
        await SendCommandAsync(AiCadCommandType.Revise,
                               new AiCadCommandPayload(Text: text, FromStage: stage));
    }

    [RelayCommand]
    private async Task SubmitEditAsync()
    {
        AiCadDesignView? d = Design;
        if (d is null || !CanSubmitEdit)
        {
            return;
        }
        // Sent as a Replace command with the trimmed text, after the sheet closes and the edit
        // draft is cleared.
        string text = EditText.Trim();
        IsEditOpen = false;
        _service.SetDraft("edit." + d.DesignId, string.Empty);
        await SendCommandAsync(AiCadCommandType.Replace, new AiCadCommandPayload(Text: text));
    }

    [RelayCommand]
    private async Task ConfirmRejectAsync()
    {
        // Rejects the design's current candidate. The version is null when no design is loaded.
        IsRejectOpen = false;
        await SendCommandAsync(AiCadCommandType.RejectCandidate,
                               new AiCadCommandPayload(CandidateVersion: Design?.CurrentCandidate));
    }

    [RelayCommand]
    private async Task ConfirmRerunAsync()
    {
        // The rerun command carries an empty payload.
        IsRerunOpen = false;
        await SendCommandAsync(AiCadCommandType.Rerun, new AiCadCommandPayload());
    }

    [RelayCommand]
    private async Task ConfirmEndAsync()
    {
        if (DesignId is not { } designId)
        {
            return;
        }
        try
        {
            // The sheet closes only after the end succeeds. On failure it stays open and a fixed
            // message is shown.
            await _service.EndDesignAsync(designId).ConfigureAwait(true);
            IsEndOpen = false;
            await RefreshAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or OperationCanceledException or HttpRequestException)
        {
            StatusMessage = _text.T("End.Failed");
        }
    }

    [RelayCommand]
    private void CloseSheets()
    {
        // The menu is not affected. ClearDesign and the menu actions close it separately.
        IsReviseOpen = IsEditOpen = IsRejectOpen = IsEndOpen = IsRerunOpen = IsChatOpen = IsTechOpen = false;
    }

    // ---- 状態変化の再読込 ----

    private void ClearDesign()
    {
        // The generation is bumped first, so every in-flight async path sees itself as stale from
        // this point on.
        _generation++;
        StopObservation();
        // 前の設計の候補モデルをエディタに残さない
        _editor.ShowCandidate(null);
        // Emptying the cache forces snapshots to be fetched again for the next design.
        _candidates.Clear();
        _viewingVersion = null;
        _answerChoice = null;
        _quota = null;
        _candidateDeferred = false;
        // 下書き保存を起こさずに回答欄を空にする
        SetAnswerOther(string.Empty);
        // Only the properties that gate visibility are reset. Text properties inside hidden panels
        // may keep old values.
        DesignId = null;
        Design = null;
        Plan = null;
        Primary = null;
        SecondaryActions = Array.Empty<AiCadActionItem>();
        MenuItems = Array.Empty<AiCadActionItem>();
        CanEndDesign = false;
        StatusMessage = string.Empty;
        CandidateLoadText = string.Empty;
        QuestionOptions.Clear();
        VersionPills.Clear();
        HasQuote = HasQuestion = HasPlan = HasPhases = HasReview = HasSaved = false;
        NoticeTitle = NoticeText = string.Empty;
        IsMenuOpen = false;
        CloseSheets();
    }

    /// <summary>アカウントが変わっていなければ true。変わっていれば表示を消して false</summary>
    private bool CheckAccount()
    {
        // With the same owner nothing changes.
        if (_owner == _service.AccountScope)
        {
            return true;
        }
        ClearDesign();
        // The new scope is recorded after clearing, so later refreshes for it pass IsCurrent.
        _owner = _service.AccountScope;
        RaiseAll();
        return false;
    }

    /// <summary>シェル側のアカウント切り替えから呼ぶ</summary>
    public void NotifyAccountChanged() => OnServiceChanged();

    /// <summary>有効な設計が変わったときに呼ぶ</summary>
    public void NotifyActiveDesignChanged() => OnServiceChanged();

    /// <summary>
    /// The account is checked first. Otherwise a loaded design is re-rendered against the service's
    /// current state, such as online status or outbox.
    /// </summary>
    private void OnServiceChanged()
    {
        if (!CheckAccount())
        {
            return;
        }
        if (Design is not null)
        {
            Render();
        }
        else
        {
            RaiseAll();
        }
    }

    // ---- 状態確認ループ ----

    public void StartObservation()
    {
        string? designId = DesignId;
        // At most one loop runs, and there is nothing to observe without a design.
        if (designId is null || _observation is not null)
        {
            return;
        }
        var tokenSource = new CancellationTokenSource();
        _observation = tokenSource;
        // Fire-and-forget. The loop ends on cancellation or when DesignId changes.
        _ = ObserveLoopAsync(designId, tokenSource.Token);
    }

    public void StopObservation()
    {
        // Cancelling wakes the loop's delay, which ends it through the OperationCanceledException
        // handler.
        _observation?.Cancel();
        _observation?.Dispose();
        _observation = null;
    }

    private async Task ObserveLoopAsync(string target, CancellationToken token)
    {
        try
        {
            // The loop also exits once DesignId differs from the target it was started for.
            while (!token.IsCancellationRequested && target == DesignId)
            {
                AiCadDesignView? current = Design;
                // Observation runs only for stages that need polling while the service is online.
                if (current is not null && AiCadStageRules.NeedsPolling(current.Stage) && _service.IsOnline)
                {
                    try
                    {
                        // ObserveAsync is given a callback that runs RefreshAsync on the UI thread
                        // and waits for it.
                        await _service.ObserveAsync(target, t => DispatchAsync(() => RefreshAsync(t)), token).ConfigureAwait(true);
                    }
                    catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidOperationException or InvalidDataException)
                    {
                        // 状態確認の一時中断は次回の確認ループに任せる
                    }
                }
                // Each iteration waits 2.5 seconds whatever the stage, so a design that needs no
                // polling still wakes up to check the account.
                await Task.Delay(PollInterval, token).ConfigureAwait(true);
                AiCadDesignView? after = Design;
                // The stage and online state are read again after the delay, because the previous
                // refresh may have moved the design out of a polled stage.
                if (after is not null && AiCadStageRules.NeedsPolling(after.Stage) && _service.IsOnline)
                {
                    await DispatchAsync(() => RefreshAsync(token)).ConfigureAwait(true);
                }
                else
                {
                    // 確認が要らない段階でもアカウントの切り替わりは拾う
                    Dispatch(() => CheckAccount());
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>操作を UI スレッドで実行し、その完了を待てる Task を返す</summary>
    private Task DispatchAsync(Func<Task> action)
    {
        // The completion source lets a background caller await work posted to the UI thread.
        // Cancellation counts as success, while any other exception faults the returned task.
        var completion = new TaskCompletionSource();
        Dispatch(async () =>
        {
            try
            {
                // The posted lambda is asynchronous, and all of its exceptions are captured into
                // the completion source, so none escape to the dispatcher.
                await action().ConfigureAwait(true);
                completion.TrySetResult();
            }
            catch (OperationCanceledException)
            {
                completion.TrySetResult();
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        });
        return completion.Task;
    }

    /// <summary>
    /// An empty property name tells bindings that every property may have changed.
    /// </summary>
    private void RaiseAll() => OnPropertyChanged(string.Empty);
}
