/*
 * Holds the editor's localized status and output-report texts, and builds a cached cross-section
 * mesh for the LightHook preview. Each text property stores a DesktopDisplayMessage and formats it
 * with CadTexts whenever it is read. The setters replace the stored message through
 * SetLocalizedMessage, which raises a change notification only when the formatted text differs.
 * LightHookSectionMesh takes its model and solid mesh from the diagnostic tuple or from the
 * resolver cache. It keys a single-entry cache by mesh fingerprint plus plane, and returns null
 * while the model is not yet cached or when section building fails.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.LightHook;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// CAD 에디터의 표시·수행 상태 feature ViewModel.
/// </summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    // ── LHK 섹션플레인 메쉬 캐시 ──
    private (string Key, CadMeshData Mesh)? _lhkSectionCache;

    /// <summary>
    /// Read only by BooleanElapsedText; SetCadBooleanElapsedSeconds keeps it at zero or above.
    /// </summary>
    private int _cadBooleanElapsedSeconds;

    /// <summary>
    /// Returns the section mesh for the selected plane, or null when no model is available yet or
    /// the build throws a handled error.
    /// </summary>
    private CadMeshData LightHookSectionMesh(
        CadPartSetTemplateInstance instance,
        CadPartSetTemplateOutput output,
        (LightHookModel Model, CadMeshData Mesh, CadRigidPose FillPose)? diagnostic)
    {
        LightHookModel model;
        CadMeshData solidMesh;
        string fingerprint;
        // A diagnostic draft wins over stored output; its key is "draft:" plus a hash of the draft
        // mesh, so the key changes whenever that mesh does.
        if (diagnostic is { } diag)
        {
            model = diag.Model;
            solidMesh = diag.Mesh;
            fingerprint = "draft:" + CadTemplateInstance.Hash(diag.Mesh);
        }
        else
        {
            // Without a cached model the method asks WarmLightHook to prepare one and returns
            // null, so a later call can reach the cached branch.
            var cached = LightHookParameterResolver.TryCached(instance.Parameters);
            if (cached is not null)
            {
                model = cached;
                solidMesh = output.Mesh;
                fingerprint = output.MeshFingerprint;
            }
            else
            {
                WarmLightHook(instance.Parameters);
                return null;
            }
        }

        // An unknown _lhkSection id falls back to the model's first section plane.
        var plane = LightHookGenerator.SectionPlanes(model).FirstOrDefault(p => p.Id == _lhkSection)
            ?? LightHookGenerator.SectionPlanes(model)[0];
        // The plane id, its X in round-trip form and the keep-low flag are appended with invariant
        // culture. For example, a fingerprint "f1" with plane id "mid", X 2.5 and keep-low true
        // gives "f1|mid|2.5|True".
        fingerprint += FormattableString.Invariant($"|{plane.Id}|{plane.X:R}|{LightHookGenerator.SectionKeepsLow(model)}");
        // Only one section is kept, so switching plane or mesh and back rebuilds it.
        if (_lhkSectionCache is { } cache && cache.Key == fingerprint)
            return cache.Mesh;
        try
        {
            // Runs with a zero offset vector and no cancellation token, so the build finishes on
            // the calling thread before returning.
            var section = _lhkGenerator.BuildSection(model, plane.Id, solidMesh, new CadVector3(), CancellationToken.None);
            _lhkSectionCache = (fingerprint, section);
            return section;
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            // Dropping the cache on failure stops an older section from being returned for a later
            // key; exceptions of other types propagate to the caller.
            _lhkSectionCache = null;
            return null;
        }
    }

    /// <summary>
    /// Fixed to false; the companion dock property below also ignores any assigned value.
    /// </summary>
    public bool IsLocalCodexAvailable => false;
    public bool IsLocalCodexDockOpen { get => false; set { } }

    public int ShapeGridPreferredColumns =>
        CadDisplayText.ShapeGridPreferredColumns(CadTexts.LanguageCode);

    /// <summary>
    /// The getter reformats on each read, so it follows the current CadTexts language; the setter
    /// wraps the text as a raw, untranslated message.
    /// </summary>
    public string StatusText
    {
        get => _cadStatusMessage.Format(CadTexts);
        set => SetCadDisplayStatus(DesktopDisplayMessage.Raw(value));
    }

    public string BooleanStageText => _cadBooleanStageMessage.Format(CadTexts);

    public string BooleanElapsedText => CadTexts.Format("Cad.Boolean.ElapsedSeconds", _cadBooleanElapsedSeconds);

    public string ScribbleErrorText => _scribbleErrorMessage.Format(CadTexts);

    public string ReferenceMismatchMessage => _referenceMismatchMessage.Format(CadTexts);
    public string ReferenceMismatchSummary => _referenceMismatchSummaryMessage.Format(CadTexts);
    public string CadOutputWarningSummary => _cadOutputWarningSummaryMessage.Format(CadTexts);
    public string CadOutputBoundsStatus => _cadOutputBoundsStatusMessage.Format(CadTexts);
    public string CadOutputBoundsDetail => _cadOutputBoundsDetailMessage.Format(CadTexts);
    public string CadOutputFloatingStatus => _cadOutputFloatingStatusMessage.Format(CadTexts);
    public string CadOutputFloatingDetail => _cadOutputFloatingDetailMessage.Format(CadTexts);
    public string CadOutputHoleStatus => _cadOutputHoleStatusMessage.Format(CadTexts);
    public string CadOutputHoleDetail => _cadOutputHoleDetailMessage.Format(CadTexts);
    public string CadOutputMeshStatus => _cadOutputMeshStatusMessage.Format(CadTexts);
    public string CadOutputMeshDetail => _cadOutputMeshDetailMessage.Format(CadTexts);

    /// <summary>
    /// The change is detected by comparing formatted text; force raises the notification even when
    /// the text is unchanged.
    /// </summary>
    private void SetCadDisplayStatus(DesktopDisplayMessage message, bool force = false)
    {
        var previous = StatusText;
        _cadStatusMessage = message;
        if (force || previous != StatusText)
            OnPropertyChanged(nameof(StatusText));
    }

    private void SetCadBooleanStage(DesktopDisplayMessage message) =>
        SetLocalizedMessage(ref _cadBooleanStageMessage, message, nameof(BooleanStageText));

    private DesktopDisplayMessage GetSelectedBooleanNameMessage()
    {
        // Any operation other than the three listed throws rather than yielding a key.
        var key = SelectedBooleanOperationOption.Operation switch
        {
            BooleanOperationKind.Union => "Cad.Boolean.Union",
            BooleanOperationKind.Subtract => "Cad.Boolean.Subtract",
            BooleanOperationKind.Intersect => "Cad.Boolean.Intersect",
            _ => throw new ArgumentOutOfRangeException(nameof(SelectedBooleanOperationOption))
        };
        return DesktopDisplayMessage.Resource(key);
    }

    /// <summary>
    /// Negative input clamps to zero, for example -3 becomes 0; repeating the current value raises
    /// no notification.
    /// </summary>
    private void SetCadBooleanElapsedSeconds(int seconds)
    {
        var normalized = Math.Max(0, seconds);
        if (_cadBooleanElapsedSeconds == normalized) return;
        _cadBooleanElapsedSeconds = normalized;
        OnPropertyChanged(nameof(BooleanElapsedText));
    }

    private void SetScribbleError(DesktopDisplayMessage message)
    {
        SetLocalizedMessage(ref _scribbleErrorMessage, message, nameof(ScribbleErrorText));
        // HasScribbleError is notified on every call, even when the error text itself did not
        // change.
        OnPropertyChanged(nameof(HasScribbleError));
    }

    /// <summary>
    /// An empty raw message serves as the cleared state.
    /// </summary>
    private void ClearScribbleError() => SetScribbleError(DesktopDisplayMessage.Raw(string.Empty));

    private void SetReferenceMismatchMessage(DesktopDisplayMessage message) =>
        SetLocalizedMessage(ref _referenceMismatchMessage, message, nameof(ReferenceMismatchMessage));

    private void SetReferenceMismatchSummary(DesktopDisplayMessage message) =>
        SetLocalizedMessage(ref _referenceMismatchSummaryMessage, message, nameof(ReferenceMismatchSummary));

    private void SetCadOutputPreviewTitle(DesktopDisplayMessage message) =>
        SetLocalizedMessage(ref _cadOutputPreviewTitleMessage, message, nameof(CadOutputPreviewTitle));

    private void SetCadOutputPreviewConfirmText(DesktopDisplayMessage message) =>
        SetLocalizedMessage(ref _cadOutputPreviewConfirmMessage, message, nameof(CadOutputPreviewConfirmText));

    private void SetCadOutputPreviewMessage(DesktopDisplayMessage message) =>
        SetLocalizedMessage(ref _cadOutputPreviewMessage, message, nameof(CadOutputPreviewMessage));

    private void SetCadOutputPreviewErrorText(DesktopDisplayMessage message) =>
        SetLocalizedMessage(ref _cadOutputPreviewErrorMessage, message, nameof(CadOutputPreviewErrorText));

    private void SetCadOutputWarningSummary(DesktopDisplayMessage message) =>
        SetLocalizedMessage(ref _cadOutputWarningSummaryMessage, message, nameof(CadOutputWarningSummary));

    private void SetCadOutputBlockedSummary(DesktopDisplayMessage message)
    {
        SetLocalizedMessage(ref _cadOutputBlockedSummaryMessage, message, nameof(CadOutputBlockedSummary));
        // As with the scribble error, the Has flag is re-announced whenever a new message is set.
        OnPropertyChanged(nameof(HasCadOutputBlockedSummary));
    }

    private void SetCadOutputBoundsStatus(DesktopDisplayMessage message) =>
        SetLocalizedMessage(ref _cadOutputBoundsStatusMessage, message, nameof(CadOutputBoundsStatus));

    private void SetCadOutputBoundsDetail(DesktopDisplayMessage message) =>
        SetLocalizedMessage(ref _cadOutputBoundsDetailMessage, message, nameof(CadOutputBoundsDetail));

    private void SetCadOutputFloatingStatus(DesktopDisplayMessage message) =>
        SetLocalizedMessage(ref _cadOutputFloatingStatusMessage, message, nameof(CadOutputFloatingStatus));

    private void SetCadOutputFloatingDetail(DesktopDisplayMessage message) =>
        SetLocalizedMessage(ref _cadOutputFloatingDetailMessage, message, nameof(CadOutputFloatingDetail));

    private void SetCadOutputHoleStatus(DesktopDisplayMessage message) =>
        SetLocalizedMessage(ref _cadOutputHoleStatusMessage, message, nameof(CadOutputHoleStatus));

    private void SetCadOutputHoleDetail(DesktopDisplayMessage message) =>
        SetLocalizedMessage(ref _cadOutputHoleDetailMessage, message, nameof(CadOutputHoleDetail));

    private void SetCadOutputMeshStatus(DesktopDisplayMessage message) =>
        SetLocalizedMessage(ref _cadOutputMeshStatusMessage, message, nameof(CadOutputMeshStatus));

    private void SetCadOutputMeshDetail(DesktopDisplayMessage message) =>
        SetLocalizedMessage(ref _cadOutputMeshDetailMessage, message, nameof(CadOutputMeshDetail));

    /// <summary>
    /// Both texts are formatted with the current CadTexts. A message whose key is unchanged raises
    /// nothing here, even though its wording would differ after a language switch.
    /// </summary>
    private void SetLocalizedMessage(ref DesktopDisplayMessage target, DesktopDisplayMessage message, string propertyName)
    {
        var previous = target.Format(CadTexts);
        target = message;
        if (previous != target.Format(CadTexts))
            OnPropertyChanged(propertyName);
    }
}
