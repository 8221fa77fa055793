/*
 * Drains background tasks at shutdown so that cancellation or faults never make the combined wait
 * throw. Each task's exception is either dropped, if it is a cancellation, or passed to the report
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// 关闭时的后台任务收尾边界：后台任务取消不是用户操作错误，
/// 也不能让关闭流程因取消或故障在 <see cref="Task.WhenAll"/> 上抛出。
/// 真实故障交给报告回调。
/// </summary>
internal static class BackgroundTaskDrain
{
    internal static Task WaitAsync(
        IEnumerable<Task> tasks,
        Action<Exception> report)
    {
        // Each task is wrapped in a handler, so the returned task completes successfully once
        // every wrapped task finishes.
        return Task.WhenAll(
            tasks.Select(async task =>
            {
                try
                {
                    await task.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // A failing report callback is swallowed too, so one bad reporter cannot fault
                    // the drain.
                    try
                    {
                        report(ex);
                    }
                    catch
                    {
                    }
                }
            }));
    }
}
