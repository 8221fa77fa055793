/*
 * Small nested helper classes for the CAD editor view model. Each one carries values captured by
 * its caller and exposes predicates, selectors or text builders. They serve the desk tray editor,
 * the design item picker, support-domain checks and viewport dimension placement. Scopes chain
 * through their fields: the basis, size, layout and axis scopes each reach the owner and settings
 * panel through a TraySwitchScope, BasisConflictScope goes through BasisSwitchScope, and the
 * generation, failure and kept scopes lead back to one TrayPreviewScope. All fields are public and
 * must be assigned before any method runs, since no method here checks them for null.
 */
using System.Buffers.Binary;
using System.Collections;
using System.Numerics;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using Telrabex.SharpEngine;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Lights;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskTray;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Answers ownership and naming questions for a split: an id is foreign exactly when it is
    /// missing from the owned set.
    /// </summary>
    private sealed class SplitNameScope
    {
        public HashSet<Guid> owned;
        public CadDocument source;
        public Func<Guid, string> nameSelector;

        public bool IsForeign(Guid id)
        {
            return !(owned.Contains(id));
        }

        /// <summary>
        /// Resolves the id through source.GetRequiredObject and returns that object's Name.
        /// </summary>
        public string ObjectName(Guid id)
        {
            return source.GetRequiredObject(id).Name;
        }
    }
}

public partial class CadEditorViewModel
{
    /// <summary>
    /// Turns a design item into a picker row, with a detail line that depends on the part-set
    /// template the item came from.
    /// </summary>
    private sealed class PickerOptionScope
    {
        public IReadOnlyList<Brinelor.Desktop.Cad.CadPartSetLocation> suites;
        public CadEditorViewModel owner;

        public DesignItemPickerOption ToPickerOption(CadDesignItem item)
        {
            var texts = owner.CadTexts;
            // Takes the first suite in list order whose instance lists this item among its
            // outputs, so if several suites claim the item, the earlier one wins. The role is read
            // from the first matching output of that suite and stays null when no suite holds the
            // item.
            var suite = suites.FirstOrDefault(s => s.Instance.Outputs.Any(o => o.ItemId == item.Id));
            string role = suite is not null ? suite.Instance.Outputs.First(o => o.ItemId == item.Id).Role : null;

            string detail;
            // Items outside any suite get either the auxiliary label or the generic item-role
            // label, depending on whether Auxiliary is set.
            if (suite is null)
            {
                detail = item.Auxiliary is not null ? texts["Design.View.PickerAuxiliary"] : texts["Design.Item.Role"];
            }
            else
            {
                var instance = suite.Instance;
                // The template id picks a localized format key and its arguments. Most entries
                // pass the suite name, some add a role name, and the door sign, storage box, desk
                // tray and pen holder pass only their detail. Unknown ids fall to the last arm:
                // suite name, " · ", then the single-card text when role is "body", otherwise
                // DeskRole(role). The storage label arm builds its string directly instead of
                // going through texts.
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

            // The auxiliary tag takes precedence even for an item that also sits in a suite. The
            // template tag applies only to non-auxiliary suite items, and all other items get no
            // tag (null).
            string tag = item.Auxiliary is not null
                ? texts["Design.Items.Picker.TagAuxiliary"]
                : suite is not null ? texts["Design.Items.Picker.TagTemplate"] : null;
            // The last argument embeds the item id in "N" format (32 hex digits, no hyphens),
            // which gives each row a distinct key string.
            return new DesignItemPickerOption(item.Id, item.Name, detail, tag, $"Design.Items.Picker.{item.Id:N}");
        }
    }

    /// <summary>
    /// Predicates that test whether a part-set output, or a suite through its outputs, belongs to
    /// one design item.
    /// </summary>
    private sealed class ItemSuiteScope
    {
        public CadDesignItem item;
        public Func<CadPartSetTemplateOutput, bool> outputMatch;

        public bool HoldsItem(Brinelor.Desktop.Cad.CadPartSetLocation s)
        {
            // The ??= caches a MatchesItem delegate on the first call and reuses it for later
            // suites. If the caller already set outputMatch, that predicate is used instead.
            return s.Instance.Outputs.Any(outputMatch ??= MatchesItem);
        }

        public bool MatchesItem(CadPartSetTemplateOutput o)
        {
            return o.ItemId == item.Id;
        }

        /// <summary>
        /// Performs the same id comparison as MatchesItem.
        /// </summary>
        public bool MatchesItemOutput(CadPartSetTemplateOutput o)
        {
            return o.ItemId == item.Id;
        }
    }

    /// <summary>
    /// Runs the geometry worker's support-domain check over a list of target objects against one
    /// advanced geometry definition.
    /// </summary>
    private sealed class SupportDomainScope
    {
        public CancellationToken cancellationToken;
        public Guid[] targetIds;
        public CadDocument document;
        public CadAdvancedGeometryDefinition definition;

        public CadOperationFailure FindFailure()
        {
            // Checks targets in array order and returns the first non-null issue, so later objects
            // are not checked once one fails. It returns null when every target passes or when
            // targetIds is empty.
            foreach (var id in targetIds)
            {
                // Cancellation is tested before each object, and the token is also handed to the
                // worker, so a long target list can stop between checks as well as inside one.
                cancellationToken.ThrowIfCancellationRequested();
                var issue = DesktopCadGeometryWorker.CheckSupportDomain(definition, document.GetRequiredObject(id), cancellationToken);
                if (issue is not null)
                    return issue;
            }

            return null;
        }
    }

    /// <summary>
    /// State captured when a desk tray parameter switch starts: the edit session and panel in use
    /// at that moment, the proposed values, the field being switched and the values before the
    /// switch.
    /// </summary>
    private sealed class TraySwitchScope
    {
        public TemplateEditSession<CadPartSetTemplateInstance> edit;
        public CadEditorViewModel owner;
        public TemplateSettingsViewModel vm;
        public Dictionary<string, TemplateParameterValue> values;
        public string field;
        public Dictionary<string, TemplateParameterValue> before;

        public bool IsStale()
        {
            // Compares by reference against the owner's current tray edit session and panel. It
            // reports true once either has been replaced since this scope was filled.
            return edit != owner._trayEdit || vm != owner._trayPanel;
        }

        /// <summary>
        /// Copies values with an ordinal comparer and puts back only the switched field from
        /// before, leaving values itself untouched. Example: values {width: 200, depth: 120}, field
        /// "width", before width 180 gives {width: 180, depth: 120}. before must contain field,
        /// because the Dictionary indexer throws KeyNotFoundException otherwise.
        /// </summary>
        public Dictionary<string, TemplateParameterValue> RevertField()
        {
            var stretched = values.ToDictionary(static p => p.Key, static p => p.Value, StringComparer.Ordinal);
            stretched[field] = before[field];
            return stretched;
        }

        public string SplitConvertedText()
        {
            return owner.CadTexts["DeskTray.Host.SplitConverted"];
        }
    }

    /// <summary>
    /// Builds the notice for a basis change, naming the target basis through DeskTrayBasisName.
    /// </summary>
    private sealed class BasisSwitchScope
    {
        public string to;
        public CadEditorViewModel.TraySwitchScope switchScope;

        public string BasisConvertedText()
        {
            return switchScope.owner.CadTexts.Format("DeskTray.Host.BasisConverted", new object[]
            {
                CadEditorViewModel.DeskTrayBasisName(to)
            });
        }
    }

    /// <summary>
    /// Wraps a validation conflict from a basis switch into the localized BasisConflict message.
    /// </summary>
    private sealed class BasisConflictScope
    {
        public TemplateValidationIssue conflict;
        public CadEditorViewModel.BasisSwitchScope basisScope;

        public string BasisConflictText()
        {
            // The issue text is resolved against the switch's settings panel by TemplateIssueText
            // and then trimmed by TemplateTrimSentence before it is inserted.
            return basisScope.switchScope.owner.CadTexts.Format("DeskTray.Host.BasisConflict", new object[]
            {
                CadEditorViewModel.TemplateTrimSentence(CadEditorViewModel.TemplateIssueText(basisScope.switchScope.vm, conflict.Code, conflict.Message))
            });
        }
    }

    /// <summary>
    /// Describes a size switch line and appends the undo hint.
    /// </summary>
    private sealed class SizeSwitchScope
    {
        public DeskTraySwitchLine size;
        public string from;
        public string to;
        public CadEditorViewModel.TraySwitchScope switchScope;

        public string SizeSwitchText()
        {
            string text = switchScope.owner.DeskTraySwitchLineText(size, from, to);
            // The undo-step text is concatenated directly, with no separator added here.
            return text + switchScope.owner.CadTexts["DeskTray.Host.UndoStep"];
        }
    }

    /// <summary>
    /// Builds the message shown when the chosen layout does not fit the current shape.
    /// </summary>
    private sealed class LayoutSwitchScope
    {
        public string to;
        public string shapeName;
        public string allowed;
        public CadEditorViewModel.TraySwitchScope switchScope;

        public string LayoutUnsupportedText()
        {
            // Argument order is layout display name, shape name, then the allowed list, which must
            // match the placeholders of the LayoutUnsupported text.
            return switchScope.owner.CadTexts.Format("DeskTray.Host.LayoutUnsupported", new object[]
            {
                CadEditorViewModel.DeskTrayLayoutName(to),
                shapeName,
                allowed
            });
        }
    }

    /// <summary>
    /// Turns the validation issue that rejected an axis change into the localized AxisRejected
    /// message, resolved and trimmed the same way as the basis conflict.
    /// </summary>
    private sealed class AxisRejectScope
    {
        public TemplateValidationIssue small;
        public CadEditorViewModel.TraySwitchScope switchScope;

        public string AxisRejectedText()
        {
            return switchScope.owner.CadTexts.Format("DeskTray.Host.AxisRejected", new object[]
            {
                CadEditorViewModel.TemplateTrimSentence(CadEditorViewModel.TemplateIssueText(switchScope.vm, small.Code, small.Message))
            });
        }
    }

    /// <summary>
    /// State shared by one desk tray preview run: the committed instance, the run's cancellation
    /// token, the owner and the settings panel.
    /// </summary>
    private sealed class TrayPreviewScope
    {
        public CadPartSetTemplateInstance committed;
        public CancellationToken token;
        public CadEditorViewModel owner;
        public TemplateSettingsViewModel vm;

        /// <summary>
        /// A pair counts as unchanged only when committed has the key and the static Equals
        /// matches, so a key missing from committed counts as a change. Two null values compare
        /// equal.
        /// </summary>
        public bool IsUnchanged(KeyValuePair<string, TemplateParameterValue> p)
        {
            TemplateParameterValue value;
            return committed.Parameters.TryGetValue(p.Key, out value) && Equals(p.Value, value);
        }
    }

    /// <summary>
    /// Holds the generator, the request and the display outcome of one preview generation.
    /// </summary>
    private sealed class TrayGenerationScope
    {
        public DeskTrayGenerator generator;
        public DeskTrayGenerationRequest request;
        public bool displayWasApplied;
        public int displayVersion;
        public string[] displayNotes;
        public TrayPreviewScope previewScope;

        public CadPartSetTemplateInstance Generate()
        {
            // The preview's token reaches the generator, so a cancelled preview can stop
            // generation.
            return generator.Generate(request, previewScope.token);
        }

        public string StatusText()
        {
            // With an applied display it reports the version number; otherwise it reports the
            // plain valid-preview text.
            if (displayWasApplied)
                return previewScope.owner.CadTexts.Format("Template.Host.UpdatedSingle", new object[] { displayVersion });
            return previewScope.owner.CadTexts["Template.Host.PreviewValid.DeskTray"];
        }

        public string NotesText()
        {
            // Each note is localized through the panel and the results are joined with single
            // spaces; an empty notes array yields an empty string.
            return string.Join(" ", displayNotes.Select(previewScope.vm.LocalizeAny));
        }
    }

    /// <summary>
    /// Maps a preview failure exception to user text.
    /// </summary>
    private sealed class TrayFailureScope
    {
        public Exception exception;
        public TrayPreviewScope previewScope;

        public string FailureText()
        {
            // Precedence: a DeskTrayGenerationException uses its code and message through
            // TemplateGenerationText, a PartSetBlockedException goes through PartSetBlockText, and
            // anything else goes to ResolveFailure with the desk tray mesh-failed key as fallback.
            var generation = exception as DeskTrayGenerationException;
            if (generation is null)
            {
                var blocked = exception as PartSetBlockedException;
                if (blocked is not null)
                    return PartSetBlockText(blocked.Message, blocked.Code);
                return TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.DeskTray");
            }

            return previewScope.owner.TemplateGenerationText(generation.Code, generation.Message);
        }
    }

    /// <summary>
    /// Builds the status shown when a preview failed and an earlier result may still be displayed.
    /// </summary>
    private sealed class TrayKeptScope
    {
        public int? keptVersion;
        public bool wholeReason;
        public CadEditorViewModel.TrayFailureScope failureScope;

        public string KeptText()
        {
            // Names the kept version when keptVersion has a value; otherwise it uses the
            // no-new-preview text.
            string what = keptVersion is int kept ? failureScope.previewScope.owner.CadTexts.Format("Template.Host.KeptVersion", new object[]
            {
                kept
            }) : failureScope.previewScope.owner.CadTexts["Template.Host.NoNewPreview"];
            // Without wholeReason, the panel's GenerationIssueStatus wraps the text. With it, the
            // kept text and the full FailureText are combined in one message.
            if (!wholeReason)
                return failureScope.previewScope.vm.GenerationIssueStatus(what);
            return failureScope.previewScope.owner.CadTexts.Format("Template.Host.KeptWithReason", new object[]
            {
                what,
                failureScope.FailureText()
            });
        }
    }

    /// <summary>
    /// Predicates for finding the edited instance again, the output for one item within it, and
    /// that item.
    /// </summary>
    private sealed class TrayReselectScope
    {
        public TemplateEditSession<CadPartSetTemplateInstance> edit;
        public Guid itemId;

        public bool IsEditedInstance(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.InstanceId == edit.InstanceId;
        }

        public bool IsItemOutput(CadPartSetTemplateOutput o)
        {
            return o.ItemId == itemId;
        }

        public bool IsItem(CadDesignItem i)
        {
            return i.Id == itemId;
        }
    }

    /// <summary>
    /// Builds viewport dimensions from template coordinates. Every point passes through map before
    /// use, and results collect in items.
    /// </summary>
    private sealed class TrayDimensionScope
    {
        public TemplateWorldMapping map;
        public bool scaled;
        public List<ViewportDimension> items;
        public string region;
        public double t;

        public Vector3 Point(double x, double y, double z)
        {
            return map.Point(x, y, z);
        }

        /// <summary>
        /// The endpoints are mapped and the direction is mapped(a + offset) minus mapped(a), so the
        /// offset is given in template space. The label measures the distance between the mapped
        /// points, rounded to 2 decimals, in mm, and adds the nominal value as a suffix when scaled
        /// is set. Example: a = (0,0,0) and b = (120,0,0) mapped at unit scale give "name 120 mm".
        /// A locked dimension gets the "locked" tone; otherwise the tone is null.
        /// </summary>
        public void AddLinear(string id, string name, ValueTuple<double, double, double> a, ValueTuple<double, double, double> b, ValueTuple<double, double, double> offset, double nominal, bool locked = false)
        {
            Vector3 origin = Point(a.Item1, a.Item2, a.Item3);
            Vector3 bend = Point(b.Item1, b.Item2, b.Item3);
            Vector3 direction = Point(a.Item1 + offset.Item1, a.Item2 + offset.Item2, a.Item3 + offset.Item3) - origin;
            string label = name + " " + DeskTrayParameterResolver.F(Math.Round(Vector3.Distance(origin, bend), 2)) + " mm" + (scaled ? UiTexts.Format("Template.Dim.ScaledSuffix", new object[] { DeskTrayParameterResolver.F(nominal) }) : "");
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, origin, bend, direction, label, id)
            {
                Tone = locked ? "locked" : null
            });
        }

        /// <summary>
        /// A diameter uses a zero direction and shows the given text unchanged, so no distance is
        /// measured here.
        /// </summary>
        public void AddDiameter(string id, ValueTuple<double, double, double> at, ValueTuple<double, double, double> toward, string text, bool locked = false)
        {
            items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, Point(at.Item1, at.Item2, at.Item3), Point(toward.Item1, toward.Item2, toward.Item3), Vector3.Zero, text, id)
            {
                Tone = locked ? "locked" : null
            });
        }

        public Vector3[] Points(IEnumerable<ValueTuple<double, double, double>> points)
        {
            return points.Select(p => Point(p.Item1, p.Item2, p.Item3)).ToArray();
        }

        /// <summary>
        /// Matches a zone by exact Id against region.
        /// </summary>
        public bool IsRegion(TorviNia.Core.Templates.DeskTrayZone z)
        {
            return z.Id == region;
        }

        /// <summary>
        /// Places a 2D point at height t plus a 0.05 lift.
        /// </summary>
        public ValueTuple<double, double, double> Lifted(CadVector2 p)
        {
            return new ValueTuple<double, double, double>(p.X, p.Y, t + 0.05);
        }

        /// <summary>
        /// Maps the tuple's points and passes the flag and string through unchanged, in that order,
        /// to ViewportReference.
        /// </summary>
        public ViewportReference ToReference(ValueTuple<ValueTuple<double, double, double>[], bool, string> r)
        {
            return new ViewportReference(Points(r.Item1), r.Item2, r.Item3);
        }
    }

    /// <summary>
    /// Works on a closed polygon ring along one axis: alongY makes Y the primary coordinate and X
    /// the cross coordinate, otherwise the reverse.
    /// </summary>
    private sealed class EdgeBandScope
    {
        public bool alongY;
        public CadVector2[] ring;
        public double lo;
        public double eps;
        public double hi;

        public double Primary(CadVector2 p)
        {
            return alongY ? p.Y : p.X;
        }

        public double Cross(CadVector2 p)
        {
            return alongY ? p.X : p.Y;
        }

        public CadVector2 Compose(double primary, double cross)
        {
            return alongY ? new CadVector2(cross, primary) : new CadVector2(primary, cross);
        }

        /// <summary>
        /// Walks every edge from vertex i to i + 1, wrapping the last vertex back to the first. An
        /// edge whose start passes on records its cross-coordinate span when both ends pass, and a
        /// zero-width (c, c) band when only the start does. Example: square
        /// (0,0),(10,0),(10,5),(0,5) with alongY false and AtLow at lo = 0 gives [(0,0), (0,5)]. An
        /// empty ring returns an empty list.
        /// </summary>
        public List<ValueTuple<double, double>> Bands(Func<CadVector2, bool> on)
        {
            List<ValueTuple<double, double>> hits = new List<ValueTuple<double, double>>();
            for (int i = 0; i < ring.Length; i++)
            {
                CadVector2 a = ring[i];
                CadVector2 b = ring[(i + 1) % ring.Length];
                if (!on(a))
                    continue;
                hits.Add(on(b) ? new ValueTuple<double, double>(Math.Min(Cross(a), Cross(b)), Math.Max(Cross(a), Cross(b))) : new ValueTuple<double, double>(Cross(a), Cross(a)));
            }

            return hits;
        }

        /// <summary>
        /// Near-low test on the primary coordinate, with eps as tolerance above lo.
        /// </summary>
        public bool AtLow(CadVector2 p)
        {
            return Primary(p) <= lo + eps;
        }

        /// <summary>
        /// Near-high test on the primary coordinate, with eps as tolerance below hi.
        /// </summary>
        public bool AtHigh(CadVector2 p)
        {
            return Primary(p) >= hi - eps;
        }
    }

    private sealed partial class TrayModelScope
    {
        public DeskTrayModel model;
        public double t;
    }
}
