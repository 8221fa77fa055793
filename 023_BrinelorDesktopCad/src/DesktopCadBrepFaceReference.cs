/*
 * Declares an immutable value record that pairs an instance Guid with a role string.
 */
using System.Collections.Concurrent;
using System.Numerics;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Cad;

public sealed record DesktopCadBrepFaceReference(Guid Instance, string Role);
