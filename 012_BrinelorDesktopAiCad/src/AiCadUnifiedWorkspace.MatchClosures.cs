/*
 * Small helper classes that each hold a few values set by their caller and expose predicate or
 * conversion methods, mostly used to filter or match previous generations, local projects,
 * acceptances, messages and file transfers against one captured job, record, project or upload.
 * TaskRecordLookup finds the stored operation record for a task, or creates and saves one if none
 * exists. CandidateView turns a generation into a displayable candidate and a requirement into
 * text. RefreshScope binds a refresh callback and token requests to the account that was active
 * when it was set up.
 */
using System.Text;
using System.Text.Json;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using Brinelor.Desktop.AiCad.Models;

namespace Brinelor.Desktop.AiCad;

public sealed partial class AiCadUnifiedWorkspace : IDisposable
{
    private sealed partial class TaskRecordLookup
    {
        /// <summary>
        /// Scans the account's ops-*.json records and returns the id of the first one whose session
        /// matches and whose TaskId matches; when TaskId is null, the interaction id is compared
        /// instead. If none matches, a new record with id "ops-" plus the task Guid in "N" format
        /// (32 hex digits, no hyphens) is saved and that id is returned.
        /// </summary>
        internal async Task<string> FindOrCreateRecordIdAsync()
        {
            if (!item.SessionId.HasValue || !item.TaskId.HasValue)
            {
                throw new InvalidOperationException("此设计暂无可读取的任务。");
            }

            Guid sessionId = item.SessionId.Value;
            Guid taskId = item.TaskId.Value;
            // A missing account directory yields an empty sequence, so the method goes straight to
            // creating a new record.
            IEnumerable<string> files = (Directory.Exists(arf.RootFor(arf.Account)) ? Directory.EnumerateFiles(arf.RootFor(arf.Account), "ops-*.json") : Array.Empty<string>());
            foreach (string file in files)
            {
                try
                {
                    Record existing = await arf.Load(Path.GetFileNameWithoutExtension(file), token, false);
                    if (existing.Session?.Id == sessionId && (existing.TaskId ?? existing.Interaction?.Id) == taskId)
                    {
                        return existing.Id;
                    }
                }
                catch (Exception ex) when (CadDataFailure.IsRecordFailure(ex))
                {
                    // A record that fails to load is skipped so the scan can continue, but a
                    // requested cancellation still stops the whole lookup here.
                    token.ThrowIfCancellationRequested();
                }
            }

            string id = "ops-" + taskId.ToString("N");
            // Any file already at the derived path was not matched by the scan, so it either
            // failed to load or belongs to another session; throwing keeps it from being
            // overwritten.
            if (File.Exists(arf.PathFor(id, arf.Account)))
            {
                throw new InvalidDataException("原设计记录无法读取，请保留原文件。");
            }

            // Capabilities are fetched before anything is written, so a failure here leaves no new
            // file behind.
            JsonElement capabilities = await arf.gateway.CapabilitiesAsync(token);
            Record record = new Record
            {
                Id = id,
                Account = arf.Account,
                Original = item.Title,
                Title = item.Title,
                Session = new CadUnifiedSession(sessionId, 0L, "draft"),
                TaskId = taskId,
                Interaction = new CadUnifiedInteraction(taskId, sessionId, item.State, null, null, null, 0L, null, null, null, null, null, null),
                Capabilities = capabilities,
                TaskSnapshotPending = true,
                Updated = item.UpdatedAt
            };
            // The record starts at session revision 0 in "draft" state with TaskSnapshotPending
            // set, and the returned id is the one it was saved under.
            await arf.Save(record, token);
            return id;
        }
    }

    private sealed class HeadMatch
    {
        public CadProjectSnapshot candidate;

        internal bool IsCandidateProject(CadCloudProject head)
        {
            return head.Id == candidate.Document.ProjectId;
        }
    }

    private sealed class AcceptanceMatch
    {
        public CadUnifiedJob job;

        public bool copy;

        internal bool MatchesJobAndCopy(CloudAcceptance a)
        {
            return a.Job == job.Id && a.AsNewProject == copy;
        }

        internal bool IsPendingForJob(CloudAcceptance a)
        {
            return a.Job == job.Id && !a.Conflict && a.Accepted == null;
        }
    }

    private sealed class UnshownFilter
    {
        public HashSet<string> shown;

        internal bool IsUnshown(string p)
        {
            return !shown.Contains(Path.GetFileNameWithoutExtension(p));
        }
    }

    private sealed class CandidateProjectMatch
    {
        public Record record;

        internal bool IsFromCandidate(AiCadLocalProject p)
        {
            if (p.DesignId == record.Id)
            {
                int? fromVersion = p.FromVersion;
                int candidateVersion = record.CandidateVersion;
                // HasValue is checked because GetValueOrDefault turns a null FromVersion into 0;
                // without that check, a project with no FromVersion would match a CandidateVersion
                // of 0.
                return fromVersion.GetValueOrDefault() == candidateVersion && fromVersion != null;
            }

            return false;
        }
    }

    private sealed class SourceSelection
    {
        public CadProjectSnapshot source;

        internal bool IsMissingFromSource(Guid id)
        {
            // True when no source object has this id; an empty source object list also yields
            // true.
            return SourceObjects(source.Document).All<(Guid, string)>(((Guid Id, string Title) b) => b.Id != id);
        }

        internal bool IsSelected((Guid Id, string Title) b)
        {
            return source.Document.SelectedObjectIds.Contains(b.Id);
        }
    }

    private sealed class PreviousJobFilter
    {
        public CadUnifiedJob previousJob;

        internal bool IsOtherJob(PreviousGeneration g)
        {
            return g.Job.Id != previousJob.Id;
        }
    }

    private sealed class JobFilter
    {
        public CadUnifiedJob job;

        internal bool IsOtherJob(PreviousGeneration g)
        {
            return g.Job.Id != job.Id;
        }
    }

    private sealed class ResponseMessageMatch
    {
        public CadUnifiedInteraction response;

        internal bool MatchesResponse(AiCadMessage m)
        {
            // Matches only when CommandId holds the response id in "D" format (hyphenated,
            // lowercase); MatchesResponseCommand below applies the same test.
            return m.CommandId == response.Id.ToString("D");
        }

        internal bool MatchesResponseCommand(AiCadMessage m)
        {
            return m.CommandId == response.Id.ToString("D");
        }
    }

    private sealed class AttemptMatch
    {
        public CadUnifiedJob attempt;

        internal bool IsAttempt(PreviousGeneration g)
        {
            return g.Job.Id == attempt.Id;
        }
    }

    private sealed class NextJobMatch
    {
        public CadUnifiedJob next;

        internal bool IsNextJob(PreviousGeneration g)
        {
            return g.Job.Id == next.Id;
        }
    }

    private sealed class CandidateView
    {
        public Record record;

        public int candidateVersion;

        public JsonElement graph;

        public string printerNote;

        public int revision;

        public string printerName;

        public AiCadUnifiedWorkspace workspace;

        internal bool IsUpToCandidate(PreviousGeneration g)
        {
            // The bound is inclusive, so the candidate version itself is kept.
            return g.Version <= record.CandidateVersion;
        }

        internal bool IsFromCandidate(AiCadLocalProject p)
        {
            if (p.DesignId == record.Id)
            {
                int? fromVersion = p.FromVersion;
                int candidate = candidateVersion;
                // Same test as CandidateProjectMatch, except it compares against the
                // candidateVersion captured here rather than the record's current
                // CandidateVersion.
                return fromVersion.GetValueOrDefault() == candidate && fromVersion != null;
            }

            return false;
        }

        internal bool IsSameProject(AiCadLocalProject p)
        {
            return p.ProjectId == record.ProjectId;
        }

        internal string DescribeRequirement(CadIntentRequirement r)
        {
            // The first line is the description plus whether checking is automated. The second
            // line depends on SourceKind: design_default shows the system default (in draft form
            // when the graph is an editable draft), existing_model shows a fixed note,
            // printer_context shows printerNote, and any other kind quotes SourceText.
            return $"{r.Description}（{((r.Verification == "automated") ? "建模时执行检查" : "仍需人工或实物验证")}）\n{((r.SourceKind == "design_default") ? ("系统建议：" + (IsEditableDraft(graph) ? CadDesignDefaults.DisplayDraft(r, graph) : CadDesignDefaults.Display(r))) : ((r.SourceKind == "existing_model") ? "依据：当前模型中保持不变的内容" : ((!(r.SourceKind == "printer_context")) ? ("对应原话：" + r.SourceText) : ("依据：" + printerNote))))}";
        }

        internal AiCadCandidate ToCandidate(PreviousGeneration g)
        {
            // Dimensions come from the job manifest, which must have a value. Each part's
            // dimensions_mm entries are labelled by position as width, depth and height, so a part
            // may have at most three entries. Values are formatted with "0.###", so 12.34567
            // becomes "12.346 mm".
            return new AiCadCandidate(g.Version, revision, printerName, g.Job.CreatedAt, null, null, Array.Empty<string>(), IsEditableDraft(g.Request.Graph) ? "可编辑草稿；实际几何已生成，检查和图片意见请核对当前状态" : "实体、网格和导出回读检查已通过", "请旋转模型核对外观和要求", g.Job.Manifest.Value.GetProperty("parts").EnumerateArray().SelectMany((JsonElement p) => p.GetProperty("dimensions_mm").EnumerateArray()
                .Select((JsonElement d, int i) => new AiCadKeyValue(p.GetProperty("part_id").GetString() + " " + new string[3] { "宽", "深", "高" }[i], d.GetDouble().ToString("0.###") + " mm"))).ToArray(), new string[2] { "外观和使用要求请自行核对", "打印、装配与承载尚未经实物验证" }, workspace.ActualCheckLabels(g), Array.Empty<AiCadChange>(), g.Rejected);
        }
    }

    private sealed class RefreshScope
    {
        public AiCadUnifiedWorkspace workspace;

        public Func<CancellationToken, Task> changed;

        public CancellationToken token;

        public string id;

        public string account;

        /// <summary>
        /// Once the workspace has switched to another account, the request throws
        /// OperationCanceledException, so callers treat the switch as a cancellation.
        /// </summary>
        internal Task<string> GetTokenAsync(CancellationToken cancellation)
        {
            if (account != workspace.Account)
            {
                throw new OperationCanceledException("账号已切换。");
            }

            return workspace.host.GetTokenAsync(cancellation);
        }

        /// <summary>
        /// Returns true after the callback completes. A read failure is logged and returns false
        /// only when the token is not cancelled and the account is unchanged; every other exception
        /// propagates to the caller.
        /// </summary>
        internal async Task<bool> RefreshAsync()
        {
            try
            {
                await changed(token);
                return true;
            }
            catch (Exception exception) when (AiCadProgressFailure.IsReadFailure(exception) && !token.IsCancellationRequested && account == workspace.Account)
            {
                var issue = AiCadProgressFailure.Describe(exception, "page_refresh");
                AiCadLog.Warning("[Unified CAD] 页面快照待恢复 id={DesignId} kind={Kind} code={Code}", id, issue.Kind, issue.Code);
                return false;
            }
        }
    }

    private sealed class UploadMatch
    {
        public Guid upload;

        internal bool IsUpload(FileTransfer p)
        {
            // Matches a transfer by the upload id in its request.
            return p.Request.UploadId == upload;
        }
    }

    private sealed class ForkMatch
    {
        public FileFork fork;

        internal bool IsForkUpload(FileTransfer p)
        {
            // Matches a transfer whose request upload id equals the fork's Upload.
            return p.Request.UploadId == fork.Upload;
        }
    }
}
