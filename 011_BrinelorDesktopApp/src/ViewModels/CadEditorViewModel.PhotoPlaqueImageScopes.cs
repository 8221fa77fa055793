/*
 * Nested helper classes for CadEditorViewModel, each holding the state that a lambda or deferred
 * step needs. They build viewport dimension labels from mapped points, and filter or select
 * photo-plaque images. They also guard an image import against newer imports or edits through
 * serial and generation checks, fade occluded render meshes, and revert or compare style-change
 * values. The import scope compares its captured snapshot with the owner's current fields before
 * touching shared import state, so a late finish from an older import leaves a newer one alone.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PhotoPlaque;
using Brinelor.Desktop.App;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Cad.PhotoPlaque;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private sealed partial class DimensionScope
    {
        /// <summary>
        /// Maps both endpoints with afkd under the given role and labels the dimension with the
        /// mapped distance. The nominal value appears only as a suffix, and only when scaled is
        /// set.
        /// </summary>
        internal void AddLinear(string id, string name, string role, (double, double, double) a, (double, double, double) b, (double, double, double) offset, double nominal, bool isReference = false)
        {
            var from = afkd(role, a.Item1, a.Item2, a.Item3);
            var to = afkd(role, b.Item1, b.Item2, b.Item3);
            // Endpoints that map to within 0.0001 of each other would make a zero-length
            // dimension, so nothing is added.
            if (Vector3.Distance(from, to) < 0.0001)
            {
                return;
            }
            // The offset is mapped as the point a+offset, then mapped from is subtracted, which
            // gives a vector in mapped space. If the mapping includes a translation, the
            // subtraction cancels it.
            var offsetWorld = afkd(role, a.Item1 + offset.Item1, a.Item2 + offset.Item2, a.Item3 + offset.Item3) - from;
            // isReference picks the RefValue text key instead of Value. The measured length comes
            // from the mapped points, not from nominal.
            var custom = PhotoPlaqueWrapLabel(UiTexts.Format(isReference ? "PhotoPlaque.Dim.RefValue" : "PhotoPlaque.Dim.Value", name, PlqMm(Vector3.Distance(from, to))) + (scaled ? UiTexts.Format("Template.Dim.ScaledSuffix", PlqMm(nominal)) : ""));
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, from, to, offsetWorld, custom, id));
        }

        /// <summary>
        /// Adds the dimension without a length check and with a zero offset. The caller supplies
        /// the text, which is only wrapped here.
        /// </summary>
        internal void AddDiameter(string id, string role, (double, double, double) at, (double, double, double) toward, string text)
        {
            items.Add(new ViewportDimension(ViewportDimensionKind.Diameter,
                afkd(role, at.Item1, at.Item2, at.Item3), afkd(role, toward.Item1, toward.Item2, toward.Item3),
                Vector3.Zero, PhotoPlaqueWrapLabel(text), id));
        }

        /// <summary>
        /// An ordinal string comparison against P.
        /// </summary>
        internal bool IsOtherRole(string r) => r != P;
    }
    private sealed class MeshDimensionScope
    {
        public Matrix4x4 own;
        public string role;
        public DimensionScope dimensions;
        /// <summary>
        /// Vertex positions are passed to pdt together with the own matrix.
        /// </summary>
        internal Vector3 ToWorld(CadMeshVertex v) => pdt(v.Position.X, v.Position.Y, v.Position.Z, own);
        /// <summary>
        /// Maps the points through dimensions.map and labels the dimension with role, name and
        /// mapped length. The id gets "." plus c.output.Role appended, so id "width" with role
        /// "top" becomes "width.top", which keeps one id distinct across several outputs.
        /// </summary>
        internal void AddPrintLinear(string id, string name, Vector3 a, Vector3 b, Vector3 offset, ref ahz c)
        {
            var localFrom = dimensions.map.Point(a.X, a.Y, a.Z);
            var localTo = dimensions.map.Point(b.X, b.Y, b.Z);
            // The offset follows the same pattern as AddLinear: the mapped a+offset minus the
            // mapped start.
            dimensions.items.Add(new ViewportDimension(ViewportDimensionKind.Linear, localFrom, localTo,
                dimensions.map.Point(a.X + offset.X, a.Y + offset.Y, a.Z + offset.Z) - localFrom,
                UiTexts.Format("PhotoPlaque.Dim.PrintValue", role, name, PlqMm(Vector3.Distance(localFrom, localTo))),
                id + "." + c.output.Role));
        }
    }
    private sealed class AnchorScope
    {
        public string anchor;
        public double dy;
        public DimensionScope dimensions;
        public Func<CadVector3, Vector3> mapPointCache;
        /// <summary>
        /// Y is shifted by dy before mapping under the anchor role, so p=(1,2,3) with dy=10 maps
        /// (1,12,3).
        /// </summary>
        internal Vector3 MapPoint(CadVector3 p) => dimensions.afkd(anchor, p.X, p.Y + dy, p.Z);
    }
    private sealed class ImageChoiceScope
    {
        public string currentId;
        public CadEditorViewModel owner;
        public Func<(string Image, string Label), bool> isOtherImageCache;
        /// <summary>
        /// Keeps every entry whose image id differs from currentId under an ordinal comparison.
        /// </summary>
        internal bool IsOtherImage((string Image, string Label) r) => r.Image != currentId;
    }
    private sealed class ImageUseScope
    {
        public string id;
        public ImageChoiceScope choice;
        /// <summary>
        /// Returns the owner's task without awaiting it.
        /// </summary>
        internal Task UseAsync() => choice.owner.UsePhotoPlaqueImageAsync(id);
    }
    /// <summary>
    /// Captures the edit session, panel, project, serial and draft generation when an import
    /// starts, so that later steps can tell whether the import still applies.
    /// </summary>
    private sealed class ImageImportScope
    {
        public TemplateEditSession<CadPartSetTemplateInstance> edit;
        public CadEditorViewModel owner;
        public TemplateSettingsViewModel vm;
        public Guid project;
        public long serial;
        public long generation;
        public string name;
        /// <summary>
        /// Every condition must hold. Replacing the edit or panel object, switching project,
        /// starting a newer import, or advancing the draft generation makes the import stale, and
        /// so do any draft errors or deferred drafts.
        /// </summary>
        internal bool IsCurrent() => ReferenceEquals(edit, owner._plqEdit) && ReferenceEquals(vm, owner._plqPanel)
                                                                   && owner._session.Document.ProjectId == project && serial == owner._plqImportSerial
                                                                   && generation == owner._plqDraftGeneration && edit.DraftErrors.Count == 0
                                                                   && owner._plqDeferredDrafts.Count == 0;
        internal void Finish()
        {
            // Returns early if a newer import started or the edit session was replaced, so that an
            // old completion never clears a newer import's state.
            if (serial != owner._plqImportSerial || !ReferenceEquals(edit, owner._plqEdit)) { return; }
            owner._plqImport = null; owner._plqAdopt = null;
            // The note is stored as a lambda, so its text is formatted each time the note is read.
            if (edit.DraftErrors.Count > 0 || owner._plqDeferredDrafts.Count > 0) { owner._plqImportNote = (PpNoticeKind.Warning, () => owner.CadTexts.Format("PhotoPlaque.Import.Stale", name)); }
            owner.RefreshPhotoPlaqueImportState();
        }
        internal string StaleText() => owner.CadTexts.Format("PhotoPlaque.Import.Stale", name);
        /// <summary>
        /// Updates the stage only while the current import tuple carries this serial. A null import
        /// or another serial leaves it unchanged.
        /// </summary>
        internal void SetStage(string stage) { if (owner._plqImport is { } j && j.Item1 == serial) { owner._plqImport = (serial, name, stage); } }
        internal void Reject(string code)
        {
            // Clears the import whatever its serial is. The reason text is looked up by key, so
            // code "size" reads "PhotoPlaque.Reject.size".
            owner._plqImport = null; owner._plqImportNote = (PpNoticeKind.Danger, () => owner.CadTexts.Format("PhotoPlaque.Import.Rejected", name, owner.CadTexts["PhotoPlaque.Reject." + code]));
            owner.RefreshPhotoPlaqueImportState();
        }
        internal string NotAdoptedText() => owner.CadTexts.Format("PhotoPlaque.Import.NotAdopted", name);
        /// <summary>
        /// Returns null when the owner returns no bytes for that image. Otherwise it returns the
        /// SHA-256 hex of the bytes.
        /// </summary>
        internal string ImageHash(string other) => owner.PhotoPlaqueImageBytes(other) is { } b ? PhotoPlaqueImageInspector.Sha256Hex(b) : null;
    }
    private sealed class RejectScope
    {
        public string code;
        public ImageImportScope import;
        /// <summary>
        /// Builds the same text that Reject stores, without changing any import state.
        /// </summary>
        internal string RejectText() => import.owner.CadTexts.Format("PhotoPlaque.Import.Rejected", import.name, import.owner.CadTexts["PhotoPlaque.Reject." + code]);
    }
    private sealed class ImageBytesScope
    {
        public byte[] bytes;
        public ImageImportScope import;
        internal string Hash() => PhotoPlaqueImageInspector.Sha256Hex(bytes);
        /// <summary>
        /// Passes the import's name along with the bytes to the decoder.
        /// </summary>
        internal PhotoPlaqueImageDecodeResult Decode() => PhotoPlaqueImageDecoder.Decode(bytes, import.name);
    }
    private sealed class AdoptPreviewScope
    {
        public PhotoPlaqueDecodedImage candidate;
        public Dictionary<string, TemplateParameterValue> previewValues;
        public bool sameContent;
        internal (PhotoPlaqueRaster Preview, PhotoPlaqueRaster Adopted) Rasters() => PhotoPlaqueAdoptPreviewRasters(candidate, previewValues, sameContent);
    }
    private sealed class ItemSizeScope
    {
        public Func<Guid, bool> isGoneCache;
        internal double[] SizeOf(Guid id)
        {
            // Takes the first prepared entry with this item id.
            var x = prepared.FirstOrDefault(p => p.ItemId == id);
            // Returns an empty array when no entry matches or its mesh has no vertices.
            if (x is null || x.Mesh.Vertices.Length == 0) { return []; }
            var (min, max) = TorviNia.Geometry.Templates.DeskPlate.DeskPlateGeometryKit.Bounds(x.Mesh);
            // Extents are rounded to three decimals, so a span from 0 to 100.12345 gives 100.123.
            return [Math.Round(max.X - min.X, 3), Math.Round(max.Y - min.Y, 3), Math.Round(max.Z - min.Z, 3)];
        }
    }
    private sealed class IssueScope
    {
        public CadEditorViewModel owner;
        public List<PhotoPlaqueIssue> errors;
        /// <summary>
        /// Reads errors[0], so the list must be non-empty or indexing throws.
        /// </summary>
        internal void LocateFirstError() => owner.PhotoPlaqueLocate(owner.PhotoPlaqueIssueField(errors[0]));
        /// <summary>
        /// Only the level "warn" becomes a warning. Every other level, including null, becomes
        /// danger.
        /// </summary>
        internal DeskPlateNotice ToNotice(PhotoPlaqueIssue n) => new(n.Level == "warn" ? PpNoticeKind.Warning : PpNoticeKind.Danger, owner.PhotoPlaqueIssueText(n.Code, n.Message), "Design.PhotoPlaque.Tip." + n.Code);
    }
    private sealed class CorrectionScope
    {
        public string action;
        public IssueScope issues;
        internal void Correct() => issues.owner.CorrectPhotoPlaque(action);
    }
    private sealed class PieceScope
    {
        public string piece;
        public Func<string, bool> isShorterSuffixCache;
        internal string JoinAt(int cut)
        {
            // cut must lie within 0 and piece.Length, or the range slicing throws.
            var a = PhotoPlaquePart(piece[..cut]);
            var b = PhotoPlaquePart(piece[cut..]);
            // If either half is not accepted, the method returns null and the split is not used.
            if (!a.Item3 || !b.Item3)
            {
                return null;
            }
            // A space goes in only when the second part starts with '(' and the first ends in a
            // letter or digit below U+2E80. If the parts yield "Oak" and "(dark)", the result is
            // "Oak (dark)". Characters from U+2E80 upward join without a space.
            var sp = b.Item1.StartsWith('(') && a.Item1.Length > 0 && char.IsLetterOrDigit(a.Item1[^1]) && a.Item1[^1] < 0x2e80 ? " " : "";
            return a.Item1 + sp + b.Item1;
        }

        /// <summary>
        /// A strict ordinal suffix: for piece "abc", "bc" passes and "abc" fails.
        /// </summary>
        internal bool IsShorterSuffix(string f) => f.Length < piece.Length && piece.EndsWith(f, StringComparison.Ordinal);
    }
    private sealed class StatusScope
    {
        public PhotoPlaqueStatus status;
        /// <summary>
        /// k serves both as the fragment key "lay."+k and as the status lookup key.
        /// </summary>
        internal string StatusItem(string k) => UiTexts.Format("PhotoPlaque.Arg.status.item", PhotoPlaqueFragmentText("lay." + k), PhotoPlaqueStatusText(status, k));
    }
    private sealed class OcclusionScope
    {
        public HashSet<Guid> all;
        public HashSet<int> indices;
        /// <summary>
        /// Only the item id is checked, and ObjectIndex is ignored.
        /// </summary>
        internal bool IsOccluded((Guid ItemId, int ObjectIndex) p) => all.Contains(p.ItemId);
        /// <summary>
        /// Faded copies get opacity 0.4 and keep any existing colour, with the grey fallback used
        /// only when none is set. Meshes outside the set come back unchanged.
        /// </summary>
        internal WorkspaceRenderMesh FadeMesh(WorkspaceRenderMesh m) => all.Contains(m.ObjectId) ? m with { Opacity = 0.4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" } : m;
        /// <summary>
        /// Triangles are matched by object index against indices, not by item id.
        /// </summary>
        internal WorkspacePreviewTriangle FadeTriangle(WorkspacePreviewTriangle t) => indices.Contains(t.ObjectIndex) ? t with { Opacity = 0.4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" } : t;
    }
    private sealed partial class StyleChangeScope
    {
        public TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit;
        public CadEditorViewModel owner;
        public TemplateSettingsViewModel vm;
        public long generation;
        public bool registered;
        public bool queued;
        public Task priorCommit;
        public Task earlier;
        public object token;
        public string @field;
        public Dictionary<string, TemplateParameterValue> before;
        public Dictionary<string, TemplateParameterValue> values;
        public string draftField;
        public bool structural;
        public string hold;
        /// <summary>
        /// Stale once the edit session or panel has been replaced, or the queue generation has
        /// moved on.
        /// </summary>
        internal bool IsStale() => !ReferenceEquals(edit, owner._pfrEdit) || !ReferenceEquals(vm, owner._pfrPanel) || generation != owner._pfrQueueGeneration;
        /// <summary>
        /// Token has static type object, so == compares references.
        /// </summary>
        internal bool IsOwnEntry((object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue> Revision, IReadOnlyDictionary<string, TemplateParameterValue> Draft) s) => s.Token == token;
        internal Dictionary<string, TemplateParameterValue> RevertedValues()
        {
            // Copies values with an ordinal comparer, so the caller's dictionary is not changed.
            var ordered = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            // Restores only the edited field. With values {a:2,b:5}, before {a:1} and field a, the
            // result is {a:1,b:5}. If before lacks the field, the new value stays.
            if (before.TryGetValue(@field, out var old)) { ordered[@field] = old; }
            return ordered;
        }
        internal bool FieldChanged()
           => before.TryGetValue(@field, out var old) && values.TryGetValue(@field, out var now) && !Equals(old, now);
        /// <summary>
        /// The index i in the key keeps each style line's identifier distinct.
        /// </summary>
        internal DeskPlateLine StyleLine(string line, int i) => new(owner.CadTexts["PictureFrame.StyleChange.Line"], PictureFrameArgumentText(line), "Design.PictureFrame.StyleChange.Line." + i);
        internal bool IsOwnPending((object Token, string Field, IReadOnlyDictionary<string, TemplateParameterValue> Revision, IReadOnlyDictionary<string, TemplateParameterValue> Draft) s) => s.Token == token;
    }
}
