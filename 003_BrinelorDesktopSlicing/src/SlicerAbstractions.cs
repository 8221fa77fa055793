/*
 * Declares the slicer engine kinds, artifact states and support facet kinds, plus a validation
 * failure carrying a resource key and its arguments.
 */
namespace Brinelor.Desktop.Slicing;

public enum SlicerEngineKind { Cura, Orca }

public interface ISlicerSettingValidationFailure
{
    string ResourceKey { get; }
    IReadOnlyList<object?> ResourceArguments { get; }
}

public enum SliceArtifactState { Ready, Stale, Invalid, Verified }

public enum SliceSupportFacetKind
{
    Enforcer,
    Blocker
}
