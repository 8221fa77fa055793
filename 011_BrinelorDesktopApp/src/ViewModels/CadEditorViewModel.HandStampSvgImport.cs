using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // The build generation handed to the union memo (_hstUnion.For) by each hand-stamp rebuild (531).
    private long _hstUnionSerial;

    /// <summary>
    /// One SVG import of the hand stamp (RunHandStampSvgImportAsync, 556): it stays current while its
    /// serial is the latest import, its edit is still open, no draft invalidated it and the project
    /// is the same; every step updates or releases the shared import state only while it is current
    /// (the NapkinRing import helper forms of 557).
    /// </summary>
    private sealed class HandStampSvgImportRun
    {
        public required TemplateEditSession<CadPartSetTemplateInstance> Edit { get; init; }
        public required CadEditorViewModel Owner { get; init; }
        public required TemplateSettingsViewModel Vm { get; init; }
        public required string Name { get; init; }
        public required string Role { get; init; }
        public long Serial { get; set; }
        public long Generation { get; set; }
        public Guid Project { get; set; }
        public string CoreRole { get; set; } = "inner";

        public bool IsCurrent() => Serial == Owner._hstImportSerial && ReferenceEquals(Edit, Owner._hstEdit)
            && Generation == Owner._hstDraftGeneration && Project == Owner._session.Document.ProjectId;

        // A superseded run releases its claim; a newer import keeps its own state.
        public void Abandon()
        {
            if (Serial != Owner._hstImportSerial) return;
            Owner._hstImport = null;
            Owner._hstAdopt = null;
            Owner.RefreshHandStampImportState();
        }

        // The user declined a prompt: the import ends with the cancelled note (CancelHandStampImport's text).
        public void Cancel()
        {
            if (Serial != Owner._hstImportSerial) return;
            var name = Name;
            Owner._hstImport = null;
            Owner._hstAdopt = null;
            Owner._hstImportNote = (PpNoticeKind.Info, () => Owner.CadTexts.Format("Design.HandStamp.Import.Cancelled", name), Role);
            Owner.RefreshHandStampImportState();
        }

        public void SetStage(string stage)
        {
            if (Owner._hstImport is not { } current || current.Item1 != Serial) return;
            Owner._hstImport = (Serial, Name, Role, stage);
            Owner.RefreshHandStampImportState();
        }

        public Task PauseAsync(string stage) => Owner.HandStampImportGateForTests?.Invoke(stage) ?? Task.CompletedTask;

        // The import ends with the rejected note (HandStampEarlyReject's "Import.Rejected" text).
        public void Reject(Func<string> reason)
        {
            if (Serial != Owner._hstImportSerial) return;
            var name = Name;
            Owner._hstImport = null;
            Owner._hstAdopt = null;
            Owner._hstImportNote = (PpNoticeKind.Danger, () => Owner.CadTexts.Format("Design.HandStamp.Import.Rejected", name, reason()), Role);
            Owner.RefreshHandStampImportState();
        }

        public string UnreadableSourceText() => Owner.CadTexts["Design.HandStamp.Import.Reject.decode"];

        public string DroppedText((string Element, string Why) item)
            => Owner.CadTexts.Format("Design.HandStamp.Import.Adopt.Item", item.Element, HandStampArgumentText(item.Why));
    }

    /// <summary>The edge count and the 60000 limit, both with invariant group separators (EmbossToolSvgTooComplexText form).</summary>
    private string HandStampSvgTooComplexText(int edges)
        => CadTexts.Format("Design.HandStamp.Import.Reject.edges",
            edges.ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
            60000.ToString("N0", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>With no dropped element names a generic "no elements" text fills that slot, and the fatal
    /// clause is left out when there is no fatal text (EmbossToolSvgRejectText form).</summary>
    private string HandStampSvgRejectedText(string dropped, string fatal)
        => CadTexts.Format("Design.HandStamp.Import.Reject.noContent",
            dropped.Length > 0 ? dropped : CadTexts["Design.HandStamp.Import.Reject.noElements"],
            fatal.Length > 0 ? CadTexts.Format("Design.HandStamp.Import.Reject.fatal", fatal) : "");
}
