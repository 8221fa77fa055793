/*
 * Declares private immutable records nested in the session class, bundling values for template
 * previews, coordinate-frame undo steps, generated template names and a suspended design's state.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using TorviNia.Core.Editing;
using TorviNia.Core.Geometry;
using TorviNia.Core.Importing;
using TorviNia.Core.Models;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    /// <summary>
    /// Groups a version number with a source document, its preview document and the authoring
    /// context.
    /// </summary>
    private sealed record TemplatePreviewRequest(
        long Version,
        CadDocument Source,
        CadDocument Preview,
        CadProjectAuthoringContext Context);

    /// <summary>
    /// Holds the frame before and after a change; the same type fills both undo and redo arrays.
    /// </summary>
    private sealed record CadCoordinateFrameUndoEntry(
        CadCoordinateFrame Previous,
        CadCoordinateFrame Next)
    {
        /// <summary>
        /// Init-only and nullable, so it stays null unless set in an object initializer.
        /// </summary>
        public CadProjectAuthoringContext? PreviousContext { get; init; }

        public CadProjectAuthoringContext? NextContext { get; init; }
    }

    /// <summary>
    /// Keeps a generated name together with the stem it came from.
    /// </summary>
    private sealed record AutomaticTemplateName(
        string GeneratedName,
        string Stem);

    private sealed partial record SuspendedDesign(
        CadEditor.SuspendedState Editor,
        CadProjectSnapshot Snapshot,
        string? Path,
        string Name,
        bool Dirty,
        bool ReadOnly,
        string Reason,
        bool Migration,
        bool AutomaticNamePending,
        string? SavedName,
        Dictionary<Guid, string> AutomaticItemNames,
        Dictionary<Guid, AutomaticTemplateName> AutomaticPartSetNames,
        int UndoDepth,
        int RedoDepth,
        CadCoordinateFrameUndoEntry[] UndoContexts,
        CadCoordinateFrameUndoEntry[] RedoContexts);
}
