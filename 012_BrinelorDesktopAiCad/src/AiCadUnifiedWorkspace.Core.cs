/*
 * Applies an AI-generated CAD candidate to a local project, turns a job manifest into localized
 * check labels, maps server error codes to user messages, and handles drawing uploads, snapshots
 * and cached images. Most public methods read Account first and throw OperationCanceledException
 * when it differs after an await, so work started for one account is never finished for another.
 * ApplyAsync runs entirely under the gate semaphore. The drawing methods do not take the gate;
 * they keep files in a per-account directory named from a hash of the account.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using TorviNia.Core.Models;
using TorviNia.AiClient.Unified;
using TorviNia.AiServer.Contracts;
using Brinelor.Desktop.AiCad.Models;
namespace Brinelor.Desktop.AiCad;
public sealed partial class AiCadUnifiedWorkspace : IDisposable {
    /// <summary>
    /// Holds the gate for the whole apply so two applies cannot interleave; the semaphore is
    /// released in finally even when a check throws.
    /// </summary>
    public async Task<AiCadLocalProject> ApplyAsync(string id, int version, bool toNewProject, CancellationToken token) {
        await gate.WaitAsync(token);
        try {
            requestAccount = Account;
            Record record = await Load(id, token, true);
            // A repeat apply of the same design and version reuses the project already made,
            // preferring the one recorded in record.ProjectId, then the most recently saved or
            // created; only the "applied" receipt is queued again.
            var existing = projects.All.Where(p => p.DesignId == id && p.FromVersion == version)
                .OrderByDescending(p => p.ProjectId == record.ProjectId)
                .ThenByDescending(p => p.SavedAt ?? p.CreatedAt).FirstOrDefault();
            if (existing != null) { await QueueReceipt(record, existing, "applied", token); return existing; }
            if (record.RestoredFile) throw new InvalidOperationException("云端文件本机登记未完成，请从云端工程重新恢复副本。");
            var g = VisibleGenerations(record).SingleOrDefault(g => g.Version == version) ?? throw new InvalidOperationException("候选尚未完成。");
            if (g.Rejected) throw new InvalidOperationException("此候选已不采用。");
            // Applying into an existing project needs the recorded source project to still exist
            // locally; if it has gone, CONTEXT_STALE is thrown instead of silently creating a new
            // project.
            AiCadLocalProject source = toNewProject ? null : projects.Find(record.SourceProjectId);
            if (!toNewProject && record.SourceProjectId != null && source == null) throw new InvalidDataException("CONTEXT_STALE");
            CadProjectSnapshot candidate = await Candidate(record, version, token);
            Check(record);
            var candidateCadQuery = candidate.Document.CadQuery;
            // A native CadQuery candidate that carries an artifact manifest must qualify against
            // the current printer before anything is saved; otherwise the apply stops and the
            // original project is untouched.
            if (candidateCadQuery != null && candidateCadQuery.IsNative && candidateCadQuery.ArtifactManifest.HasValue &&
                !CadPythonQualification.Evaluate(candidateCadQuery.ToNativeSource(), candidateCadQuery.ArtifactManifest.Value,
                    CurrentPrinter()).CanSave)
                throw new InvalidOperationException("候选来源或实际几何无效，不能保存；原工程已保留。");
            bool draft = IsEditableDraft(SourcePayload(candidate.Document));
            // An editable draft is never written over an existing project; it is redirected to a
            // new project and the baseline checks below are skipped.
            if (draft && source != null) { toNewProject = true; source = null; }
            // The baseline and printer are checked again after each awaited step (here, before and
            // after the region check, and after the cloud save), because the source project or
            // printer can change while awaiting.
            if (source != null) await RequireCurrentBaseline(record, source, token);
            if (!draft && PrinterChanged(record)) throw new InvalidOperationException("打印机已变化或旧记录没有冻结设备，请先重新检查当前设备。");
            var checkedPrinter = CurrentPrinter();
            if (!draft && checkedPrinter != null) RequireCandidateRegion(candidate, checkedPrinter);
            if (source != null) await RequireCurrentBaseline(record, source, token);
            if (checkedPrinter != CurrentPrinter()) throw new InvalidOperationException("应用期间打印机发生变化，请重新检查。");
            // The cloud copy is saved before the local project is written, and the returned
            // snapshot replaces the candidate that is applied locally.
            candidate = await SaveCloudAcceptedAsync(record, candidate, toNewProject, g.Job, token);
            Check(record);
            if (source != null) await RequireCurrentBaseline(record, source, token);
            if (checkedPrinter != CurrentPrinter()) throw new InvalidOperationException("应用期间打印机发生变化，请重新检查。");
            var project = await projects.ApplyCandidateAsync(source, candidate, record.Baseline, record.Title, id, version, token);
            // Only a project applied onto an existing source keeps the source file head; a new
            // project starts with a null CloudFileHead.
            project = projects.Upsert(project with { CloudFileHead = source == null ? null : record.SourceFileHead });
            // Check(record) runs again before the record is linked to the project and saved.
            Check(record); record.ProjectId = project.ProjectId; record.Updated = DateTimeOffset.UtcNow;
            await Save(record, token); await QueueReceipt(record, project, "applied", token);
            return project;
        } finally { gate.Release(); }
    }
    /// <summary>
    /// Messages that match the whole-size pattern are rebuilt from a localized template with the
    /// axis and both numbers passed through as captured text; e.g. "整体 X 尺寸 120 mm；用户目标 100 mm。"
    /// gives X, 120 and 100. Any other message is localized whole.
    /// </summary>
    string WorkspaceGoalText(string message) =>
        !Regex.IsMatch(message, "^整体 ([XYZxyz]) 尺寸 ([-+0-9.,Ee]+) mm；用户目标 ([-+0-9.,Ee]+) mm。$", RegexOptions.CultureInvariant) ? host.Localize(message) :
        string.Format(CultureInfo.CurrentCulture, host.Localize("整体 {0} 尺寸 {1} mm；用户目标 {2} mm。"),
            Regex.Match(message, "^整体 ([XYZxyz]) 尺寸 ([-+0-9.,Ee]+) mm；用户目标 ([-+0-9.,Ee]+) mm。$", RegexOptions.CultureInvariant).Groups[1].Value,
            Regex.Match(message, "^整体 ([XYZxyz]) 尺寸 ([-+0-9.,Ee]+) mm；用户目标 ([-+0-9.,Ee]+) mm。$", RegexOptions.CultureInvariant).Groups[2].Value,
            Regex.Match(message, "^整体 ([XYZxyz]) 尺寸 ([-+0-9.,Ee]+) mm；用户目标 ([-+0-9.,Ee]+) mm。$", RegexOptions.CultureInvariant).Groups[3].Value);
    /// <summary>
    /// Builds the check labels shown for a generation: two fixed validity labels, one STEP label,
    /// then either goal results for native sources or per-requirement check results.
    /// </summary>
    string[] ActualCheckLabels(PreviousGeneration generation) {
        var manifest = generation.Job.Manifest.Value;
        var labels = new List<string> { host.Localize("B-rep有效实体校验通过"), host.Localize("STL水密与体积校验通过") };
        // An exact_export value of "failed" under qualification takes priority; otherwise the STEP
        // label depends only on whether any artifact has format "step".
        var exactExport = manifest.TryGetProperty("qualification", out var qualification) && qualification.TryGetProperty("exact_export", out var value)
            ? value.GetString() : null;
        labels.Add(exactExport == "failed" ? host.Localize("STEP精确导出/回读未完成，预览草稿保留") :
            manifest.GetProperty("artifacts").EnumerateArray().Any(a => a.GetProperty("format").GetString() == "step")
            ? host.Localize("STEP导出与回读校验通过") : host.Localize("STEP精确导出待完成"));
        // Native sources take the goal-evaluation path and return here; each goal is prefixed as
        // verified, conflicting or unverified from its state, and checkpoint candidates get an
        // extra note.
        if (CadPythonSource.IsNative(generation.Request.Graph)) {
            labels.Add(CadDraftPolicy.QualificationText(manifest, host.Localize));
            var goals = CadPythonGoals.Evaluate(CadPythonSource.Read(VerifiedExecutionGraph(generation.Request, generation.Intent, generation.Job)), manifest);
            labels.AddRange(goals.Results.Select(r => (r.State == "supported" ? host.Localize("已核验：") : r.State == "violated" ? host.Localize("目标冲突：") : host.Localize("未核验：")) + WorkspaceGoalText(r.Message)));
            if (manifest.GetProperty("candidate_mode").GetString() == "checkpoint")
                labels.Add(host.Localize("当前为有效主体检查点；后续执行未完成，具体目标以实测判断。"));
            return labels.ToArray();
        }
        // A missing or non-array validation_result.checks gives a single "record missing" label
        // instead of per-check labels.
        if (!manifest.TryGetProperty("validation_result", out var result) || !result.TryGetProperty("checks", out var checks) || checks.ValueKind != JsonValueKind.Array) {
            labels.Add(host.Localize("必要检查记录缺失，待核实")); return labels.ToArray();
        }
        if (checks.GetArrayLength() == 0) labels.Add(host.Localize("必要检查待完成"));
        foreach (var check in checks.EnumerateArray()) {
            string id = check.GetProperty("requirement_id").GetString();
            // Each result is matched to the requested check by id; when none matches, requested is
            // a default element whose ValueKind is Undefined, so the raw id is used as the name.
            var requested = generation.Request.Graph.GetProperty("checks").EnumerateArray().FirstOrDefault(c => c.GetProperty("id").GetString() == id);
            // Dimension checks are named by axis (x width, y depth, z height); any other axis
            // keeps the id.
            string name = requested.ValueKind == JsonValueKind.Object && requested.GetProperty("type").GetString() == "dimension" ? requested.GetProperty("axis").GetString() switch {
                "x" => host.Localize("宽度"), "y" => host.Localize("深度"), "z" => host.Localize("高度"), _ => id } : id;
            // Only a JSON true counts as passed; false, null or any other value is shown as failed
            // or pending, and actual/expected are appended only when both are present.
            labels.Add(name + "：" + (check.GetProperty("passed").ValueKind == JsonValueKind.True ? host.Localize("通过") : host.Localize("未通过/待核实")) +
                (check.TryGetProperty("actual", out var actual) && check.TryGetProperty("expected", out var expected)
                    ? string.Format(CultureInfo.CurrentCulture, host.Localize("（实际{0}，期望{1}）"), actual, expected) : ""));
        }
        return labels.ToArray();
    }
    /// <summary>
    /// Several codes share one message; any unknown code, including null, falls to the generic "not
    /// accepted" text.
    /// </summary>
    static string DeliveryMessage(string code)=>code switch{"PROJECT_COUNT_LIMIT"=>"云端工程名额已满（普通用户最多 100 个，含未保存设计）。请在“我的设计”删除不需要的云端工程；隐藏或删除单个版本不会释放名额。","PROJECT_EXPIRED"=>"此云端工程已到期，不能继续恢复或修改。已保存到本机的工程仍保留；重试不会延长期限。","PROJECT_DELETED"=>"此云端工程已删除，不能恢复或继续提交。已保存到本机的工程仍保留。","PROJECT_STORAGE_LIMIT"=>"云端存储容量不足，请清理不需要的云端数据后再试；容量与工程数量分别计算。","OBJECT_DOWNLOADS_UNAVAILABLE"=>"当前服务未开放兼容的 OSS 下载，请稍后再试。原任务和本机文件已保留。","OBJECT_DOWNLOAD_PROTOCOL_UNSUPPORTED"=>"当前服务未开放兼容的 OSS 下载，请稍后再试。原任务和本机文件已保留。","OBJECT_NOT_READY"=>"云端文件仍在发布，稍后可重试下载，无需重新生成模型。","LOGIN_REQUIRED"=>"登录已失效，请重新登录后重试原请求。","SOURCE_PREPARATION_FAILED"=>"原工程的云端源暂不可用，修改消息尚未发送。输入和原件已保留；请核对原工程，或结束本次设计后选择可用源。","CLIENT_UPDATE_REQUIRED"=>"此方案包含新版需求说明，请更新 App 后继续。原任务已保留，不会重新建模。","FORBIDDEN"=>"当前账号没有操作权限，请核对账号后重试原请求。","DAILY_QUOTA_EXHAUSTED"=>"今日新建模型可用次数已用完，请查看剩余额度或次日继续。","MODEL_STRUCTURE_QUOTA_EXHAUSTED"=>"当前模型的 3 次结构修改已用完或正在处理中；参数修改额度独立计算。","MODEL_PARAMETER_QUOTA_EXHAUSTED"=>"当前模型的 10 次参数修改已用完或正在处理中。","MODEL_DAILY_BUDGET_EXHAUSTED"=>"今日模型费用预算不足，请稍后重试原请求。","MODEL_NEW_INTERACTIONS_PAUSED"=>"服务器暂时暂停接收新的建模需求。本次需求已保存在本机，未调用模型、未扣次数；恢复后可重试原请求。","MODEL_MAINTENANCE"=>"服务器暂时暂停接收新的建模需求。本次需求已保存在本机，未调用模型、未扣次数；恢复后可重试原请求。","RATE_LIMITED"=>"请求过于频繁，请稍后重试原请求。","USER_ADMISSION_FULL"=>"当前账号的执行或等待任务已达上限，请等待已有任务结束后重试原请求。本次没有扣次。","USER_QUEUE_FULL"=>"当前账号的执行或等待任务已达上限，请等待已有任务结束后重试原请求。本次没有扣次。","GLOBAL_ADMISSION_FULL"=>"服务器等待任务已达上限，请稍后重试原请求。本次没有扣次。","GLOBAL_QUEUE_FULL"=>"服务器等待任务已达上限，请稍后重试原请求。本次没有扣次。","PLAN_VERSION_CONFLICT"=>"当前方案版本已变化，原请求未创建建模任务，请核对方案。","DESIGN_INTENT_CONFIRMATION_REQUIRED"=>"需要先核对最新的逐条需求内容再确认建模，原请求未扣次数。旧版客户端请更新后再操作。","PLAN_CONFIRMATION_REQUIRED"=>"需要先生成方案并核对逐条需求，再明确确认建模。原请求未扣次数。",_=>"服务器未接受原请求，请核对需求或联系管理员。"};
    /// <summary>
    /// Disposes the HTTP clients and the gate; ossDownloads may be null.
    /// </summary>
    public void Dispose() { ossDownloads?.Dispose(); fileHttp.Dispose(); http.Dispose(); gate.Dispose(); }
    /// <summary>
    /// The token callback refuses to fetch a token once the account has switched, so a gateway
    /// built for an old account cannot send with the new account's token. The shared authorized
    /// sender is passed only when local development is not allowed.
    /// </summary>
    CadUnifiedGateway DrawingGateway(string account) => new(http, cancellation => {
        if (account != Account) throw new OperationCanceledException("账号已切换。");
        return host.GetTokenAsync(cancellation);
    }, fileHttp, AiCadFeature.IsEnabled, allowLocalDevelopment,
        allowLocalDevelopment ? null : SharedAuthorizedSend, ossDownloads);
    /// <summary>
    /// Returns null when there are no drawing assets. Asset ids go through Guid.Parse, so a
    /// malformed id throws, while an unparsable previous id just becomes null. Each call gets a
    /// fresh Guid.
    /// </summary>
    static CadDrawingInput DrawingPayload(AiCadCommandPayload payload) =>
        payload.DrawingAssets is not { Length: > 0 } ? null : new(Guid.NewGuid(),
            payload.DrawingAssets.Select(Guid.Parse).ToArray(),
            Guid.TryParse(payload.DrawingPrevious, out var previous) ? previous : default(Guid?),
            payload.DrawingAnswers);
    /// <summary>
    /// The folder name is the lowercase hex SHA-256 of the UTF-8 account string. The folder is
    /// created on every call, so callers may write into it straight away.
    /// </summary>
    string DrawingDirectory(string account) {
        string path = Path.Combine(host.AppDataDirectory, "aicad-drawings",
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account))).ToLowerInvariant());
        Directory.CreateDirectory(path);
        return path;
    }
    public string DrawingDraftDirectory => DrawingDirectory(Account);
    public async Task<bool> DrawingEnabledAsync(CancellationToken token) {
        string account = Account;
        // Reports enabled only when the capabilities contain an "enabled" property that is true.
        var capabilities = await DrawingGateway(account).DrawingCapabilitiesAsync(token);
        if (account != Account) throw new OperationCanceledException("账号已切换。");
        return capabilities.TryGetProperty("enabled", out var enabled) && enabled.GetBoolean();
    }
    public async Task<CadDrawingAsset> UploadDrawingAsync(Guid id, byte[] bytes, CancellationToken token) {
        string account = Account;
        var transport = DrawingGateway(account);
        // The hash is taken before upload so the server receipt can be checked; a different id or
        // original hash (compared case-insensitively) throws DRAWING_RECEIPT_MISMATCH and no image
        // is stored.
        string originalHash = CadCanonicalJson.ResourceHash(bytes);
        var asset = await transport.UploadDrawingAsync(id, bytes, token);
        if (asset.Id != id || !string.Equals(asset.OriginalHash, originalHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("DRAWING_RECEIPT_MISMATCH");
        var image = await transport.DrawingImageAsync(asset, token);
        if (account != Account) throw new OperationCanceledException("账号已切换。");
        // The preview is cached as <ImageHash>.png, the same name DrawingAsync and
        // DrawingImageAsync use.
        await File.WriteAllBytesAsync(Path.Combine(DrawingDirectory(account), asset.ImageHash + ".png"), image, token);
        return asset;
    }
    public async Task<CadDrawingSnapshot> DrawingAsync(string designId, Guid? job, CancellationToken token) {
        string account = Account;
        Guid? interaction = null;
        // The interaction is only loaded for a design this workspace owns, and it is dropped when
        // a job is given, so the cache key is the job id whenever one exists.
        if (designId != null && Owns(designId)) {
            interaction = (await Load(designId, token, true)).Interaction?.Id;
            if (job != null) interaction = null;
        }
        string key = job?.ToString("D") ?? interaction?.ToString("D") ?? null;
        if (key == null) return null;
        string path = Path.Combine(DrawingDirectory(account), key + ".json");
        CadDrawingSnapshot cached = null;
        // An unreadable cache file is treated as absent rather than failing the call.
        if (File.Exists(path)) try { cached = JsonSerializer.Deserialize<CadDrawingSnapshot>(await File.ReadAllTextAsync(path, token)); } catch (JsonException) { }
        if (account != Account) throw new OperationCanceledException("账号已切换。");
        // Job snapshots are taken as fixed: a cached one is returned without contacting the
        // server.
        if (job != null && cached != null) return cached;
        try {
            var transport = DrawingGateway(account);
            var result = await transport.DrawingAsync(interaction, job, token);
            if (account != Account) throw new OperationCanceledException("账号已切换。");
            if (result == null) return cached;
            foreach (var asset in result.Assets) {
                string destination = Path.Combine(DrawingDirectory(account), asset.ImageHash + ".png");
                // Images already on disk are not fetched again; a 404 for one image is skipped so
                // the snapshot is still saved.
                if (!File.Exists(destination)) try {
                    string target = destination;
                    var data = await transport.DrawingImageAsync(asset, token);
                    await File.WriteAllBytesAsync(target, data, token);
                } catch (CadUnifiedException exception) when (exception.Status == 404) { }
            }
            if (account != Account) throw new OperationCanceledException("账号已切换。");
            // Writes to a unique pending file and then moves it over the cache file, so a reader
            // never sees half-written JSON.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".pending";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(result), token);
            File.Move(temporary, path, true);
            return result;
        } catch (Exception exception) when (exception is HttpRequestException or IOException) {
            if (account != Account) throw new OperationCanceledException("账号已切换。");
            return cached;
        }
    }
    public async Task<byte[]> DrawingImageAsync(CadDrawingAsset asset, CancellationToken token) {
        string account = Account;
        string path = Path.Combine(DrawingDirectory(account), asset.ImageHash + ".png");
        // Returns null when the image was never cached, and also when the stored bytes no longer
        // hash to asset.ImageHash.
        if (!File.Exists(path)) return null;
        var bytes = await File.ReadAllBytesAsync(path, token);
        if (account != Account) throw new OperationCanceledException("账号已切换。");
        return CadCanonicalJson.ResourceHash(bytes) == asset.ImageHash ? bytes : null;
    }
    /// <summary>
    /// Chooses the event stream to follow: none once the cloud side is closed; the session while
    /// the interaction is queued or running; otherwise the job; otherwise the session; null when
    /// none of these exist.
    /// </summary>
    static (string Stream, Guid SubjectId)? EventTarget(Record record) => record.CloudClosedReason != null ? null :
        record.Interaction?.State is "queued" or "running" && record.Session != null ? ("session", record.Session.Id) :
        record.Job != null ? ("job", record.Job.Id) : record.Session == null ? null : ("session", record.Session.Id);
}
