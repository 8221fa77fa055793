/*
 * Pairs a read-only override map with a user Orca profile configuration.
 */
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed record OrcaProfileSettingsDialogResult(
    IReadOnlyDictionary<string, string> Overrides,
    OrcaUserProfileConfiguration Configuration);
