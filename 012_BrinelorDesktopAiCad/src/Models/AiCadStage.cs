/*
 * Defines the stages of an AI CAD design and the pure static rules that turn a stage into a label
 * key, a tone, working, active, polling and blocking flags, and a plan of UI actions. Actions
 * builds an AiCadActionPlan from the design's stage plus local conditions in AiCadStageContext.
 * The plan has a primary action, whether it is enabled, secondary actions and menu items.
 * FilterByServer then removes every action whose command from CommandFor is missing from the
 * server's allowed set. Actions that map to no command survive that filter, so the expected order
 * is Actions first and FilterByServer second.
 */
namespace Brinelor.Desktop.AiCad.Models;

public enum AiCadStage
{
    // 原有 16 个阶段
    Analyzing,
    NeedsInfo,
    Confirm,
    AwaitingSource,
    Building,
    Review,
    Applied,
    Saved,
    Rejected,
    Unsupported,
    Service,
    Incomplete,
    Cancelled,
    Unknown,
    Restoring,
    SourceUnavailable,

    // 末尾新增：收尾态
    Ended
}

public enum AiCadTone
{
    /// <summary>分析中 / 生成中</summary>
    Blue,

    /// <summary>待补充 / 待确认 / 待设上传源 / 应用中 / 未知 / 源不可用</summary>
    Amber,

    /// <summary>待审查</summary>
    Green,

    /// <summary>其余阶段（已保存 / 已拒绝 / 已取消 / 已结束 等）</summary>
    Gray,

    /// <summary>服务异常 / 未完成</summary>
    Rose
}

/// <summary>
/// Only some of these map to a server command through CommandFor; the rest, such as LeaveForLater,
/// Resend or ContactSupport, are never removed by FilterByServer.
/// </summary>
public enum AiCadUiAction
{
    LeaveForLater, SendAnswer, Resend, ConfirmPlan, OpenRevise, ResumeUpload,
    OpenCancelSheet, Accept, AcceptToNewProject, Readapt, LaterReview,
    ViewCurrentCandidate, OpenRejectCandidate, OpenEditRequirement,
    OpenConvertStructure, RetryService, RefreshUnknown, ContactSupport,
    OpenRerunSheet, ViewLateResult,

    /// <summary>已应用 → 去保存项目。Host 不替 Shell 保存项目。</summary>
    OpenProjectToSave,
    OpenProject,
    ContinueModify
}

/// <summary>
/// 命令编号为 0 起连续数字。
/// </summary>
public enum AiCadCommandType
{
    /// <summary>
    /// Explicit values keep each command's number fixed even if members are reordered or new ones
    /// are added.
    /// </summary>
    Create = 0, Answer = 1, Revise = 2, Replace = 3, Confirm = 4,
    ResumeUpload = 5, Cancel = 6, Accept = 7, RejectCandidate = 8,
    AppliedReceipt = 9, SavedReceipt = 10, RetryService = 11,
    QueryUnknown = 12, Rerun = 13, Readapt = 14
}

public enum AiCadVerdictType
{
    /// <summary>
    /// In Actions only Mixed changes the result: a Rejected design with a Mixed verdict offers
    /// OpenConvertStructure instead of OpenEditRequirement.
    /// </summary>
    Appearance, Mixed, Unsupported, Service
}

/// <summary>
/// 固定文案动作 key、颜色和按钮分配归一化规则。
/// ADR §4.5。
/// </summary>
public static class AiCadStageRules
{
    /// <summary>
    /// 阶段文案 key；国内版的未知态使用专门的 key。
    /// </summary>
    public static string LabelKey(AiCadStage stage, bool domestic = false)
        => stage is AiCadStage.Unknown && domestic
            ? "AiCad_Domestic_Unknown_Stage"
            : "AiCad_Stage_" + stage;

    /// <summary>
    /// 分析中、生成中、已保存、已取消、已结束时不提供『结束本次 AI 辅助』；
    /// 未知态只在国内版提供。
    /// </summary>
    public static bool CanOfferEndDesign(
        AiCadStage stage, bool domestic = false)
        => stage is not (AiCadStage.Analyzing or AiCadStage.Building
                     or AiCadStage.Saved or AiCadStage.Cancelled
                     or AiCadStage.Ended)
            && (stage is not AiCadStage.Unknown || domestic);

    /// <summary>
    /// 「下一步提示」key：活跃态给非空 key，其余给 null。
    /// </summary>
    public static string? NextHintKey(AiCadStage stage)
        => IsActive(stage) ? "AiCad_Next_" + stage : null;

    /// <summary>
    /// 进度胶囊色调。
    /// </summary>
    public static AiCadTone Tone(AiCadStage stage) => stage switch
    {
        AiCadStage.Analyzing or AiCadStage.Building => AiCadTone.Blue,
        AiCadStage.NeedsInfo or AiCadStage.Confirm
            or AiCadStage.AwaitingSource or AiCadStage.Applied
            or AiCadStage.Unknown or AiCadStage.SourceUnavailable => AiCadTone.Amber,
        AiCadStage.Review => AiCadTone.Green,
        AiCadStage.Service or AiCadStage.Incomplete => AiCadTone.Rose,
        _ => AiCadTone.Gray
    };

    /// <summary>进度指示是否在动。</summary>
    public static bool IsWorking(AiCadStage stage)
        => stage is AiCadStage.Analyzing or AiCadStage.Building;

    /// <summary>Restoring 是本地冻结 UI，不算 active。</summary>
    public static bool IsActive(AiCadStage stage) => stage is
        AiCadStage.Analyzing or AiCadStage.NeedsInfo or AiCadStage.Confirm
        or AiCadStage.AwaitingSource or AiCadStage.Building
        or AiCadStage.Review or AiCadStage.Applied or AiCadStage.Service
        or AiCadStage.Unknown or AiCadStage.SourceUnavailable;

    /// <summary>
    /// Same two stages as IsWorking, so a spinning progress indicator and polling always go
    /// together.
    /// </summary>
    public static bool NeedsPolling(AiCadStage stage)
        => stage is AiCadStage.Analyzing or AiCadStage.Building;

    /// <summary>
    /// Unlike IsWorking, AwaitingSource also blocks the project, although nothing is being
    /// generated.
    /// </summary>
    public static bool BlocksProject(AiCadStage stage) => stage is
        AiCadStage.Analyzing or AiCadStage.AwaitingSource
        or AiCadStage.Building;

    /// <summary>
    /// In Review the printer comes from the current candidate, in every other stage from the plan;
    /// a missing candidate or plan yields null.
    /// </summary>
    public static string? BoundPrinter(AiCadDesignView design)
    {
        ArgumentNullException.ThrowIfNull(design);
        return design.Stage == AiCadStage.Review
            ? design.CurrentCandidateView?.Printer
            : design.Plan?.Printer;
    }

    /// <summary>ADR §原子1.8 — 动作计算。</summary>
    public static AiCadActionPlan Actions(
        AiCadDesignView design, AiCadStageContext context)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(context);

        var menu = new List<AiCadUiAction>();
        // Resend and Accept are enabled only when the client is both online and authenticated.
        var canCreateNewVersion = context.IsOnline && context.IsAuthValid;
        switch (design.Stage)
        {
            // No primary action and empty lists, so the UI offers nothing while analysis runs.
            case AiCadStage.Analyzing:
                return new AiCadActionPlan(null, false, [], menu);

            // Unsent local input takes precedence over answering; SendAnswer is enabled only once
            // the answer is ready.
            case AiCadStage.NeedsInfo:
                return context.HasUnsent
                    ? new AiCadActionPlan(
                        AiCadUiAction.Resend, canCreateNewVersion, [], menu)
                    : new AiCadActionPlan(
                        AiCadUiAction.SendAnswer, context.AnswerReady, [], menu);

            // ConfirmPlan is disabled while verifying or after a printer change, and OpenRevise is
            // hidden while verifying; for example, IsVerifying false and PrinterChanged true shows
            // a disabled ConfirmPlan with OpenRevise as a secondary action.
            case AiCadStage.Confirm:
                return context.HasUnsent
                    ? new AiCadActionPlan(
                        AiCadUiAction.Resend, canCreateNewVersion, [], menu)
                    : new AiCadActionPlan(
                        AiCadUiAction.ConfirmPlan,
                        !context.IsVerifying && !context.PrinterChanged,
                        context.IsVerifying
                            ? [] : [AiCadUiAction.OpenRevise],
                        menu);

            // Always enabled, with no online or auth check.
            case AiCadStage.AwaitingSource:
                return new AiCadActionPlan(
                    AiCadUiAction.ResumeUpload, true, [], menu);

            case AiCadStage.Building:
                return new AiCadActionPlan(null, false, [], menu);

            case AiCadStage.Review:
                // Viewing an older version short-circuits before the reject item is added, so the
                // menu stays empty and only the return to the current candidate is offered.
                if (context.ViewingOldVersion)
                {
                    return new AiCadActionPlan(
                        AiCadUiAction.ViewCurrentCandidate, true, [], menu);
                }

                // Every review of the current candidate puts the reject action in the menu.
                menu.Add(AiCadUiAction.OpenRejectCandidate);
                // After a printer change, a design that cannot save an editable draft gets Readapt
                // as its primary action and Accept is not offered at all. Otherwise Readapt only
                // joins the menu and Accept stays primary.
                if (context.PrinterChanged)
                {
                    if (!context.CanSaveEditableDraft)
                    {
                        return new AiCadActionPlan(
                            AiCadUiAction.Readapt, true,
                            [AiCadUiAction.OpenRevise, AiCadUiAction.LaterReview],
                            menu);
                    }

                    menu.Add(AiCadUiAction.Readapt);
                }

                // Local edits made during the build switch the primary action to accepting into a
                // new project; both variants map to the same Accept command.
                return new AiCadActionPlan(
                    context.LocalEditedDuringBuild
                        ? AiCadUiAction.AcceptToNewProject
                        : AiCadUiAction.Accept,
                    canCreateNewVersion,
                    [AiCadUiAction.OpenRevise, AiCadUiAction.LaterReview],
                    menu);

            case AiCadStage.Rejected:
                return new AiCadActionPlan(
                    design.Verdict?.Type == AiCadVerdictType.Mixed
                        ? AiCadUiAction.OpenConvertStructure
                        : AiCadUiAction.OpenEditRequirement,
                    true, [], menu);

            case AiCadStage.Unsupported:
                return new AiCadActionPlan(
                    AiCadUiAction.OpenEditRequirement, true, [], menu);

            // Retrying needs only a connection; auth validity is not checked here.
            case AiCadStage.Service:
                return new AiCadActionPlan(
                    AiCadUiAction.RetryService, context.IsOnline, [], menu);

            // The rerun sheet appears as a secondary action only when the context allows a rerun.
            case AiCadStage.Incomplete:
                return new AiCadActionPlan(
                    AiCadUiAction.OpenRevise, true,
                    context.RerunAllowed
                        ? [AiCadUiAction.OpenRerunSheet] : [],
                    menu);

            // Same result as Incomplete: OpenRevise primary, plus the rerun sheet only when
            // allowed.
            case AiCadStage.Cancelled:
                var actions = new List<AiCadUiAction>();
                if (context.RerunAllowed)
                {
                    actions.Add(AiCadUiAction.OpenRerunSheet);
                }
                return new AiCadActionPlan(
                    AiCadUiAction.OpenRevise, true, actions, menu);

            // Resending the original command needs a connection and valid auth, while querying an
            // unknown outcome needs only a connection.
            case AiCadStage.Unknown:
                return design.CanResendOriginalCommand
                    ? new AiCadActionPlan(
                        AiCadUiAction.Resend,
                        context.IsOnline && context.IsAuthValid, [], menu)
                    : new AiCadActionPlan(
                        AiCadUiAction.RefreshUnknown, context.IsOnline, [], menu);

            case AiCadStage.Applied:
                // 'OpenProjectToSave': Host never claims to save the
                // host project on AI's behalf.
                return new AiCadActionPlan(
                    AiCadUiAction.OpenProjectToSave, true, [], menu);

            case AiCadStage.Ended:
                // Only an accepted design still offers saving the project.
                return design.Accepted is null
                    ? new AiCadActionPlan(null, false, [], menu)
                    : new AiCadActionPlan(
                        AiCadUiAction.OpenProjectToSave, true, [], menu);

            case AiCadStage.Saved:
                // Saved: open the project, or continue modifying.
                return new AiCadActionPlan(
                    AiCadUiAction.OpenProject, true,
                    [AiCadUiAction.ContinueModify], menu);

            // Restoring and SourceUnavailable land here and get no primary action and empty lists.
            default:
                return new AiCadActionPlan(null, false, [], menu);
        }
    }

    /// <summary>
    /// Two pairs share a command: both accept variants map to Accept, and both OpenEditRequirement
    /// and OpenConvertStructure map to Replace. Create, AppliedReceipt and SavedReceipt have no
    /// action mapped to them here.
    /// </summary>
    public static AiCadCommandType? CommandFor(AiCadUiAction action) => action switch
    {
        AiCadUiAction.SendAnswer => AiCadCommandType.Answer,
        AiCadUiAction.ConfirmPlan => AiCadCommandType.Confirm,
        AiCadUiAction.ResumeUpload => AiCadCommandType.ResumeUpload,
        AiCadUiAction.OpenCancelSheet => AiCadCommandType.Cancel,
        AiCadUiAction.Accept or AiCadUiAction.AcceptToNewProject
            => AiCadCommandType.Accept,
        AiCadUiAction.Readapt => AiCadCommandType.Readapt,
        AiCadUiAction.OpenRejectCandidate => AiCadCommandType.RejectCandidate,
        AiCadUiAction.OpenEditRequirement
            or AiCadUiAction.OpenConvertStructure => AiCadCommandType.Replace,
        AiCadUiAction.OpenRevise => AiCadCommandType.Revise,
        AiCadUiAction.RetryService => AiCadCommandType.RetryService,
        AiCadUiAction.RefreshUnknown => AiCadCommandType.QueryUnknown,
        AiCadUiAction.OpenRerunSheet => AiCadCommandType.Rerun,
        // 其余动作不对应服务端命令
        _ => null
    };

    /// <summary>
    /// An action with no command is always allowed; for example, OpenProjectToSave passes even with
    /// an empty allowed set.
    /// </summary>
    public static bool IsAllowed(
        AiCadUiAction action, IReadOnlyCollection<AiCadCommandType> allowed)
    {
        ArgumentNullException.ThrowIfNull(allowed);
        var command = CommandFor(action);
        return command is null || allowed.Contains(command.Value);
    }

    /// <summary>
    /// ADR §8.17 — 显示可用性 ≠ 命令可用性：本地态不得发不被服务端允许的命令。
    /// </summary>
    public static AiCadActionPlan FilterByServer(
        AiCadActionPlan plan, IReadOnlyCollection<AiCadCommandType> allowed)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // A primary action the server does not allow becomes null rather than being swapped for
        // another action.
        var primary = plan.Primary is { } value && IsAllowed(value, allowed)
            ? value : (AiCadUiAction?)null;

        // PrimaryEnabled survives only if the primary did, and the lists keep their order.
        // Example: primary Accept, secondary [OpenRevise, LaterReview], menu
        // [OpenRejectCandidate], allowed {Revise} gives no primary, disabled, secondary
        // [OpenRevise, LaterReview] and an empty menu.
        return new AiCadActionPlan(
            primary,
            primary is not null && plan.PrimaryEnabled,
            plan.Secondary.Where(action => IsAllowed(action, allowed)).ToArray(),
            plan.MenuItems.Where(action => IsAllowed(action, allowed)).ToArray());
    }
}
