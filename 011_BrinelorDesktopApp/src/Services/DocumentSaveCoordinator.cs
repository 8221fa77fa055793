using System;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.Services;

/// <summary>Ordered save policy for the single Save affordance: design first, then slicing.
/// The dirty checks after each save preserve new edits made while that save was in flight.</summary>
internal static class DocumentSaveCoordinator
{
    internal static async Task<bool> SaveAsync(
        Func<bool> designDirty,
        Func<Task<bool>> saveDesign,
        Func<bool> slicingDirty,
        Func<Task<bool>> saveSlicing,
        Action refresh)
    {
        if (designDirty())
        {
            // A failed save, or new design edits that arrived while it ran, stops here so those
            // edits stay dirty and slicing is not saved.
            if (!await saveDesign() || designDirty()) return false;
            refresh();
        }
        // Slicing is saved only after the design save has succeeded, or when the design was
        // already clean.
        if (slicingDirty())
        {
            if (!await saveSlicing() || slicingDirty()) return false;
            refresh();
        }
        // Also true when nothing was dirty and nothing was saved.
        return true;
    }
}
