/*
 * Builds the design-item picker option for one item. It finds the first part set whose outputs
 * include the item, reads that output's role, and chooses the detail text by the part set's
 * template id. The tag marks auxiliary items and template-generated items.
 */
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Plain form of the decompiler closure PickerOptionScope.ToPickerOption (CadEditorViewModel.DeskTrayScopes.cs,
    // left out of the build): one design-item picker option per item, titled by the item and detailed
    // by the template of the part set that outputs it.
    private DesignItemPickerOption DesignItemPickerOptionOf(IReadOnlyList<CadPartSetLocation> suites, CadDesignItem item)
    {
        // The text source is read once and reused for every lookup below.
        var texts = CadTexts;
        // When several part sets output the item, the first one in the list decides the detail.
        var suite = suites.FirstOrDefault(s => s.Instance.Outputs.Any(o => o.ItemId == item.Id));
        // The role of the item's first matching output. It stays null when no part set outputs the
        // item.
        string role = suite is not null ? suite.Instance.Outputs.First(o => o.ItemId == item.Id).Role : null;

        string detail;
        // An item with no part set gets the auxiliary text if it has auxiliary data, and the
        // generic role text otherwise.
        if (suite is null)
        {
            detail = item.Auxiliary is not null ? texts["Design.View.PickerAuxiliary"] : texts["Design.Item.Role"];
        }
        else
        {
            var instance = suite.Instance;
            // Each known template id formats its own picker key. Door sign, storage box, desk tray
            // and pen holder pass only the detail. Most others also pass the suite name, and some
            // pass a role name built from the output role, at times with a style or structure
            // parameter. The emboss, napkin, bookmark, bearing, bushing and split-collar arms go
            // through their own format helpers. The storage label is composed inline. An unknown
            // template shows the suite name with the single-part text when the role is "body", and
            // DeskRole(role) otherwise.
            detail = instance.TemplateId switch
            {
                "text-signage.door-sign" => texts.Format("Design.View.Picker.DoorSign", new object[] { DoorSignDetail(instance) }),
                "containers.storage-box" => texts.Format("Design.View.Picker.StorageBox", new object[] { StorageBoxDetail(instance) }),
                "containers.desk-tray" => texts.Format("Design.View.Picker.DeskTray", new object[] { DeskTrayDetail(instance) }),
                "containers.pen-holder" => texts.Format("Design.View.Picker.PenHolder", new object[] { PenHolderDetail(instance) }),
                "containers.lidded-box" => texts.Format("Design.View.Picker.LiddedBox", new object[] { instance.SuiteName, LiddedBoxRoleName(role), LiddedBoxDetail(instance) }),
                "stands-holders.device-stand" => texts.Format("Design.View.Picker.DeviceStand", new object[] { instance.SuiteName, DeviceStandRoleName(role), DeviceStandDetail(instance) }),
                "stands-holders.cable-organizer" => texts.Format("Design.View.Picker.CableOrganizer", new object[] { instance.SuiteName, CableOrganizerDetail(instance) }),
                "stands-holders.cable-winder" => texts.Format("Design.View.Picker.CableWinder", new object[] { instance.SuiteName, CableWinderDetail(instance) }),
                "stands-holders.headphone-stand" => texts.Format("Design.View.Picker.HeadphoneStand", new object[] { instance.SuiteName, HeadphoneStandRoleName(role, HeadphoneStandParameterResolver.E(instance.Parameters, "style")), HeadphoneStandDetail(instance) }),
                "kitchen-bath.soap-dish" => texts.Format("Design.View.Picker.SoapDish", new object[] { instance.SuiteName, SoapDishRoleName(role), SoapDishDetail(instance) }),
                "kitchen-bath.sponge-rack" => texts.Format("Design.View.Picker.SpongeRack", new object[] { instance.SuiteName, SpongeRackDetail(instance) }),
                "kitchen-bath.toothbrush-rack" => texts.Format("Design.View.Picker.ToothbrushRack", new object[] { instance.SuiteName, ToothbrushRackRoleName(role), ToothbrushRackDetail(instance) }),
                "kitchen-bath.bag-clip" => texts.Format("Design.View.Picker.BagClip", new object[] { instance.SuiteName, BagClipRoleName(role), BagClipDetail(instance) }),
                "home-hardware.light-hook" => texts.Format("Design.View.Picker.LightHook", new object[] { instance.SuiteName, LightHookDetail(instance) }),
                "home-hardware.furniture-knob-pull" => texts.Format("Design.View.Picker.KnobPull", new object[] { instance.SuiteName, KnobPullDetail(instance) }),
                "home-hardware.tube-end-cap" => texts.Format("Design.View.Picker.TubeCap", new object[] { instance.SuiteName, TubeCapDetail(instance) }),
                "home-hardware.shim-wedge" => texts.Format("Design.View.Picker.ShimWedge", new object[] { instance.SuiteName, ShimWedgeDetail(instance) }),
                "garden.plant-label" => texts.Format("Design.View.Picker.PlantLabel", new object[] { instance.SuiteName, PlantLabelRoleName(role, PlantLabelStyleOf(instance)), PlantLabelDetail(instance) }),
                "garden.planter" => texts.Format("Design.View.Picker.Planter", new object[] { instance.SuiteName, PlanterRoleName(role, PlanterStyleOf(instance)), PlanterDetail(instance) }),
                "garden.plant-clip" => texts.Format("Design.View.Picker.PlantClip", new object[] { instance.SuiteName, PlantClipRoleName(role, PlantClipStyleOf(instance)), PlantClipDetail(instance) }),
                "garden.flower-frog" => texts.Format("Design.View.Picker.FlowerFrog", new object[] { instance.SuiteName, FlowerFrogDetail(instance) }),
                "decor.picture-frame" => texts.Format("Design.View.Picker.PictureFrame", new object[] { instance.SuiteName, PictureFrameDetail(instance) }),
                "decor.holiday-pendant" => texts.Format("Design.View.Picker.HolidayPendant", new object[] { instance.SuiteName, HolidayPendantDetail(instance) }),
                "decor.pattern-coaster" => texts.Format("Design.View.Picker.PatternCoaster", new object[] { instance.SuiteName, PatternCoasterDetail(instance) }),
                "decor.photo-plaque" => texts.Format("Design.View.Picker.PhotoPlaque", new object[] { instance.SuiteName, PhotoPlaqueDetail(instance) }),
                "craft.cookie-cutter-stamp" => texts.Format("Design.CookieCutter.View.Picker", new object[] { instance.SuiteName, CookieCutterDetail(instance) }),
                "craft.hand-stamp" => texts.Format("Design.HandStamp.View.Picker", new object[] { instance.SuiteName, HandStampDetail(instance) }),
                "craft.stencil" => texts.Format("Design.Stencil.View.Picker", new object[] { instance.SuiteName, StencilDetail(instance) }),
                "craft.emboss-tool" => EmtF("Design.EmbossTool.View.Picker", new object[] { instance.SuiteName, EmbossToolDetail(instance) }),
                "kitchen-bath.napkin-ring" => NkrF("Design.NapkinRing.View.Picker", new object[] { instance.SuiteName, NapkinRingDetail(instance) }),
                "decor.bookmark" => BmkF("Design.Bookmark.View.Picker", new object[] { instance.SuiteName, BookmarkDetail(instance) }),
                "engineering-parts.bearing-housing" => BrhF("Design.BearingHousing.View.Picker", new object[] { instance.SuiteName, BearingHousingRoleName(role, BearingHousingParameterResolver.Structure(instance.Parameters)), BearingHousingDetail(instance) }),
                "engineering-parts.bushing" => BshF("Design.Bushing.View.Picker", new object[] { instance.SuiteName, BushingRoleName(BushingParameterResolver.Structure(instance.Parameters)), BushingDetail(instance) }),
                "engineering-parts.split-collar" => SclF("Design.SplitCollar.View.Picker", new object[] { instance.SuiteName, SplitCollarRoleName(role), SplitCollarDetail(instance) }),
                "text-signage.storage-label" => $"F04 {instance.SuiteName} · {StorageLabelRole(role)} · {StorageLabelDetail(instance)}",
                _ => instance.SuiteName + " · " + (role == "body" ? texts["DeskPlate.Card.Single"] : DeskRole(role))
            };
        }

        // The auxiliary tag takes precedence over the template tag. An item that is neither gets a
        // null tag.
        string tag = item.Auxiliary is not null
            ? texts["Design.Items.Picker.TagAuxiliary"]
            : suite is not null ? texts["Design.Items.Picker.TagTemplate"] : null;
        // The option's key is built from the item id in "N" format, 32 hex digits without hyphens,
        // so each item gets a distinct key.
        return new DesignItemPickerOption(item.Id, item.Name, detail, tag, $"Design.Items.Picker.{item.Id:N}");
    }
}
