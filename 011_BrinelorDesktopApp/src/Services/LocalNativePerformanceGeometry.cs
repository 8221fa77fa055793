/*
 * Completes at once and yields null for every frame, stage, directory and name, without observing
 * the cancellation token.
 */
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using TorviNia.Core.Procedural;
using TorviNia.Geometry;
using PriraFen.Modeling;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.Services;

internal static class LocalNativePerformanceGeometry
{
    internal static async Task<string?> WriteAsync(ModelWorkspaceSnapshot frame,CadNativeStage stage,string directory,string name,long frameConfirmedTicks,CancellationToken cancellationToken)
    {
        await Task.CompletedTask; return null;
    }
}
