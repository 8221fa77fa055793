/*
 * Enumerates the reasons a slice layer event can be rejected.
 */
namespace Brinelor.Desktop.Slicing;

public enum SliceLayerEventRejection
{
    Raft,
    ByObject,
    SameLayer,
    Invalid
}
