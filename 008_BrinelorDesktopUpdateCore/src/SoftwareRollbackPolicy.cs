/*
 * Allows a rollback target only if its activation is healthy and holds exactly the required
 * component ids. No component may have a revoked release sequence, or a version below the feed's
 * minimum safe version for that id. Any violation throws InvalidOperationException.
 */
using Brinelor.Desktop.Update.Contracts;

namespace Brinelor.Desktop.Update.Core;

public static class SoftwareRollbackPolicy
{
    public static void Validate(ActivationState target, SoftwareFeed policy)
    {
        if (target.Health is not ActivationHealth.Healthy || !UpdateComponentIds.Required.SetEquals(target.Components.Keys))
        {
            throw new InvalidOperationException("没有完整健康的可回滚组合。");
        }
        foreach (var item in target.Components)
        {
            if (policy.RevokedReleaseSequences?.Contains(item.Value.ReleaseSequence) == true)
            {
                throw new InvalidOperationException("目标版本已撤回，不能回滚。");
            }
            // A component with no minimum entry passes this check.
            if (policy.MinimumSafeVersions?.TryGetValue(item.Key, out var minimum) == true && ComponentCompatibilitySolver.CompareVersions(item.Value.Version, minimum) < 0)
            {
                throw new InvalidOperationException("目标组件低于最低安全版本，不能回滚。");
            }
        }
    }
}
