// Moved unchanged from CadEditorViewModel.AddItemTarget.cs: PickTemplateSubPart: its only caller, Views/Pages/DesignPage.CadExportDialogs.axaml.cs CadPreview_OnObservationObjectPicked, is wired by no .axaml or code; it calls LocateCookieCutterRegionAt/LocateEmbossToolRegionAt, which no part has (no *RegionAt hit rule for those two templates).
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Importing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    public void PickTemplateSubPart(Guid objectId, WorkspacePoint3 hitPoint)
    {
        // Every locator receives the same hit, so a template object can update several of these
        // sub-part selections from one click.
        SelectCableOrganizerRouteAt(objectId, hitPoint);
        SelectCableWinderEndAt(objectId, hitPoint);
        SelectHeadphoneStandMemberAt(objectId);
        SelectSoapDishMemberAt(objectId);
        SelectSpongeRackRegionAt(objectId, hitPoint);
        SelectToothbrushRackPositionAt(objectId, hitPoint);
        SelectBagClipMemberAt(objectId);
        LocateLightHookRegionAt(objectId, hitPoint);
        LocateKnobPullRegionAt(objectId, hitPoint);
        LocateTubeCapRegionAt(objectId, hitPoint);
        LocateShimWedgeRegionAt(objectId, hitPoint);
        LocatePlantLabelRegionAt(objectId, hitPoint);
        LocatePlanterRegionAt(objectId, hitPoint);
        LocatePlantClipRegionAt(objectId, hitPoint);
        LocateFlowerFrogRegionAt(objectId, hitPoint);
        LocatePictureFrameRegionAt(objectId, hitPoint);
        LocateHolidayPendantRegionAt(objectId, hitPoint);
        LocatePatternCoasterRegionAt(objectId, hitPoint);
        LocatePhotoPlaqueRegionAt(objectId, hitPoint);
        LocateCookieCutterRegionAt(objectId, hitPoint);
        LocateHandStampRegionAt(objectId, hitPoint);
        LocateStencilRegionAt(objectId, hitPoint);
        LocateEmbossToolRegionAt(objectId, hitPoint);
        LocateNapkinRingRegionAt(objectId, hitPoint);
        LocateBookmarkRegionAt(objectId, hitPoint);
        LocateBearingHousingRegionAt(objectId, hitPoint);
        LocateBushingRegionAt(objectId, hitPoint);
        LocateSplitCollarRegionAt(objectId, hitPoint);
    }
}
