using System.Threading;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

// Host fields of the template editors (build tickets, pending notes, evaluation and fix keys,
// confirmation and queue state) read and written across the numbered partial files.
public sealed partial class CadEditorViewModel
{
    private string? _pclEvalKey;
    private TorviNia.Geometry.Templates.PlantClip.PlantClipModel? _pclLastModel;
    private CancellationTokenSource? _pclEvalCancel;
    private Task<string>? _pclConfirmTask;
    private bool _pclConfirming;
    private long _pclConfirmSerial;
}
