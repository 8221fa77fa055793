/*
 * Contract for one named cache part that reports its size as a long and can be cleared, both async
 * and cancellable.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PriraFen.Core.Caching;

public interface IAppCacheComponent
{
  string Name { get; }

  Task<long> GetSizeAsync(CancellationToken cancellationToken);

  Task<AppCacheComponentClearResult> ClearAsync(CancellationToken cancellationToken);
}
