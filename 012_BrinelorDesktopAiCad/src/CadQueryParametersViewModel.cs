/*
 * View model for a page that edits numeric CAD parameters and sends them for a remote model
 * rebuild. Each change goes one parameter at a time through rebuild, or all changed rows at once
 * through batchRebuild. ApplyCoreAsync wraps both paths: it sets the busy flag, status text and
 * error handling, then refreshes the remaining-edits quota. Results are published only while
 * CanPublish holds, that is, the page is not disposed and isCurrent still returns true. Dispose
 * cancels the shared lifetime token. If an apply is still running, disposing the token is left to
 * that apply's finally block.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Brinelor.Desktop.AiCad;

public sealed class CadQueryParametersViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly Func<string, double, CancellationToken, Task> rebuild;
    private readonly bool enabled;
    private readonly Func<IReadOnlyDictionary<string, double>, CancellationToken, Task>? batchRebuild;
    private readonly Func<CancellationToken, Task<string>>? quota;
    private string status;
    private bool closed;
    private readonly bool modelTerminology;
    private readonly Func<bool> isCurrent;
    /// <summary>
    /// Guards every write of results back to the UI. It goes false once Dispose runs or when the
    /// owner reports that this page is no longer current.
    /// </summary>
    private bool CanPublish => !closed && isCurrent();
    private readonly Action<Exception> logFailure;
    private readonly Func<bool> isEnabled;
    private readonly string readyStatus;
    private readonly Func<string?> rebuildNotice;
    private readonly CancellationTokenSource lifetime = new();
    private const string ServiceUnavailableStatus = "当前服务不可用，可查看已保存模型和参数。";
    /// <summary>
    /// Raised on each quota refresh so that only the newest request may publish its text.
    /// </summary>
    private int quotaGeneration;
    private string quotaText = "";
    private readonly Func<string, string> localize;

    public CadQueryParametersViewModel(IReadOnlyList<CadQueryParameter> parameters, bool enabled, Func<string, double, CancellationToken, Task> rebuild, string? notice = null, Func<IReadOnlyDictionary<string, double>, CancellationToken, Task>? batchRebuild = null, Func<CancellationToken, Task<string>>? quota = null, bool modelTerminology = false, Func<bool>? isCurrent = null, Action<Exception>? logFailure = null, Func<bool>? isEnabled = null, Func<string?>? rebuildNotice = null, Func<string, string>? localize = null)
    {
        this.localize = localize ?? (text => text);
        this.isCurrent = isCurrent ?? (() => true);
        this.rebuildNotice = rebuildNotice ?? (() => null);
        // The default lambda reads the enabled field when it is called, not at construction, so it
        // sees the value assigned further down.
        this.isEnabled = isEnabled ?? (() => this.enabled);
        this.logFailure = logFailure ?? (error => Trace.TraceWarning(CadDataFailure.Diagnostic(error)));
        this.modelTerminology = modelTerminology;
        this.batchRebuild = batchRebuild;
        this.quota = quota;
        QuotaText = quota is null ? "本模型参数修改剩余：暂时无法获取" : "本模型参数修改剩余：读取中…";
        // Source-project parameters with an empty or inverted range (Minimum >= Maximum) are
        // dropped. In model terminology every parameter is kept.
        Rows = [.. parameters.Where(p => modelTerminology || p.Minimum < p.Maximum).Select(p => new CadQueryParameterRow(p, batchRebuild is null, this.localize))];
        // Re-raises each row's IsChanged as CanApplyAll so the apply-all button state follows
        // edits.
        foreach (var row in Rows)
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(CadQueryParameterRow.IsChanged))
                    PropertyChanged?.Invoke(this, new(nameof(CanApplyAll)));
            };
        this.enabled = enabled;
        this.rebuild = rebuild;
        readyStatus = notice ?? "修改参数后点击更新模型。";
        status = enabled ? readyStatus : ServiceUnavailableStatus;
    }

    public IReadOnlyList<CadQueryParameterRow> Rows { get; }
    public bool IsBatch => batchRebuild is not null;
    public string PageTitle => localize(modelTerminology ? "模型参数" : "源工程参数");
    public string Description => localize(modelTerminology ? "修改参数后联网更新模型，保存后可继续编辑。" : "修改参数后联网重建，源代码随工程一起保存。");
    public string Localize(string text) => localize(text);
    public string CloseText => localize("返回模型");
    public string ApplyAllText => localize("应用全部参数并更新模型");
    public string QuotaText
    {
        // The raw text is stored and localized on each read, so a localizer change shows on the
        // next get.
        get => localize(quotaText);
        private set
        {
            quotaText = value;
            PropertyChanged?.Invoke(this, new(nameof(QuotaText)));
        }
    }

    public async Task RefreshQuotaAsync()
    {
        if (quota is null) return;
        var generation = Interlocked.Increment(ref quotaGeneration);
        QuotaText = "本模型参数修改剩余：读取中…";
        try
        {
            var text = await quota(lifetime.Token).ConfigureAwait(false);
            // With two overlapping refreshes, the first gets generation 1 and the second 2. When
            // the first finishes late, 1 != 2, so its text is dropped.
            if (!CanPublish || generation != quotaGeneration) return;
            QuotaText = "本模型参数修改剩余：" + text;
        }
        catch (OperationCanceledException) when (closed || !isCurrent()) { return; }
        catch (Exception error)
        {
            logFailure(error);
            if (!CanPublish || generation != quotaGeneration) return;
            QuotaText = "本模型参数修改剩余：暂时无法获取";
        }
    }

    public string Status
    {
        get => localize(status);
        private set
        {
            status = value;
            PropertyChanged?.Invoke(this, new(nameof(Status)));
        }
    }
    public bool IsBusy { get; private set; }
    public bool CanEdit => isEnabled() && !IsBusy && CanPublish;
    public bool CanApplyAll => CanEdit && Rows.Any(row => row.IsChanged);

    public void Dispose()
    {
        if (closed) return;
        closed = true;
        lifetime.Cancel();
        // While an apply is running its token is still in use, so disposal is deferred to
        // ApplyCoreAsync's finally block.
        if (!IsBusy) lifetime.Dispose();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    [SuppressMessage("Usage", "VSTHRD003:避免等待其他线程启动的任务", Justification = "页面私有生命周期由生产者 CancellationToken 统一传播，Dispose 在 busy 操作结束后释放。", Scope = "class", Target = "~T:Brinelor.Desktop.AiCad.CadQueryParametersViewModel")]
    public async Task ApplyAsync(CadQueryParameterRow row)
    {
        if (!row.IsEditable || !row.IsChanged) return;
        await ApplyCoreAsync(async token =>
        {
            // The value is parsed with the invariant culture, so "1.5" is accepted and "1,5" is
            // not. A failure here, or NaN or infinity, is caught by ApplyCoreAsync: it is logged
            // and the generic failure status is shown.
            if (!double.TryParse(row.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
                throw new InvalidOperationException("请输入有效数值。");
            await rebuild(row.Id, value, token);
            if (CanPublish) row.Accept(value);
        });
    }

    [SuppressMessage("Usage", "VSTHRD003:避免等待其他线程启动的任务", Justification = "页面私有生命周期由生产者 CancellationToken 统一传播，Dispose 在 busy 操作结束后释放。", Scope = "class", Target = "~T:Brinelor.Desktop.AiCad.CadQueryParametersViewModel")]
    public async Task ApplyAllAsync()
    {
        if (batchRebuild is null || !CanApplyAll) return;
        await ApplyCoreAsync(async token =>
        {
            var values = new Dictionary<string, double>(StringComparer.Ordinal);
            // Only edited rows are sent. One invalid row aborts the whole batch before anything is
            // sent, and a duplicate row Id makes Add throw.
            foreach (var row in Rows.Where(row => row.IsEditable && row.IsChanged))
            {
                if (!double.TryParse(row.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
                    throw new InvalidOperationException("请输入有效数值：" + row.Label);
                values.Add(row.Id, value);
            }
            await batchRebuild(values, token);
            // Rows are marked accepted with the values that were sent, not re-read from their
            // text.
            if (CanPublish) foreach (var row in Rows.Where(row => values.ContainsKey(row.Id))) row.Accept(values[row.Id]);
        });
    }

    private static bool IsProjectHeadConflict(Exception error)
    {
        // Checks the error and at most seven nested inner exceptions, eight levels in all, for a
        // 409 PROJECT_HEAD_CONFLICT.
        for (var depth = 0; depth < 8; depth++)
        {
            if (error is TorviNia.AiClient.Unified.CadUnifiedException { Status: 409, Code: "PROJECT_HEAD_CONFLICT" }) return true;
            var inner = error.InnerException;
            if (inner is null) break;
            error = inner;
        }
        return false;
    }

    [SuppressMessage("Usage", "VSTHRD003:避免等待其他线程启动的任务", Justification = "页面私有生命周期由生产者 CancellationToken 统一传播，Dispose 在 busy 操作结束后释放。", Scope = "class", Target = "~T:Brinelor.Desktop.AiCad.CadQueryParametersViewModel")]
    private async Task ApplyCoreAsync(Func<CancellationToken, Task> apply)
    {
        if (!CanEdit) return;
        // IsBusy raises no notification itself, so CanEdit and CanApplyAll are raised by hand
        // around it.
        IsBusy = true;
        PropertyChanged?.Invoke(this, new(nameof(CanEdit)));
        PropertyChanged?.Invoke(this, new(nameof(CanApplyAll)));
        Status = "正在更新模型…";
        try
        {
            await apply(lifetime.Token);
            if (!CanPublish) return;
            // A non-blank notice from the owner replaces the default success message.
            var notice = rebuildNotice();
            Status = string.IsNullOrWhiteSpace(notice) ? "模型已更新。" : notice;
            PropertyChanged?.Invoke(this, new(nameof(Rows)));
        }
        catch (OperationCanceledException) when (closed || !isCurrent()) { }
        catch (Exception error)
        {
            logFailure(error);
            if (CanPublish) Status = IsProjectHeadConflict(error) ? "云端已有更新。请关闭参数界面，等待自动更新或刷新下载后再试。" : "无法更新模型，请检查网络后重新尝试。";
        }
        finally
        {
            IsBusy = false;
            PropertyChanged?.Invoke(this, new(nameof(CanEdit)));
            PropertyChanged?.Invoke(this, new(nameof(CanApplyAll)));
            // Quota is refreshed after every attempt, successful or not, while the page can
            // publish. Once closed, this is where the deferred disposal of the lifetime source
            // happens.
            if (CanPublish) await RefreshQuotaAsync();
            else if (closed) lifetime.Dispose();
        }
    }
}
