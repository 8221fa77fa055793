/*
 * Streams a signed-in account's saved designs as small batches of summaries, and reports its
 * remaining generation quota. Both methods take the shared gate for each unit of work and call
 * CheckFileOwner or compare Account afterwards, so a switch of account mid-request aborts the
 * request instead of mixing data. Listing first runs server recovery, then reads unseen local
 * "ops-*.json" records. It repeats while recovery reports a job, so designs restored by later
 * recovery passes also get listed.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using TorviNia.AiClient;
using TorviNia.AiServer.Contracts;
using Brinelor.Desktop.AiCad.Models;
using Brinelor.Desktop.Accounts;
using TorviNia.Core.Services;

namespace Brinelor.Desktop.AiCad;

public sealed partial class AiCadUnifiedWorkspace : IDisposable
{
    public IAsyncEnumerable<IReadOnlyList<AiCadDesignSummary>> ListPagesAsync(CancellationToken token)
    {
        // The work sits in a local async iterator so the caller's token reaches it through
        // EnumeratorCancellation.
        return ListBackground(token);
        async IAsyncEnumerable<IReadOnlyList<AiCadDesignSummary>> ListBackground([EnumeratorCancellation] CancellationToken token)
        {
            string account = Account;
            // A guest has no local records, so the sequence ends empty.
            if (account == "guest")
            {
                yield break;
            }
            // Holds the ids already yielded, so a rescan after a recovery pass lists only new
            // files.
            var shown = new HashSet<string>(StringComparer.Ordinal);
            Guid? recoveredJob = null;
            bool firstBatch = true;
            do
            {
                string[] paths;
                await gate.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    CheckFileOwner(account);
                    requestAccount = account;
                    // Notice counters reset only once per listing, so unavailable records from all
                    // passes add up.
                    if (firstBatch)
                    {
                        listNoticeAccount = account;
                        unavailableRecords = 0;
                        recoveryUnavailable = false;
                    }
                    try
                    {
                        if (Enabled)
                        {
                            if (firstBatch)
                            {
                                await RecoverActiveDesign(token).ConfigureAwait(false);
                            }
                            recoveredJob = await RecoverServerTasks(token, recoveredJob).ConfigureAwait(false);
                        }
                    }
                    catch (Exception exception) when (CadDataFailure.IsRecordFailure(exception) || exception is HttpRequestException ||
                                                      exception is OperationCanceledException && !token.IsCancellationRequested && account == Account)
                    {
                        // A failed recovery still lists local files; clearing recoveredJob makes
                        // this pass the last.
                        token.ThrowIfCancellationRequested();
                        CheckFileOwner(account);
                        recoveryUnavailable = true;
                        recoveredJob = null;
                    }
                    string root = RootFor(account);
                    // Newest write time first, with ties ordered by ordinal path so the order is
                    // stable.
                    paths = !Directory.Exists(root)
                        ? Array.Empty<string>()
                        : Directory.EnumerateFiles(root, "ops-*.json").Where(path => !shown.Contains(Path.GetFileNameWithoutExtension(path)))
                            .OrderByDescending(File.GetLastWriteTimeUtc).ThenBy(path => path, StringComparer.Ordinal)
                            .ToArray();
                }
                finally
                {
                    // The gate is released before yielding, so it is never held while the consumer
                    // handles a batch.
                    gate.Release();
                }
                firstBatch = false;
                // Twelve files give batches of 5, 5 and 2, each loaded under a fresh gate hold.
                foreach (string[] batch in paths.Chunk(5))
                {
                    List<AiCadDesignSummary> summaries = new();
                    await gate.WaitAsync(token).ConfigureAwait(false);
                    try
                    {
                        CheckFileOwner(account);
                        requestAccount = account;
                        foreach (string path in batch)
                        {
                            string id = Path.GetFileNameWithoutExtension(path);
                            // Marked as shown even if loading fails, so a broken record is not
                            // retried on the next pass.
                            shown.Add(id);
                            try
                            {
                                AiCadDesignView view = View(await Load(id, token, false).ConfigureAwait(false));
                                summaries.Add(new AiCadDesignSummary(view.DesignId, view.Title, view.Stage, view.UpdatedAt, null,
                                    view.ProjectId, null));
                            }
                            catch (Exception exception) when (CadDataFailure.IsRecordFailure(exception))
                            {
                                token.ThrowIfCancellationRequested();
                                CheckFileOwner(account);
                                // An unreadable record is counted and skipped rather than ending
                                // the listing.
                                unavailableRecords++;
                            }
                        }
                    }
                    finally
                    {
                        gate.Release();
                    }
                    // A batch where every record failed yields nothing.
                    if (summaries.Count > 0)
                    {
                        yield return summaries;
                    }
                }
            } while (recoveredJob.HasValue);
        }
    }

    /// <summary>
    /// A signed-in user gets a per-model quota when a design resolves to a job, otherwise the
    /// account quota; network or file failures return a retry message instead of throwing.
    /// </summary>
    public async Task<AiCadQuotaReading> QuotaAsync(string? designId, CancellationToken token)
    {
        if (Account == "guest")
        {
            return new AiCadQuotaReading("登录后查看剩余额度。", null);
        }
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            string account = Account;
            requestAccount = account;
            CadUnifiedQuota quota = await gateway.QuotaAsync(token).ConfigureAwait(false);
            Guid? modelJob = null;
            if (designId != null)
            {
                Record record = await Load(designId, token, true).ConfigureAwait(false);
                Check(record);
                // Prefers the current job, then the last completed earlier generation, then the
                // source job. If none of these exists, only the account quota is shown.
                modelJob = record.Job?.Id ?? (record.PreviousGenerations.LastOrDefault(generation => generation.Job.State == "completed")?.Job.Id ?? record.SourceJobId);
            }
            CadUnifiedModelQuota? model = modelJob is Guid job ? await gateway.ModelQuotaAsync(job, token).ConfigureAwait(false) : null;
            // A switched account must not receive the previous account's quota.
            if (account != Account)
            {
                throw new OperationCanceledException("账号已切换。");
            }
            return new AiCadQuotaReading(model is null ? AiCadQuotaText.Format(quota, null) : AiCadQuotaText.Structure(model), model);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested && requestAccount == Account)
        {
            // Reached only when the cancellation did not come from the token and the account is
            // unchanged, so the account-switch exception thrown above still propagates.
            return new AiCadQuotaReading("剩余次数：暂时无法获取，请联网重试。", null);
        }
        catch (Exception exception) when (exception is IOException or HttpRequestException)
        {
            return new AiCadQuotaReading("暂时无法读取剩余额度，请联网刷新；以服务器核验结果为准。", null);
        }
        finally
        {
            gate.Release();
        }
    }
}
