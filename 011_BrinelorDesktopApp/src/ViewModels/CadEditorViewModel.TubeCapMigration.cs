namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // The tube-cap migration being rebuilt (instance and migration token), as _shwMigrationInFlight.
    private (Guid Instance, string Token)? _tcapMigrationInFlight;

    // A migration counts as in flight only for this exact instance and token pair.
    private bool TubeCapMigrationInFlight(Guid instance, string token)
        => _tcapMigrationInFlight is { Instance: var pending, Token: var pendingToken }
            && pending == instance && pendingToken == token;
}
