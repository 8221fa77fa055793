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

public sealed partial class CadEditorViewModel : ObservableObject
{

    // Edición en vivo del plato ACP de tubo y tapa (plan TubeCap): mientras
    // está null todo lo demás queda inerte.
    private TorviNia.Core.Templates.TemplateEditSession<
        TorviNia.Core.Templates.CadPartSetTemplateInstance>? _tcapEdit;
    private Guid _tcapItemId;
    // Resultado de la última re-ejecución para las vistas y la proyección.
    private TorviNia.Core.Templates.CadPartSetTemplateInstance? _tcapResult;
    // Diagnóstico preliminar, solo en memoria: modelo, malla y marco.
    private (
        TorviNia.Core.Templates.TubeCapModel Model,
        TorviNia.Core.Models.CadMeshData Mesh,
        TorviNia.Core.Models.CadRigidPose Frame)? _tcapDiagnostic;
    // Estado de la vista (plan §1.8): otra vista que «use» solo observa desde
    // el host, sin rehornear el resultado ni el objeto.
    private int _tcapProgress;
    private bool _tcapTranslucent;
    private string? _tcapRegion;
    private (string Fingerprint, TorviNia.Core.Models.CadMeshData Mesh)? _tcapSectionCache;

    /// <summary>Una evidencia guardada como cadena: <c>#raw:</c> y
    /// <c>#txt:lang:texto</c> muestran su contenido, <c>#na</c> y <c>#unk</c>
    /// su etiqueta, y los tokens conocidos se traducen a su etiqueta;
    /// cualquier otro se muestra como se guardó.</summary>
    /// <param name="key">
    /// La clave del parámetro: los tokens de «geo» se acortan a los 8
    /// caracteres que bastan para ubicarlo.
    /// </param>
    private static string TubeCapEvidenceShow(string key, string token)
    {
        // A null token means nothing was saved. It has to be checked first, because the StartsWith
        // calls below would throw on null.
        if (token is null)
            return UiTexts["TubeCap.Arg.ev.notSaved"];
        if (token == "#na")
            return UiTexts["TubeCap.Arg.ev.na"];
        if (token == "#unk")
            return UiTexts[key == "geo" ? "TubeCap.Arg.ev.noGeo" : "TubeCap.Arg.ev.unk"];
        const string rawTag = "#raw:";
        if (token.StartsWith(rawTag, StringComparison.Ordinal))
            return UiTexts.Format("TubeCap.Arg.ev.raw", token[rawTag.Length..]);
        const string textTag = "#txt:";
        if (token.StartsWith(textTag, StringComparison.Ordinal))
        {
            // The separator search starts after "#txt:", so the first colon found closes the
            // language. "#txt:es:hola" shows "hola". With no second colon, the text shown is
            // empty.
            var sep = token.IndexOf(':', textTag.Length);
            return UiTexts.Format("TubeCap.Arg.ev.text",
                sep < 0 ? "" : token[(sep + 1)..]);
        }
        // Geo tokens are cut to their first 8 characters, so "abcdef123456" shows as "abcdef12".
        // This runs before the true/false check, so a geo token is never translated to yes or no.
        if (key == "geo")
            return token.Length <= 8 ? token : token[..8];
        if (token == "true")
            return UiTexts["TubeCap.Arg.ev.yes"];
        if (token == "false")
            return UiTexts["TubeCap.Arg.ev.no"];
        // Only these two keys go to the record formatter. The choice keys below go to
        // TubeCapChoiceName, and any other key shows its raw token.
        if (key is "x.fit" or "x.plate")
            return TubeCapParameterResolver.RecordShow(key, token);
        return key is "t.src" or "style"
            or "pl.by" or "t.end" or "fit.by" or "ft.dir" or "ft.mat" or "ev.dir" or "ev.mat" or "t.lsEnd"
            ? TubeCapChoiceName(key, token)
            : token;
    }

    public static IReadOnlyList<string> TubeCapViewModes { get; } =
        ["use", "section", "path", "bare", "print"];

    /// <summary>«use» sin plato vivo: «use» es una vista real, no un valor
    /// nulo.</summary>
    public string TubeCapViewMode => _tcapEdit is null ? "use" : _tcapViewMode;

    public int TubeCapProgress => _tcapProgress;

    /// <summary>0 oculta, 1 tenue, 2 opaca. El valor neutro por regla: fuera
    /// de un plato vivo la vista queda opaca.</summary>
    public int TubeCapReferenceLevel => _tcapEdit is null ? 2 : _tcapReference;

    /// <summary>Enlace del chip «Referencias»: está presionado mientras la
    /// vista no sea 0 (ocultas, plan §1.13). Fuera del plato vivo queda
    /// presionado, que es el estado neutro.</summary>
    public bool IsTubeCapReferenceShown => _tcapEdit is null || _tcapReference > 0;

    /// <summary>Enlace del chip «Translúcida».</summary>
    public bool IsTubeCapTranslucent => _tcapEdit is not null && _tcapTranslucent;

    public string TubeCapSection => _tcapSection;
    /// <summary>
    /// La región conducida por la tapa hoy (plan §1.13), o null sin plato:
    /// «top» «plate» «skirt» «insert» «lead» «edge», lo que muestra la
    /// pastilla del viewport y la posición de su Picker.
    /// </summary>
    public string? TubeCapRegion => _tcapEdit is null ? null : _tcapRegion;

    /// <summary>El modelo mostrado: el del diagnóstico preliminar o, en su
    /// defecto, el que la instancia tiene en caché.</summary>
    private TubeCapModel? TubeCapDisplayedModel(
        TorviNia.Core.Templates.CadPartSetTemplateInstance? instance) =>
        _tcapDiagnostic?.Model
        ?? (instance == null ? null
            : TubeCapParameterResolver.TryCached(instance.Parameters));

    private string? TubeCapDisplayedStyle(
        TorviNia.Core.Templates.CadPartSetTemplateInstance? shown) =>
        _tcapDiagnostic?.Model.Style ?? (shown == null ? null : TubeCapStyleOf(shown));

    /// <summary>Cambia la vista (plan §1.8): no rehornea ni guarda nada.
    /// Entrar a «path» deja el recorrido en 0 (plan §1.8).</summary>
    public void SetTubeCapViewMode(string mode)
    {
        // An unknown mode or the mode already shown does nothing. Without a live plate, the view
        // stays fixed at "use".
        if (_tcapEdit is null || _tcapViewMode == mode || !TubeCapViewModes.Contains(mode))
            return;
        // Entering "path" always restarts at 0. Both properties are raised because either one may
        // have changed.
        if (mode == "path")
            _tcapProgress = 0;
        _tcapViewMode = mode;
        OnPropertyChanged(nameof(TubeCapViewMode));
        OnPropertyChanged(nameof(TubeCapProgress));

        RefreshTubeCapObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    /// <summary>Mueve el recorrido (0–100) y pasa a la vista «path».</summary>
    public void SetTubeCapProgress(int progress)
    {
        if (_tcapEdit is null)
            return;
        var clamped = Math.Clamp(progress, 0, 100);
        // This returns early only if the view is already on "path" at the same clamped value. The
        // same progress from another view still switches to "path". Example: 130 clamps to 100.
        if (_tcapViewMode == "path" && _tcapProgress == clamped)
            return;
        _tcapProgress = clamped;
        _tcapViewMode = "path";
        OnPropertyChanged(nameof(TubeCapProgress));
        OnPropertyChanged(nameof(TubeCapViewMode));
        RefreshTubeCapObservation();
        RefreshTubeCapPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    /// <summary>Pasa a la vista «section» sobre el plano pedido, siempre que
    /// el modelo mostrado lo admita.</summary>
    public void SetTubeCapSection(string section)
    {
        // Only "axis", "diag" and "cross" are accepted.
        if (_tcapEdit is null || section is not ("axis" or "diag" or "cross"))
            return;
        var model = TubeCapDisplayedModel(TubeCapObservedInstance(_session.PreviewDocument));
        // If no model is shown, the plane check is skipped, so any of the three ids passes. If a
        // model is shown, it must offer the plane.
        if (model is not null
            && !TubeCapParameterResolver.SectionPlanes(model).Any(p => p.Id == section))
            return;
        // Change is measured before assigning, so a repeated request raises nothing and schedules
        // no refresh.
        var changed = _tcapSection != section || _tcapViewMode != "section";
        _tcapSection = section;
        _tcapViewMode = "section";
        if (!changed)
            return;
        OnPropertyChanged(nameof(TubeCapSection));
        OnPropertyChanged(nameof(TubeCapViewMode));
        RefreshTubeCapObservation();
        RefreshTubeCapPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    /// <summary>Alterna las referencias: opaca → tenue → oculta → opaca.</summary>
    public void CycleTubeCapReference()
    {
        if (_tcapEdit is null)
            return;
        // Any value other than 2 or 1 falls through to 2 (opaque), so an out-of-range level
        // recovers on the next click.
        _tcapReference = _tcapReference switch
        {
            2 => 1,
            1 => 0,
            _ => 2,
        };
        OnPropertyChanged(nameof(TubeCapReferenceLevel));
        OnPropertyChanged(nameof(IsTubeCapReferenceShown));
        RefreshTubeCapObservation();
        // The preview is not rescheduled here. Only the observation block and the dimensions are
        // refreshed.
        RefreshViewportDimensions();
    }

    public void SetTubeCapTranslucent(bool on)
    {
        if (_tcapEdit is null || _tcapTranslucent == on)
            return;
        _tcapTranslucent = on;
        OnPropertyChanged(nameof(IsTubeCapTranslucent));
        RefreshTubeCapObservation();
        SchedulePreviewRefresh(true);
    }

    /// <summary>Pestaña y grupo del plato que gobiernan cada región.</summary>
    private static (string Tab, string Group)? TubeCapRegionGroup(string region) => region switch
    {
        "top" or "plate" or "skirt" or "insert" => ("shape", "main"),
        "lead" or "edge" => ("shape", "detail"),
        _ => null,
    };

    /// <summary>Cambio de la región conducida (plan §1.13): abre la pestaña y
    /// el grupo de la región en el plato y lo anuncia en su estado.</summary>
    public void SelectTubeCapRegion(string region)
    {
        // A region with no group in TubeCapRegionGroup is ignored entirely, and the current region
        // is kept.
        if (_tcapEdit is null || _tcapPanel is not { } panel
            || TubeCapRegionGroup(region) is not { } place)
            return;
        _tcapRegion = region;
        OnPropertyChanged(nameof(TubeCapRegion));
        // Visible tabs are searched when there are any, otherwise all tabs.
        var tab = (panel.VisibleTabs.Count > 0
                ? (IEnumerable<TemplateSettingsTabViewModel>)panel.VisibleTabs
                : panel.Tabs)
            .FirstOrDefault(t => t.Id == place.Tab);
        if (tab is not null && panel.SelectedTab != tab)
            panel.SelectedTab = tab;
        // The group is looked up in whatever tab is selected now. If the target tab was not found,
        // this searches the previous tab and may find no group.
        var group = panel.SelectedTab?.Groups.FirstOrDefault(g => g.Id == place.Group);
        if (group is not null)
        {
            group.IsExpanded = true;
            if (group.BlockId is { } blockId)
                panel.RevealBlock(blockId);
        }
        RefreshTubeCapPanel();
        RefreshViewportDimensions();
        // The status is passed as a delegate so it can be rebuilt in the current language. The
        // region label key is built from the region id.
        panel.SetLocalizedStatus(() => CadTexts.Format("TubeCap.Host.RegionPicked",
            CadTexts["TubeCap.Region." + region]));
    }

    /// <summary>Etiqueta localizada de una vista; lo desconocido se muestra
    /// como «use».</summary>
    private static string TubeCapViewName(string mode) => UiTexts[
        "TubeCap.View."
        + (mode is "section" or "path" or "bare" or "print" ? mode : "use")];

    private TubeCapSectionPlane TubeCapCurrentPlane(TubeCapModel model)
    {
        var planes = TubeCapParameterResolver.SectionPlanes(model);
        // Un plano que la variante no admite no cuelga: la vista queda en el
        // primero.
        return planes.FirstOrDefault(p => p.Id == _tcapSection) ?? planes[0];
    }

    /// <summary>
    /// Bloque «observe» del plato (plan §1.13): chips de las vistas, pasos del
    /// recorrido en «path», Referencias y Translúcida, la línea de la vista
    /// actual y sus avisos.
    /// </summary>
    private void RefreshTubeCapObservation()
    {
        if (_tcapPanel is not { } panel || _tcapEdit is not { } edit)
            return;
        // The block shows the latest re-run result when there is one, otherwise the committed
        // instance.
        var model = TubeCapDisplayedModel(_tcapResult ?? edit.Committed);
        var block = TcapBlock("observe");
        var chips = new List<DeskPlateChip>();
        chips.AddRange(TubeCapViewModes.Select(mode =>
        {
            var automationName = mode switch
            {
                "section" => "Section",
                "path" => "Path",
                "bare" => "Bare",
                "print" => "Print",
                _ => "Use",
            };
            return new DeskPlateChip(TubeCapViewName(mode), "",
                "Viewport.ObserveMode." + automationName,
                new RelayCommand(() => SetTubeCapViewMode(mode)),
                mode == _tcapViewMode);
        }));
        var onPath = _tcapViewMode == "path";
        // Step chips appear only on "path" with geometry. Each percentage is rounded, and a chip
        // shows pressed only when the progress equals that rounded value exactly.
        if (onPath && model is not null && model.HasGeometry)
            chips.AddRange(TubeCapParameterResolver.PathActions
                .Select(step => (Id: step,
                    Progress: (int)Math.Round(TubeCapParameterResolver.ActionProgress(model, step))))
                .Select(step => new DeskPlateChip(TubeCapActionName(step.Id),
                    step.Progress + "%",
                    "Design.TubeCap.View.Step." + step.Id,
                    new RelayCommand(() => SetTubeCapProgress(step.Progress)),
                    _tcapProgress == step.Progress)));
        var referenceKey = _tcapReference switch
        {
            0 => "TubeCap.View.ReferenceHidden",
            1 => "TubeCap.View.ReferenceFaint",
            _ => "TubeCap.View.ReferenceAll",
        };
        // The chip stays pressed for levels 1 and 2, matching IsTubeCapReferenceShown.
        chips.Add(new DeskPlateChip(CadTexts[referenceKey], "", "Viewport.ReferenceOpacity",
            new RelayCommand(CycleTubeCapReference), _tcapReference > 0));
        chips.Add(new DeskPlateChip(CadTexts["TubeCap.View.Translucent"], "",
            "Design.TubeCap.View.Translucent",
            new RelayCommand(() => SetTubeCapTranslucent(!_tcapTranslucent)),
            _tcapTranslucent));
        block.Chips = chips;

        var current = TubeCapViewName(_tcapViewMode);
        var notices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["TubeCap.View.Rule"], "Design.TubeCap.View.Rule"),
        };
        if (model is not null && model.HasGeometry)
        {
            if (onPath)
            {
                current = CadTexts.Format("TubeCap.View.CurrentPath",
                    _tcapProgress, TubeCapPathLabel(model, _tcapProgress));
                if (model.Path is { } path)
                    notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                        CadTexts.Format("TubeCap.View.PathSamples", path.SampleCount, path.Breaks.Count),
                        "Design.TubeCap.View.Samples"));
                if (!model.Tube.Use)
                    notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                        CadTexts["TubeCap.View.TubeOff"], "Design.TubeCap.View.TubeOff"));
            }
            else if (_tcapViewMode == "use")
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                    CadTexts["TubeCap.View.UseNote"], "Design.TubeCap.View.UseNote"));
            }
            if (_tcapViewMode == "section")
                notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                    CadTexts.Format("TubeCap.View.SectionNote",
                        TubeCapSectionName(TubeCapCurrentPlane(model))),
                    "Design.TubeCap.View.SectionNote"));
        }
        if (onPath)
        {
            (block.Progress ??= new DeskPlateProgress("Design.TubeCap.View.Progress", SetTubeCapProgress))
                .Show(_tcapProgress, CadTexts["TubeCap.View.ProgressPath"]);
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["TubeCap.View.ProcessDimensions"], "Design.TubeCap.View.ProcessDimensions"));
        }
        else
        {
            block.Progress = null;
        }
        block.Lines = [new DeskPlateLine(CadTexts["TubeCap.View.Current"], current, "Design.TubeCap.View.Current")];
        if (_tcapReference == 0)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["TubeCap.View.ReferenceHiddenNote"], "Design.TubeCap.View.ReferenceHidden"));
        if (_tcapViewMode == "bare")
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["TubeCap.View.BareNote"], "Design.TubeCap.View.BareNote"));
        // This notice depends on the viewport dimension setting, not on the reference level.
        if (!ShowViewportDimensions)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["TubeCap.View.ReferenceNeedsDimensions"], "Design.TubeCap.View.ReferenceDimensions"));
        if (_tcapViewMode == "print")
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["TubeCap.View.PrintNote"], "Design.TubeCap.View.PrintNote"));
        // A preliminary diagnostic is flagged as a warning in every view, because the model shown
        // comes from memory only.
        if (_tcapDiagnostic is not null)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning,
                CadTexts["TubeCap.View.DiagnosticNote"], "Design.TubeCap.View.Diagnostic"));
        block.Notices = notices;
        // Caption and figure are reset on each rebuild so nothing from an earlier block content
        // remains.
        block.Caption = "";
        block.Figure = null;
        block.FigureAccent = null;
        block.FigureCaption = "";
        panel.SetBlock("observe", block);
    }

    /// <summary>
    /// La transformación del cuerpo en la vista: en «path» el desplazamiento
    /// a lo largo del eje del modelo, en «print» la pose de impresión de la
    /// malla mostrada; null cuando no hay nada que mover.
    /// </summary>
    internal static Matrix4x4? TubeCapBodyMatrix(
        TorviNia.Core.Templates.CadPartSetTemplateInstance instance,
        TubeCapModel model, string mode, int progress,
        CadMeshData? displayed = null, CadRigidPose? frame = null)
    {
        if (mode == "path")
        {
            var pose = TubeCapParameterResolver.PathPose(model, progress);
            // A zero offset returns null, so the caller applies no transform at all.
            if (pose.Offset == 0d)
                return null;
            var shift = model.Placement.Direction(new CadVector3(0d, 0d, pose.Offset));
            return Matrix4x4.CreateTranslation((float)shift.X, (float)shift.Y, (float)shift.Z);
        }
        if (mode == "print" && instance.Output("body") is { } body)
        {
            // A non-empty displayed mesh replaces the body's mesh for the print pose. Its frame
            // falls back to the body's print frame when none is given.
            var output = displayed is { Vertices.Length: > 0 }
                ? body with { Mesh = displayed, PrintFrame = frame ?? body.PrintFrame }
                : body;
            // An empty mesh gets no print matrix, and the method returns null.
            if (output.Mesh.Vertices.Length != 0)
                return DeviceStandPrintMatrix(output, 0d);
        }
        return null;
    }

    /// <summary>La instancia que observa el plato vivo: la del documento o,
    /// en su defecto, el último resultado.</summary>
    private TorviNia.Core.Templates.CadPartSetTemplateInstance? TubeCapObservedInstance(
        TorviNia.Core.Models.CadDocument document)
    {
        var live = _tcapEdit;
        if (live is null) return null;
        // This finds the instance in the document by its instance id. If the document does not
        // have it, the last re-run result is used.
        return Cad.CadDesignSession.LocatePartSets(document)
                   .FirstOrDefault(s => s.Instance.InstanceId == live.InstanceId)?.Instance
               ?? _tcapResult;
    }

    /// <summary>Ajusta la vista a la variante mostrada: suelta un plano
    /// «diag» fuera del cuadrado, una región ajena a la variante y la sección
    /// en caché de otra malla.</summary>
    private void NormalizeTubeCapView(TorviNia.Core.Templates.CadPartSetTemplateInstance? shown)
    {
        var style = TubeCapDisplayedStyle(shown);
        if (style is not null)
        {
            // Cap locks (plan §1.13): solo el cuadrado trae el plano «diag»;
            // el designador que haya quedado en «diag» no cuelga.
            if (!TubeCapTemplateDefinition.IsSquare(style) && _tcapSection == "diag")
            {
                _tcapSection = "axis";
                OnPropertyChanged(nameof(TubeCapSection));
            }
            // Cap locks: la tapa no tiene «plate» ni «insert», y el tubo no
            // tiene «top» ni «skirt»; una región de la otra variante se suelta.
            var isCap = TubeCapTemplateDefinition.IsCap(style);
            if (_tcapRegion is { } r)
            {
                // A cap drops "plate" and "insert"; a tube drops "top" and "skirt". Shared regions
                // such as "lead" and "edge" are kept.
                var stale = isCap ? r is "plate" or "insert" : r is "top" or "skirt";
                if (stale)
                {
                    _tcapRegion = null;
                    OnPropertyChanged(nameof(TubeCapRegion));
                }
            }
        }
        // La sección en caché solo vale para la malla que la produjo.
        var cache = _tcapSectionCache;
        // The cache fingerprint must start with the body's mesh fingerprint. If no body output is
        // shown, the cache is left as it is.
        if (cache is { } pair
            && shown?.Output("body") is { } body
            && !pair.Fingerprint.StartsWith(body.MeshFingerprint, StringComparison.Ordinal))
            _tcapSectionCache = null;

        RefreshTubeCapObservation();
        SchedulePreviewRefresh(true);
    }

    /// <summary>Vuelve la vista al estado de entrada: «use», recorrido en 0,
    /// referencias opacas, sin translúcida, plano «axis» y sin región.</summary>
    private void ResetTubeCapView()
    {
        // Every field is set before any notification, so bindings never read a half-reset state.
        // The cached section is dropped without notifying, since nothing binds to it.
        _tcapViewMode = "use";
        _tcapProgress = 0;
        _tcapReference = 2;
        _tcapTranslucent = false;
        _tcapSection = "axis";
        _tcapRegion = null;
        _tcapSectionCache = null;
        OnPropertyChanged(nameof(TubeCapViewMode));
        OnPropertyChanged(nameof(TubeCapProgress));
        OnPropertyChanged(nameof(TubeCapReferenceLevel));
        OnPropertyChanged(nameof(IsTubeCapReferenceShown));
        OnPropertyChanged(nameof(IsTubeCapTranslucent));
        OnPropertyChanged(nameof(TubeCapSection));
        OnPropertyChanged(nameof(TubeCapRegion));
    }
}
