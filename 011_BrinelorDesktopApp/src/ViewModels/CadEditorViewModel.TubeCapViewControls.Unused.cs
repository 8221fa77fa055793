// Left out of the build (011_remove.txt): LocateTubeCapRegionAt, moved unchanged from CadEditorViewModel.TubeCapViewControls.cs.
// Its only caller is CadEditorViewModel.AddItemTarget.Unused.cs PickTemplateSubPart (itself left out); it calls TubeCapParameterResolver.RegionAt, which no part has.
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>Localiza la región bajo un punto tocado del objeto editado y
    /// la selecciona; solo en las vistas «use», «section» y «bare».</summary>
    private void LocateTubeCapRegionAt(Guid objectId, WorkspacePoint3 hit)
    {
        // Picking only applies in views where the body sits in its modelled place. "path" shifts
        // it and "print" reposes it, so a hit there would map to the wrong region.
        if (_tcapEdit is null || _tcapPanel is null
            || _tcapViewMode is not ("use" or "section" or "bare"))
            return;
        var document = _session.PreviewDocument;
        // The hit must belong to the item being edited. Hits on other objects are ignored.
        if (document.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId != _tcapItemId)
            return;
        var item = document.Items?.FirstOrDefault(i => i.Id == _tcapItemId);
        if (item is null)
            return;
        var instance = TubeCapObservedInstance(document);
        var model = TubeCapDisplayedModel(instance);
        if (instance is null || model is null || !model.HasGeometry)
            return;
        // The hit is in world space. Inverting EditPose composed with the inverse SourceFrame
        // brings it into the item's frame. If that matrix cannot be inverted, the pick is dropped.
        if (!Matrix4x4.Invert(PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse())), out var toItem))
            return;
        var local = Vector3.Transform(new Vector3((float)hit.X, (float)hit.Y, (float)hit.Z), toItem);
        // The instance origin is subtracted, then the placement is undone, so RegionAt receives a
        // point in model coordinates.
        var point = model.Placement.Inverse().Point(new CadVector3(
            local.X - instance.Origin.X, local.Y - instance.Origin.Y, local.Z - instance.Origin.Z));
        SelectTubeCapRegion(TubeCapParameterResolver.RegionAt(model, point));
    }
}
