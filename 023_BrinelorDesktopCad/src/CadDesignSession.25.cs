using System;
using System.Collections.Generic;
using System.IO;
using TorviNia.Core.Editing;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    /// <summary>
    /// Holds everything needed to restore a set-aside design exactly: editor state, contents,
    /// location, flags, automatic naming data and undo/redo history. The undo and redo context
    /// arrays are kept alongside their depth counts.
    /// </summary>
    private sealed record SuspendedDesign(
        CadEditor.SuspendedState Editor,
        CadProjectSnapshot Snapshot,
        string Path,
        string Name,
        bool Dirty,
        bool ReadOnly,
        string Reason,
        bool Migration,
        bool AutomaticNamePending,
        string SavedName,
        Dictionary<Guid, string> AutomaticItemNames,
        Dictionary<Guid, AutomaticTemplateName> AutomaticPartSetNames,
        int UndoDepth,
        int RedoDepth,
        CadCoordinateFrameUndoEntry[] UndoContexts,
        CadCoordinateFrameUndoEntry[] RedoContexts);
}
