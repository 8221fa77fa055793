/*
 * Runs the bookmark batch workflow inside the CAD editor view model. It turns a batch's rows into
 * generated part-set instances and builds the status lines and per-row texts shown for a batch. It
 * also gates output, save and replacement while a batch is still pending. The gate identifies a
 * batch by the tuple (Bid, ListRev, RawRev): a user's keep answer is stored as that tuple and
 * counts only while the live batch still matches it. PassBookmarkBatchGateAsync asks the user and
 * stores the tuple, and EnsureBookmarkBatchAllowed later checks it and throws
 * TemplateOutputBlockedException on a mismatch. Small helpers supply the dimension target, the
 * banner and the draft model for the bookmark edit session.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Ai;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.Bookmark;
using PriraFen.Modeling;
using ServicesAccounts = Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

   private global::TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>? _bmkEdit;
   private CadPartSetTemplateInstance? _bmkResult;
   /// <summary>
   /// Diagnostic evaluation with its meshes and poses; when set, it takes precedence over
   /// _bmkLastEvaluation in the banner and the draft model.
   /// </summary>
   private (TorviNia.Geometry.Templates.Bookmark.BookmarkEvaluation Model,
      IReadOnlyDictionary<string, CadMeshData> Meshes, IReadOnlyDictionary<string, CadRigidPose>? Poses)? _bmkDiagnostic;

   /// <summary>
   /// While this is non-null, the dimension banner shows the Await message, unless a viewport issue
   /// is found first.
   /// </summary>
   private (global::TorviNia.Core.Templates.CadPartSetTemplateInstance Committed,
      TorviNia.Core.Models.CadDocument Base,
      global::TorviNia.Core.Templates.TemplateBuildTicket Ticket,
      IReadOnlyDictionary<string, global::TorviNia.Core.Templates.TemplateParameterValue> Values)? _bmkAwait;

   private TorviNia.Core.Templates.BookmarkBatch? _bmkBatch;
   private IReadOnlyDictionary<string, TorviNia.Core.Templates.BookmarkBatchRowResult>? _bmkBatchProgress;
   /// <summary>
   /// Batch tuple the user accepted for output. The checks here read it but never clear it, so it
   /// keeps allowing output until the batch changes.
   /// </summary>
   private (string Bid, long ListRev, long RawRev)? _bmkBatchAck;
   /// <summary>
   /// Batch tuple accepted for one save. EnsureBookmarkBatchAllowed clears it after a match, and
   /// each gate pass and NoteBookmarkBatchAfterSave also clear it, so one keep answer permits a
   /// single save.
   /// </summary>
   private (string Bid, long ListRev, long RawRev)? _bmkBatchKeepOnce;
   /// <summary>
   /// While true, the gate, the Ensure check and the intercept all let actions through without
   /// asking.
   /// </summary>
   private bool _bmkBatchResuming;

   /// <summary>
   /// Returns one instance per row, in row order. Each row's evaluation is looked up by Rid with
   /// the indexer, so a row with no evaluation throws KeyNotFoundException. SVG text and image
   /// bytes are handed over only for the one resource that row references.
   /// </summary>
   private static List<CadPartSetTemplateInstance> BuildBookmarkBatchInstances(
      TorviNia.Core.Templates.BookmarkBatch batch,
      IReadOnlyList<TorviNia.Core.Templates.BookmarkBatchRow> rows,
      IReadOnlyDictionary<string, BookmarkBatchRowEvaluation> evaluations,
      TorviNia.Geometry.Templates.Bookmark.BookmarkDevice device,
      TorviNia.Core.Models.CadVector3 origin,
      IReadOnlyDictionary<string, string>? svg,
      IReadOnlyDictionary<string, byte[]>? images) {
      var instances = new List<CadPartSetTemplateInstance>(rows.Count);
      foreach (var row in rows) {
         var evaluation = evaluations[row.Rid];
         var values = batch.CommitParameters(row);
         var name = batch.SuiteName(row);
         var svgRef = TorviNia.Core.Templates.BookmarkParameterResolver.SvgReference(values);
         // The pattern dictionary is built only when the SVG reference is marked Keep and its text
         // exists; otherwise the generator gets null.
         Dictionary<string, string>? patterns =
            svgRef is { Keep: true } && svg?.GetValueOrDefault(svgRef.Resource) is { } svgText
               ? new Dictionary<string, string>(StringComparer.Ordinal) { [svgRef.Resource] = svgText }
               : null;
         // The trace is resolved only when the "tr.keep" flag is set, which defaults to false;
         // without a trace, no image bytes are passed.
         var trace = TorviNia.Core.Templates.BookmarkParameterResolver.Flag(values, "tr.keep", false)
            ? TorviNia.Core.Templates.BookmarkParameterResolver.Trace(values)
            : null;
         Dictionary<string, byte[]>? imageSources =
            trace is not null && images?.GetValueOrDefault(trace.Resource) is { } imageBytes
               ? new Dictionary<string, byte[]>(StringComparer.Ordinal) { [trace.Resource] = imageBytes }
               : null;
         // Every instance gets two fresh Guids and uses the suite name in both name positions, so
         // regenerating the same row yields new identities.
         instances.Add(TorviNia.Geometry.Templates.Bookmark.BookmarkGenerator.Generate(
            new TorviNia.Geometry.Templates.Bookmark.BookmarkGenerationRequest(
               Guid.NewGuid(), values, Guid.NewGuid(), name, origin, name, 1) {
               Result = evaluation.Evaluation,
               Device = device,
               TextOutlines = evaluation.Text?.Outlines,
               PatternSources = patterns,
               ImageSources = imageSources
            }));
      }
      return instances;
   }

   /// <summary>
   /// Records "partial" if a batch is still pending after the save and "saved" otherwise; only the
   /// partial case shows a status message.
   /// </summary>
   internal void NoteBookmarkBatchAfterSave() {
      _bmkBatchKeepOnce = null;
      BookmarkBatchLastSave = BookmarkBatchPending ? "partial" : "saved";
      if (BookmarkBatchPending) {
         SetCadDisplayStatus(DesktopDisplayMessage.Raw(BmkT("Design.Bookmark.Batch.Saved.Partial")), false);
      }
      NotifyBookmarkBatchBadge();
   }

   /// <summary>
   /// Lines come in a fixed order: raw warning, source note, over-max warning, text-off warning,
   /// then at most one status line. For example, with status "ready" and 2 bad selected rows, the
   /// Bad warning replaces the Ready note.
   /// </summary>
   internal IReadOnlyList<BookmarkBatchLine> BookmarkBatchLines(TorviNia.Core.Templates.BookmarkBatch b) {
      var lines = new List<BookmarkBatchLine>();
      var total = b.Rows.Count;
      var selected = b.SelectedRows.Count;
      // With rows present, the warning names RawRev; with no rows, the raw text is reported as
      // unparsed.
      if (b.RawDirty) {
         AddBookmarkBatchWarning(lines, "Raw", b.Rows.Count > 0
            ? BmkF("Design.Bookmark.Batch.Line.RawDirty", b.RawRev)
            : BmkT("Design.Bookmark.Batch.Line.RawUnparsed"));
      }
      // The blank-row part is empty text when BlankCount is zero.
      var blank = b.BlankCount > 0 ? BmkF("Design.Bookmark.Batch.Line.Blank", b.BlankCount) : "";
      AddBookmarkBatchNote(lines, "Source", BmkF("Design.Bookmark.Batch.Line.Source",
         BookmarkArgumentText(b.From),
         BookmarkStyleName(TorviNia.Core.Templates.BookmarkParameterResolver.Style(b.Style)),
         BmkF("Design.Bookmark.Batch.Line.Length", TorviNia.Core.Templates.BookmarkParameterResolver.R(
            TorviNia.Core.Templates.BookmarkParameterResolver.N(b.Style, "b.L"), 2)),
         b.ListRev, total, selected, blank));
      // This only warns and blocks nothing: 60 selected rows produces the OverMax line with 60 and
      // 50.
      if (selected > 50) {
         AddBookmarkBatchWarning(lines, "OverMax", BmkF("Design.Bookmark.Batch.Line.OverMax", selected, 50));
      }
      if (b.TextOff) {
         AddBookmarkBatchWarning(lines, "TextOff", BmkT("Design.Bookmark.Batch.Line.TextOff"));
      }
      if (b.Status == "gen") {
         AddBookmarkBatchNote(lines, "Progress", BmkF("Design.Bookmark.Batch.Line.Generating", b.Done, selected));
      } else if (b.Status == "ready") {
         var bad = b.SelectedRows.Count(r => IsBookmarkBatchRowBad(b, r));
         if (bad > 0) {
            AddBookmarkBatchWarning(lines, "Bad", BmkF("Design.Bookmark.Batch.Line.Bad", bad));
         } else if (b.Mode == "uni" && b.UniformHeight is { } height) {
            AddBookmarkBatchNote(lines, "Ready", BmkF("Design.Bookmark.Batch.Line.ReadyUniform", selected,
               TorviNia.Core.Templates.BookmarkParameterResolver.R(height, 2)));
         } else {
            AddBookmarkBatchNote(lines, "Ready", BmkF("Design.Bookmark.Batch.Line.Ready", selected));
         }
      } else if (!b.RawDirty) {
         AddBookmarkBatchNote(lines, "State",
            BmkT(total == 0 ? "Design.Bookmark.Batch.Line.Empty" : "Design.Bookmark.Batch.Line.Stale"));
      }
      return lines;
   }

   /// <summary>
   /// Warnings use the Warning kind and a true flag, notes use Info and false; both keys are the
   /// line prefix plus the id.
   /// </summary>
   private static void AddBookmarkBatchWarning(List<BookmarkBatchLine> lines, string id, string text) {
      lines.Add(new BookmarkBatchLine(text, PpNoticeKind.Warning, true, "Design.Bookmark.Batch.Line." + id));
   }

   private static void AddBookmarkBatchNote(List<BookmarkBatchLine> lines, string id, string text) {
      lines.Add(new BookmarkBatchLine(text, PpNoticeKind.Info, false, "Design.Bookmark.Batch.Line." + id));
   }

   /// <summary>
   /// During generation, a row counts as done when the progress map holds its Rid, otherwise
   /// waiting or excluded. Afterwards, the checks run in this order: excluded, not generated, first
   /// error (or the generator's generic failure text), first warning, plain Ok.
   /// </summary>
   internal string BookmarkBatchRowStatus(TorviNia.Core.Templates.BookmarkBatch b,
      TorviNia.Core.Templates.BookmarkBatchRow row) {
      var result = b.Results.GetValueOrDefault(row.Rid);
      if (b.Status == "gen") {
         return BmkT(_bmkBatchProgress?.ContainsKey(row.Rid) == true
            ? "Design.Bookmark.Batch.Row.Done"
            : row.Selected ? "Design.Bookmark.Batch.Row.Waiting" : "Design.Bookmark.Batch.Row.Excluded");
      }
      if (!row.Selected) {
         return BmkT("Design.Bookmark.Batch.Row.Excluded");
      }
      if (result is null) {
         return BmkT("Design.Bookmark.Batch.Row.NotGenerated");
      }
      if (!result.Ok) {
         return BookmarkArgumentText(result.Errors.Count > 0
            ? result.Errors[0].Message
            : TorviNia.Geometry.Templates.Bookmark.BookmarkGenerator.Fail());
      }
      return result.Warnings.Count > 0
         ? BmkF("Design.Bookmark.Batch.Row.OkWarn", BookmarkArgumentText(result.Warnings[0]))
         : BmkT("Design.Bookmark.Batch.Row.Ok");
   }

   internal static string BookmarkBatchStyleLabel(string style) => BookmarkStyleName(style);

   public bool BookmarkBatchPending => TorviNia.Core.Templates.BookmarkBatch.IsPending(_bmkBatch);

   public bool AnyTemplateBatchPending => NapkinRingBatchPending || BookmarkBatchPending;

   public string BookmarkSavedBatchPendingText =>
      BookmarkArgumentText(TorviNia.Core.Templates.BookmarkParameterResolver.Phrase("batch.saved.pending"));

   /// <summary>
   /// The combined text is used only when both batches are pending; otherwise the bookmark text
   /// wins if pending, else the napkin ring text.
   /// </summary>
   public string TemplateBatchSavedPendingText {
      get {
         if (NapkinRingBatchPending && BookmarkBatchPending) {
            return BmkT("Design.Bookmark.Batch.Saved.BothPending");
         }
         return BookmarkBatchPending ? BookmarkSavedBatchPendingText : NapkinRingSavedBatchPendingText;
      }
   }

   private bool BookmarkBatchCommitting => _bmkBatchCommitting;
   private Task BookmarkBatchCommitDone => _bmkBatchCommitDone;

   /// <summary>
   /// Raises change notifications for every property derived from pending state; call it after
   /// _bmkBatch changes or after a save.
   /// </summary>
   internal void NotifyBookmarkBatchBadge() {
      OnPropertyChanged(nameof(BookmarkBatchPending));
      OnPropertyChanged(nameof(AnyTemplateBatchPending));
      OnPropertyChanged(nameof(IsSavedWithoutBatch));
      OnPropertyChanged(nameof(IsSavedBatchPending));
      OnPropertyChanged(nameof(TemplateBatchSavedPendingText));
   }

   /// <summary>
   /// Returns true when the action may proceed. A dismissed dialog (null) returns false. "back"
   /// opens the batch window and also returns false. "discard" discards the batch and proceeds.
   /// "keep" stores the tuple for the output or save target and proceeds; for any other target it
   /// stores nothing.
   /// </summary>
   public async Task<bool> PassBookmarkBatchGateAsync(string target, bool allowKeep = true) {
      if (_bmkBatchResuming) {
         return true;
      }
      // Cleared before asking so that an earlier save permission cannot carry over to this or a
      // later action.
      _bmkBatchKeepOnce = null;
      var batch = _bmkBatch;
      if (batch?.Pending != true) {
         return true;
      }
      // If output was already accepted for the current tuple while the preview is open, the dialog
      // is skipped.
      if (IsCadOutputPreviewOpen && target == BmkT("Design.Bookmark.Target.Output") && BookmarkBatchAckValid()) {
         return true;
      }
      var buttons = new List<(string Id, string Label, string Role)>();
      if (allowKeep) {
         buttons.Add(("keep", BmkT("Design.Bookmark.Batch.Gate.KeepAction"), "soft"));
      }
      buttons.Add(("discard", BmkT("Design.Bookmark.Batch.Gate.DiscardAction"), "danger"));
      // When keep is not offered, the body explains this for the target; a save target gets its
      // own keep wording.
      var keepLine = !allowKeep
         ? BmkF("Design.Bookmark.Batch.Gate.NoKeep", target)
         : BmkT(target == BmkT("Design.Bookmark.Target.Save") ? "Design.Bookmark.Batch.Gate.KeepSave" : "Design.Bookmark.Batch.Gate.Keep");
      var body = BmkF("Design.Bookmark.Batch.Gate.Body", batch.Rows.Count, batch.ListRev,
         batch.RawDirty ? BmkT("Design.Bookmark.Batch.Gate.RawExtra") : "")
         + Environment.NewLine + keepLine;
      var answer = await DeskPlateDialog.AskAsync(BmkF("Design.Bookmark.Batch.Gate.Title", target),
         body, "back", BmkT("Design.Bookmark.Batch.Gate.Back"), buttons);
      if (answer == null) {
         return false;
      }
      if (answer == "back") {
         await OpenBookmarkBatchAsync();
         return false;
      }
      // Re-read after the await because the batch may have changed while the dialog was open. If
      // it is no longer pending the action proceeds; if its identity or revisions moved, the stale
      // answer is refused.
      var current = _bmkBatch;
      if (current?.Pending != true) {
         return true;
      }
      if (current.Bid != batch.Bid || current.ListRev != batch.ListRev || current.RawRev != batch.RawRev) {
         return false;
      }
      if (answer == "discard") {
         DiscardBookmarkBatch();
         return true;
      }
      var snapshot = (current.Bid, current.ListRev, current.RawRev);
      if (target == BmkT("Design.Bookmark.Target.Output")) {
         _bmkBatchAck = snapshot;
      } else if (target == BmkT("Design.Bookmark.Target.Save")) {
         _bmkBatchKeepOnce = snapshot;
      }
      return true;
   }

   /// <summary>
   /// Output compares against the reusable _bmkBatchAck, and other targets against the one-shot
   /// _bmkBatchKeepOnce. Example: keep for Save at (b1, 4, 2), then ListRev becomes 5, so the
   /// tuples differ and the call throws.
   /// </summary>
   internal void EnsureBookmarkBatchAllowed(string target) {
      if (_bmkBatchResuming || _bmkBatch?.Pending != true) {
         return;
      }
      var batch = _bmkBatch;
      var snapshot = (batch.Bid, batch.ListRev, batch.RawRev);
      if (target == BmkT("Design.Bookmark.Target.Output") ? _bmkBatchAck == snapshot : _bmkBatchKeepOnce == snapshot) {
         if (target != BmkT("Design.Bookmark.Target.Output")) {
            _bmkBatchKeepOnce = null;
         }
         return;
      }
      throw new TemplateOutputBlockedException(_selectedDesignItemIds.FirstOrDefault(),
         BmkF("Design.Bookmark.Batch.Gate.Blocked", target));
   }

   /// <summary>
   /// A true return means the gated flow has taken over, and the caller should not run the action
   /// itself. The task is not awaited here.
   /// </summary>
   internal bool InterceptForBookmarkBatch(string target, bool allowKeep, Action resume) {
      if (_bmkBatchResuming || !BookmarkBatchPending) {
         return false;
      }
      _ = ResumeBookmarkBatchThenAsync(target, allowKeep, resume);
      return true;
   }

   /// <summary>
   /// With no pending batch this is true; otherwise only an output tuple equal to the live batch
   /// counts.
   /// </summary>
   internal bool BookmarkBatchAckValid() {
      var batch = _bmkBatch;
      if (batch?.Pending != true) {
         return true;
      }
      var snapshot = _bmkBatchAck;
      return snapshot.HasValue && snapshot.Value == (batch.Bid, batch.ListRev, batch.RawRev);
   }

   /// <summary>
   /// Throws, with the reopen target, when a pending batch would be replaced without discarding.
   /// Otherwise any existing batch is cleared.
   /// </summary>
   internal void BookmarkBatchBeforeReplacement(bool discard) {
      if (_bmkBatch is null) {
         return;
      }
      if (_bmkBatch.Pending && !discard) {
         throw new TemplateOutputBlockedException(_selectedDesignItemIds.FirstOrDefault(),
            BmkF("Design.Bookmark.Batch.Gate.Blocked", BmkT("Design.Bookmark.Batch.Target.Reopen")));
      }
      ClearBookmarkBatch();
   }

   /// <summary>
   /// Rebuilds the "batch" block. The single button reads Open or Back depending on whether a batch
   /// is pending, and the rule notice is always present. The pending line and status hint appear
   /// only for a pending batch; otherwise the hint is empty.
   /// </summary>
   private void RefreshBookmarkBatchBlock(TemplateSettingsViewModel vm) {
      var block = BmkBlock("batch");
      BmkClear(block);

      TorviNia.Core.Templates.BookmarkBatch? batch = _bmkBatch is { Pending: true } b ? b : null;
      block.Actions = new[] {
         new DeskPlateAction(BmkT(batch is null ? "Design.Bookmark.Batch.Open" : "Design.Bookmark.Batch.Back"),
            new AsyncRelayCommand(OpenBookmarkBatchAsync), "Design.Bookmark.Batch.Open", "soft")
      };
      block.Notices = new[] {
         new DeskPlateNotice(PpNoticeKind.Info, BmkT("Design.Bookmark.Batch.Rule"), "Design.Bookmark.Batch.Rule")
      };
      if (batch is not null) {
         block.Lines = new[] {
            new DeskPlateLine(BmkT("Design.Bookmark.Batch.Pending.Label"),
               BmkF("Design.Bookmark.Batch.Pending.Value", batch.Rows.Count, batch.SelectedRows.Count, batch.ListRev,
                  BmkT(batch.Status == "ready" ? "Design.Bookmark.Batch.Pending.Generated" : "Design.Bookmark.Batch.Pending.NotGenerated")),
               "Design.Bookmark.Batch.Pending")
         };
      }
      vm.SetBlock("batch", block);
      vm.SetBlockStatus("batch", batch is null ? "" : BmkF("Design.Bookmark.Batch.Pending.Hint", batch.Rows.Count));
      RevealBookmarkBatchGroupOnce(vm, batch);
   }

   public Task OpenBookmarkBatchAsync() => OpenBookmarkBatchAsync(null);

   /// <summary>
   /// Returns false when the Rid is no longer in the current batch. Otherwise it stores the focus
   /// on the batch, then shows the window and focuses the row.
   /// </summary>
   private bool LocateBookmarkBatchRow(string rid) {
      TorviNia.Core.Templates.BookmarkBatch? b = _bmkBatch;
      if (b == null || b.Rows.All(r => r.Rid != rid)) {
         return false;   // 清单已换，旧栽忽略
      }
      SetBookmarkBatch(b.WithFocus(rid));
      BookmarkBatchWindow.Show();
      BookmarkBatchWindow.RequestFocus(rid);
      return true;
   }
   /// <summary>
   /// Uses the resource text for the "dim." key, falling back to the phrase table and then to the
   /// raw group name.
   /// </summary>
   private static string BookmarkDimensionGroupName(string group) => BookmarkResolve(
      TorviNia.Core.Templates.BookmarkParameterResolver.ResourceKey("dim." + group),
      TorviNia.Core.Templates.BookmarkParameterResolver.Phrases.GetValueOrDefault("dim." + group, group));

   /// <summary>
   /// Cached per UI language code; the first entry is always "auto", followed by one option per
   /// dimension layer.
   /// </summary>
   private static ViewportDimensionGroupOption[] BookmarkGroupsOfLanguage =>
      BookmarkGroupCache.GetOrAdd(UiTexts.LanguageCode, _ =>
         [
            new ViewportDimensionGroupOption("auto", UiTexts["Template.Dim.Group.AutoShort"]),
            .. BookmarkDimensionLayers.Select(g => new ViewportDimensionGroupOption(g, BookmarkDimensionGroupName(g)))
         ]);

   /// <summary>
   /// While editing, the target is the "body" item id if mapped, else null. Otherwise it is the
   /// first selected item, but only when its part set uses the "decor.bookmark" template and every
   /// selected item is among its outputs.
   /// </summary>
   private Guid? BookmarkDimensionTargetOf() {
      if (_bmkEdit is not null) {
         return _bmkItemIds!.TryGetValue("body", out var bodyId) ? bodyId : null;
      }
      if (_selectedDesignItemIds.Length == 0) {
         return null;
      }
      var part = _session.FindPartSetByItem(_selectedDesignItemIds[0]);
      return part?.Instance.TemplateId == "decor.bookmark"
             && _selectedDesignItemIds.All(id => part.Instance.Outputs.Any(o => o.ItemId == id))
         ? _selectedDesignItemIds[0] : null;
   }

   /// <summary>
   /// Checked in priority order: viewport issue, awaiting build, usable current result (no banner),
   /// diagnostic conflict. After that, a not-building state shows the committed version, a preview
   /// or nothing, and building shows Building.
   /// </summary>
   private string? BookmarkDimensionBannerOf() {
      var edit = _bmkEdit;
      if (edit == null) {
         return null;
      }
      if (BookmarkViewportIssue(_bmkDiagnostic?.Model ?? _bmkLastEvaluation) is { } issue) {
         return BmkF("Design.Bookmark.Dim.Banner.Issue", BookmarkArgumentText(issue.Tag));
      }
      if (_bmkAwait != null) {
         return BmkT("Design.Bookmark.Dim.Banner.Await");
      }
      if (edit.CanUseCurrentResult) {
         return null;
      }
      if (_bmkDiagnostic != null) {
         return BmkT("Design.Bookmark.Dim.Banner.Conflict");
      }
      if (edit.State != global::TorviNia.Core.Templates.TemplateEditState.Building) {
         return edit.Committed is { } committed
            ? BmkF("Design.Bookmark.Dim.Banner.Committed", committed.ResultVersion)
            : _bmkResult is null ? null : BmkT("Design.Bookmark.Dim.Banner.Preview");
      }
      return BmkT("Design.Bookmark.Dim.Banner.Building");
   }

   /// <summary>
   /// The diagnostic model comes first; the last evaluation is used only during an edit and only if
   /// it is drawable.
   /// </summary>
   private TorviNia.Geometry.Templates.Bookmark.BookmarkEvaluation? BookmarkDraftModel =>
      _bmkDiagnostic?.Model ?? (_bmkEdit is not null && _bmkLastEvaluation is { Drawable: true }
         ? _bmkLastEvaluation : null);

   /// <summary>
   /// Null when no bookmark panel exists; otherwise the values currently shown in the panel.
   /// </summary>
   private IReadOnlyDictionary<string, global::TorviNia.Core.Templates.TemplateParameterValue>? BookmarkShownValues =>
      _bmkPanel is null ? null : BookmarkValues();
}
