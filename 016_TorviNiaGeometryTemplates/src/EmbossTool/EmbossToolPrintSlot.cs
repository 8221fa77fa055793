using System.Collections.Generic;
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>A print-unit slot: its role, its frame, its offsets and its size.</summary>
public sealed record EmbossToolPrintSlot(string Role, CadRigidPose Frame, double Dx, double Dy, double Dz,
    IReadOnlyList<double> Size, double Left);
