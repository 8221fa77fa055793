using System;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates
{
    /// <summary>
    /// Sealed decision type for desk tray slot edge inference.
    /// </summary>
    public sealed record DeskTrayEdge(bool Ok, CadVector2 Center, CadVector2 Tangent, CadVector2 Normal, double Half, bool Curved, string? Reason = null);
}
