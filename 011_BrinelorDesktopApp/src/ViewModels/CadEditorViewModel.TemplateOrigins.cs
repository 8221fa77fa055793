using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Placement origin of the part set each template host is editing (set when the host opens,
    // updated from the committed result).
    private CadVector3 _hstOrigin, _deskOrigin, _stcOrigin, _srkOrigin, _penOrigin, _nkrOrigin, _lidOrigin, _lhkOrigin, _doorOrigin, _pclOrigin,
        _hpdOrigin, _plnOrigin, _shwOrigin, _pcoOrigin, _clipOrigin;

    // Plant-clip host notes: the note shown once after the next build, and the switch-draft note
    // kept with the hash of the values it was made for.
    private Func<string>? _pclNote;
    private (string Hash, Func<string> Text)? _pclSwitchDraftNote;

    // Edit-session generation of each template host, raised on every open (as _bgcGeneration).
    private long _doorGeneration, _lidGeneration, _lhkGeneration, _penGeneration, _pclGeneration, _srkGeneration;
}
