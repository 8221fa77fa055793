/*
 * Value record for one print slot: a role, a frame pose, Dx/Dy/Dz and a size list.
 */
using System.Collections.Generic;
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.Stencil;
public sealed record StencilPrintSlot(string Role, CadRigidPose Frame, double Dx, double Dy, double Dz, IReadOnlyList<double> Size);
