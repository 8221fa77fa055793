using System.Collections.ObjectModel;
namespace TorviNia.Core.Templates;

/// <summary>
/// Draft, validate, generation and apply gate for template work.
/// </summary>
public sealed class TemplateEditSession<TSnapshot> : ITemplateEditGate, IDisposable where TSnapshot : class
{
    /// <summary>
    /// Stamped into every ticket so a ticket from another session never matches this one.
    /// </summary>
    private readonly Guid _sessionId = Guid.NewGuid();
    private readonly Dictionary<string, string?> _draftErrors =
        new(StringComparer.Ordinal);
    private CancellationTokenSource? _cancellation;
    private TemplateBuildTicket? _request;
    private string? _inputFingerprint;
    private string? _resultFingerprint;
    private string? _activeField;
    /// <summary>
    /// Any held step blocks CanOutput; holding the same id twice still needs only one release.
    /// </summary>
    private readonly HashSet<string> _heldSteps = new(StringComparer.Ordinal);
    private long _requestSequence;
    /// <summary>
    /// Replaced on every field switch and EndEdit, so tickets record which edit step they were
    /// built from.
    /// </summary>
    private Guid _editIdentity = Guid.NewGuid();
    private TemplateResultCapabilities _capabilities = new(false, false);
    private bool _disposed;
    private bool _checksPassed;

    /// <summary>Creates a session that can submit build tickets.</summary>
    public TemplateEditSession(
        Guid projectId,
        long projectGeneration,
        Guid instanceId)
    {
        // A zero generation is accepted; only negative generations and empty ids are rejected.
        if (projectId == Guid.Empty || instanceId == Guid.Empty ||
            projectGeneration < 0)
        {
            throw new ArgumentException("会话需要有效工程、代次和实例身份。");
        }

        ProjectId = projectId;
        ProjectGeneration = projectGeneration;
        InstanceId = instanceId;
    }

    /// <summary>Project identity bound to this session.</summary>
    public Guid ProjectId { get; }

    /// <summary>Project generation captured with the session.</summary>
    public long ProjectGeneration { get; }

    /// <summary>Stable record id of the template being edited.</summary>
    public Guid InstanceId { get; }

    /// <summary>Incremented each time the draft or external input changes.</summary>
    public long Revision { get; private set; }

    /// <summary>Draft and result state of the session.</summary>
    public TemplateEditState State { get; private set; } = TemplateEditState.Draft;

    /// <summary>Whether the candidate may be used for output.</summary>
    public bool IsApplied { get; private set; }

    /// <summary>Latest accepted preview/output candidate.</summary>
    public TSnapshot? Candidate { get; private set; }

    /// <summary>Last formally committed result when one exists.</summary>
    public TSnapshot? Committed { get; private set; }

    /// <summary>Read-only per-field draft error view.</summary>
    public IReadOnlyDictionary<string, string?> DraftErrors =>
        new ReadOnlyDictionary<string, string?>(_draftErrors);

    /// <summary>True when a fresh valid candidate may be applied.</summary>
    public bool CanUseCurrentResult =>
        !_disposed &&
        State == TemplateEditState.Valid &&
        _draftErrors.Count == 0 &&
        Candidate is not null &&
        _checksPassed &&
        _capabilities.CanUseSavedGeometry &&
        _inputFingerprint is not null &&
        _resultFingerprint == _inputFingerprint;

    /// <inheritdoc />
    public bool CanOutput =>
        IsApplied &&
        CanUseCurrentResult &&
        ReferenceEquals(Candidate, Committed) &&
        _heldSteps.Count == 0;

    /// <summary>Blocks output until the named auxiliary step is released.</summary>
    public void HoldStep(string fieldId)
    {
        EnsureAlive();
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldId);
        _heldSteps.Add(fieldId);
    }

    /// <summary>Releases a previously held auxiliary step.</summary>
    public void ReleaseStep(string fieldId)
    {
        _heldSteps.Remove(fieldId);
    }

    /// <summary>Records an uncommitted field draft and invalidates the result.</summary>
    public void ChangeDraft(string fieldId, string? error = null)
    {
        EnsureAlive();
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldId);
        // Moving to another field closes the previous edit step first, so each field edit gets its
        // own edit identity.
        if (_activeField != fieldId)
        {
            EndEdit();
            _activeField = fieldId;
        }
        // Any in-flight build is cancelled and the input fingerprint cleared, so a result for the
        // old draft can never match.
        CancelRequest();
        Revision++;
        _inputFingerprint = null;
        // A draft with no error is still recorded as an entry, so it blocks builds until
        // ResolveDraft removes it.
        _draftErrors[fieldId] = error ?? "输入尚未提交。";
        State = error is null ? TemplateEditState.Draft : TemplateEditState.Invalid;
    }

    /// <summary>Clears a field error after the draft was corrected.</summary>
    public void ResolveDraft(string fieldId)
    {
        EnsureAlive();
        _draftErrors.Remove(fieldId);
        // With no errors left the old result is Stale, not Valid; a new build or
        // TryRestoreCommitted is needed to reuse it.
        State = _draftErrors.Count == 0 ? TemplateEditState.Stale : TemplateEditState.Invalid;
    }

    /// <summary>
    /// Re-arms output from the last committed snapshot when the session still holds
    /// exactly that committed, checked result. Returns false otherwise; nothing else changes.
    /// </summary>
    public bool TryRestoreCommitted()
    {
        EnsureAlive();
        if (_draftErrors.Count != 0 || Committed is null ||
            !ReferenceEquals(Candidate, Committed) || !_checksPassed ||
            _resultFingerprint is null)
        {
            return false;
        }
        CancelRequest();
        // Pointing the input fingerprint back at the result fingerprint is what makes
        // CanUseCurrentResult true again.
        _inputFingerprint = _resultFingerprint;
        State = TemplateEditState.Valid;
        return true;
    }

    /// <summary>Ends the current field edit; the next edit starts a new step.</summary>
    public void EndEdit()
    {
        EnsureAlive();
        _activeField = null;
        _editIdentity = Guid.NewGuid();
    }

    /// <summary>Starts a generation and returns the ticket and cancellation token.</summary>
    public (TemplateBuildTicket Ticket, CancellationToken Token) BeginBuild(
        string inputFingerprint)
    {
        EnsureAlive();
        ArgumentException.ThrowIfNullOrWhiteSpace(inputFingerprint);
        // Any recorded draft, with or without an error, blocks a build.
        if (_draftErrors.Count != 0)
        {
            throw new InvalidOperationException("必须先解决所有字段草稿。");
        }
        // Cancelling first disposes the previous token source, so only the newest ticket can still
        // be accepted.
        CancelRequest();
        _inputFingerprint = inputFingerprint;
        _cancellation = new CancellationTokenSource();
        _request = new TemplateBuildTicket(
            _sessionId,
            ProjectId,
            ProjectGeneration,
            InstanceId,
            Revision,
            ++_requestSequence,
            inputFingerprint,
            _editIdentity);
        State = TemplateEditState.Building;
        return (_request, _cancellation.Token);
    }

    /// <summary>Accepts a build result when the ticket still matches the draft.</summary>
    public bool TryAccept(
        TemplateBuildTicket ticket,
        TSnapshot snapshot,
        bool checksPassed,
        TemplateResultCapabilities capabilities)
    {
        // Argument checks run before the disposed check in Matches, so a null snapshot throws even
        // after Dispose.
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(capabilities);
        if (!Matches(ticket))
        {
            return false;
        }
        // Capabilities and the check flag are kept even on failure, but Candidate and the result
        // fingerprint stay as they were.
        _checksPassed = checksPassed;
        _capabilities = capabilities;
        if (!checksPassed)
        {
            State = TemplateEditState.Invalid;
            CancelRequest();
            return false;
        }
        // Replacing Candidate breaks reference equality with Committed, so CanOutput stays false
        // until ConfirmCommitted runs again.
        Candidate = snapshot;
        _resultFingerprint = ticket.InputFingerprint;
        State = TemplateEditState.Valid;
        CancelRequest();
        return true;
    }

    /// <summary>Marks a ticket failed without promoting the candidate.</summary>
    public bool TryFail(TemplateBuildTicket ticket)
    {
        if (!Matches(ticket))
        {
            return false;
        }
        State = TemplateEditState.Invalid;
        CancelRequest();
        return true;
    }

    /// <summary>
    /// Returns the validated candidate for apply or output.
    /// </summary>
    public TSnapshot RequireCurrentResult(bool requireApplied)
    {
        // Output requires the applied, committed, unheld state; apply requires only a fresh valid
        // candidate.
        if (requireApplied ? !CanOutput : !CanUseCurrentResult)
        {
            throw new InvalidOperationException("当前输入与有效结果不一致，不能应用或输出。");
        }
        return Candidate!;
    }

    /// <summary>Records caller-owned formal commit.</summary>
    public void ConfirmCommitted(TSnapshot snapshot)
    {
        if (!ReferenceEquals(RequireCurrentResult(false), snapshot))
        {
            throw new InvalidOperationException("正式提交不是当前候选快照。");
        }
        // IsApplied is never reset here, so after it is set CanOutput depends only on the
        // candidate, commit and held-step checks.
        Committed = snapshot;
        IsApplied = true;
    }

    /// <summary>Invalidates the session when external project state changes.</summary>
    public void Invalidate()
    {
        EnsureAlive();
        CancelRequest();
        EndEdit();
        // Bumping the revision makes any ticket issued before the change fail Matches even if it
        // was not cancelled.
        Revision++;
        _inputFingerprint = null;
        State = TemplateEditState.Stale;
    }

    /// <summary>Releases session-owned cancellation resources.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        CancelRequest();
        _disposed = true;
    }

    /// <summary>
    /// A ticket is accepted only once, because accepting or failing it calls CancelRequest, which
    /// clears _request.
    /// </summary>
    private bool Matches(TemplateBuildTicket ticket) =>
        !_disposed &&
        State == TemplateEditState.Building &&
        _draftErrors.Count == 0 &&
        _request == ticket &&
        ticket.Revision == Revision &&
        ticket.InputFingerprint == _inputFingerprint;

    private void CancelRequest()
    {
        _request = null;
        // Cancel runs before Dispose so any build still holding the token sees cancellation.
        _cancellation?.Cancel();
        _cancellation?.Dispose();
        _cancellation = null;
    }

    private void EnsureAlive()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
