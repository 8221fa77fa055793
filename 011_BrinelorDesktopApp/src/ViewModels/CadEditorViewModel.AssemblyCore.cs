/*
 * Handles assembly editing for the CAD editor view model. It reads the numeric fields and the
 * selected part or anchors, turns them into calls on CadAssemblyPlacement or CadAssemblyService,
 * and either hands the new document to the session through UpdateAssemblyPlacement or holds it as
 * a pending preview. Mate previews and batch registration keep both the source document and the
 * computed result, so a later step can commit or drop them. Failures are raised as exceptions
 * built from text keys. The tail holds helpers for template panels, where a finish request bumps a
 * counter and hides the panel's discard option.
 */
using CommunityToolkit.Mvvm.Input;
using System.Globalization;
using System.Numerics;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{

    /// <summary>
    /// Document the anchor draft was started from; it is cleared after an anchor action is applied,
    /// so HasAssemblyAnchorDraft can report the draft as finished.
    /// </summary>
    private CadDocument? _assemblyAnchorDraftSource;
    /// <summary>
    /// Mate preview state, which PreviewAssemblyMate sets together: the document the preview was
    /// computed from, the document with the anchors connected, and MateSignature() taken at that
    /// moment.
    /// </summary>
    private CadDocument? _assemblyMateSource;
    private CadDocument? _assemblyMateResult;
    private string? _assemblyMateSignature;

    /// <summary>
    /// Geometry snapshot that mate previews are projected onto; PreviewAssemblyMate refuses to
    /// finish while it is null.
    /// </summary>
    private Workspace.ModelWorkspaceSnapshot? _assemblySourcePreview;
    /// <summary>
    /// Batch registration preview: the document before registering and the document after every
    /// remaining output group was registered.
    /// </summary>
    private CadDocument? _assemblyRegistrationSource;
    private CadDocument? _assemblyRegistrationResult;
    /// <summary>
    /// Purpose the batch preview was built with, kept apart from AssemblyPurpose, which the user
    /// can still change after the preview.
    /// </summary>
    private CadPartPurpose _assemblyRegistrationPurpose = CadPartPurpose.Printed;
    /// <summary>
    /// Counters that each finish request for the matching template panel increments.
    /// </summary>
    private long _brhFinishRequest;
    private long _bmkQueueGeneration;
    private long _bmkFinishRequest;

    private void ApplyAssemblyBase()
    {
        // Editing the base fields needs a selected part; without one, a localized failure is
        // thrown and nothing changes.
        var part = SelectedAssemblyPart ?? throw AssemblyFailure("Design.Assembly.Ui.Error.SelectPartFirst");
        _session.EditAssemblyPart(part.Id, AssemblyName, AssemblyPurpose);
    }

    private bool IsOutputUnderPartDefinition(CadPartDefinition definition)
        => definition.OutputIds.Any(_session.Document.SelectedObjectIds.Contains);

    private bool IsOutputUnderLockedDesignItem(Guid outputId)
        => _session.Items.Any(item => item.Id == _session.Document.GetRequiredObject(outputId).ItemId && item.IsLocked);

    private bool IsOutputVisible(Guid outputId)
        => _session.Document.GetRequiredObject(outputId).IsVisible;

    private string OutputName(Guid outputId)
        => _session.Document.GetRequiredObject(outputId).Name;

    /// <summary>
    /// Narrowing to float loses precision, so a round trip through FromNumericsVector may not give
    /// back the exact doubles.
    /// </summary>
    internal static Vector3 Float(CadVector3 p) => new((float)p.X, (float)p.Y, (float)p.Z);
    internal static Vector3 ToNumericsVector(CadVector3 p) => new((float)p.X, (float)p.Y, (float)p.Z);
    internal static CadVector3 FromNumericsVector(Vector3 p) => new(p.X, p.Y, p.Z);

    private void CaptureAssemblyViewFromPicker()
    {
        // A blank name falls back to the localized default, numbered after the existing views; for
        // example, with two saved views the format gets 3.
        string name = string.IsNullOrWhiteSpace(AssemblyViewName)
            ? string.Format(CultureInfo.CurrentCulture, CadTexts["Design.Assembly.Ui.ViewDefaultName"], AssemblyViews.Count + 1)
            : AssemblyViewName.Trim();
        // CaptureAssemblyView is a delegate; if it is unset or returns null, the capture fails and
        // no view is added.
        var captured = CaptureAssemblyView?.Invoke(name)
                       ?? throw new InvalidOperationException("GPU 相机不可用。");
        // The section height is stored on the view only while the section is enabled; otherwise
        // the view stores null.
        var view = captured with { AssemblySectionZ = AssemblySectionEnabled ? AssemblySectionHeight : null };
        // Appends the view to the assembly's list; the null-forgiving access assumes an assembly
        // already exists.
        _session.UpdateAssemblyPlacement(d => d with
        {
            Assembly = d.Assembly! with { Views = [.. d.Assembly!.Views, view] }
        });
        // AssemblyViews is raised by hand because the list lives in the document; then the new
        // view is selected and the name field is cleared for the next capture.
        OnPropertyChanged(nameof(AssemblyViews));
        SelectedAssemblyView = view;
        AssemblyViewName = string.Empty;
    }

    private bool IsChildAnchor(CadAssemblyAnchor anchor)
        => anchor.Id == AssemblyChildAnchor?.Id;

    private bool IsConnectedParentAnchor(CadAssemblyAnchor anchor)
        => anchor.Id == AssemblyParentAnchor?.Id;

    /// <summary>
    /// False when the document has no assembly; otherwise the choice must match an anchor on the
    /// currently selected occurrence.
    /// </summary>
    private bool IsAnchorOnSelectedPart(AssemblyAnchorChoice choice)
        => _session.Document.Assembly is { } assembly
           && assembly.Anchors.Any(anchor => anchor.Id == choice.Id
                                             && anchor.OccurrenceId == SelectedAssemblyPart?.Id);

    /// <summary>
    /// With no part selected, any existing anchor qualifies; with a part selected, that part's own
    /// anchors are excluded as parents.
    /// </summary>
    private bool IsEligibleParentAnchor(AssemblyAnchorChoice choice)
        => _session.Document.Assembly is { } assembly
           && assembly.Anchors.Any(anchor => anchor.Id == choice.Id
                                             && (SelectedAssemblyPart is null || anchor.OccurrenceId != SelectedAssemblyPart.Id));

    [RelayCommand]
    private void PreviewAssemblyMate()
    {
        // The preview is refused while any field still holds uncommitted input, so MateNumber only
        // reads committed values.
        if (AssemblyValues.Any(v => v.HasUncommittedInput))
        {
            throw AssemblyFailure("Design.Assembly.Ui.Error.FinishNumericInput");
        }
        var document = _session.Document;
        // The child anchor must exist in the assembly and belong to the selected part; the parent
        // anchor is checked inline in the ConnectAnchors call.
        var child = document.Assembly?.Anchors.SingleOrDefault(a => a.Id == AssemblyChildAnchor?.Id)
                    ?? throw AssemblyFailure("Design.Assembly.Ui.Error.MateStepChild");
        if (child.OccurrenceId != SelectedAssemblyPart?.Id) throw AssemblyFailure("Design.Assembly.Ui.Error.ChildAnchorNotOnPart");
        // The handle pose is built from six fields: translation from X/Y/Z and Euler rotation from
        // RX/RY/RZ.
        var handle = CadRigidPose.FromEuler(new CadVector3(MateNumber("X"), MateNumber("Y"), MateNumber("Z")), new CadVector3(MateNumber("RX"), MateNumber("RY"), MateNumber("RZ")));
        var preview = CadAssemblyPlacement.ConnectAnchors(document, AssemblyParentAnchor?.Id ?? throw AssemblyFailure("Design.Assembly.Ui.Error.MateStepParent"), child.Id, handle, AssemblyOpposedAxes);
        // This check comes after ConnectAnchors, so a failing mate is reported before missing
        // geometry.
        if (_assemblySourcePreview is null) throw AssemblyFailure("Design.Assembly.Ui.Error.GeometryNotReady");
        // Source, result and signature are stored together so that they describe the same preview;
        // the notifications that follow let bound visuals pick up the new state.
        _assemblyMateSource = document; _assemblyMateResult = preview; _assemblyMateSignature = MateSignature();
        OnPropertyChanged(nameof(HasAssemblyMatePreview));
        OnPropertyChanged(nameof(AssemblyMateVisuals));
        NotifyStateProperties();
        // The preview is shown by projecting the mated document onto the source geometry snapshot;
        // the session document is left unchanged.
        PreviewSnapshot = DesktopAssemblyProjection.Apply(preview, _assemblySourcePreview);
        SetAssemblyHint("Design.Assembly.Ui.Hint.MatePreview");
    }

    private bool IsMateChildAnchor(CadAssemblyAnchor anchor)
        => anchor.Id == AssemblyChildAnchor?.Id;

    /// <summary>
    /// Single throws if the key is missing or appears more than once among the fields.
    /// </summary>
    private double MateNumber(string key) => AssemblyValues.Single(v => v.Key == key).Value;

    private double PrintNumber(string key) => AssemblyPrintValues.Single(x => x.Key == key).Value;

    private void OverrideAssemblyAnchor()
    {
        // The child anchor takes priority when both anchors are chosen; with neither chosen, the
        // call fails.
        Guid id = (AssemblyChildAnchor ?? AssemblyParentAnchor
                   ?? throw new InvalidOperationException("请选择要复核的锚点。")).Id;
        _session.UpdateAssemblyPlacement(d => d with
        {
            Assembly = d.Assembly! with
            {
                // Only the matching anchor loses its review flag; every other anchor is copied
                // unchanged.
                Anchors = [.. d.Assembly!.Anchors.Select(a => a.Id == id ? a with { RequiresReview = false } : a)]
            }
        });
    }

    private void ApplyAssemblyDraft()
    {
        if (AssemblyValues.Any(x => x.HasUncommittedInput))
        {
            throw AssemblyFailure("Design.Assembly.Ui.Error.FinishInput");
        }

        // A mate commits the stored preview and returns. Step actions only preview and return.
        // Neither of them reaches the switch below.
        if (AssemblyAction?.Id == "mate")
        {
            ConfirmAssemblyMate();
            return;
        }
        // Anchor actions are validated here and then fall through to the switch, which creates the
        // anchor.
        if (AssemblyAction?.Id == "anchor")
        {
            ValidateAssemblyAnchorDraft();
        }
        if (AssemblyAction?.Id is "translate-step" or "rotate-step")
        {
            PreviewAssemblyStepFromFields();
            return;
        }

        var occurrenceId = SelectedAssemblyPart?.Id ?? throw AssemblyFailure("Design.Assembly.Ui.Error.SelectPartToEdit");
        // Pending move conflicts block the move, so a pose that has changed is not overwritten.
        if (AssemblyAction?.Id == "move" && _assemblyMoveConflicts.Count > 0)
        {
            throw AssemblyFailure("Design.Assembly.Ui.Error.PoseChanged");
        }

        // Each action maps to one document transform; a missing or unknown action throws from
        // inside the lambda.
        _session.UpdateAssemblyPlacement(document => AssemblyAction?.Id switch
        {
            "move" => CadAssemblyPlacement.Move(document, occurrenceId, RigidPose()),
            "ground" => CadAssemblyPlacement.Ground(document, occurrenceId, true),
            "free" => CadAssemblyPlacement.Ground(document, occurrenceId, false),
            "connect" => CadAssemblyPlacement.Connect(document,
                AssemblyParent?.Id ?? throw AssemblyFailure("Design.Assembly.Ui.Error.SelectParentPart"),
                occurrenceId),
            "disconnect" => CadAssemblyPlacement.Disconnect(document, occurrenceId),
            "anchor" => CreateAssemblyAnchor(document,
                occurrenceId,
                new CadVector3(Number("X"), Number("Y"), Number("Z")),
                new CadVector3(Number("AX"), Number("AY"), Number("AZ")),
                new CadVector3(Number("BX"), Number("BY"), Number("BZ"))),
            "mate" => CadAssemblyPlacement.ConnectAnchors(document,
                AssemblyParentAnchor?.Id ?? throw AssemblyFailure("Design.Assembly.Ui.Error.SelectParentAnchor"),
                AssemblyChildAnchor?.Id ?? throw AssemblyFailure("Design.Assembly.Ui.Error.SelectChildAnchor"),
                RigidPose(), false),
            "translate-step" or "rotate-step" => document with
            {
                Assembly = document.Assembly! with
                {
                    // The targets are the selected occurrence, plus its descendants when
                    // AssemblyIncludeDescendants is set. A translation puts X/Y/Z in the offset
                    // slot with zero rotation, a +Z axis and angle 0. A rotation puts X/Y/Z in the
                    // rotation slot and reads the axis from AX/AY/AZ and the angle from ANGLE.
                    ExplosionSteps =
                    [
                        ..document.Assembly.ExplosionSteps,
                        new CadExplosionStep(
                            Guid.NewGuid(),
                            AssemblyName,
                            AssemblyStepDescription,
                            CadAssemblyExplosion.ExpandTargets(
                                document.Assembly,
                                occurrenceId,
                                AssemblyIncludeDescendants),
                            AssemblyAction.Id == "translate-step"
                                ? CadExplosionOperation.Translation
                                : CadExplosionOperation.Rotation,
                            AssemblyAction.Id == "translate-step"
                                ? RigidDelta()
                                : CadVector3.Zero,
                            AssemblyAction.Id == "rotate-step"
                                ? RigidDelta()
                                : CadVector3.Zero,
                            AssemblyAction.Id == "rotate-step"
                                ? new CadVector3(
                                    Number("AX"),
                                    Number("AY"),
                                    Number("AZ"))
                                : new CadVector3(0, 0, 1),
                            AssemblyAction.Id == "rotate-step" ? Number("ANGLE") : 0,
                            AssemblyStepDuration)
                    ]
                }
            },
            _ => throw AssemblyFailure("Design.Assembly.Ui.Error.SelectOperation")
        });
        // The fields are re-initialized from the updated document before the assembly view is
        // activated and refreshed.
        InitializeAssemblyMoveFields();
        if (AssemblyAction?.Id == "anchor")
        {
            _assemblyAnchorDraftSource = null;
            OnPropertyChanged(nameof(HasAssemblyAnchorDraft));
        }
        AssemblyViewActive = true;
        RefreshAssemblyPlacement();
    }

    private double Number(string key) => AssemblyValues.Single(x => x.Key == key).Value;
    private CadVector3 RigidDelta()
        => new(Number("X"), Number("Y"), Number("Z"));

    private CadRigidPose RigidPose() => CadRigidPose.FromEuler(
        RigidDelta(),
        new CadVector3(Number("RX"), Number("RY"), Number("RZ")));

    private void RegisterAssemblyOutputs()
    {
        // Both preview fields are cleared first, so an exception below leaves no earlier preview
        // that could be committed.
        _assemblyRegistrationSource = _assemblyRegistrationResult = null;
        var source = _session.Document;
        // Outputs that a definition already owns are skipped; with no assembly, nothing counts as
        // owned.
        var owned = source.Assembly?.Definitions.SelectMany(d => d.OutputIds).ToHashSet() ?? [];
        var remaining = CadAssemblyService.OutputRoots(source).Where(id => !owned.Contains(id)).ToHashSet();
        if (remaining.Count == 0) throw new InvalidOperationException("全部正式输出已登记。");
        var result = source;
        var registered = new List<string>();
        while (remaining.Count > 0)
        {
            // The lowest remaining id seeds each group, which keeps the grouping order repeatable;
            // the group's outputs are removed from the remaining set before the next seed is
            // taken.
            var seed = remaining.Order().First();
            var outputs = CadAssemblyService.RegistrationOutputs(source, ExpandAssemblySelection([seed]));
            var name = string.Join("、", outputs.Select(id => source.GetRequiredObject(id).Name));
            // Groups are always computed from the unchanged source, while the registrations
            // accumulate on result.
            result = CadAssemblyService.Register(result, outputs, name, AssemblyPurpose);
            remaining.ExceptWith(outputs);
            // Each summary line shows the group name, the purpose label, and the first eight hex
            // digits of each output id.
            registered.Add($"{name}：{SelectedAssemblyPurpose!.Label}；{string.Join("、", outputs.Select(id => id.ToString("N")[..8]))}");
        }
        _assemblyRegistrationPurpose = AssemblyPurpose;
        _assemblyRegistrationSource = source; _assemblyRegistrationResult = result;
        SetAssemblyBatchRegistrationSummary("Design.Assembly.Ui.Status.BatchPreview", string.Join("\n", registered));
    }

    private Task RebuildBagClip() => RebuildBagClipAsync();

    private void RequestBagClipFinish()
    {
        // Bumping the counter marks a new finish request; an open panel then stops offering to
        // discard the draft.
        _bgcFinishRequest++;
        if (_bgcPanel is { } panel)
        {
            panel.ShowDiscardDraft = false;
        }
    }

    /// <summary>
    /// Finishing is allowed when no template edit is active.
    /// </summary>
    private bool CanFinishBagClip() => ActiveTemplateEdit?.CanOutput ?? true;

    private string BagClipRoleNames(IReadOnlyList<string> roles)
        => string.Join(CadTexts["BagClip.Arg.PlusSeparator"], roles.Select(BagClipRoleName));

    internal static Vector3 TransformPoint(double x, double y, double z, Matrix4x4 transform)
        => Vector3.Transform(new Vector3((float)x, (float)y, (float)z), transform);

    private Task RebuildBearingHousing() => RebuildBearingHousingAsync();

    private void RequestBearingHousingFinish()
    {
        _brhFinishRequest++;
        if (_brhPanel is { } panel)
        {
            panel.ShowDiscardDraft = false;
        }
    }

    private bool CanFinishBearingHousing() => ActiveTemplateEdit?.CanOutput ?? true;

    private bool CanUseBearingHousingResult() => _brhEdit?.CanUseCurrentResult ?? false;

    /// <summary>
    /// The threshold sits just above 100 to absorb rounding noise: 100.0000000001 passes, but
    /// 100.001 does not.
    /// </summary>
    internal static bool ExceedsFullPercent(IReadOnlyList<double> values)
        => values.Any(v => v > 100.000000001);

    internal static string BearingHousingEnvironmentName(bool inProduct)
        => BrhT(inProduct ? "Design.BearingHousing.Env.In" : "Design.BearingHousing.Env.Out");

    private Task RebuildBookmark() => RebuildBookmarkAsync();

    private void RequestBookmarkFinish()
    {
        _bmkFinishRequest++;
        if (_bmkPanel is { } panel)
        {
            panel.ShowDiscardDraft = false;
        }
    }

    /// <summary>
    /// Besides the general output check, finishing is blocked while a bookmark output is still
    /// pending.
    /// </summary>
    private bool CanFinishBookmark() => (ActiveTemplateEdit?.CanOutput ?? true) && !BookmarkOutputPending;

    /// <summary>
    /// True only when a 2D session exists and Bookmark2DBelongs accepts it.
    /// </summary>
    private bool HasCurrentBookmark2D() => _bmk2d is { } session && Bookmark2DBelongs(session);

    private void OpenBookmark2DArt() => OpenBookmark2D("art");

    private void ImportBookmarkArtSvg() => ImportBookmarkSvg("art");
}
