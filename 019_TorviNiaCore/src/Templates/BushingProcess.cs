namespace TorviNia.Core.Templates;

/// <summary>Process facts from C8 -> Process (Material / Device / LayerHeight).</summary>
public sealed record BushingProcess(string Material, string Device, double LayerHeight);
