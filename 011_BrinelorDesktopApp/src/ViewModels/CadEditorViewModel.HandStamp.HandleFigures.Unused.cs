using System.Linq;
using System.Numerics;
using Avalonia.Media;
using Clipper2Lib;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

namespace Brinelor.Desktop.App.ViewModels;

// Left out of the build (011_remove.txt): moved unchanged from CadEditorViewModel.HandStamp.HandleFigures.cs.
public sealed partial class CadEditorViewModel
{
    /// Semantic tone for a contact state.
    private static PpSemanticTone HandStampContactTone(HandStampContactState state) => state switch
    {
        HandStampContactState.Rebound => PpSemanticTone.Danger,
        HandStampContactState.Settling => PpSemanticTone.Notice,
        HandStampContactState.WorkStart => PpSemanticTone.Success,
        _ => PpSemanticTone.Warning
    };

}
