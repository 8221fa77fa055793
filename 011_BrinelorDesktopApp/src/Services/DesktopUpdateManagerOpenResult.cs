/*
 * Reports whether the update manager was launched through the recovery bootstrap.
 */
namespace Brinelor.Desktop.App.Services
{
    public sealed record DesktopUpdateManagerOpenResult(bool UsesRecoveryBootstrap);
}
