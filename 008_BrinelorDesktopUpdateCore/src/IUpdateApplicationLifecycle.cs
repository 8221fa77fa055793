using Brinelor.Desktop.Update.Contracts;

namespace Brinelor.Desktop.Update.Core;

/// <summary>How the update manager stops the desktop app before a switch and brings it back after.</summary>
public interface IUpdateApplicationLifecycle
{
    Task ValidateRestartAsync(SoftwareFeed target, CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
    Task EnsurePreparedAsync(ActivationState target, CancellationToken cancellationToken);
    Task RestartAsync(ActivationState activation, CancellationToken cancellationToken);
}
