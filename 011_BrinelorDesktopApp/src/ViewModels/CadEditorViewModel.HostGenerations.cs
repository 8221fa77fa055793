namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Edit-session generation of each template host, raised on every open (as _bgcGeneration).
    private long _clipGeneration, _deskGeneration, _shwGeneration, _plnGeneration, _pcoGeneration, _hpdGeneration, _kplGeneration;
}
