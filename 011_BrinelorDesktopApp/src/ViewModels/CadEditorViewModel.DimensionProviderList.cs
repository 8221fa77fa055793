/*
 * Builds the CAD editor's viewport dimension providers once and keeps them cached: one per
 * template family, plus a final entry for generic items. Each provider pairs getters for that
 * family's dimension groups, target, automatic group and banner with a builder that makes the
 * dimensions for a document, target, group and assembly. The lambda builders read the family's
 * editor fields (view mode, progress, reference, diagnostic) each time they run, so the cached
 * array still sees current state. With no edit session, most families fall back to defaults: a
 * reference of 2, a null region or no progress. The final entry's banner is the first non-null
 * frozen banner from a fixed list of families.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject {

    /// <summary>
    /// The first read creates the array and stores it in _dimensionProviders through ??=, and later
    /// reads return that same instance. Anything that must stay current is read inside the lambda
    /// arguments, which run when called rather than when the array is built.
    /// </summary>
    private IViewportDimensionProvider[] DimensionProviders => _dimensionProviders ??=
    [
        new ViewportDimensionProvider(
            () => CookieCutterDimensionGroups, CookieCutterDimensionTarget,
            () => CookieCutterAutoGroup,
            CookieCutterDimensionBanner,
            (document, target, group, assembly) =>
            {
                // The cookie-cutter builder copies the family's view mode, progress, reference,
                // device and diagnostic parts into locals each time it runs, so a changed view
                // mode or progress shows up on the next build.
                var viewMode = CookieCutterViewMode;
                var progress = _ccsProgress;
                // With no open edit (_ccsEdit null) the reference is fixed at 2, and otherwise
                // _ccsReference is used. For example, closing the edit while _ccsReference holds 5
                // makes this pass 2, not 5.
                var reference = _ccsEdit is null ? 2 : _ccsReference;
                var device = CookieCutterCurrentDevice();
                // The null-conditional access makes evaluation, fill and pose all null when no
                // diagnostic is stored, so the builder gets nulls for all three together in that
                // state.
                var evaluation = _ccsDiagnostic?.Evaluation;
                // The explicitly typed local turns the WarmCookieCutter method group into an
                // Action over a template instance, which is the warm callback form this builder
                // takes.
                Action<CadPartSetTemplateInstance> warm = WarmCookieCutter;
                var fill = _ccsDiagnostic?.Item2;
                // Fill and pose come from the diagnostic's second and third elements, next to its
                // named Evaluation element.
                var pose = _ccsDiagnostic?.Item3;
                return BuildCookieCutterDimensions(document, target, group, assembly,
                    viewMode, progress, reference, device, evaluation, warm, fill, pose);
            }),
        new ViewportDimensionProvider(
            () => HandStampDimensionGroups, HandStampDimensionTarget,
            () => HandStampAutoGroup,
            HandStampDimensionBanner,
            (document, target, group, assembly) =>
            {
                // The hand-stamp builder gathers the same view mode, progress, reference and
                // device as the cookie cutter, but it takes only the evaluation from the
                // diagnostic.
                var viewMode = HandStampViewMode;
                var progress = _hstProgress;
                // The same no-edit default applies here: without _hstEdit the reference is 2,
                // whatever _hstReference holds.
                var reference = _hstEdit is null ? 2 : _hstReference;
                var device = HandStampCurrentDevice();
                var evaluation = _hstDiagnostic?.Evaluation;
                // WarmHandStamp goes in directly as a method group, and no fill or pose is passed.
                // This builder therefore has ten arguments, where the cookie-cutter builder has
                // twelve.
                return BuildHandStampDimensions(document, target, group, assembly,
                    viewMode, progress, reference, device, evaluation, WarmHandStamp);
            }),
        new ViewportDimensionProvider(
            () => StencilDimensionGroups, StencilDimensionTarget,
            () => StencilAutoGroup,
            StencilDimensionBanner,
            (document, target, group, assembly) =>
            {
                // The stencil builder has the same shape as the hand stamp: view mode, progress, a
                // defaulted reference, the current device and the diagnostic's evaluation.
                var viewMode = StencilViewMode;
                var progress = _stcProgress;
                // Without _stcEdit the reference is 2, so the stored _stcReference only matters
                // while an edit is open.
                var reference = _stcEdit is null ? 2 : _stcReference;
                var device = StencilCurrentDevice();
                var evaluation = _stcDiagnostic?.Evaluation;
                // WarmStencil is passed as a method group, as in the hand-stamp builder.
                return BuildStencilDimensions(document, target, group, assembly,
                    viewMode, progress, reference, device, evaluation, WarmStencil);
            }),
        new ViewportDimensionProvider(
            () => EmbossToolDimensionGroups, EmbossToolDimensionTarget,
            () => EmbossToolAutoGroup,
            EmbossToolDimensionBanner,
            BuildEmbossToolDimensionSet,
            BuildEmbossToolReferenceSet),
        new ViewportDimensionProvider(
            () => NapkinRingDimensionGroups, NapkinRingDimensionTarget,
            () => NapkinRingAutoGroup,
            NapkinRingDimensionBanner,
            BuildNapkinRingDimensionSet,
            BuildNapkinRingReferenceSet),
        new ViewportDimensionProvider(
            () => BookmarkDimensionGroups, BookmarkDimensionTarget,
            () => BookmarkAutoGroup,
            BookmarkDimensionBanner,
            BuildBookmarkDimensionSet,
            BuildBookmarkReferenceSet),
        new ViewportDimensionProvider(
            () => BearingHousingDimensionGroups, BearingHousingDimensionTarget,
            () => BearingHousingAutoGroup,
            BearingHousingDimensionBanner,
            BuildBearingHousingDimensionSet,
            BuildBearingHousingReferenceSet),
        new ViewportDimensionProvider(
            () => BushingDimensionGroups, BushingDimensionTarget,
            () => BushingAutoLayer,
            BushingDimensionBanner,
            BuildBushingDimensionSet,
            BuildBushingReferenceSet),
        new ViewportDimensionProvider(
            () => SplitCollarDimensionGroups, SplitCollarDimensionTarget,
            () => SplitCollarAutoLayer,
            SplitCollarDimensionBanner,
            BuildSplitCollarDimensionSet,
            BuildSplitCollarReferenceSet),
        new ViewportDimensionProvider(
            () => PlanterDimensionGroups, PlanterDimensionTarget,
            () => PlanterAutoGroup,
            PlanterDimensionBanner,
            (document, target, group, assembly) =>
            {
                // The planter builder reads a model, fill and pose from its diagnostic, where the
                // cookie cutter reads an evaluation, fill and pose.
                var viewMode = PlanterViewMode;
                var progress = _plnProgress;
                // Without _plnEdit the reference is 2.
                var reference = _plnEdit is null ? 2 : _plnReference;
                var device = PlanterCurrentDevice();
                // The model is the diagnostic's first element, and fill and pose are its second
                // and third. All three become null together when _plnDiagnostic is null.
                var model = _plnDiagnostic?.Item1;
                // The typed local converts WarmPlanter into an Action over a template instance
                // before it is passed on.
                Action<CadPartSetTemplateInstance> warm = WarmPlanter;
                var fill = _plnDiagnostic?.Item2;
                var pose = _plnDiagnostic?.Item3;
                return BuildPlanterDimensions(document, target, group, assembly,
                    viewMode, progress, reference, device, model, warm, fill, pose);
            }),
        new ViewportDimensionProvider(
            () => PlantClipDimensionGroups, PlantClipDimensionTarget,
            () => PlantClipAutoGroup,
            PlantClipDimensionBanner,
            (document, target, group, assembly) =>
            {
                // The plant-clip builder follows the planter pattern. Its model comes from the
                // diagnostic's named Model element, not from Item1.
                var viewMode = PlantClipViewMode;
                var progress = _pclProgress;
                // Without _pclEdit the reference is 2.
                var reference = _pclEdit is null ? 2 : _pclReference;
                var device = PlantClipCurrentDevice();
                var model = _pclDiagnostic?.Model;
                Action<CadPartSetTemplateInstance> warm = WarmPlantClip;
                // Fill and pose are the diagnostic's second and third elements, and both are null
                // when _pclDiagnostic is null.
                var fill = _pclDiagnostic?.Item2;
                var pose = _pclDiagnostic?.Item3;
                return BuildPlantClipDimensions(document, target, group, assembly,
                    viewMode, progress, reference, device, model, warm, fill, pose);
            }),
        new ViewportDimensionProvider(
            () => FlowerFrogDimensionGroups, FlowerFrogDimensionTarget,
            () => FlowerFrogAutoGroup,
            FlowerFrogDimensionBanner,
            (document, target, group, assembly) =>
            {
                // The flower-frog builder follows the same pattern: view mode, progress, a
                // defaulted reference, the device, then model, warm callback, fill and pose.
                var viewMode = FlowerFrogViewMode;
                var progress = _ffgProgress;
                // Without _ffgEdit the reference is 2.
                var reference = _ffgEdit is null ? 2 : _ffgReference;
                var device = FlowerFrogCurrentDevice();
                // The model, fill and pose all come from _ffgDiagnostic and are all null when it
                // is absent.
                var model = _ffgDiagnostic?.Model;
                Action<CadPartSetTemplateInstance> warm = WarmFlowerFrog;
                var fill = _ffgDiagnostic?.Item2;
                var pose = _ffgDiagnostic?.Item3;
                return BuildFlowerFrogDimensions(document, target, group, assembly,
                    viewMode, progress, reference, device, model, warm, fill, pose);
            }),
        new ViewportDimensionProvider(
            () => PictureFrameDimensionGroups, PictureFrameDimensionTarget,
            () => PictureFrameAutoGroup,
            PictureFrameDimensionBanner,
            (document, target, group, assembly) =>
            {
                // The picture-frame builder collects the same values as the planter family and
                // adds the current section at the end.
                var viewMode = PictureFrameViewMode;
                var progress = _pfrProgress;
                // Without _pfrEdit the reference is 2.
                var reference = _pfrEdit is null ? 2 : _pfrReference;
                var device = PictureFrameCurrentDevice();
                var model = _pfrDiagnostic?.Model;
                Action<CadPartSetTemplateInstance> warm = WarmPictureFrame;
                var fill = _pfrDiagnostic?.Item2;
                var pose = _pfrDiagnostic?.Item3;
                // _pfrSection is passed after pose, and it is read directly from the field each
                // time this builder runs. The planter, plant-clip, flower-frog, holiday-pendant,
                // pattern-coaster and photo-plaque builders take no section.
                return BuildPictureFrameDimensions(document, target, group, assembly,
                    viewMode, progress, reference, device, model, warm, fill, pose,
                    _pfrSection);
            }),
        new ViewportDimensionProvider(
            () => HolidayPendantDimensionGroups, HolidayPendantDimensionTarget,
            () => HolidayPendantAutoGroup,
            HolidayPendantDimensionBanner,
            (document, target, group, assembly) =>
            {
                // The holiday-pendant builder uses the same argument layout as the flower frog.
                var viewMode = HolidayPendantViewMode;
                var progress = _hpdProgress;
                // Without _hpdEdit the reference is 2.
                var reference = _hpdEdit is null ? 2 : _hpdReference;
                var device = HolidayPendantCurrentDevice();
                // The model comes from the named Model element, and fill and pose come from the
                // second and third elements. All are null when _hpdDiagnostic is null.
                var model = _hpdDiagnostic?.Model;
                Action<CadPartSetTemplateInstance> warm = WarmHolidayPendant;
                var fill = _hpdDiagnostic?.Item2;
                var pose = _hpdDiagnostic?.Item3;
                return BuildHolidayPendantDimensions(document, target, group, assembly,
                    viewMode, progress, reference, device, model, warm, fill, pose);
            }),
        new ViewportDimensionProvider(
            () => PatternCoasterDimensionGroups, PatternCoasterDimensionTarget,
            () => PatternCoasterAutoGroup,
            PatternCoasterDimensionBanner,
            (document, target, group, assembly) =>
            {
                // The pattern-coaster builder uses the same argument layout as the holiday
                // pendant.
                var viewMode = PatternCoasterViewMode;
                var progress = _pcoProgress;
                // Without _pcoEdit the reference is 2.
                var reference = _pcoEdit is null ? 2 : _pcoReference;
                var device = PatternCoasterCurrentDevice();
                // The model, fill and pose are read from _pcoDiagnostic and are null together when
                // it is absent.
                var model = _pcoDiagnostic?.Model;
                Action<CadPartSetTemplateInstance> warm = WarmPatternCoaster;
                var fill = _pcoDiagnostic?.Item2;
                var pose = _pcoDiagnostic?.Item3;
                return BuildPatternCoasterDimensions(document, target, group, assembly,
                    viewMode, progress, reference, device, model, warm, fill, pose);
            }),
        new ViewportDimensionProvider(
            () => PhotoPlaqueDimensionGroups, PhotoPlaqueDimensionTarget,
            () => PhotoPlaqueAutoGroup,
            PhotoPlaqueDimensionBanner,
            (document, target, group, assembly) =>
            {
                // The photo-plaque builder uses the same argument layout. Like the planter, it
                // takes its model from the first element.
                var viewMode = PhotoPlaqueViewMode;
                var progress = _plqProgress;
                // Without _plqEdit the reference is 2.
                var reference = _plqEdit is null ? 2 : _plqReference;
                var device = PhotoPlaqueCurrentDevice();
                // Item1 supplies the model here, while Item2 and Item3 supply fill and pose.
                var model = _plqDiagnostic?.Item1;
                Action<CadPartSetTemplateInstance> warm = WarmPhotoPlaque;
                var fill = _plqDiagnostic?.Item2;
                var pose = _plqDiagnostic?.Item3;
                return BuildPhotoPlaqueDimensions(document, target, group, assembly,
                    viewMode, progress, reference, device, model, warm, fill, pose);
            }),
        new ViewportDimensionProvider(
            () => PlantLabelDimensionGroups,
            PlantLabelDimensionTarget,
            () => PlantLabelAutoGroup,
            PlantLabelDimensionBanner,
            (document, target, group, assembly) =>
            {
                // The plant-label builder passes a path kind where other builders pass a device,
                // so the kind must be settled before the call.
                var viewMode = PlantLabelViewMode;
                var model = _pltDiagnostic?.Model;
                // The path kind is chosen in three steps. First, it comes from the diagnostic's
                // model if there is one. Failing that, it comes from the saved model of the
                // instance observed in the document, if both exist. Otherwise it falls back to
                // _pltPathKind. For example, with no diagnostic and no observed instance,
                // _pltPathKind is used.
                var pathKind = model is not null
                    ? PlantLabelPathKindFor(model)
                    : PlantLabelObservedInstance(document) is { } observed
                        && PlantLabelSavedModel(observed) is { } saved
                        ? PlantLabelPathKindFor(saved)
                        : _pltPathKind;
                var progress = _pltProgress;
                // Without _pltEdit the reference is 2.
                var reference = _pltEdit is null ? 2 : _pltReference;
                // This reads the same diagnostic Model as the local model above, so both hold the
                // same value, or both are null.
                var currentModel = _pltDiagnostic?.Model;
                // WarmPlantLabel is typed as an Action over a template instance, as in the planter
                // builder.
                Action<CadPartSetTemplateInstance> warm = WarmPlantLabel;
                var fill = _pltDiagnostic?.Item2;
                var pose = _pltDiagnostic?.Item3;
                return BuildPlantLabelDimensions(document, target, group, assembly,
                    viewMode, pathKind, progress, reference, currentModel, warm, fill, pose);
            }),
        new ViewportDimensionProvider(
            () => ShimWedgeDimensionGroups, ShimWedgeDimensionTarget,
            () => ShimWedgeAutoGroup,
            ShimWedgeDimensionBanner,
            (document, target, group, assembly) =>
            {
                // The shim-wedge builder passes the current section in place of a device.
                var viewMode = ShimWedgeViewMode;
                var progress = _shwProgress;
                // Without _shwEdit the reference is 2.
                var reference = _shwEdit is null ? 2 : _shwReference;
                var section = _shwSection;
                var model = _shwDiagnostic?.Item1;
                // This family's warm callback takes a nullable read-only dictionary of template
                // parameter values rather than a template instance. The typed local fixes
                // WarmShimWedge to that delegate type.
                Action<System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue>?> warm = WarmShimWedge;
                var fill = _shwDiagnostic?.Item2;
                // The model is the diagnostic's first element, fill its second, and pose its named
                // Pose element.
                var pose = _shwDiagnostic?.Pose;
                return BuildShimWedgeDimensions(document, target, group, assembly,
                    viewMode, progress, reference, section, model, warm, fill, pose);
            }),
        new ViewportDimensionProvider(
            () => TubeCapDimensionGroups, TubeCapDimensionTarget,
            () => TubeCapAutoGroup,
            TubeCapDimensionBanner,
            (document, target, group, assembly) =>
            {
                // The tube-cap builder uses the shim-wedge layout, with a section, a model and a
                // parameter-dictionary warm callback.
                var viewMode = TubeCapViewMode;
                var progress = _tcapProgress;
                // Without _tcapEdit the reference is 2.
                var reference = _tcapEdit is null ? 2 : _tcapReference;
                var section = _tcapSection;
                var model = _tcapDiagnostic?.Model;
                // WarmTubeCap is typed as an Action over a nullable parameter dictionary, matching
                // the shim-wedge callback form.
                Action<System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue>?> warm = WarmTubeCap;
                var fill = _tcapDiagnostic?.Item2;
                // Fill and pose are the second and third elements of _tcapDiagnostic, and both are
                // null when it is absent.
                var pose = _tcapDiagnostic?.Item3;
                return BuildTubeCapDimensions(document, target, group, assembly,
                    viewMode, progress, reference, section, model, warm, fill, pose);
            }),
        new ViewportDimensionProvider(
            () => KnobPullDimensionGroups, KnobPullDimensionTarget,
            () => KnobPullAutoGroup,
            KnobPullDimensionBanner,
            (document, target, group, assembly) =>
            {
                // The knob-pull builder adds a side value after the section and otherwise keeps
                // the tube-cap layout.
                var viewMode = KnobPullViewMode;
                var progress = _kplProgress;
                // Without _kplEdit the reference is 2.
                var reference = _kplEdit is null ? 2 : _kplReference;
                var section = _kplSection;
                // _kplSide is read at call time and is passed between section and model.
                var side = _kplSide;
                var model = _kplDiagnostic?.Model;
                // WarmKnobPull takes the parameter-dictionary callback form, as the tube cap does.
                System.Action<System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue>?> warm = WarmKnobPull;
                var fill = _kplDiagnostic?.Item2;
                var pose = _kplDiagnostic?.Item3;
                return BuildKnobPullDimensions(document, target, group, assembly,
                    viewMode, progress, reference, section, side, model, warm, fill, pose);
            }),
        new ViewportDimensionProvider(
            () => LightHookDimensionGroups, LightHookDimensionTarget,
            () => LightHookAutoGroup,
            LightHookDimensionBanner,
            (document, target, group, assembly) =>
            {
                // The light-hook builder uses the tube-cap layout: section, model, a dictionary
                // warm callback, fill and pose.
                var viewMode = LightHookViewMode;
                var progress = _lhkProgress;
                // Without _lhkEdit the reference is 2.
                var reference = _lhkEdit is null ? 2 : _lhkReference;
                var section = _lhkSection;
                // The model, fill and pose come from _lhkDiagnostic and are null together when it
                // is absent.
                var model = _lhkDiagnostic?.Model;
                System.Action<System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue>?> warm = WarmLightHook;
                var fill = _lhkDiagnostic?.Item2;
                var pose = _lhkDiagnostic?.Item3;
                return BuildLightHookDimensions(document, target, group, assembly,
                    viewMode, progress, reference, section, model, warm, fill, pose);
            }),
        new ViewportDimensionProvider(
            () => BagClipDimensionGroups, BagClipDimensionTarget,
            () => BagClipAutoGroup,
            BagClipDimensionBanner,
            (document, target, group, assembly) =>
            {
                // The bag-clip builder passes a visibility flag and the displayed outputs instead
                // of a device, fill and pose.
                var viewMode = BagClipViewMode;
                var progress = _bgcProgress;
                var referenceShown = IsBagClipReferenceShown;
                // This family's no-edit default is 1, not 2, and the result is cast to double. For
                // example, with no _bgcEdit the reference is 1.0; with an edit open it is
                // _bgcReference converted.
                var reference = (double)(_bgcEdit is null ? 1 : _bgcReference);
                var model = _bgcDiagnostic?.Model;
                Action<System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue>?> warm = WarmBagClip;
                // The observed instance is looked up only when a diagnostic exists. The outputs
                // are computed only when an instance is found, so either missing step leaves
                // outputs null.
                var instance = _bgcDiagnostic is null ? null : BagClipObservedInstance(document);
                var outputs = instance is null ? null : BagClipDisplayedOutputs(instance);
                // _bgcFocusRole is read directly from the field and passed last.
                return BuildBagClipDimensions(document, target, group, assembly,
                    viewMode, progress, referenceShown, reference, model, warm, outputs, _bgcFocusRole);
            }),
        new ViewportDimensionProvider(
            () => ToothbrushRackDimensionGroups, ToothbrushRackDimensionTarget,
            () => ToothbrushRackAutoGroup,
            ToothbrushRackDimensionBanner,
            (document, target, group, assembly) =>
            {
                // The toothbrush-rack builder passes a position next to the visibility flag and
                // uses a boolean in place of a numeric reference.
                var viewMode = ToothbrushRackViewMode;
                var progress = _tbrProgress;
                var position = ToothbrushRackPosition;
                var referenceShown = IsToothbrushRackReferenceShown;
                // This flag is true only when an edit is open and _tbrReference equals 70. With no
                // edit it is false, whatever the reference holds.
                var hook51 = _tbrEdit is not null && _tbrReference == 70;
                var model = _tbrDiagnostic?.Model;
                Action<System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue>?> warm = WarmToothbrushRack;
                // As for the bag clip, the outputs come from the observed instance only when a
                // diagnostic exists and an instance is found. Otherwise they are null.
                var instance = _tbrDiagnostic is null ? null : ToothbrushRackObservedInstance(document);
                var outputs = instance is null ? null : ToothbrushRackDisplayedOutputs(instance);
                // _tbrFocusRole is passed after the outputs, read at call time.
                return BuildToothbrushRackDimensions(document, target, group, assembly,
                    viewMode, progress, position, referenceShown, hook51, model, warm, outputs,
                    _tbrFocusRole);
            }),
        new ViewportDimensionProvider(
            () => SpongeRackDimensionGroups, SpongeRackDimensionTarget,
            () => SpongeRackAutoGroup,
            SpongeRackDimensionBanner,
            (document, target, group, assembly) =>
            {
                // The sponge-rack builder takes the same flags as the toothbrush rack but no
                // position.
                var viewMode = SpongeRackViewMode;
                var progress = _srkProgress;
                var referenceShown = IsSpongeRackReferenceShown;
                // The flag is true only with an open _srkEdit and a reference of 70.
                var hook51 = _srkEdit is not null && _srkReference == 70;
                var model = _srkDiagnostic?.Model;
                Action<System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue>?> warm = WarmSpongeRack;
                // Instead of outputs from an observed instance, this builder gets the diagnostic's
                // second element, which is null when there is no diagnostic.
                var fill = _srkDiagnostic?.Item2;
                return BuildSpongeRackDimensions(document, target, group, assembly,
                    viewMode, progress, referenceShown, hook51, model, warm, fill);
            }),
        new ViewportDimensionProvider(
            () => SoapDishDimensionGroups, SoapDishDimensionTarget,
            () => SoapDishAutoGroup,
            SoapDishDimensionBanner,
            (document, target, group, assembly) =>
            {
                // The soap-dish builder's progress comes from _sdhCleanProgress, and its other
                // arguments follow the toothbrush-rack layout without a position.
                var viewMode = SoapDishViewMode;
                var progress = _sdhCleanProgress;
                var referenceShown = IsSoapDishReferenceShown;
                // The flag is true only while _sdhEdit is open and _sdhReference equals 70.
                var hook51 = _sdhEdit is not null && _sdhReference == 70;
                var model = _sdhDiagnostic?.Model;
                Action<System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue>?> warm = WarmSoapDish;
                // The outputs are built only when a diagnostic exists and an observed instance is
                // found in the document. In every other case they are null.
                var instance = _sdhDiagnostic is null ? null : SoapDishObservedInstance(document);
                var outputs = instance is null ? null : SoapDishDisplayedOutputs(instance);
                // _sdhFocusRole is passed last, read from the field each time this builder runs.
                return BuildSoapDishDimensions(document, target, group, assembly,
                    viewMode, progress, referenceShown, hook51, model, warm, outputs,
                    _sdhFocusRole);
            }),
        new ViewportDimensionProvider(
            () => HeadphoneStandDimensionGroups, HeadphoneStandDimensionTarget,
            () => HeadphoneStandAutoGroup,
            HeadphoneStandDimensionBanner,
            (document, target, group, assembly) => BuildHeadphoneStandDimensions(document,
                target, group, assembly, HeadphoneStandViewMode, _hphPickProgress,
                _hphInstallProgress, IsHeadphoneStandReferenceShown,
                _hphEdit is not null && _hphReference == 70, WarmHeadphoneStand)),
        new ViewportDimensionProvider(
            () => CableWinderDimensionGroups, CableWinderDimensionTarget,
            () => CableWinderAutoGroup,
            CableWinderDimensionBanner,
            (document, target, group, assembly) => BuildCableWinderDimensions(
                document, target, group, assembly, IsCableWinderReferenceShown,
                _windEdit is not null && _windViewMode == "demo" ? _windDemoProgress : null,
                _windEdit is not null
                    && (SelectedDimensionGroup?.Value == "ends" || _windTailFocus),
                WarmCableWinder, CableWinderPrintWorld(document),
                _windEdit is not null && _windViewMode == "section")),
        new ViewportDimensionProvider(
            () => CableOrganizerDimensionGroups, CableOrganizerDimensionTarget,
            () => CableOrganizerAutoGroup,
            CableOrganizerDimensionBanner,
            (document, target, group, assembly) => BuildCableOrganizerDimensions(
                document, target, group, assembly,
                _clipEdit is not null ? _clipSlot : 1,
                IsCableOrganizerReferenceShown,
                _clipEdit is not null && _clipViewMode == "insert" ? _clipInsertProgress : null)),
        new ViewportDimensionProvider(
            () => DeviceStandDimensionGroups, DeviceStandDimensionTarget,
            () => DeviceStandAutoGroup,
            DeviceStandDimensionBanner,
            (document, target, group, assembly) => BuildDeviceStandDimensions(
                document, target, group, assembly, DeviceStandViewMode,
                IsDeviceStandReferenceShown)),
        new ViewportDimensionProvider(
            () => LiddedBoxDimensionGroups, LiddedBoxDimensionTarget,
            () => LiddedBoxAutoGroup,
            LiddedBoxDimensionBanner,
            (document, target, group, assembly) => BuildLiddedBoxDimensions(
                document, target, group, assembly, LiddedBoxViewMode,
                IsLiddedBoxTranslucent,
                _lidEdit is not null ? _lidRegion : null,
                id => _lidReferences.GetValueOrDefault(id))),
        new ViewportDimensionProvider(
            () => PenHolderDimensionGroups, PenHolderDimensionTarget,
            () => PenHolderAutoGroup,
            PenHolderDimensionBanner,
            (document, target, group, assembly) => BuildPenHolderDimensions(
                document, target, group, assembly,
                _penEdit is not null ? _penRegion : null,
                _penEdit is not null ? _penTarget : null,
                _penEdit is not null && _penSoloCell,
                id => _penReferences.GetValueOrDefault(id))),
        new ViewportDimensionProvider(
            () => DeskTrayDimensionGroups, DeskTrayDimensionTarget,
            () => DeskTrayAutoGroup,
            DeskTrayDimensionBanner,
            (document, target, group, assembly) => BuildDeskTrayDimensions(
                document, target, group, assembly,
                _trayEdit is not null ? _trayRegion : null,
                id => _trayReferences.GetValueOrDefault(id))),
        new ViewportDimensionProvider(
            () => StorageBoxDimensionGroups, StorageBoxDimensionTarget,
            () => StorageBoxAutoGroup,
            StorageBoxDimensionBanner,
            (document, target, group, assembly) => BuildStorageBoxDimensions(
                document, target, group, assembly, _boxEdit is not null ? _boxRegion : null)),
        new ViewportDimensionProvider(
            () => StorageLabelDimensionGroups, StorageLabelDimensionTarget,
            StorageLabelAutoGroup, StorageLabelDimensionBanner,
            BuildStorageLabelDimensions),
        new ViewportDimensionProvider(
            () => DoorSignDimensionGroups, DoorSignDimensionTarget,
            () => _doorEdit is null ? "main" : _doorLastFieldGroup, DoorSignDimensionBanner,
            BuildDoorSignDimensions),
        new ViewportDimensionProvider(
            () => DeskPlateDimensionGroups, DeskPlateDimensionTarget,
            DeskPlateAutoGroup, DeskPlateDimensionBanner,
            BuildDeskPlateDimensions),
        new ViewportDimensionProvider(
            () => NameplateDimensionGroups, NameplateDimensionTarget,
            NameplateAutoGroup, NameplateDimensionBanner,
            BuildNameplateDimensions),
        new ViewportDimensionProvider(
            () => ItemDimensionGroups, ItemDimensionTarget, () => "size",
            () => PlantLabelFrozenBanner() ?? PlanterFrozenBanner() ?? PlantClipFrozenBanner()
                ?? FlowerFrogFrozenBanner() ?? PictureFrameFrozenBanner() ?? HolidayPendantFrozenBanner()
                ?? PatternCoasterFrozenBanner() ?? PhotoPlaqueFrozenBanner()
                ?? CookieCutterFrozenBanner() ?? HandStampFrozenBanner()
                ?? StencilFrozenBanner() ?? EmbossToolFrozenBanner()
                ?? NapkinRingFrozenBanner() ?? BookmarkFrozenBanner()
                ?? BearingHousingFrozenBanner() ?? BushingFrozenBanner() ?? SplitCollarFrozenBanner(),
            BuildItemDimensions)
    ];
}
