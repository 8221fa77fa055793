/*
 * Draws the bookmark relation figure into a block's geometry layers, and manages the bookmark
 * editor's SVG and trace-image resources and the gate between draft edits and committed template
 * instances. SVG sources and trace images are held in two session dictionaries. Loading, host
 * imports and storage extraction go through those dictionaries, and each input build reads from
 * them. Saved-state checks compare the canonical current values with the committed parameters.
 * Persisting "show" keys captures revision, input hash and owner before awaiting candidate
 * preparation, then re-checks all of them before it commits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bookmark;
namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel : ObservableObject
    {
        #region Bookmark lab

        #region Scale bar

        /// <summary>
        /// Sorts rectangles into four layer lists plus a muted list: index 0 is plain strokes, and
        /// 1–3 become Notice, Warning and Danger. Rows stack upward in 3.8-unit steps, with row n
        /// at y = -(n+1)*3.8. The progress band sits below the rows. With two rows, scalesTop is
        /// -7.6, readY is -10.2 and progressY is -12.8.
        /// </summary>
        void BookmarkPathFigure(BookmarkRelationResult rel, DeskPlateBlockViewModel block)
        {
            var parts = new[] { new List<Vector2[]>(), new List<Vector2[]>(), new List<Vector2[]>(), new List<Vector2[]>() };
            var acc = new List<Vector2[]>();
            var scalesTop = -Math.Max(1, rel.Rows.Count) * 3.8;
            var modelBottom = 3.8;
            foreach (var (ph, i) in rel.Phases.Select((p, i) => (p, i)))
            {
                // Even phases get a muted background band and odd phases do not, so the phases
                // alternate in shade. Every phase after the first gets a 0.16-wide divider at its
                // start.
                if (i % 2 == 0) acc.Add(StcRect(ph.T0 * 100, 1.04, ph.T1 * 100, modelBottom));
                if (i > 0) parts[0].Add(StcRect(ph.T0 * 100 - 0.08, scalesTop, ph.T0 * 100 + 0.08, modelBottom));
            }
            foreach (var bar in BookmarkBars(rel))
            {
                var y = -(bar.Index + 1) * 3.8;
                if (bar.Point)
                {
                    // Point bars become hollow markers and are never put on the plain layer, since
                    // layer 0 is raised to 1.
                    parts[Math.Max(bar.Layer, 1)].AddRange(StcHollow(bar.T0 * 100, y + 1.3, 1.0));
                }
                else if (bar.Layer == 0)
                {
                    parts[0].Add(StcRect(bar.T0 * 100, y + 1.04, bar.T1 * 100, y + 1.56));
                }
                else
                {
                    var (x0, x1) = BookmarkBarSpan(bar.T0 * 100, bar.T1 * 100, bar.Narrow);
                    parts[bar.Layer].Add(StcRect(x0, y, x1, y + 2.6));
                    if (bar.Narrow)
                        parts[bar.Layer].Add(BookmarkNarrowMark((x0 + x1) / 2, y + 2.6));
                }
            }
            var s = _bmkProgress / 100;
            // Falls back to the first phase when no phase contains the progress point, so at least
            // one phase is needed in that case.
            var phase = rel.Phases.FirstOrDefault(p => s >= p.T0 && s <= p.T1) ?? rel.Phases[0];
            // The 1e-12 floor keeps a zero-length phase from dividing by zero in BookmarkPx. For a
            // phase of 0.2–0.6, t = 0.4 maps to 50, and any t outside the phase is clamped to 0 or
            // 100.
            var span = Math.Max(phase.T1 - phase.T0, 1e-12);
            // The progress band shows the current phase across the whole track width.
            double BookmarkPx(double t) => Math.Clamp((t - phase.T0) / span, 0, 1) * 100;
            // Picks the first known row that has any run other than Idle or Off. If there is none,
            // it uses the first row, which may be null when there are no rows.
            var present = rel.Rows.FirstOrDefault(r => !r.Unknown
                && r.Runs.Any(q => q.Class is not (BookmarkRelationClass.Idle or BookmarkRelationClass.Off)))
                ?? rel.Rows.FirstOrDefault();
            var readY = scalesTop - (1.04 + 1.56);
            var progressY = readY - 2.6;
            parts[0].Add(StcRect(0, progressY + 1.04, 100, progressY + 1.56));
            if (present is not null)
                foreach (var bar in present.Runs.Where(q => q.Class != BookmarkRelationClass.Unk)) // Unk: the data-missing class
                {
                    var li = BookmarkClassLayer(bar.Class);
                    // Runs whose class maps to layer 0 are drawn only if they are points. Span
                    // bars in the band are always drawn narrow.
                    if (bar.Point)
                        parts[Math.Max(li, 1)].AddRange(StcHollow(BookmarkPx(bar.T0), progressY + 1.3, 0.9));
                    else if (li > 0)
                    {
                        var (x0, x1) = BookmarkBarSpan(BookmarkPx(bar.T0), BookmarkPx(bar.T1), true);
                        parts[li].Add(StcRect(x0, progressY, x1, progressY + 2.6));
                    }
                }
            // One frame rectangle spans from below the progress band to just below the model top.
            // That shared fx0/fx1 pair keeps all six geometries aligned.
            var (fx0, fx1) = StcFrame([StcRect(-1, progressY - 0.6, 101, modelBottom + 0.6)]);
            var marker = BookmarkPx(s);
            block.Figure = FigureGeometry(parts[0].ToArray(), fx0, fx1);
            block.FigureMuted = FigureGeometry(acc, fx0, fx1);
            // The accent shows two cursors: one at _bmkProgress across the scales, and one at the
            // in-phase position inside the progress band.
            block.FigureAccent = FigureGeometry(
                [StcRect(_bmkProgress - 0.2, scalesTop - 0.4, _bmkProgress + 0.2, modelBottom + 0.4),
                    StcRect(marker - 0.25, progressY - 0.4, marker + 0.25, readY + 0.4)], fx0, fx1);
            // Layers with nothing in them are set to null rather than to empty geometry.
            block.FigureDanger = parts[3].Count > 0 ? FigureGeometry(parts[3], fx0, fx1) : null;
            block.FigureWarning = parts[2].Count > 0 ? FigureGeometry(parts[2], fx0, fx1) : null;
            block.FigureNotice = parts[1].Count > 0 ? FigureGeometry(parts[1], fx0, fx1) : null;
        }

        #endregion
        #region Resources and storage

        internal long BookmarkDraftGeneration => _bmkDraftGeneration;
        internal IReadOnlyDictionary<string, string> BookmarkSvgSources => _bmkSvgSources;
        internal IReadOnlyDictionary<string, byte[]> BookmarkTraceImages => _bmkTraceImages;

        /// <summary>
        /// Unless keepSession is set, the session dictionaries are cleared before loading. An SVG
        /// source is accepted only when its key equals the content id computed from the source, so
        /// a mismatched key is dropped. Images need a well-formed id and non-empty bytes.
        /// </summary>
        void LoadBookmarkResources(CadPartSetTemplateInstance existing, bool keepSession = false)
        {
            if (!keepSession) { _bmkSvgSources.Clear(); _bmkTraceImages.Clear(); }
            if (existing?.PatternSources is { } sources)
                foreach (var (resource, source) in sources)
                    if (BookmarkParameterResolver.IsSvgContentId(resource) && source is { Length: > 0 }
                        && BookmarkParameterResolver.SvgContentId(source) == resource)
                        _bmkSvgSources[resource] = source;
            if (existing?.ImageSources is { } images)
                foreach (var (resource, bytes) in images)
                    if (CookieCutterTraceReference.IsContentId(resource) && bytes is { Length: > 0 })
                        _bmkTraceImages[resource] = bytes;
            SetBookmarkSavedOutlines(existing?.TextOutlines);
        }

        void ClearBookmarkResources()
        {
            _bmkSvgSources.Clear();
            _bmkTraceImages.Clear();
            SetBookmarkSavedOutlines(null);
            ClearBookmarkImportState();
        }

        BookmarkDevice BookmarkCurrentDevice()
        {
            var b = _previewBuildVolume;
            // A missing printer name becomes an empty string. The dimensions come from the preview
            // build volume.
            return new BookmarkDevice(PreviewPrinterDisplayName ?? "", b.Width, b.Depth, b.Height);
        }

        /// <summary>
        /// Returns null when text is on but no cached text bundle is available yet. When text is
        /// off, no text name is passed. Raw inputs that are empty are passed as null.
        /// </summary>
        BookmarkInputs BookmarkInputsCached(IReadOnlyDictionary<string, TemplateParameterValue> values,
            IReadOnlyDictionary<string, string> raw = null)
        {
            if (!BookmarkParameterResolver.TextOn(values))
                return BookmarkInputsWith(new BookmarkInputs(values, BookmarkRawOrNull(raw)), values);
            var text = BookmarkTextCached(values);
            return text is null ? null : BookmarkInputsWith(new BookmarkInputs(values, BookmarkRawOrNull(raw), text.Name), values);
        }

        /// <summary>
        /// When the cached build returns null, it falls back to inputs built from values alone,
        /// with no raw inputs and no text name.
        /// </summary>
        BookmarkInputs BookmarkInputsSync(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
            BookmarkInputsCached(values) ?? BookmarkInputsWith(new BookmarkInputs(values), values);

        BookmarkInputs BookmarkInputsFor(IReadOnlyDictionary<string, TemplateParameterValue> values, BookmarkTextBundle text,
            IReadOnlyDictionary<string, string> raw = null) =>
            BookmarkInputsWith(new BookmarkInputs(values, BookmarkRawOrNull(raw), text?.Name), values);

        /// <summary>
        /// SvgSource is set only when the referenced resource is held in the session.
        /// TraceAvailable has three states: null with no trace reference, otherwise whether the
        /// image is held. When both are null, the original inputs object is returned unchanged.
        /// </summary>
        BookmarkInputs BookmarkInputsWith(BookmarkInputs inputs, IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            string svg = BookmarkParameterResolver.SvgReference(values) is { } sr
                && _bmkSvgSources.TryGetValue(sr.Resource, out var source) ? source : null;
            var trace = BookmarkParameterResolver.Trace(values) is { } tr ? (bool?)_bmkTraceImages.ContainsKey(tr.Resource) : (bool?)null;
            return svg is null && trace is null ? inputs : inputs with { SvgSource = svg, TraceAvailable = trace };
        }

        static IReadOnlyDictionary<string, string> BookmarkRawOrNull(IReadOnlyDictionary<string, string> raw) =>
            raw is { Count: > 0 } ? raw : null;

        static BookmarkInputs BookmarkSavedInputs(CadPartSetTemplateInstance instance) =>
            BookmarkInputs.FromOutlines(instance.Parameters, null, instance.TextOutlines);

        (IReadOnlyDictionary<string, string>, IReadOnlyDictionary<string, byte[]>) BookmarkStorage(
            IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            // Only resources the values reference and mark to keep are returned. The SVG needs
            // Keep on its reference, and the trace image needs the "tr.keep" flag. Each empty
            // result is returned as null.
            var sources = new Dictionary<string, string>(StringComparer.Ordinal);
            if (BookmarkParameterResolver.SvgReference(values) is { Keep: true } sr
                && _bmkSvgSources.TryGetValue(sr.Resource, out var svg)) sources[sr.Resource] = svg;
            Dictionary<string, byte[]> images = null;
            if (BookmarkParameterResolver.Flag(values, "tr.keep", false)
                && BookmarkParameterResolver.Trace(values) is { } tr
                && _bmkTraceImages.TryGetValue(tr.Resource, out var bytes))
                images = new Dictionary<string, byte[]>(StringComparer.Ordinal) { [tr.Resource] = bytes };
            return (sources.Count > 0 ? sources : null, images);
        }

        #endregion
        #region Write boundary

        bool BookmarkOutputPending => IsBookmarkImportPending || Bookmark2DHasContent;
        bool BookmarkLifecyclePending => BookmarkOutputPending;

        async Task<bool> PassBookmarkLifecycleGateAsync(string target) =>
            await PassBookmark2DGateAsync(target) && await PassBookmarkImportGateAsync(target);

        internal bool IsBookmarkSaved =>
            !IsDirty && !BookmarkHasUnsavedSession;

        bool BookmarkHasUnsavedSession
        {
            get
            {
                // Without an edit or a panel there is no session, so the answer is false. Any
                // unapplied, uncommitted, pending, erroneous, deferred, building or awaiting state
                // counts as unsaved before values are compared.
                var edit = _bmkEdit;
                if (edit is null || _bmkPanel is null) return false;
                if (!edit.IsApplied || edit.Committed is not { } committed || BookmarkOutputPending) return true;
                if (edit.DraftErrors.Count > 0 || _bmkDeferredDrafts.Count > 0 || edit.State == TemplateEditState.Building
                    || _bmkAwait is not null) return true;
                var values = BookmarkValues();
                // Current values are made canonical together with raw inputs, and committed
                // parameters alone. Any difference means unsaved.
                return BookmarkParameterResolver.Canonical(values, BookmarkRawInputs())
                    != BookmarkParameterResolver.Canonical(committed.Parameters);
            }
        }

        void RefreshBookmarkSavedState()
        {
            // Raises change notifications for each property that depends on the saved state, then
            // refreshes the batch badge.
            OnPropertyChanged(nameof(IsBookmarkSaved));
            OnPropertyChanged(nameof(HasPendingTemplateChanges));
            OnPropertyChanged(nameof(CanSaveProject));
            NotifyBookmarkBatchBadge();
        }

        static CadPartSetTemplateInstance BookmarkWithShow(CadPartSetTemplateInstance committed,
            IReadOnlyDictionary<string, TemplateParameterValue> changes)
        {
            // The fingerprint is recomputed from the new parameters and every other committed
            // input left as it was, so it matches the instance that is returned.
            var parameters = BookmarkParameterResolver.Apply(committed.Parameters, changes);
            return committed with
            {
                Parameters = parameters,
                InputFingerprint = CadPartSetTemplateInstance.ComputeInputFingerprint(committed.TemplateId,
                    parameters, committed.TextOutlines, committed.Patterns, committed.QrCodes,
                    committed.Outputs.Select(o => (o.Role, o.ItemId)), committed.Origin, committed.LayoutPolicyVersion),
            };
        }

        async Task<bool> PersistBookmarkShowAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
        {
            // Returns false when the edit or panel is no longer current. Returns true when there
            // is nothing to persist: no output capability, no committed instance, or no changed
            // show keys.
            if (edit != _bmkEdit || _bmkPanel is not { } vm) return false;
            if (!edit.CanOutput || edit.Committed is not { } committed) return true;
            var values = BookmarkValues();
            var changes = BookmarkShowChanges(committed, values);
            if (changes.Count == 0) return true;
            var revision = edit.Revision;
            var input = CadTemplateInstance.Hash(values);
            var next = BookmarkWithShow(committed, changes);
            var owner = CadProjectOwner;
            try
            {
                var (document, candidate) = await PrepareBookmarkCandidateAsync(next, CancellationToken.None);
                // State may have changed while the candidate was being prepared. If owner, edit,
                // panel, document or the committed instance differs, the result is dropped.
                if (owner != CadProjectOwner || edit != _bmkEdit || vm != _bmkPanel
                    || document != _session.Document || !ReferenceEquals(edit.Committed, committed))
                    return false;
                // The input changed during the await, so the user is told, and nothing is
                // committed.
                if (edit.Revision != revision || BookmarkPendingInput(edit) is not null || BookmarkOutputPending
                    || CadTemplateInstance.Hash(BookmarkValues()) != input)
                {
                    vm.SetLocalizedStatus(() => BmkT("Design.Bookmark.Host.InputChangedDuringFinish"));
                    return false;
                }
                // _bmkCommitting stays set during the build, accept and commit sequence. The
                // finally block records the resulting document and clears the flag even if a step
                // throws.
                _bmkCommitting = true;
                try
                {
                    var (ticket, _) = edit.BeginBuild(next.InputFingerprint);
                    edit.TryAccept(ticket, next, checksPassed: true,
                        capabilities: new TemplateResultCapabilities(true, true));
                    _session.CommitPartSet(next, candidate, Guid.NewGuid(), () => true);
                    edit.ConfirmCommitted(next);
                    _bmkResult = next;
                }
                finally { _bmkObservedDocument = _session.Document; _bmkCommitting = false; }
                return true;
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
            {
                if (vm == _bmkPanel) vm.SetFailureStatus(ex, false);
                return false;
            }
        }

        /// <summary>
        /// Yields only the ShowKeys present in values whose value differs from the committed one. A
        /// key missing from the committed parameters compares against the default, so it counts as
        /// changed.
        /// </summary>
        static Dictionary<string, TemplateParameterValue> BookmarkShowChanges(
            CadPartSetTemplateInstance committed, IReadOnlyDictionary<string, TemplateParameterValue> values) =>
            BookmarkTemplateDefinition.ShowKeys
                .Where(k => values.TryGetValue(k, out var v) && !Equals(committed.Parameters.GetValueOrDefault(k), v))
                .ToDictionary(k => k, k => values[k], StringComparer.Ordinal);

        bool BookmarkShowDiffers(TemplateEditSession<CadPartSetTemplateInstance> edit) =>
            edit.Committed is { } committed && _bmkPanel is not null
            && BookmarkShowChanges(committed, BookmarkValues()).Count > 0;

        void CloseBookmarkKeepingShow(TemplateEditSession<CadPartSetTemplateInstance> edit)
        {
            // When show values differ, persisting runs without being awaited, and closing happens
            // after it.
            if (BookmarkShowDiffers(edit)) _ = PersistThenCloseBookmarkAsync(edit);
            else CloseBookmark();
        }

        async Task PersistThenCloseBookmarkAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
        {
            // Closes only when persisting succeeded and this edit is still the active one.
            if (await PersistBookmarkShowAsync(edit) && edit == _bmkEdit) CloseBookmark();
        }

        async Task PersistThenLeaveBookmarkAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, Guid[] targetItems)
        {
            if (!await PersistBookmarkShowAsync(edit) || edit != _bmkEdit) return;
            CloseBookmark();
            SelectAfterBookmarkLeave(targetItems);
        }

        internal bool WriteBookmarkContent(IReadOnlyDictionary<string, TemplateParameterValue> changes, string kind = "content")
        {
            var vm = _bmkPanel;
            if (_bmkEdit is null || vm is null
                || (kind != "content" && kind != "import")) return false;
            var values = BookmarkValues();
            if (BookmarkParameterResolver.Canonical(BookmarkParameterResolver.Apply(values, changes))
                == BookmarkParameterResolver.Canonical(values)) return false;
            SetBookmarkValues(changes);
            vm.RefreshResolution();
            BookmarkStepChanged(kind, values);
            return true;
        }

        #endregion
        #region Host services

        /// <summary>
        /// Returns null when no panel is open. Raw inputs are returned whether or not a panel is
        /// open.
        /// </summary>
        internal IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> BookmarkDraftValues
            => _bmkPanel is null ? null : BookmarkValues();
        internal IReadOnlyDictionary<string, string> BookmarkDraftRawInputs => BookmarkRawInputs();
        internal IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> BookmarkLastValidInput
            => _bmkPanel is null ? null : _bmkPriorInput;

        /// <summary>
        /// Rejects empty sources and any over 2,000,000 UTF-8 bytes. The id is derived from the
        /// content, so adding the same source again overwrites the same entry and returns the same
        /// id.
        /// </summary>
        internal string AddBookmarkSvgSource(string source)
        {
            if (string.IsNullOrEmpty(source)) return null;
            if (System.Text.Encoding.UTF8.GetByteCount(source) > 2_000_000) return null;
            var id = TorviNia.Core.Templates.BookmarkParameterResolver.SvgContentId(source);
            _bmkSvgSources[id] = source;
            return id;
        }

        /// <summary>
        /// Invalid ids, empty images and images over 8,000,000 bytes are ignored without any
        /// signal.
        /// </summary>
        internal void AddBookmarkTraceImage(string id, byte[] bytes)
        {
            if (!TorviNia.Core.Templates.CookieCutterTraceReference.IsContentId(id)
                || bytes is not { Length: > 0 } || bytes.Length > 8_000_000) return;
            _bmkTraceImages[id] = bytes;
        }

        /// <summary>
        /// Set by the host. A null result means nothing was picked. Otherwise it gives an owner, a
        /// name and a deferred reader for the file bytes.
        /// </summary>
        public Func<Task<(long Owner, string Name, Func<Task<byte[]>> Read)?>> PickBookmarkSvgFileAsync { get; set; }

        internal Func<string, Task> BookmarkImportGateForTests { get; set; }
        internal string BookmarkImportStage => _bmkImport?.Stage;
        /// <summary>
        /// Each note text is an empty string when there is no note.
        /// </summary>
        internal string BookmarkImportNoteText => _bmkImportNote?.Text() ?? "";
        internal string BookmarkWaitNoteText => _bmkWaitNote?.Text() ?? "";

        #endregion
        #endregion
    }
}
