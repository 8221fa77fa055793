/*
 * Keeps the observation state of a headphone-stand edit (view mode, pick and install progress,
 * reference opacity) and turns it into a panel block and viewport changes. The setters change the
 * state fields, raise change notifications, rebuild the "observe" block and ask for a preview
 * refresh. When the preview snapshot is produced, ApplyHeadphoneStandObservation re-poses members
 * for install and print and swaps in cached cross-section meshes for section. Every observation
 * entry point does nothing unless a headphone-stand edit is open. The file also measures the
 * active group's solid extents and offers entry points that start or resume a holiday-pendant
 * edit.
 */
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HeadphoneStand;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Settings panel of the open edit; while it is null, RefreshHeadphoneStandObservation does
    /// nothing and issue text falls back to the static argument localizer.
    /// </summary>
    private TemplateSettingsViewModel? _hphPanel;
    /// <summary>
    /// Static regex cache keyed by the phrase text with ordinal comparison, so each phrase is
    /// compiled at most once per text and the cache is shared by all view models.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Text.RegularExpressions.Regex> HeadphoneStandPhrasePatterns = new(System.StringComparer.Ordinal);

    // Maps a headphone-stand phrase (field.*/install.*/hit.*/gap.*/hw.*) back to its localized
    // "HeadphoneStand.Arg.*" text, resolving each of its arguments in turn.
    private static string HeadphoneStandSubPhrase(string piece)
    {
        // Candidates are tried in the order Phrases enumerates them, and the first phrase whose
        // pattern matches the whole piece wins.
        foreach (var (key, phrase) in HeadphoneStandParameterResolver.Phrases
                     .Where(p => p.Key.StartsWith("field.", StringComparison.Ordinal)
                                 || p.Key.StartsWith("install.", StringComparison.Ordinal)
                                 || p.Key.StartsWith("hit.", StringComparison.Ordinal)
                                 || p.Key.StartsWith("gap.", StringComparison.Ordinal)
                                 || p.Key.StartsWith("hw.", StringComparison.Ordinal)))
        {
            // The phrase is split at single-digit placeholders and each literal part is escaped,
            // then the parts are joined by lazy capture groups. For example, "{0} above {1}"
            // splits into "", " above " and "", giving ^(.+?) above (.+?)$. Matching that takes
            // longer than 200 ms throws a timeout exception.
            var pattern = HeadphoneStandPhrasePatterns.GetOrAdd(phrase, static f => new System.Text.RegularExpressions.Regex(
                "^" + string.Join("(.+?)", System.Text.RegularExpressions.Regex.Split(f, @"\{\d\}").Select(System.Text.RegularExpressions.Regex.Escape)) + "$",
                System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(200)));
            var match = pattern.Match(piece);
            if (!match.Success) continue;
            // Group 0 is the whole match and is skipped. Captures come in their order in the text,
            // not by placeholder number. Each capture is localized through HeadphoneStandArgument,
            // and the raw text is kept where that returns null.
            var groups = match.Groups.Cast<System.Text.RegularExpressions.Group>().Skip(1)
                .Select(g => (object?)(HeadphoneStandArgument(g.Value) ?? g.Value)).ToArray();
            return UiTexts.Format("HeadphoneStand.Arg." + key, groups);
        }
        // When no phrase matches, the result is null despite the non-nullable signature, so
        // callers must test for null.
        return null!;
    }

    /// <summary>
    /// Uses the open panel's argument localizer when a panel exists, and otherwise the static
    /// HeadphoneStandArgumentText.
    /// </summary>
    private string HeadphoneStandIssueText(string code, string? message)
        => TemplateSharedText.Resolve(code, message, _hphPanel != null ? _hphPanel.LocalizeArgument : HeadphoneStandArgumentText);

    /// <summary>Names one of the install steps for the observation HUD.
    /// The <c>pad</c> step carries its travel direction.</summary>
    private static string HeadphoneStandStepName(HeadphoneStandInstallHit hit) => hit.Step == "pad"
        ? UiTexts.Format("HeadphoneStand.Arg.step.padDir", UiTexts["HeadphoneStand.Arg.dir." + (hit.Direction ?? "in")])
        : UiTexts["HeadphoneStand.Arg.step." + hit.Step];

    /// <summary>
    /// These values become the step chips in pick mode, and each chip passes its value to
    /// SetHeadphoneStandProgress.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<int> HeadphoneStandPickSteps { get; } = [0, 50, 100]; // phase boundaries of 019 HeadphoneStandModel.PickPose/PickPhase (in/drop below 50, down from 50)

    /// <summary>The observations this assembly offers; style S01 has no install observation.</summary>
    internal static System.Collections.Generic.IReadOnlyList<string> HeadphoneStandViewModes(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Any style other than S01 gets install, including a missing or unknown style. The array
        // order is also the order of the mode chips.
        if (HeadphoneStandParameterResolver.E(values, "style") != "S01")
            return new[] { "use", "pick", "install", "section", "print" };
        return new[] { "use", "pick", "section", "print" };
    }

    /// <summary>The working observation. "use" shows the finished product (the default); "pick" and
    /// "install" step a member along its motion; "section" and "print" are presentations.</summary>
    public string HeadphoneStandViewMode => _hphEdit != null ? _hphViewMode : "use";
    /// <summary>
    /// Reset to 100 by ResetHeadphoneStandView; it changes only through SetHeadphoneStandProgress.
    /// </summary>
    public int HeadphoneStandPickProgress => _hphPickProgress;
    /// <summary>Where the member is along its install motion, 0–100; 100 seats the member exactly
    /// as the finished product does.</summary>
    public int HeadphoneStandInstallProgress => _hphInstallProgress;

    /// <summary>The reference surfaces: 0 hidden, 35 standard, 70 strong.</summary>
    public int HeadphoneStandReferenceLevel => _hphEdit != null ? _hphReference : 35;
    /// <summary>
    /// With no edit open, reference surfaces count as shown, in line with the default level of 35.
    /// </summary>
    public bool IsHeadphoneStandReferenceShown => _hphEdit == null || _hphReference > 0;

    /// <summary>
    /// Looks up the part set in the given document by the edit's instance id and falls back to
    /// _hphResult when the document has none. The result is null only when no edit is open or both
    /// lookups fail.
    /// </summary>
    private CadPartSetTemplateInstance? HeadphoneStandObservedInstance(CadDocument document)
    {
        var edit = _hphEdit;
        return edit == null
            ? null
            : Brinelor.Desktop.Cad.CadDesignSession.LocatePartSets(document).FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance ?? _hphResult;
    }

    public void SetHeadphoneStandViewMode(string mode)
    {
        // An unchanged mode returns early, which also skips a redundant rebuild and preview
        // refresh.
        if (_hphEdit == null || _hphViewMode == mode) return;
        var instance = HeadphoneStandObservedInstance(_session.PreviewDocument);
        // "use" is always available; "pick", "install", "section" and "print" exist only where
        // the assembly defines them.
        if (mode != "use" && (instance == null || !HeadphoneStandViewModes(instance.Parameters).Contains(mode))) return;
        // The field is set before the refresh so that the rebuilt block reads the new mode.
        // Progress values are kept, so returning to pick or install resumes where it stopped.
        _hphViewMode = mode;
        OnPropertyChanged(nameof(HeadphoneStandViewMode));
        RefreshHeadphoneStandObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void SetHeadphoneStandProgress(int progress)
    {
        if (_hphEdit == null) return;
        // Out-of-range input is clamped, so 150 becomes 100 and -5 becomes 0.
        var value = Math.Clamp(progress, 0, 100);
        // In install mode the value goes to the install setter. In every other mode (use, section,
        // print), this method switches to pick, which both mode lists always offer.
        if (_hphViewMode == "install") { SetHeadphoneStandInstallProgress(value); return; }
        // Only an unchanged value while already in pick returns early; the same value from another
        // mode still switches to pick.
        if (_hphViewMode == "pick" && _hphPickProgress == value) return;
        _hphPickProgress = value;
        _hphViewMode = "pick";
        OnPropertyChanged(nameof(HeadphoneStandPickProgress));
        OnPropertyChanged(nameof(HeadphoneStandViewMode));
        RefreshHeadphoneStandObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void SetHeadphoneStandInstallProgress(int progress)
    {
        if (_hphEdit == null) return;
        var instance = HeadphoneStandObservedInstance(_session.PreviewDocument);
        // Refused when the instance cannot be found or its style (S01) offers no install
        // observation.
        if (instance == null || !HeadphoneStandViewModes(instance.Parameters).Contains("install")) return;
        var value = Math.Clamp(progress, 0, 100);
        // An unchanged value in install mode returns early; from another mode it still switches to
        // install.
        if (_hphViewMode == "install" && _hphInstallProgress == value) return;
        _hphInstallProgress = value;
        _hphViewMode = "install";
        OnPropertyChanged(nameof(HeadphoneStandInstallProgress));
        OnPropertyChanged(nameof(HeadphoneStandViewMode));
        RefreshHeadphoneStandObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void CycleHeadphoneStandReference()
    {
        if (_hphEdit == null) return;
        // Cycles 35 → 70 → 0 → 35. Any other stored value goes to 35.
        _hphReference = _hphReference switch { 35 => 70, 70 => 0, _ => 35 };
        OnPropertyChanged(nameof(HeadphoneStandReferenceLevel));
        OnPropertyChanged(nameof(IsHeadphoneStandReferenceShown));
        // Only the observation block and dimensions are refreshed here; no preview refresh is
        // scheduled.
        RefreshHeadphoneStandObservation();
        RefreshViewportDimensions();
    }

    private void NormalizeHeadphoneStandView(CadPartSetTemplateInstance shown)
    {
        // Falls back to "use" when the shown instance no longer offers the current mode, for
        // example after the style changes to S01 while install is shown.
        if (!HeadphoneStandViewModes(shown.Parameters).Contains(_hphViewMode)) SetHeadphoneStandViewMode("use");
        // Drops cached sections for roles the shown instance no longer outputs. The keys are
        // copied with ToArray first because removing while enumerating the dictionary would throw.
        foreach (var cached in _hphSectionCache.Keys.Where(r => shown.Output(r) == null).ToArray()) _hphSectionCache.Remove(cached);
        SchedulePreviewRefresh(true);
    }

    private void ResetHeadphoneStandView()
    {
        _hphViewMode = "use";
        // Both progress values start at 100, so entering pick or install first shows members
        // seated as in the finished product.
        _hphPickProgress = 100;
        _hphInstallProgress = 100;
        _hphReference = 35;
        _hphSectionCache.Clear();
        // Raises notifications for all five observation properties but neither rebuilds the block
        // nor refreshes the preview.
        OnPropertyChanged(nameof(HeadphoneStandViewMode));
        OnPropertyChanged(nameof(HeadphoneStandPickProgress));
        OnPropertyChanged(nameof(HeadphoneStandInstallProgress));
        OnPropertyChanged(nameof(HeadphoneStandReferenceLevel));
        OnPropertyChanged(nameof(IsHeadphoneStandReferenceShown));
    }

    private string HeadphoneStandInstallStepText(HeadphoneStandModel model, int progress)
    {
        // Style S03 has two steps split at 60: 0–59 gives screw and 60–100 gives hang.
        if (model.Style == "S03")
            return CadTexts[progress < 60 ? "HeadphoneStand.View.Step.screw" : "HeadphoneStand.View.Step.hang"];
        // Other styles use bands of 20. For example, 0–19 gives 0, 60–79 gives 3 and 80–100 gives
        // 4. So 65 falls in band 3, which uses the pad text with the install direction and
        // defaults to "in".
        var step = progress < 20 ? 0 : progress < 40 ? 1 : progress < 60 ? 2 : progress < 80 ? 3 : 4;
        return step != 3
            ? CadTexts["HeadphoneStand.View.Step." + step]
            : CadTexts.Format("HeadphoneStand.View.Step.pad",
                UiTexts["HeadphoneStand.Arg.dir." + (model.Install?.Direction ?? "in")]);
    }

    /// <summary>The observation bar: mode chips, progress steps and the reference toggle.
    /// <see cref="Brinelor.Desktop.Workspace.WorkspaceInteractionSnapshotTransformer"/> animates the chosen state.</summary>
    private void RefreshHeadphoneStandObservation()
    {
        // Needs both a panel and an open edit; the pattern also binds the panel to a local.
        if (_hphPanel is not { } panel || _hphEdit is null) return;
        // Prefers the live result over the committed instance. If both are null, the offered modes
        // come from HeadphoneStandValues().
        var shown = _hphResult ?? _hphEdit.Committed;
        var modes = HeadphoneStandViewModes(shown?.Parameters ?? HeadphoneStandValues());
        // The "observe" block is filled here and written back with panel.SetBlock at the end.
        var block = HphBlock("observe");
        var chips = new System.Collections.Generic.List<DeskPlateChip>();
        // One chip per offered mode. Its id suffix comes from the mode, with unknown modes mapped
        // to "Use". Each lambda captures its own mode, so every chip switches to that mode.
        chips.AddRange(modes.Select(mode => new DeskPlateChip(
            CadTexts["HeadphoneStand.View." + mode], "", $"Viewport.ObserveMode.{(mode == "pick" ? "Pick" : mode == "install" ? "Install" : mode == "section" ? "Section" : mode == "print" ? "Print" : "Use")}",
            new CommunityToolkit.Mvvm.Input.RelayCommand(() => SetHeadphoneStandViewMode(mode)),
            isSelected: mode == _hphViewMode)));
        var isInstall = _hphViewMode == "install";
        var isMotion = isInstall || _hphViewMode == "pick";
        // Install progress in install mode, otherwise pick progress; the value is only used while
        // a motion mode is shown.
        var current = isInstall ? _hphInstallProgress : _hphPickProgress;
        // Step chips appear only in pick or install, and a chip is selected only on an exact
        // match. For example, pick progress 73 highlights none of 0, 50 and 100.
        if (isMotion) chips.AddRange((isInstall ? HeadphoneStandInstallSteps : HeadphoneStandPickSteps).Select(step => new DeskPlateChip(
            step + "%", "", "Design.HeadphoneStand.View.Step." + step,
            new CommunityToolkit.Mvvm.Input.RelayCommand(() => SetHeadphoneStandProgress(step)),
            isSelected: current == step)));
        // The label reads strong at 70, standard at any other positive level and hidden at 0. The
        // chip is selected while the level is above 0, and clicking it cycles the level.
        chips.Add(new DeskPlateChip(
            _hphReference > 0
                ? CadTexts[_hphReference == 70 ? "HeadphoneStand.View.ReferenceStrong" : "HeadphoneStand.View.ReferenceStandard"]
                : CadTexts["HeadphoneStand.View.ReferenceHidden"],
            "", "Viewport.ReferenceOpacity", new CommunityToolkit.Mvvm.Input.RelayCommand(CycleHeadphoneStandReference), _hphReference > 0));

        block.Chips = chips;
        // Null when nothing is shown or TryCached gives no model, in which case the current line
        // keeps the plain mode name.
        var model = shown == null ? null : HeadphoneStandParameterResolver.TryCached(shown.Parameters);
        var current_ = CadTexts["HeadphoneStand.View." + _hphViewMode];
        if (isMotion && model is { HasGeometry: true })
            current_ = isInstall
                ? CadTexts.Format("HeadphoneStand.View.CurrentInstall", current, HeadphoneStandInstallStepText(model, current))
                : CadTexts.Format("HeadphoneStand.View.CurrentPick", current, CadTexts["HeadphoneStand.View.Phase." + model.PickPhase(current)]);
        // The progress control is created once with ??= and reused while a motion mode stays
        // shown, and cleared otherwise. Only an S03 model gets the wall install title.
        if (isMotion)
            (block.Progress ??= new DeskPlateProgress("Design.HeadphoneStand.View.Progress", SetHeadphoneStandProgress))
                .Show(current, CadTexts[isInstall ? (model?.Style == "S03" ? "HeadphoneStand.View.ProgressInstallWall" : "HeadphoneStand.View.ProgressInstall") : "HeadphoneStand.View.ProgressPick"]);
        else
            block.Progress = null;
        block.Lines =
        [
            new DeskPlateLine(CadTexts["HeadphoneStand.View.Current"], current_, "Design.HeadphoneStand.View.Current"),
        ];
        // The rule notice is always present; the other three are added only for hidden reference,
        // hidden dimensions and print mode.
        var notices = new System.Collections.Generic.List<DeskPlateNotice>
        {
            new(Controls.PpNoticeKind.Info, CadTexts["HeadphoneStand.View.Rule"], "Design.HeadphoneStand.View.Rule"),
        };
        if (_hphReference == 0)
            notices.Add(new(Controls.PpNoticeKind.Info, CadTexts["HeadphoneStand.View.ReferenceHiddenNote"], "Design.HeadphoneStand.View.ReferenceHidden"));
        if (!ShowViewportDimensions)
            notices.Add(new(Controls.PpNoticeKind.Info, CadTexts["HeadphoneStand.View.ReferenceNeedsDimensions"], "Design.HeadphoneStand.View.ReferenceDimensions"));
        if (_hphViewMode == "print")
            notices.Add(new(Controls.PpNoticeKind.Info, CadTexts["HeadphoneStand.View.PrintNote"], "Design.HeadphoneStand.View.PrintNote"));
        block.Notices = notices;
        // Caption and figure fields are cleared on every rebuild.
        block.Caption = "";
        block.Figure = null;
        block.FigureAccent = null;
        block.FigureCaption = "";
        panel.SetBlock("observe", block);
    }

    /// <summary>Where each member is seated in an observed state, in member-local coordinates. The
    /// install lift (style S02 only) is the member's timeline evaluated at <paramref name="installProgress"/>;
    /// the print arrangement lays members out side by side.</summary>
    internal static Dictionary<string, Matrix4x4> HeadphoneStandMemberMatrices(
        CadPartSetTemplateInstance instance, HeadphoneStandModel model, string mode, int installProgress)
    {
        // Keyed by output role with ordinal comparison; a role without an entry keeps its authored
        // placement.
        var matrices = new Dictionary<string, Matrix4x4>(StringComparer.Ordinal);
        // InstallPose is evaluated first, but only style S02 uses it. In install mode other styles
        // return an empty map, so nothing moves.
        if (mode == "install" && model.InstallPose((double)installProgress) is { } install && model.Style == "S02")
        {
            // The body moves only along Y, while the pressure pad may move along all three axes.
            matrices["body"] = Matrix4x4.CreateTranslation(0, (float)install.BodyDy, 0);
            matrices["pressurePad"] = Matrix4x4.CreateTranslation((float)install.PadDx, (float)install.PadDy, (float)install.PadDz);
        }
        else if (mode == "print")
        {
            // Tracks the right edge, in print X, of the row laid out so far; null until the first
            // non-empty output.
            double? reference = null;
            foreach (var output in instance.Outputs)
            {
                var local = DeviceStandPrintMatrix(output, 0);
                // Outputs with no vertices get no entry and do not advance the row.
                if (output.Mesh.Vertices.Length == 0) continue;
                var min = output.Mesh.Vertices.Min(v => Vector3.Transform(new Vector3((float)v.Position.X, (float)v.Position.Y, (float)v.Position.Z), local).X);
                var max = output.Mesh.Vertices.Max(v => Vector3.Transform(new Vector3((float)v.Position.X, (float)v.Position.Y, (float)v.Position.Z), local).X);
                // The first output keeps its print placement. Each later one is shifted so its
                // minimum X sits 10 units past the previous right edge; multiplying afterwards
                // applies the shift after the print matrix.
                if (reference is { } x) local *= Matrix4x4.CreateTranslation((float)(x + 10 - min), 0, 0);
                matrices[output.Role] = local;
                // For example, if the first output spans X 0 to 40, the reference becomes 40. A
                // second output spanning -5 to 15 is shifted by 40 + 10 + 5 = 55 to span 50 to 70,
                // and the reference becomes 40 + 10 + 20 = 70.
                reference = reference is { } prior ? prior + 10 + (max - min) : max;
            }
        }
        return matrices;
    }

    /// <summary>Derives the observed placement of the members for the install and print
    /// observations, from their edit poses.</summary>
    internal Dictionary<Guid, Matrix4x4> HeadphoneStandObservationTransforms(CadDocument document)
    {
        // Keyed by render-object id, not item id.
        var transforms = new Dictionary<Guid, Matrix4x4>();
        // Only install and print move members, so every other mode returns an empty map.
        if (_hphEdit == null || document.Items is null || _hphViewMode is not ("install" or "print")) return transforms;
        var instance = HeadphoneStandObservedInstance(document);
        if (instance is not { TemplateId: "stands-holders.headphone-stand" })
            return transforms;
        var model = HeadphoneStandParameterResolver.TryCached(instance.Parameters);
        if (model is not { HasGeometry: true }) return transforms;
        // Roles missing from this map are skipped below; in S02 install, for example, only body
        // and pressurePad move.
        var member = HeadphoneStandMemberMatrices(instance, model, _hphViewMode, _hphInstallProgress);
        var items = document.Items.ToDictionary(i => i.Id);
        foreach (var output in instance.Outputs)
        {
            if (!member.TryGetValue(output.Role, out var local) || !items.TryGetValue(output.ItemId, out var item)) continue;
            var authored = PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse()));
            // A singular authored pose cannot be undone, so that output is left unmoved.
            if (!Matrix4x4.Invert(authored, out var localInverse)) continue;
            // The member-local placement is wrapped by the set's origin rather than applied bare.
            var origin = instance.Origin;
            // Read left to right, the product undoes the authored pose, moves the set origin to
            // zero, applies the member-local placement, moves back and reapplies the authored
            // pose. With an identity local matrix, the whole product is the identity.
            var transform = localInverse * Matrix4x4.CreateTranslation(
                -(float)origin.X, -(float)origin.Y, -(float)origin.Z) * local * Matrix4x4.CreateTranslation((float)origin.X, (float)origin.Y, (float)origin.Z) * authored;
            // Every render object of the item gets the same transform.
            foreach (var renderObject in document.Objects.Where(x => x.ItemId == output.ItemId)) transforms[renderObject.Id] = transform;
        }
        return transforms;
    }

    /// <summary>A presentation is the document shown as another state — drawn from observed
    /// placements and sections rather than a stored member. Idle, this returns the snapshot unchanged.</summary>
    private Brinelor.Desktop.Workspace.ModelWorkspaceSnapshot ApplyHeadphoneStandObservation(CadDocument document, Brinelor.Desktop.Workspace.ModelWorkspaceSnapshot snapshot)
    {
        if (_hphEdit == null) return snapshot;
        var transforms = HeadphoneStandObservationTransforms(document);
        // The transformer runs only when something moves, and its result is marked as not being an
        // interaction preview.
        if (transforms.Count > 0)
            snapshot = Brinelor.Desktop.Workspace.WorkspaceInteractionSnapshotTransformer.Apply(snapshot, transforms) with { IsInteractionPreview = false };
        // In section mode the transform map is always empty, so only the mesh replacement below
        // applies.
        if (_hphViewMode != "section") return snapshot;
        var instance = HeadphoneStandObservedInstance(document);
        if (instance is not { TemplateId: "stands-holders.headphone-stand" })
            return snapshot;

        foreach (var output in instance.Outputs)
        {
            var objectIds = document.Objects.Where(o => o.ItemId == output.ItemId).Select(o => o.Id).ToHashSet();
            // Outputs with no render objects in the document are skipped.
            if (objectIds.Count == 0) continue;
            // When no section can be built, the full mesh stays in the snapshot.
            if (HeadphoneStandSectionMesh(instance, output) is not { } section) continue;
            // The snapshot is rebuilt once per output, and each call builds on the replacements
            // already made.
            snapshot = ReplaceCableOrganizerMesh(snapshot, objectIds, output.Mesh, section, instance.Origin);
        }
        return snapshot;
    }

    /// <summary>A cross-section of a member, cached against the member's mesh fingerprint.</summary>
    private TorviNia.Core.Models.CadMeshData? HeadphoneStandSectionMesh(CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output)
    {
        var fingerprint = output.MeshFingerprint;
        // A cached mesh is reused only while the output's mesh fingerprint is unchanged; any other
        // fingerprint triggers a rebuild.
        if (_hphSectionCache.TryGetValue(output.Role, out var cached) && cached.Item1 == fingerprint) return cached.Item2;
        try
        {
            // Other exception types than the three caught below propagate to the caller.
            var mesh = _hphGenerator.BuildSection(HeadphoneStandParameterResolver.EvaluateCached(instance.Parameters), output.Role);
            _hphSectionCache[output.Role] = (fingerprint, mesh);
            return mesh;
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or KeyNotFoundException)
        {
            // A section that cannot be built is not drawn; the viewport renders either way.
            _hphSectionCache.Remove(output.Role);
            return null;
        }
    }

    public string GroupResultSizeText
    {
        get
        {
            var size = CalculateGroupResultSize();
            // Each extent is rounded to two decimals; the text is "—" when no size can be
            // measured.
            return size.HasValue
                ? CadTexts.Format("Design.Group.ResultSizeValue", Math.Round(size.Value.X, 2), Math.Round(size.Value.Y, 2), Math.Round(size.Value.Z, 2))
                : "—";
        }
    }
    
    private CadVector3? CalculateGroupResultSize()
    {
        if (ActiveGroup is null || PreviewSnapshot is null)
            return null;
        
        // Only objects that belong to the group and are solids in the preview document count.
        var members = new HashSet<Guid>(ActiveGroup.MemberObjectIds);
        var objectIds = new HashSet<Guid>(_session.PreviewDocument.Objects
            .Where(item => members.Contains(item.Id) && item.Role == CadObjectRole.Solid)
            .Select(item => item.Id));
        // A group without solid members has no size.
        if (objectIds.Count == 0)
            return null;
        
        // Infinite starting bounds let the first vertex set both the minimum and the maximum on
        // each axis.
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var minZ = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        var maxZ = double.NegativeInfinity;
        var hasVertex = false;
        
        foreach (var renderMesh in PreviewSnapshot.RenderMeshes)
        {
            // Guide meshes and meshes of other objects are ignored.
            if (renderMesh.IsGuide || !objectIds.Contains(renderMesh.ObjectId))
                continue;
            
            foreach (var v in renderMesh.Mesh.Vertices)
            {
                var p = v.Position;
                minX = Math.Min(minX, p.X);
                maxX = Math.Max(maxX, p.X);
                minY = Math.Min(minY, p.Y);
                maxY = Math.Max(maxY, p.Y);
                minZ = Math.Min(minZ, p.Z);
                maxZ = Math.Max(maxZ, p.Z);
                hasVertex = true;
            }
        }
        
        // Solid members whose render meshes carry no vertices also give no size.
        if (!hasVertex)
            return null;
        
        // Each extent is the span on its axis; for example, X from -5 to 15 gives 20.
        return new CadVector3(maxX - minX, maxY - minY, maxZ - minZ);
    }

    public bool IsHolidayPendantOpen => _hpdEdit is not null;
    public Guid? HolidayPendantInstanceId => _hpdEdit?.InstanceId;
    internal IReadOnlyDictionary<string, Guid>? HolidayPendantItemIds => _hpdItemIds;
    public string? HolidayPendantFocusRole => _hpdFocusRole;

    /// <summary>
    /// A preset id not found in PresetIds falls back to "F26-A".
    /// </summary>
    public Task StartHolidayPendantAsync(string preset, CancellationToken token = default)
        => StartHolidayPendantCoreAsync(HolidayPendantTemplateDefinition.CreatePreset(
            HolidayPendantTemplateDefinition.PresetIds.Contains(preset) ? preset : "F26-A"), null, null, token);

    /// <summary>
    /// Resumes editing an existing instance instead of a preset, optionally focused on the given
    /// role.
    /// </summary>
    public Task EditHolidayPendantAsync(TorviNia.Core.Templates.CadPartSetTemplateInstance instance, string? role = null, CancellationToken token = default)
        => StartHolidayPendantCoreAsync(null, instance, role, token);
}
