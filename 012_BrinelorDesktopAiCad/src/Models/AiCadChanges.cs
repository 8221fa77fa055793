namespace Brinelor.Desktop.AiCad.Models;

/// <summary>Parametric description of a model. Only the fields the chosen <paramref name="Type"/> requires are
/// used.</summary>
public sealed record AiCadModelSpec(
    AiCadShapeType Type,
    double Width = 0,
    double Depth = 0,
    double Height = 0,
    double Slot = 0,
    double Angle = 0,
    double Channel = 0,
    int Cells = 0,
    double Wall = 0,
    double Thickness = 0,
    double Hole = 0,
    double Inset = 0,
    double BottomDiameter = 0,
    double TopDiameter = 0);

/// <summary>Position of the current CAD command inside a multi-command plan: its index and the labels of all
/// phases.</summary>
public sealed record AiCadPhaseInfo(IReadOnlyList<string> Labels, int Index);

/// <summary>A message of the AI flow, optionally tied to a command and marked with the kind of command it belongs
/// to.</summary>
public sealed record AiCadMessage(
    AiCadMessageRole Role,
    string Text,
    DateTimeOffset At,
    string? CommandId = null,
    AiCadCommandType? Kind = null);
