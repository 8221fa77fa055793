// Left out of the build (011_remove.txt): moved unchanged from CadEditorViewModel.AbandonFinishGates.cs. Called nowhere;
// written against a SplitCollarModel / SplitCollarPiecePenetrates that no part has (016's model is
// SplitCollarEvaluation).
using System.Collections.Generic;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private static void AddSplitCollarPieceRect(double x0, double x1, double y0, double y1, string name,
        SplitCollarModel model, List<Vector2[]> dangers, List<Vector2[]> warns)
    {
        (SplitCollarPiecePenetrates(model, name) ? dangers : warns).Add(StcRect(
            x0, y0, x1, y1));
    }
}
