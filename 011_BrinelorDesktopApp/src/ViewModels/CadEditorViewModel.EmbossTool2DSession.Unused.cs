// Moved unchanged from CadEditorViewModel.EmbossTool2DSession.cs: called nowhere (a test hook; no test calls it);
// calls LocateEmbossToolRegionAt, which no part has.
using System;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel
    {
        // M7 tests: locate an object the way a panel click does, and wait out the
        // background work so a hang becomes a failing test.
        internal void LocateEmbossToolObjectForTests(Guid objectId) =>
            LocateEmbossToolRegionAt(objectId, default(WorkspacePoint3));
    }
}
