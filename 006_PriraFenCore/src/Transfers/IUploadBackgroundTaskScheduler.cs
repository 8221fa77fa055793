/*
 * Begins a named background task with an expiry callback and returns a nullable id that EndAsync
 * takes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PriraFen.Core.Transfers;

public interface IUploadBackgroundTaskScheduler
{
  string Executor { get; }

  Task<long?> BeginAsync(string name, Action expired, CancellationToken token);

  Task EndAsync(long taskId);
}
