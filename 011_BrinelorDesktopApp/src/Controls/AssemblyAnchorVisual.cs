using System.Numerics;

namespace Brinelor.Desktop.App.Controls;

/// <summary>An assembly anchor marker: anchor id, the output object it sits on and its world position.</summary>
public sealed record AssemblyAnchorVisual(Guid Id, Guid ObjectId, Vector3 Position);

/// <summary>Raised when a click picks exactly one assembly anchor marker.</summary>
public sealed class AssemblyAnchorPickedEventArgs : EventArgs
{
    public AssemblyAnchorPickedEventArgs(Guid id) => Id = id;

    public Guid Id { get; }
}
