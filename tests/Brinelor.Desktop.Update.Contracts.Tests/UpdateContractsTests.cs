/*
 * Pins down two update contracts: how a command-line option value is read, and how the launcher
 * decides to accept, wait or roll back after starting a new version.
 */
using Brinelor.Desktop.Update.Contracts;

namespace Brinelor.Desktop.Update.Contracts.Tests;

public class UpdateContractsTests
{
    [Fact]
    public void OptionValueIsReadInEitherFormAndFirstWins()
    {
        // An inline "=" value and a following-argument value are both read, the first occurrence
        // wins, and option names match without regard to case. A flag with nothing after it yields
        // null.
        Assert.Equal("beta", UpdateCommandLineOptions.GetValue(["--channel=beta", "--channel", "stable"], "--channel"));
        Assert.Equal("stable", UpdateCommandLineOptions.GetValue(["--CHANNEL", "stable"], "--channel"));
        Assert.Null(UpdateCommandLineOptions.GetValue(["--channel"], "--channel"));
    }

    /// <summary>
    /// Readiness or a clean exit accepts, and a nonzero exit before ready rolls back. With no exit
    /// it waits, and an expired wait accepts.
    /// </summary>
    [Theory]
    [InlineData(true, true, 1, false, LauncherStartupDecision.Accept)]
    [InlineData(false, true, 0, false, LauncherStartupDecision.Accept)]
    [InlineData(false, true, 3, false, LauncherStartupDecision.Rollback)]
    [InlineData(false, false, 0, false, LauncherStartupDecision.Wait)]
    [InlineData(false, false, 0, true, LauncherStartupDecision.Accept)]
    public void StartupDecisionRollsBackOnlyOnAFailedExitBeforeReady(bool ready, bool exited, int code, bool expired, LauncherStartupDecision expected)
    {
        Assert.Equal(expected, LauncherStartupPolicy.Decide(ready, exited, code, expired));
    }
}
