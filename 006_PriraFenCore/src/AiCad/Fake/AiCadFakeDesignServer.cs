/*
 * Simulates an AI CAD design service in memory, driven only by the injected clock: clients submit
 * commands that move each design through stages (analysing, needs info, confirm, building, review,
 * applied or saved, and the rejected, service, cancelled, incomplete and unknown outcomes), and
 * reads return immutable views. Every public method takes one lock, and most first call
 * AdvanceAll, which replays every phase deadline that has passed before the command runs or the
 * view is built. Analysis ends in Resolve, which turns the pending text or answer into a question,
 * a verdict or a plan; a build ends in Step, which appends a candidate. Receipts are stored per
 * command id so that resubmitting the same id changes nothing. Flags injects faults: ServiceDown
 * and LateResult are cleared when they fire, UploadFail when an upload is resumed, and
 * UnknownStuck is left set.
 */
using System.Globalization;

namespace PriraFen.Core.AiCad.Fake;

/// <summary>
/// AI CAD 当前能力的服务端 fake。
///
/// 职责边界：只负责方案/候选/处理中/失败/确认、
/// 打印机规则与 cap 变化的推进；不模拟实际制造成功率、不代替真实建模性能。
/// fake 请求计数以服务端内部计数为准。
/// </summary>
public sealed class AiCadFakeDesignServer
{
    /// <summary>
    /// Copied into every view and into every confirmation this server creates.
    /// </summary>
    private const string CapabilityVersion = "cap-2026.10.08-a";
    /// <summary>
    /// Only reported as the ceiling in the build-task view and used by the Incomplete scenario;
    /// Step does not stop a build when RequestsUsed reaches it.
    /// </summary>
    private const int RequestsMax = 4;

    /// <summary>
    /// Phases for a fresh request: Resolve runs 2200 + 2000 = 4200 ms after StartAnalysis.
    /// </summary>
    private static readonly (string Kind, string Label, int DurationMs)[] AnalyzePhases =
    [
        ("scope", "判断是否适合 AI CAD", 2200),
        ("capability", "核对当前能力", 2000),
    ];

    /// <summary>
    /// Phases for answers and revisions: Resolve runs 1500 + 1500 = 3000 ms after StartAnalysis.
    /// </summary>
    private static readonly (string Kind, string Label, int DurationMs)[] FollowPhases =
    [
        ("merge", "整理你的回答", 1500),
        ("capability", "核对当前能力", 1500),
    ];

    /// <summary>
    /// FakeTask.PhaseIndex indexes this table. A full build takes 1500 + 5000 + 2500 + 3500 = 12500
    /// ms, and entering "modeling" and "visual" each count one model request, so a completed build
    /// counts 2.
    /// </summary>
    private static readonly (string Kind, string Label, int DurationMs)[] BuildPhases =
    [
        ("accepted", "已受理", 1500),
        ("modeling", "构建模型", 5000),
        ("checking", "必要检查", 2500),
        ("visual", "检查图片", 3500),
    ];

    // ---------------------------------------------------------------- 内部状态

    private sealed class FakeDesign
    {
        /// <summary>
        /// Only Id is fixed; every other member is rewritten by commands, scenarios, Step and
        /// Resolve. UpdatedAt starts at the creation time and is the key List sorts on.
        /// </summary>
        public FakeDesign(string id, string title, string original, DateTimeOffset createdAt)
        {
            Id = id;
            Title = title;
            Original = original;
            UpdatedAt = createdAt;
        }

        public string Id { get; }
        public string Title { get; set; }
        public string Original { get; set; }
        public DateTimeOffset UpdatedAt { get; set; }
        public AiCadDesignKind Kind { get; set; }
        public string? SourceProjectId { get; set; }
        public string? SourceProjectName { get; set; }

        /// <summary>
        /// Counts user turns and is independent of Plan.Rev: Answer, Revise, Replace and Readapt
        /// bump it, and scenarios set it directly.
        /// </summary>
        public int Revision { get; set; } = 1;
        public AiCadStage Stage { get; set; }

        /// <summary>
        /// Phases, PhaseIndex and DueAt drive analysis only; build progress lives on Task. DueAt
        /// stays at MaxValue until StartAnalysis sets a real deadline.
        /// </summary>
        public (string Kind, string Label, int DurationMs)[] Phases { get; set; } = [];
        public int PhaseIndex { get; set; }
        public DateTimeOffset DueAt { get; set; } = DateTimeOffset.MaxValue;
        /// <summary>
        /// Pending is the input Resolve consumes when analysis ends; Resume keeps that input across
        /// a service outage so that RetryService can replay it.
        /// </summary>
        public FakePending? Pending { get; set; }
        public FakePending? Resume { get; set; }

        public List<AiCadMessage> Messages { get; } = [];
        public string? AiNote { get; set; }
        public AiCadQuestion? Question { get; set; }

        public AiCadPlan? Plan { get; set; }
        public AiCadModelSpec? Spec { get; set; }
        public AiCadConfirmation? Confirmed { get; set; }
        public FakeTask? Task { get; set; }
        public List<AiCadCandidate> Candidates { get; } = [];
        /// <summary>
        /// Holds a candidate Version (1-based, equal to the list count when the candidate was
        /// added), not a list index.
        /// </summary>
        public int? CurrentCandidate { get; set; }
        public AiCadAcceptedRef? Accepted { get; set; }
        public AiCadSavedRef? Saved { get; set; }
        public AiCadVerdict? Verdict { get; set; }
        /// <summary>
        /// LateDue schedules a result after a cancellation; Step moves it into Late once the clock
        /// passes it.
        /// </summary>
        public AiCadLateResult? Late { get; set; }
        public DateTimeOffset? LateDue { get; set; }

        /// <summary>
        /// UnknownChecks counts QueryUnknown calls answered while stuck; ToView exposes them only
        /// when the count is positive and a check time is set.
        /// </summary>
        public int UnknownChecks { get; set; }
        public DateTimeOffset? UnknownCheckedAt { get; set; }
        public DateTimeOffset? UploadStoppedAt { get; set; }
        public string? FailNote { get; set; }
        public bool AllowRerun { get; set; }
        public string? ProjectId { get; set; }
        public string? ProjectName { get; set; }

        /// <summary>
        /// Execute records every command id aimed at this design before its stage checks, so ids of
        /// rejected commands appear here too.
        /// </summary>
        public List<string> CommandIds { get; } = [];

        /// <summary>
        /// Null when no candidate carries the CurrentCandidate version, including when
        /// CurrentCandidate is null.
        /// </summary>
        public AiCadModelSpec? CurrentCandidateSpec =>
            Candidates.FirstOrDefault(c => c.Version == CurrentCandidate)?.Spec;

        /// <summary>
        /// Appends in call order and never sorts, so the transcript order is the order of the
        /// calls, whatever timestamps they pass.
        /// </summary>
        public void Say(AiCadMessageRole role, string text, DateTimeOffset at,
            AiCadCommandType? kind = null, string? commandId = null)
        {
            Messages.Add(new AiCadMessage(role, text, at, commandId, kind));
        }

        /// <summary>
        /// Only Analyzing (labels of the current analysis phases) and Building with a task (build
        /// labels) get phase info; every other stage gets null. The task view pairs the task's
        /// RequestsUsed with RequestsMax.
        /// </summary>
        public AiCadDesignView ToView(string capabilityVersion)
        {
            AiCadPhaseInfo? phase = null;
            if (Stage == AiCadStage.Analyzing)
            {
                phase = new AiCadPhaseInfo(Phases.Select(p => p.Label).ToArray(), PhaseIndex);
            }
            if (Stage == AiCadStage.Building && Task is not null)
            {
                phase = new AiCadPhaseInfo(BuildPhases.Select(p => p.Label).ToArray(), Task.PhaseIndex);
            }

            return new AiCadDesignView(
                Id, Title, Kind, SourceProjectId, SourceProjectName, Revision, Stage, phase,
                UpdatedAt, Original, Messages.ToArray(), AiNote, Question, Plan, Confirmed,
                Task is null
                    ? null
                    : new AiCadBuildTask(
                        Task.Id, Task.RequestsUsed, RequestsMax, Task.StartedAt,
                        Task.CancelledAt, Task.PhaseIndex),
                Candidates.ToArray(), CurrentCandidate, Accepted, Saved, Verdict, Late,
                UnknownChecks > 0 && UnknownCheckedAt is { } checkedAt
                    ? new AiCadUnknownCheck(UnknownChecks, checkedAt)
                    : null,
                UploadStoppedAt, FailNote, AllowedActions(), ProjectId, ProjectName,
                capabilityVersion, CommandIds.ToArray());
        }

        /// <summary>
        /// Tells the client which commands to offer. Execute applies its own checks and does not
        /// read this list; Rerun is offered only while AllowRerun is set, and Analyzing and Ended
        /// fall through to an empty list.
        /// </summary>
        private AiCadCommandType[] AllowedActions()
        {
            return Stage switch
            {
                AiCadStage.NeedsInfo => [AiCadCommandType.Answer, AiCadCommandType.Revise, AiCadCommandType.Replace],
                AiCadStage.Confirm => [AiCadCommandType.Confirm, AiCadCommandType.Revise, AiCadCommandType.Replace],
                AiCadStage.AwaitingSource => [AiCadCommandType.ResumeUpload],
                AiCadStage.Building => [AiCadCommandType.Cancel],
                AiCadStage.Review => [AiCadCommandType.Accept, AiCadCommandType.Revise, AiCadCommandType.RejectCandidate, AiCadCommandType.Readapt],
                AiCadStage.Applied => [AiCadCommandType.SavedReceipt],
                AiCadStage.Saved => [AiCadCommandType.Revise],
                AiCadStage.Rejected or AiCadStage.Unsupported => [AiCadCommandType.Replace],
                AiCadStage.Service => [AiCadCommandType.RetryService],
                AiCadStage.Incomplete or AiCadStage.Cancelled
                    => AllowRerun ? [AiCadCommandType.Revise, AiCadCommandType.Rerun] : [AiCadCommandType.Revise],
                AiCadStage.Unknown => [AiCadCommandType.QueryUnknown],
                _ => [],
            };
        }
    }

    /// <summary>
    /// One build attempt. StartBuild replaces it with a new task, so RequestsUsed counts only the
    /// current attempt.
    /// </summary>
    private sealed class FakeTask
    {
        public FakeTask(string id, DateTimeOffset startedAt)
        {
            Id = id;
            StartedAt = startedAt;
        }

        public string Id { get; }
        public DateTimeOffset StartedAt { get; }
        /// <summary>本轮构建已计入的模型请求数。</summary>
        public int RequestsUsed { get; set; }
        public int PhaseIndex { get; set; }
        /// <summary>
        /// End of the current build phase; MaxValue means Step never advances it.
        /// </summary>
        public DateTimeOffset DueAt { get; set; } = DateTimeOffset.MaxValue;
        public DateTimeOffset? CancelledAt { get; set; }
    }

    /// <summary>
    /// Selects the branch of Resolve: Initial classifies text from scratch, Answer dispatches on
    /// the question id, Change edits the current spec.
    /// </summary>
    private enum PendingKind
    {
        Initial,
        Answer,
        Change,
    }

    /// <summary>
    /// From records the stage in which a change was requested, so that an appearance-only change
    /// can return the design to that stage.
    /// </summary>
    private sealed record FakePending(PendingKind Kind, string Text, string? QuestionId = null,
        AiCadStage? From = null);

    /// <summary>
    /// No timer or thread runs here; progress happens only when a public method calls AdvanceAll
    /// and reads this clock.
    /// </summary>
    private readonly TimeProvider time;
    private readonly object gate = new();
    private readonly Dictionary<string, FakeDesign> designs = new(StringComparer.Ordinal);
    /// <summary>
    /// First result per command id, including rejected receipts, so that a retried id gets the same
    /// answer.
    /// </summary>
    private readonly Dictionary<string, (AiCadCommand Command, AiCadCommandReceipt Receipt)> commands = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids take pre-incremented values: Seed creates D-1031 to D-1033 and tasks T-301 and T-302.
    /// </summary>
    private int designSeq = 1030;
    private int taskSeq = 300;

    /// <summary>
    /// Printer is assigned before Seed because Seed builds plans and candidates from it.
    /// </summary>
    public AiCadFakeDesignServer(TimeProvider time, AiCadPrinterRule printer)
    {
        this.time = time;
        Printer = printer;
        Seed();
    }

    /// <summary>测试驱动（§2.5）：异常注入总线。</summary>
    public AiCadServerFlags Flags { get; } = new();

    /// <summary>当前打印机规则（允许中途换机）。</summary>
    public AiCadPrinterRule Printer { get; set; }

    /// <summary>读接口（Read 与 List）调用次数——不含模型请求。</summary>
    public int QueryCount { get; private set; }

    /// <summary>fake 内部计数的模型/图片请求数（§2.15）。</summary>
    public int ModelRequestCount { get; private set; }

    private DateTimeOffset Now => time.GetUtcNow();

    // ---------------------------------------------------------- 命令与读取

    /// <summary>按 commandId 去重：同一 id 返回相同结果且不重复计算步数（§2.4）。</summary>
    public AiCadCommandReceipt Submit(AiCadCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        lock (gate)
        {
            // A repeated id returns the stored receipt without advancing time or executing again.
            // If type, design or payload (compared with Equals) differ, the conflict receipt is
            // returned but not stored.
            if (commands.TryGetValue(command.CommandId, out var existing))
            {
                return existing.Command.Type == command.Type
                    && existing.Command.DesignId == command.DesignId
                    && Equals(existing.Command.Payload, command.Payload)
                    ? existing.Receipt
                    : new AiCadCommandReceipt(
                        command.CommandId, false, command.DesignId, "duplicate-id-different-content");
            }

            // Advancing first means the command sees the stage elapsed time has reached; an Answer
            // sent after an analysis deadline finds NeedsInfo rather than Analyzing and is not
            // rejected for its stage.
            AdvanceAll();
            var receipt = Execute(command);
            // Stored even when Execute rejected the command.
            commands[command.CommandId] = (command, receipt);
            return receipt;
        }
    }

    /// <summary>query(commandId) —— 读状态，不增加模型请求数（§2.5）。</summary>
    public AiCadCommandReceipt? QueryCommand(string commandId)
    {
        // Neither advances time nor increments QueryCount.
        lock (gate)
        {
            return commands.TryGetValue(commandId, out var entry) ? entry.Receipt : null;
        }
    }

    /// <summary>read —— 调用方只看到 AiCadDesignView，不暴露内存内部字段。</summary>
    public AiCadDesignView? Read(string designId)
    {
        lock (gate)
        {
            // Counted even when the id is unknown.
            QueryCount++;
            AdvanceAll();
            return designs.TryGetValue(designId, out var design)
                ? design.ToView(CapabilityVersion)
                : null;
        }
    }

    /// <summary>
    /// list——最近更新在前；不返回内部活动版本号（需求单 §2.10）。
    /// </summary>
    public IReadOnlyList<AiCadDesignSummary> List()
    {
        lock (gate)
        {
            QueryCount++;
            AdvanceAll();
            // Newest UpdatedAt first. The summary spec is the latest candidate's spec, otherwise
            // the plan's spec, except that Rejected and Unsupported designs show none; the project
            // id falls back to the source project.
            return designs.Values
                .OrderByDescending(d => d.UpdatedAt)
                .Select(d => new AiCadDesignSummary(
                    d.Id,
                    d.Title,
                    d.Stage,
                    d.UpdatedAt,
                    null,
                    d.ProjectId ?? d.SourceProjectId,
                    d.Candidates.LastOrDefault()?.Spec
                        ?? (d.Stage is AiCadStage.Rejected or AiCadStage.Unsupported ? null : d.Plan?.Spec)))
                .ToArray();
        }
    }

    /// <summary>
    /// end —— 按 <see cref="AiCadStageRules"/> 判断当前阶段是否允许结束（需求单 §3）。
    /// </summary>
    public bool End(string designId)
    {
        lock (gate)
        {
            AdvanceAll();
            // False for an unknown id or for a stage AiCadStageRules refuses; the rule is asked
            // with true as its second argument.
            if (!designs.TryGetValue(designId, out var design)
                || !AiCadStageRules.CanOfferEndDesign(design.Stage, true))
            {
                return false;
            }

            // Ended maps to no allowed actions, and Step does not advance it.
            design.Stage = AiCadStage.Ended;
            design.UpdatedAt = Now;
            return true;
        }
    }

    // ---------------------------------------------------------- 场景入口（非客户端构造）

    /// <summary>预置某个状态快照作为测试起点（§2.8）。异常起始态经 <see cref="Flags"/> 注入。</summary>
    public string CreateScenario(AiCadScenario scenario)
    {
        // Builds the design synchronously with local helpers: Confirm sets the spec and a new
        // plan, Marked adds a confirmation and a finished task, Reviewed adds a candidate. The
        // helpers capture the variable d, so they act on whichever design a case has assigned to
        // it.
        lock (gate)
        {
            var now = Now;
            // Created for every scenario; cases that need other text replace it, and the replaced
            // design is never stored although designSeq has already advanced.
            var d = NewDesign("放手机的固定支架，底部能走充电线", now.AddMinutes(-6));
            // The second argument is the stand height (84 mm, raised to 89 below); the first
            // matches Resolve's thickness + 1, so a 12 mm answer gives 13.
            var stand = AiCadFakeCatalog.Stand(13, 84);
            switch (scenario)
            {
                case AiCadScenario.Analyzing:
                    // Unlike the other cases this counts one model request and leaves the design
                    // to be advanced by the clock.
                    StartAnalysis(d, AnalyzePhases, new FakePending(PendingKind.Initial, d.Original), now, true);
                    break;
                case AiCadScenario.NeedsInfo:
                    d.Stage = AiCadStage.NeedsInfo;
                    d.Question = StandQuestion();
                    d.Say(AiCadMessageRole.Ai, "还需要确认一个尺寸。", now.AddMinutes(-5));
                    break;
                case AiCadScenario.RouteQuestion:
                    d = NewDesign("做一套国际象棋", now.AddMinutes(-4));
                    d.Stage = AiCadStage.NeedsInfo;
                    d.Question = new AiCadQuestion(
                        "route",
                        "这套棋子是哪一种？",
                        "外形精细的棋子属于外观造型；规则几何的简化棋子可以继续核对能力。",
                        ["外形精细的摆件", "规则几何的简化棋子"]);
                    d.Say(AiCadMessageRole.Ai, "先确认一下棋子的类型。", now.AddMinutes(-3));
                    break;
                case AiCadScenario.Confirm:
                    d.Say(AiCadMessageRole.User, "约 12 mm", now.AddMinutes(-5), AiCadCommandType.Answer);
                    d.Revision = 2;
                    // Plan is still null here, so this plan gets revision 1.
                    Confirm(stand, null);
                    d.Say(AiCadMessageRole.Ai, "按带壳 12 mm 整理好了方案，请确认。", now.AddMinutes(-4));
                    break;
                case AiCadScenario.ConfirmRevised:
                    Confirm(stand, null);
                    Marked();
                    // Leaves candidate v1 under plan r1; the following Confirm produces plan r2
                    // and returns the stage to Confirm.
                    Reviewed(stand, null);
                    d.Say(AiCadMessageRole.User, "整体加高 5 毫米", now.AddMinutes(-1), AiCadCommandType.Revise);
                    d.Revision = 3;
                    Confirm(stand with { Height = 89 },
                        [new AiCadChange("整体高度", "84 mm", "89 mm", "按当前值 +5")]);
                    d.AiNote = "已按当前尺寸整理修改方案，请确认。";
                    break;
                case AiCadScenario.AwaitingSource:
                    d = NewDesign("整体加高 5 毫米", now.AddMinutes(-8));
                    d.Kind = AiCadDesignKind.ModifyProject;
                    d.SourceProjectName = "三格收纳盒.selritia";
                    d.SourceProjectId = "P-1021";
                    d.Title = "修改：三格收纳盒";
                    Confirm(AiCadFakeCatalog.Box(84, 60, 50, 3),
                        [new AiCadChange("整体高度", "45 mm", "50 mm", "按当前值 +5")]);
                    // Built by hand because this case goes straight to AwaitingSource without
                    // Marked.
                    d.Confirmed = new AiCadConfirmation(d.Plan!.Rev, now.AddMinutes(-2), "C-5130", CapabilityVersion, "Tina2S-90");
                    d.Stage = AiCadStage.AwaitingSource;
                    d.UploadStoppedAt = now.AddMinutes(-2);
                    break;
                case AiCadScenario.Building:
                    Confirm(stand, null);
                    d.Confirmed = new AiCadConfirmation(1, now.AddMinutes(-1), "C-5101", CapabilityVersion, "Tina2S-90");
                    // Starts in the modeling phase with its deadline 6 s ahead and one request
                    // recorded on the task; ModelRequestCount is not incremented.
                    d.Task = new FakeTask("T-" + (++taskSeq), now.AddMinutes(-1))
                    {
                        PhaseIndex = 1,
                        DueAt = now.AddSeconds(6),
                        RequestsUsed = 1,
                    };
                    d.Stage = AiCadStage.Building;
                    break;
                case AiCadScenario.ReviewV1:
                    Confirm(stand, null);
                    Marked();
                    Reviewed(stand, null);
                    break;
                case AiCadScenario.ReviewV2:
                case AiCadScenario.Applied:
                case AiCadScenario.SavedEdited:
                    // These three cases share a history of plan r1 giving candidate v1, then a
                    // height change giving plan r2 and candidate v2.
                    Confirm(stand, null);
                    Marked();
                    Reviewed(stand, null);
                    d.Say(AiCadMessageRole.User, "整体加高 5 毫米", now.AddMinutes(-2), AiCadCommandType.Revise);
                    d.Revision = 3;
                    var h2 = stand with { Height = 89 };
                    Confirm(h2, [new AiCadChange("整体高度", "84 mm", "89 mm", "按当前值 +5")]);
                    Marked();
                    Reviewed(h2, [new AiCadChange("整体高度", "84 mm", "89 mm", "按当前值 +5")]);
                    if (scenario == AiCadScenario.Applied)
                    {
                        d.Accepted = new AiCadAcceptedRef(2, now.AddSeconds(-30), "C-5140");
                        d.Stage = AiCadStage.Applied;
                        d.ProjectId = "P-1040";
                        d.ProjectName = "固定角度手机支架.selritia";
                    }
                    else if (scenario == AiCadScenario.SavedEdited)
                    {
                        // 保存回执在 v2 之后又手动改了高度（需求单 §4.10）：
                        // 查询层必须把修改标记保留，不得冲掉或回退成 v2。
                        var saved = h2 with { Height = 92 };
                        // Saved from v2 with a spec whose height differs from v2; the diff against
                        // v2 is kept as manual edits.
                        d.Accepted = new AiCadAcceptedRef(2, now.AddMinutes(-1), "C-5140");
                        d.Stage = AiCadStage.Saved;
                        d.ProjectId = "P-1041";
                        d.ProjectName = "固定角度手机支架 副本.selritia";
                        d.Saved = new AiCadSavedRef(
                            d.ProjectName,
                            d.ProjectId,
                            now.AddSeconds(-20),
                            2,
                            AiCadFakeCatalog.CandidateMeta(saved, Printer).KeyValues,
                            AiCadFakeCatalog.Diff(h2, saved)
                                .Select(c => c with { Note = "保存前手动修改" })
                                .ToArray(),
                            saved);
                    }

                    break;
                // Verdict cases are written directly without running analysis or Resolve.
                case AiCadScenario.RejectedAppearance:
                    d = NewDesign("做一个卡通仓鼠摆件，高60毫米", now.AddMinutes(-2));
                    d.Title = "卡通仓鼠摆件";
                    d.Stage = AiCadStage.Rejected;
                    d.Verdict = new AiCadVerdict(AiCadVerdictType.Appearance, null, [], [], null);
                    break;
                case AiCadScenario.RejectedMixed:
                    d = NewDesign("做一个熊猫外形的笔筒，内部分三格", now.AddMinutes(-2));
                    d.Title = "熊猫外形的笔筒";
                    d.Stage = AiCadStage.Rejected;
                    d.Verdict = new AiCadVerdict(
                        AiCadVerdictType.Mixed, null, [], [], "做一个方形笔筒，内部分三格，高 80 毫米");
                    break;
                case AiCadScenario.Unsupported:
                    d = NewDesign("做一个可折叠的手机支架，用卡扣锁定角度", now.AddMinutes(-2));
                    d.Title = "可折叠的手机支架";
                    d.Stage = AiCadStage.Unsupported;
                    d.Verdict = new AiCadVerdict(
                        AiCadVerdictType.Unsupported,
                        null,
                        ["可调角度的活动铰链", "卡扣锁定配合"],
                        ["底座", "靠背", "走线开口"],
                        "做一个固定角度的手机支架，底部能走充电线");
                    break;
                case AiCadScenario.Service:
                    d.Stage = AiCadStage.Service;
                    d.Verdict = new AiCadVerdict(AiCadVerdictType.Service, null, [], [], null);
                    // Resume holds the original text so that RetryService replays it as an initial
                    // request.
                    d.Resume = new FakePending(PendingKind.Initial, d.Original);
                    break;
                case AiCadScenario.Incomplete:
                    Confirm(stand, null);
                    Marked();
                    // Marked created the task, so it exists here; it is marked as having used the
                    // full request count.
                    d.Task!.RequestsUsed = RequestsMax;
                    d.Stage = AiCadStage.Incomplete;
                    d.FailNote = "两次构建都没有通过必要检查：靠背与底座的连接处不连通，不能一体打印。";
                    break;
                case AiCadScenario.Cancelled:
                case AiCadScenario.CancelledLate:
                    Confirm(stand, null);
                    Marked();
                    // CancelledLate writes Late directly instead of scheduling LateDue.
                    d.Task!.CancelledAt = now.AddMinutes(-2);
                    d.Stage = AiCadStage.Cancelled;
                    d.AllowRerun = true;
                    d.Say(AiCadMessageRole.System, "你取消了本次制作", now.AddMinutes(-2));
                    if (scenario == AiCadScenario.CancelledLate)
                    {
                        d.Late = new AiCadLateResult(
                            now.AddMinutes(-1), null, stand, null);
                    }

                    break;
                case AiCadScenario.Unknown:
                case AiCadScenario.UnknownStuck:
                    Confirm(stand, null);
                    Marked();
                    d.Stage = AiCadStage.Unknown;
                    if (scenario == AiCadScenario.UnknownStuck)
                    {
                        d.UnknownChecks = 1;
                        d.UnknownCheckedAt = now.AddSeconds(-40);
                        // The flag is global, so QueryUnknown stays stuck for every design until a
                        // test clears it.
                        Flags.UnknownStuck = true;
                    }

                    break;
            }

            // Set last, so the scenario design is the newest and List puts it first.
            d.UpdatedAt = now;
            designs[d.Id] = d;
            return d.Id;

            void Confirm(AiCadModelSpec spec, IReadOnlyList<AiCadChange>? changes = null)
            {
                d.Spec = spec;
                // Revision continues from the previous plan: the first call gives 1 and the second
                // 2.
                d.Plan = AiCadFakeCatalog.PlanFor(spec, (d.Plan?.Rev ?? 0) + 1, changes, Printer);
                d.Stage = AiCadStage.Confirm;
                d.Question = null;
            }

            void Marked()
            {
                // The command id is built from the plan revision, e.g. revision 1 gives C-5101.
                d.Confirmed = new AiCadConfirmation(d.Plan!.Rev, now.AddMinutes(-3), "C-" + (5100 + d.Plan.Rev),
                    CapabilityVersion, Printer.Name + "-" + Printer.AiMaxMillimeters.GetValueOrDefault());
                // A task left at the last phase with 2 requests, matching a completed build;
                // because the stage is not Building, Step ignores it.
                d.Task = new FakeTask("T-" + ++taskSeq, now.AddMinutes(-3))
                {
                    RequestsUsed = 2,
                    PhaseIndex = 3,
                };
            }

            void Reviewed(AiCadModelSpec spec, IReadOnlyList<AiCadChange>? changes = null)
            {
                // Versions follow the list count, so successive calls give v1, v2.
                d.Candidates.Add(MakeCandidate(d.Candidates.Count + 1, d.Plan!.Rev, spec, changes, now.AddMinutes(-1)));
                d.CurrentCandidate = d.Candidates.Count;
                d.Stage = AiCadStage.Review;
            }
        }
    }

    // ---------------------------------------------------------------- 命令实现

    private AiCadCommandReceipt Execute(AiCadCommand command)
    {
        // d is assigned only after the Create branch or the design lookup; Reject and SayUser are
        // called only after that point.
        FakeDesign d;
        var now = Now;
        AiCadCommandReceipt Reject(string reason) =>
            new(command.CommandId, false, d.Id, reason);
        void SayUser(string text)
        {
            d.Say(AiCadMessageRole.User, text, now, command.Type, command.CommandId);
        }

        AiCadCommandPayload payload = command.Payload;
        // Create needs no design id and always succeeds.
        if (command.Type == AiCadCommandType.Create)
        {
            var created = NewDesign(payload.Text ?? string.Empty, now);
            // NewDesign already recorded the user text; the copy gives that message this command's
            // id.
            created.Messages[^1] = created.Messages[^1] with { CommandId = command.CommandId };
            // With a project id the design edits an existing project: the supplied spec becomes
            // the base, and the title is the project name without its file extension.
            if (payload.ProjectId is not null)
            {
                created.Kind = AiCadDesignKind.ModifyProject;
                created.SourceProjectId = payload.ProjectId;
                created.SourceProjectName = payload.ProjectName;
                created.Spec = payload.Spec;
                created.Title = "修改：" + (payload.ProjectName ?? string.Empty)
                    .Replace(".selritia", string.Empty, StringComparison.Ordinal);
            }

            created.CommandIds.Add(command.CommandId);
            designs[created.Id] = created;
            // A project edit starts as a Change from Confirm, so Resolve parses the text against
            // the supplied spec, and appearance text is rejected outright because no plan exists
            // yet.
            StartAnalysis(created, AnalyzePhases, payload.ProjectId is null
                    ? new FakePending(PendingKind.Initial, payload.Text ?? string.Empty)
                    : new FakePending(PendingKind.Change, payload.Text ?? string.Empty, null, AiCadStage.Confirm),
                now, true);
            return new AiCadCommandReceipt(command.CommandId, true, created.Id);
        }

        if (command.DesignId is null || !designs.TryGetValue(command.DesignId, out d))
        {
            return new AiCadCommandReceipt(command.CommandId, false, command.DesignId, "design-not-found");
        }

        d.CommandIds.Add(command.CommandId);
        switch (command.Type)
        {
            case AiCadCommandType.Answer:
            {
                // The label is shown in the chat while the value goes to Resolve; the id of the
                // question still open wins over the one in the payload.
                if (d.Stage != AiCadStage.NeedsInfo)
                {
                    return Reject("stage");
                }

                SayUser(payload.Label ?? payload.Value ?? string.Empty);
                d.Revision++;
                var questionId = d.Question?.QuestionId ?? payload.QuestionId ?? string.Empty;
                d.Question = null;
                StartAnalysis(
                    d,
                    FollowPhases,
                    new FakePending(PendingKind.Answer, payload.Value ?? string.Empty, questionId),
                    now);
                break;
            }

            case AiCadCommandType.Revise:
                // No stage check: a revision can start from any stage, and From records the stage
                // it came from.
                SayUser(payload.Text ?? string.Empty);
                d.Revision++;
                StartAnalysis(
                    d,
                    FollowPhases,
                    new FakePending(PendingKind.Change, payload.Text ?? string.Empty, null, d.Stage),
                    now);
                break;
            case AiCadCommandType.Replace:
                SayUser(payload.Text ?? string.Empty);
                d.Revision++;
                // The verdict, text and title are reset and a full analysis is run, as for a new
                // request.
                d.Verdict = null;
                d.Original = payload.Text ?? string.Empty;
                d.Title = AiCadFakeCatalog.TitleOf(d.Original, AiCadFakeCatalog.Classify(d.Original));
                StartAnalysis(
                    d,
                    AnalyzePhases,
                    new FakePending(PendingKind.Initial, d.Original),
                    now);
                break;
            case AiCadCommandType.Confirm:
            {
                // A confirmation for an older or newer plan revision, or sent outside Confirm, is
                // rejected, so a client cannot confirm a plan it has not seen.
                if (d.Plan is null || d.Plan.Rev != payload.PlanRev || d.Stage != AiCadStage.Confirm)
                {
                    return Reject("plan-revision-mismatch");
                }

                d.Confirmed = new AiCadConfirmation(
                    d.Plan.Rev, now, command.CommandId, CapabilityVersion,
                    Printer.Name + "-" + Printer.AiMaxMillimeters.GetValueOrDefault());
                d.Say(AiCadMessageRole.System, $"你确认了方案 r{d.Plan.Rev}，开始制作", now);
                // A failed upload applies only to project edits; the flag stays set until
                // ResumeUpload clears it.
                if (d.Kind == AiCadDesignKind.ModifyProject && Flags.UploadFail)
                {
                    d.Stage = AiCadStage.AwaitingSource;
                    d.UploadStoppedAt = now;
                }
                else
                {
                    StartBuild(d, now);
                }

                break;
            }

            case AiCadCommandType.ResumeUpload:
            {
                if (d.Stage != AiCadStage.AwaitingSource)
                {
                    return Reject("stage");
                }

                // Clears the flag for all designs before building.
                Flags.UploadFail = false;
                StartBuild(d, now);
                break;
            }

            case AiCadCommandType.Cancel:
            {
                if (d.Stage != AiCadStage.Building || d.Task is null)
                {
                    return Reject("stage");
                }

                // The task is kept with its cancel time. A pending LateResult flag is consumed
                // here, and a late result becomes due 3 s later; Step records it only while the
                // design is still Cancelled.
                d.Task.CancelledAt = now;
                d.Stage = AiCadStage.Cancelled;
                d.AllowRerun = true;
                if (Flags.LateResult)
                {
                    Flags.LateResult = false;
                    d.LateDue = now.AddSeconds(3);
                }

                d.Say(AiCadMessageRole.System, "你取消了本次制作", now);
                break;
            }

            case AiCadCommandType.Accept:
            {
                // Only the current candidate can be accepted. The stage stays Review; the receipts
                // that follow check Accepted, not the stage.
                if (d.Stage != AiCadStage.Review || d.CurrentCandidate != payload.CandidateVersion)
                {
                    return Reject("candidate-mismatch");
                }

                d.Accepted = new AiCadAcceptedRef(
                    payload.CandidateVersion!.Value, now, command.CommandId);
                break;
            }

            case AiCadCommandType.AppliedReceipt:
            {
                if (d.Accepted is null)
                {
                    return Reject("not-accepted");
                }

                d.Stage = AiCadStage.Applied;
                d.ProjectId = payload.ProjectId;
                d.ProjectName = payload.ProjectName;
                break;
            }

            case AiCadCommandType.SavedReceipt:
            {
                if (d.Accepted is null)
                {
                    return Reject("not-accepted");
                }

                // A spec in the payload overrides the accepted candidate's; with neither, the
                // saved key values are empty.
                var spec = payload.Spec ?? d.CurrentCandidateSpec;
                d.Stage = AiCadStage.Saved;
                d.ProjectId = payload.ProjectId;
                d.ProjectName = payload.FileName;
                d.Saved = new AiCadSavedRef(
                    payload.FileName ?? string.Empty,
                    payload.ProjectId ?? string.Empty,
                    now,
                    d.Accepted.Version,
                    spec is null ? [] : AiCadFakeCatalog.CandidateMeta(spec, Printer).KeyValues,
                    payload.ManualEdits ?? [],
                    spec);
                break;
            }

            case AiCadCommandType.RejectCandidate:
            {
                if (d.Stage != AiCadStage.Review)
                {
                    return Reject("stage");
                }

                // With no version given and no current candidate the target is 0, which matches no
                // candidate because versions start at 1.
                var target = payload.CandidateVersion ?? d.CurrentCandidate ?? 0;
                for (var i = 0; i < d.Candidates.Count; i++)
                {
                    if (d.Candidates[i].Version == target)
                    {
                        d.Candidates[i] = d.Candidates[i] with { Rejected = true };
                    }
                }

                // The plan is left unchanged, so its revision can be confirmed again.
                d.Stage = AiCadStage.Confirm;
                d.AiNote = $"你没有采用 v{target}。可以补充或修改要求后再确认制作。";
                break;
            }

            case AiCadCommandType.Rerun:
            {
                if (d.Stage != AiCadStage.Cancelled || !d.AllowRerun || d.Plan is null)
                {
                    return Reject("rerun-not-allowed");
                }

                // Rerun keeps the existing plan revision and starts a new task; clearing
                // AllowRerun takes Rerun out of the allowed actions.
                d.Confirmed = new AiCadConfirmation(d.Plan.Rev, now, command.CommandId, CapabilityVersion,
                    Printer.Name + "-" + Printer.AiMaxMillimeters.GetValueOrDefault());
                d.AllowRerun = false;
                d.Late = null;
                d.Say(AiCadMessageRole.System, "你确认按原方案重新制作（新的一次）", now);
                StartBuild(d, now);
                break;
            }

            case AiCadCommandType.Readapt:
            {
                if (d.Plan is null || d.Spec is null)
                {
                    return Reject("stage");
                }

                // The new plan is built with the current printer rule and then relabelled with the
                // payload's printer name, or with the current one.
                var oldRule = d.Plan.Printer;
                var rule = payload.Printer ?? Printer.Name;
                d.Revision++;
                d.Plan = AiCadFakeCatalog.PlanFor(
                        d.Spec,
                        d.Plan.Rev + 1,
                        [new AiCadChange("打印机", oldRule, rule, "原适配结论不沿用")],
                        Printer)
                    with
                {
                    PrintNote = $"一体打印 · 按 {rule} 已批准的 AI 范围规则重新检查",
                    Printer = rule,
                };
                d.Stage = AiCadStage.Confirm;
                d.AiNote = "已按当前打印机更新方案。确认后会重新制作并检查，不会自动缩放原候选。";
                break;
            }

            case AiCadCommandType.RetryService:
            {
                if (d.Stage != AiCadStage.Service)
                {
                    return Reject("stage");
                }

                d.Say(AiCadMessageRole.System, "你请求重新检查服务", now);
                // A single 1800 ms phase that does not count a model request; the saved input is
                // replayed, or the original text if none was saved.
                StartAnalysis(
                    d,
                    [("capability", "核对当前能力", 1800)],
                    d.Resume ?? new FakePending(PendingKind.Initial, d.Original),
                    now,
                    false);
                d.Resume = null;
                break;
            }

            case AiCadCommandType.QueryUnknown:
            {
                if (d.Stage != AiCadStage.Unknown || d.Task is null)
                {
                    return Reject("stage");
                }

                // Stuck queries only count attempts. Otherwise the build resumes at phase 2
                // (checking) with a 2500 ms deadline, and Step goes on to visual (one more
                // request) and then a candidate.
                if (Flags.UnknownStuck)
                {
                    d.UnknownChecks++;
                    d.UnknownCheckedAt = now;
                }
                else
                {
                    d.Stage = AiCadStage.Building;
                    d.Task.PhaseIndex = 2;
                    d.Task.DueAt = now.AddMilliseconds(BuildPhases[2].DurationMs);
                }

                break;
            }
        }

        // Only successful commands update UpdatedAt; rejections return earlier.
        d.UpdatedAt = now;
        return new AiCadCommandReceipt(command.CommandId, true, d.Id);
    }

    // ---------------------------------------------------------------- 推进

    private void StartAnalysis(FakeDesign d, (string Kind, string Label, int DurationMs)[] phases,
        FakePending pending, DateTimeOffset now, bool countRequest = true)
    {
        // Overwrites any earlier pending input. For example, Create at time t moves to phase 2 at
        // t+2.2 s and resolves at t+4.2 s.
        d.Stage = AiCadStage.Analyzing;
        d.Phases = phases;
        d.PhaseIndex = 0;
        d.DueAt = now.AddMilliseconds(phases[0].DurationMs);
        d.Pending = pending;
        d.UpdatedAt = now;
        if (countRequest)
        {
            ModelRequestCount++;
        }
    }

    /// <summary>
    /// A new task starts at phase 0 with no requests counted. Modeling starts at +1.5 s (request
    /// 1), visual at +9 s (request 2), and the candidate appears at +12.5 s.
    /// </summary>
    private void StartBuild(FakeDesign d, DateTimeOffset now)
    {
        d.Task = new FakeTask("T-" + ++taskSeq, now)
        {
            DueAt = now.AddMilliseconds(BuildPhases[0].DurationMs),
        };
        d.Stage = AiCadStage.Building;
        d.UpdatedAt = now;
    }

    private void AdvanceAll()
    {
        var now = Now;
        // Each Step consumes one deadline and stamps its changes with that deadline rather than
        // with now, so the recorded history is the same however late the design is polled.
        foreach (var design in designs.Values)
        {
            // 每个设计可推进多步（分析起止 + 制作阶段），直到追上当前时间，最多 16 步。
            for (var guard = 0; guard < 16 && Step(design, now); guard++)
            {
            }
        }
    }

    private bool Step(FakeDesign d, DateTimeOffset now)
    {
        // Advances one analysis phase, or resolves the analysis after the last one, at the time it
        // was due.
        if (d.Stage == AiCadStage.Analyzing && d.DueAt <= now)
        {
            var at = d.DueAt;
            if (d.PhaseIndex < d.Phases.Length - 1)
            {
                d.PhaseIndex++;
                d.DueAt = at.AddMilliseconds(d.Phases[d.PhaseIndex].DurationMs);
                d.UpdatedAt = at;
            }
            else
            {
                Resolve(d, at);
            }

            return true;
        }

        if (d.Stage == AiCadStage.Building && d.Task is not null && d.Task.DueAt <= now)
        {
            var at = d.Task.DueAt;
            // Moves to the next build phase; the new phase's deadline counts from the end of the
            // previous one.
            if (d.Task.PhaseIndex < BuildPhases.Length - 1)
            {
                d.Task.PhaseIndex++;
                d.Task.DueAt = at.AddMilliseconds(BuildPhases[d.Task.PhaseIndex].DurationMs);
                var kind = BuildPhases[d.Task.PhaseIndex].Kind;
                if (kind is "modeling" or "visual")
                {
                    // 必要检查不是模型请求；构建模型与检查图片阶段各计一次模型请求
                    // （需求单 §2.15）。
                    d.Task.RequestsUsed++;
                    ModelRequestCount++;
                }

                d.UpdatedAt = at;
                return true;
            }

            // The build ends with a candidate built from the current plan; Review clears any
            // earlier note.
            var spec = d.Plan?.Spec ?? AiCadFakeCatalog.Stand(13, 84);
            d.Candidates.Add(MakeCandidate(d.Candidates.Count + 1, d.Plan?.Rev ?? 1, spec, d.Plan?.Changes, at));
            d.CurrentCandidate = d.Candidates.Count;
            d.Stage = AiCadStage.Review;
            d.AiNote = null;
            d.UpdatedAt = at;
            return true;
        }

        // Records a late result that falls due after a cancellation; the design stays Cancelled.
        if (d.Stage == AiCadStage.Cancelled && d.LateDue is { } due && due <= now)
        {
            d.Late = new AiCadLateResult(due, null, d.Plan?.Spec, null);
            d.LateDue = null;
            d.UpdatedAt = due;
            return true;
        }

        // Returning false ends the loop in AdvanceAll for this design.
        return false;
    }

    private void Resolve(FakeDesign d, DateTimeOffset now)
    {
        // With no pending input the original text is classified again as an initial request.
        var pending = d.Pending ?? new FakePending(PendingKind.Initial, d.Original);
        d.Pending = null;
        d.UpdatedAt = now;
        d.AiNote = null;
        // The first design to resolve consumes the outage; its input is kept in Resume for
        // RetryService.
        if (Flags.ServiceDown)
        {
            Flags.ServiceDown = false;
            d.Stage = AiCadStage.Service;
            d.Verdict = new AiCadVerdict(AiCadVerdictType.Service, null, [], [], null);
            d.Resume = pending;
            return;
        }

        // Falls back to 90 mm when the printer has no AI limit.
        var maxMillimeters = (double)(Printer.AiMaxMillimeters ?? 90);
        switch (pending.Kind)
        {
            case PendingKind.Initial:
            {
                var intent = AiCadFakeCatalog.Classify(pending.Text);
                switch (intent)
                {
                    case AiCadFakeIntent.Appearance:
                        d.Stage = AiCadStage.Rejected;
                        d.Verdict = new AiCadVerdict(AiCadVerdictType.Appearance, null, [], [], null);
                        Speak("这个需求主要是外观造型，AI CAD 不生成此类模型。");
                        break;
                    case AiCadFakeIntent.Mixed:
                        d.Stage = AiCadStage.Rejected;
                        d.Verdict = new AiCadVerdict(
                            AiCadVerdictType.Mixed, null, [], [], "做一个方形笔筒，内部分三格，高 80 毫米");
                        Speak("需求同时包含外观造型和精确结构，当前不提供混合生成。");
                        break;
                    case AiCadFakeIntent.Unsupported:
                        d.Stage = AiCadStage.Unsupported;
                        d.Verdict = new AiCadVerdict(
                            AiCadVerdictType.Unsupported,
                            null,
                            ["可调角度的活动铰链", "卡扣锁定配合"],
                            ["底座", "靠背", "走线开口"],
                            "做一个固定角度的手机支架，底部能走充电线");
                        Speak("需要的活动铰链和卡扣配合当前未开放，暂不能制作。");
                        break;
                    case AiCadFakeIntent.Route:
                        d.Stage = AiCadStage.NeedsInfo;
                        d.Question = new AiCadQuestion(
                            "route",
                            "这套棋子是哪一种？",
                            "外形精细的棋子属于外观造型；规则几何的简化棋子可以继续核对能力。",
                            ["外形精细的摆件", "规则几何的简化棋子"]);
                        Speak("先确认一下棋子的类型。");
                        break;
                    case AiCadFakeIntent.Stand:
                        d.Stage = AiCadStage.NeedsInfo;
                        d.Question = StandQuestion();
                        Speak("还需要确认一个尺寸。");
                        break;
                    case AiCadFakeIntent.Box:
                    {
                        // Text that contains the word checked here gets the taller box dimensions;
                        // other box requests get the shorter ones.
                        var isContainer = pending.Text.Contains("笔筒", StringComparison.Ordinal);
                        Confirm(
                            isContainer ? AiCadFakeCatalog.Box(66, 66, 80, 3) : AiCadFakeCatalog.Box(84, 60, 45, 3),
                            null);
                        Speak("信息已足够，整理好了方案，请确认。");
                        break;
                    }

                    case AiCadFakeIntent.Plate:
                        Confirm(AiCadFakeCatalog.Plate(), null);
                        Speak("信息已足够，整理好了方案，请确认。");
                        break;
                    default:
                        d.Stage = AiCadStage.NeedsInfo;
                        d.Question = new AiCadQuestion(
                            "generic",
                            "它主要用来放什么或固定什么？最重要的尺寸是多少？",
                            "先确认结构用途，才能核对当前能不能做。",
                            [],
                            "用途和尺寸");
                        Speak("还需要了解用途和关键尺寸。");
                        break;
                }

                break;
            }

            case PendingKind.Answer:
            {
                switch (pending.QuestionId)
                {
                    case "thick":
                    {
                        // Keeps only digits and dots: "约 12 mm" gives 12, and a stand of 13 is
                        // planned. Text with no number, or one that fails to parse such as
                        // "1.2.3", falls back to 12. Math.Round rounds half to even, so 12.5
                        // becomes 12.
                        var thick = double.TryParse(
                                new string(pending.Text.Where(c => char.IsDigit(c) || c == '.').ToArray()),
                                NumberStyles.Float,
                                CultureInfo.InvariantCulture,
                                out var t)
                            ? t
                            : 12;
                        Confirm(AiCadFakeCatalog.Stand(Math.Round(thick) + 1, 84), null);
                        Speak($"按带壳 {Math.Round(thick)} mm 整理好了方案，请确认。");
                        break;
                    }

                    // This guarded case must stay above the plain "route" case, which catches
                    // every other route answer.
                    case "route" when pending.Text.Contains("外形", StringComparison.Ordinal):
                        d.Stage = AiCadStage.Rejected;
                        d.Verdict = new AiCadVerdict(
                            AiCadVerdictType.Appearance, "外形精细的棋子属于外观造型。", [], [], null);
                        Speak("外形精细的棋子属于外观造型，AI CAD 不生成。");
                        break;
                    case "route":
                        d.Stage = AiCadStage.Unsupported;
                        d.Verdict = new AiCadVerdict(
                            AiCadVerdictType.Unsupported,
                            null,
                            ["32 件分件与分批交付（当前未开放）"],
                            ["单个规则几何棋子"],
                            null);
                        Speak("单个规则几何棋子可以表达，但整套 32 件的分件交付当前未开放。");
                        break;
                    case "overflow":
                    {
                        var spec = d.Spec ?? AiCadFakeCatalog.Stand(13, 84);
                        // The clamp option contains the formatted limit: with a 90 mm limit, an
                        // answer containing "90" sets the height to 90; the other option keeps the
                        // height and records an unchanged change.
                        if (pending.Text.Contains(AiCadFakeCatalog.N(maxMillimeters), StringComparison.Ordinal))
                        {
                            Confirm(
                                spec with { Height = maxMillimeters },
                                [
                                    new AiCadChange(
                                        "整体高度",
                                        AiCadFakeCatalog.N(spec.Height) + " mm",
                                        AiCadFakeCatalog.N(maxMillimeters) + " mm",
                                        $"加到 {AiCadFakeCatalog.N(maxMillimeters)} mm 允许上限"),
                                ]);
                        }
                        else
                        {
                            Confirm(
                                spec,
                                [
                                    new AiCadChange(
                                        "整体高度",
                                        AiCadFakeCatalog.N(spec.Height) + " mm",
                                        AiCadFakeCatalog.N(spec.Height) + " mm",
                                        "保持不变"),
                                ]);
                        }

                        Speak("已按你的选择更新方案。");
                        break;
                    }

                    case "which":
                    {
                        var spec = d.Spec ?? AiCadFakeCatalog.Stand(13, 84);
                        // The plan is replaced only when parsing yields a spec.
                        var result = AiCadFakeCatalog.ParseChange(pending.Text, spec, maxMillimeters);
                        if (result.Spec is not null)
                        {
                            Confirm(result.Spec, result.Changes);
                            Speak("已按当前尺寸更新方案，请确认。");
                        }

                        break;
                    }

                    default:
                    {
                        // An unrecognised answer is classified together with the original text. If
                        // that reads as a box, plate or stand, the answer becomes the new original
                        // and is resolved again as an initial request; that second pass does not
                        // recurse.
                        var reclassified = AiCadFakeCatalog.Classify(pending.Text + d.Original);
                        if (reclassified is AiCadFakeIntent.Box or AiCadFakeIntent.Plate or AiCadFakeIntent.Stand)
                        {
                            d.Original = pending.Text;
                            d.Pending = new FakePending(PendingKind.Initial, pending.Text);
                            Resolve(d, now);
                        }
                        else
                        {
                            d.Stage = AiCadStage.Unsupported;
                            d.Verdict = new AiCadVerdict(
                                AiCadVerdictType.Unsupported, null, ["没有找到可执行的结构路径"], [], null);
                            Speak("暂时找不到当前能力可以执行的结构路径。");
                        }

                        break;
                    }
                }

                break;
            }

            case PendingKind.Change:
            {
                // The base spec is the design's own spec, then the latest candidate's, then a
                // default stand.
                var spec = d.Spec ?? d.Candidates.LastOrDefault()?.Spec ?? AiCadFakeCatalog.Stand(13, 84);
                var result = AiCadFakeCatalog.ParseChange(pending.Text, spec, maxMillimeters);
                // Without a plan there is nothing to keep, so an appearance change rejects the
                // whole design.
                if (result.RejectAppearance && d.Plan is null)
                {
                    d.Stage = AiCadStage.Rejected;
                    d.Verdict = new AiCadVerdict(AiCadVerdictType.Appearance, null, [], [], null);
                    Speak("新增内容属于外观造型，AI CAD 不处理；原工程保持不变。");
                    return;
                }

                if (result.RejectAppearance)
                {
                    // Returns to Review, Incomplete or Cancelled if the change came from one of
                    // them, otherwise to Confirm; the plan and candidates stay as they were.
                    d.Stage = pending.From is AiCadStage.Review or AiCadStage.Incomplete or AiCadStage.Cancelled
                        ? pending.From!.Value
                        : AiCadStage.Confirm;
                    d.AiNote = $"新增的“{pending.Text}”属于外观造型，AI CAD 不处理；原方案和已有模型保持不变。";
                    Speak(d.AiNote!);
                    return;
                }

                if (result.Overflow is { } overflow)
                {
                    // The base spec is stored so that the follow-up "overflow" answer reads the
                    // same height.
                    d.Spec = spec;
                    d.Stage = AiCadStage.NeedsInfo;
                    d.Question = new AiCadQuestion(
                        "overflow",
                        $"加高 {AiCadFakeCatalog.N(overflow.Inc)} mm 后为 {AiCadFakeCatalog.N(overflow.Next)} mm，超出 AI 允许范围 {AiCadFakeCatalog.N(maxMillimeters)} mm。怎么处理？",
                        "分件打印当前未开放；也不会自动缩放。",
                        [$"加高到 {AiCadFakeCatalog.N(maxMillimeters)} mm 为止", $"保持原高度 {AiCadFakeCatalog.N(overflow.From)} mm"]);
                    Speak("这个修改会超出打印范围，需要你选择。");
                    return;
                }

                if (result.NeedsWhich)
                {
                    d.Spec = spec;
                    d.Stage = AiCadStage.NeedsInfo;
                    // Stands get three options; other shapes get two.
                    var options = spec.Type == AiCadShapeType.Stand
                        ? new[] { "整体加高 5 mm", "手机槽加宽 1 mm", "底座加宽 6 mm" }
                        : (string[])["整体加高 5 mm", "加宽 6 mm"];
                    d.Question = new AiCadQuestion(
                        "which",
                        "你想改动哪个尺寸？",
                        "修改按当前模型的真实尺寸计算。",
                        options);
                    Speak("没能确定要改哪里，请选一下。");
                    return;
                }

                if (result.Spec is not null)
                {
                    Confirm(result.Spec, result.Changes);
                    Speak("已按当前尺寸整理修改方案，请确认。");
                }

                break;
            }
        }

        void Speak(string text)
        {
            d.Say(AiCadMessageRole.Ai, text, now);
        }

        // Each call increments the plan revision and clears any open question and verdict.
        void Confirm(AiCadModelSpec spec, IReadOnlyList<AiCadChange>? changes = null)
        {
            d.Spec = spec;
            d.Plan = AiCadFakeCatalog.PlanFor(spec, (d.Plan?.Rev ?? 0) + 1, changes, Printer);
            d.Stage = AiCadStage.Confirm;
            d.Question = null;
            d.Verdict = null;
        }
    }

    private AiCadCandidate MakeCandidate(
        int version,
        int planRev,
        AiCadModelSpec spec,
        IReadOnlyList<AiCadChange>? changes,
        DateTimeOffset createdAt)
    {
        // The candidate records the printer active when it is made, so a later change of printer
        // does not alter it.
        var (keyValues, note, checks, flags) = AiCadFakeCatalog.CandidateMeta(spec, Printer);
        return new AiCadCandidate(
            version, planRev, Printer.Name, createdAt, null, spec, [],
            "AI 视觉初审未发现明显问题，待你确认", note, keyValues, flags, checks,
            changes ?? [], false)
        {
            PrinterAiRange = Printer.AiRange,
        };
    }

    // ---------------------------------------------------------------- 样例与测试种子

    private static AiCadQuestion StandQuestion()
    {
        // Its id "thick" sends the answer to the thickness branch of Resolve.
        return new AiCadQuestion(
            "thick",
            "手机带壳厚度大约多少？",
            "决定手机槽的宽度，会再留 1 mm 余量。",
            ["约 9 mm", "约 12 mm", "约 15 mm"],
            "其他厚度（mm）",
            ["Tina2S · AI 最大 90 × 90 × 90 mm", "固定角度、底部走线（来自你的描述）"]);
    }

    private FakeDesign NewDesign(string text, DateTimeOffset at)
    {
        // The title comes from the text's classification; the first message is the request text.
        var intent = AiCadFakeCatalog.Classify(text);
        var d = new FakeDesign("D-" + ++designSeq, AiCadFakeCatalog.TitleOf(text, intent), text, at);
        d.Say(AiCadMessageRole.User, text, at, AiCadCommandType.Create);
        return d;
    }

    /// <summary>把历史项目放进列表与详情。</summary>
    private void Seed()
    {
        // Builds a finished design: plan r2, candidate v1 accepted, a completed task, saved one
        // hour after t; the accept command id reuses the design number.
        FakeDesign Saved(string title, string text, AiCadModelSpec spec, DateTimeOffset t,
            string pid, string file)
        {
            var d = new FakeDesign("D-" + ++designSeq, title, text, t)
            {
                Revision = 2,
                Spec = spec,
                ProjectId = pid,
                ProjectName = file,
            };
            d.Say(AiCadMessageRole.User, text, t, AiCadCommandType.Create);
            d.Say(AiCadMessageRole.Ai, "方案已确认，候选已交给你查看。", t.AddMinutes(10));
            d.Plan = AiCadFakeCatalog.PlanFor(spec, 2, null, Printer);
            d.Candidates.Add(MakeCandidate(1, 2, spec, null, t.AddMinutes(30)));
            d.CurrentCandidate = 1;
            d.Accepted = new AiCadAcceptedRef(1, t.AddMinutes(50), "C-" + designSeq);
            d.Saved = new AiCadSavedRef(
                file, pid, t.AddHours(1), 1,
                AiCadFakeCatalog.CandidateMeta(spec, Printer).KeyValues, [], spec);
            d.Task = new FakeTask("T-" + ++taskSeq, t.AddMinutes(20)) { RequestsUsed = 2, PhaseIndex = 3 };
            d.Stage = AiCadStage.Saved;
            d.UpdatedAt = t.AddHours(1);
            designs[d.Id] = d;
            return d;
        }

        var now = Now;
        var day = TimeSpan.FromDays(1);
        // Timestamps give List the order: the rejected design (a day ago) first, then this box,
        // then the frustum.
        Saved("三格桌面收纳盒", "做一个三格的桌面收纳盒，放笔和便签",
            AiCadFakeCatalog.Box(84, 60, 45, 3), now - 2 * day, "P-1021", "三格收纳盒.selritia");
        Saved("中心带孔圆台",
            "做一个中心带孔的圆台，上面直径20毫米，下面直径30毫米，高20毫米，中心孔直径6毫米",
            AiCadFakeCatalog.Frustum(), now - 3 * day, "P-1019", "中心带孔圆台.selritia");
        // The initializer overrides the creation time so that UpdatedAt is one minute after the
        // request.
        var rejected = new FakeDesign("D-" + ++designSeq, "卡通仓鼠摆件", "做一个卡通仓鼠摆件，高60毫米", now - day)
        {
            Stage = AiCadStage.Rejected,
            Verdict = new AiCadVerdict(AiCadVerdictType.Appearance, null, [], [], null),
            UpdatedAt = now - day + TimeSpan.FromMinutes(1),
        };
        rejected.Say(AiCadMessageRole.User, rejected.Original, now - day, AiCadCommandType.Create);
        designs[rejected.Id] = rejected;
    }
}
