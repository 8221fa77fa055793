/*
 * Per-template host helpers for the editor's photo plaque, picture frame, plant clip, planter and
 * plant label panels, mostly repeated in the same shape for each template. Refresh methods call
 * the matching Rebuild with null arguments. Finish requests bump a counter and hide the panel's
 * discard-draft option. Queue-staleness checks compare a captured edit, panel and generation
 * against the current fields. Other helpers read JSON entry fields, build localized step actions
 * and action keys, join text parts, and lift 2D outlines to 3D rings, plus one text-wrap splitter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;
using TorviNia.Geometry.Templates.PlantClip;
using TorviNia.Geometry.Templates.PlantLabel;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// The label combines the localized step name with the progress value, and the command sets
    /// that progress. The action is styled "soft" only when the view mode is "path" and the current
    /// progress equals this step's progress; otherwise it is "ghost".
    /// </summary>
    private DeskPlateAction PhotoPlaqueStepAction((string step, int progress) a)
    {
        return new DeskPlateAction(CadTexts.Format("PhotoPlaque.Action.Label", UiTexts["PhotoPlaque.Step." + a.step], a.progress), new RelayCommand(delegate
        {
            SetPhotoPlaqueProgress(a.progress);
        }), "Design.PhotoPlaque.Action." + a.step, _plqViewMode == "path" && _plqProgress == a.progress ? "soft" : "ghost", "");
    }

    /// <summary>
    /// Returns null for null or single-part input. With a separator, a successful merged split wins
    /// outright. Otherwise every part must map, and the joined text is returned only when all parts
    /// are wordy.
    /// </summary>
    private static string PhotoPlaqueJoin(string[] parts, string? separator, Func<string[], string> join, bool keepFallback, ref CadEditorViewModel.PhotoPlaqueJoinState a)
    {
        if (parts == null || parts.Length <= 1)
        {
            return null;
        }
        if (separator != null)
        {
            string[] array = PhotoPlaqueMergedSplit(parts, separator);
            if (array != null)
            {
                return join(array);
            }
        }

        (string text, bool mapped, bool wordy)[] array2 = parts.Select((string part) => PhotoPlaquePart(part)).ToArray();
        if (!array2.All(((string text, bool mapped, bool wordy) i) => i.mapped))
        {
            return null;
        }

        string text = join(array2.Select(((string text, bool mapped, bool wordy) i) => i.text).ToArray());
        if (array2.All(((string text, bool mapped, bool wordy) i) => i.wordy))
        {
            return text;
        }

        // A mapped but not fully wordy join is stored as the fallback only if none is set yet, so
        // the first such join is the one kept in the shared state.
        if (keepFallback && a.fallback == null)
        {
            a.fallback = text;
        }

        return null;
    }

    private Task RefreshPictureFrameAsync()
    {
        return RebuildPictureFrameAsync(null, null);
    }

    private void MarkPictureFrameFinishRequested()
    {
        // A null panel is allowed; the counter is still incremented.
        _pfrFinishRequest++;
        if (_pfrPanel != null)
        {
            _pfrPanel.ShowDiscardDraft = false;
        }
    }

    private bool CanPictureFrameOutput()
    {
        // With no active template edit, output is allowed.
        return ActiveTemplateEdit?.CanOutput ?? true;
    }

    private string PictureFrameFingerprint(string role)
    {
        // Returns the first 16 characters of the committed output's fingerprint. A null anywhere
        // in the chain, an empty value or one shorter than 16 characters gives "", so a
        // 40-character fingerprint yields its first 16 characters.
        string text = _pfrEdit?.Committed?.Output(role)?.GeometryFingerprint;
        if (string.IsNullOrEmpty(text) || text!.Length < 16)
        {
            return "";
        }

        return text!.Substring(0, 16);
    }

    private string PictureFrameItemKey(string r)
    {
        // Produces ";r=<first 8 chars of the id's "N" text>;rfp=<16-char fingerprint>". The
        // fingerprint part is empty when PictureFrameFingerprint returns "".
        return ";" + r + "=" + _pfrItemIds[r].ToString("N").Substring(0, 8) + ";" + r + "fp=" + PictureFrameFingerprint(r);
    }

    private bool IsPictureFrameQueueStale(ref CadEditorViewModel.PictureFrameQueueCheck a)
    {
        // The captured queue is stale when the edit or panel has been replaced since capture, or,
        // with both unchanged, when the generation counter has moved on.
        if (a.edit == _pfrEdit && a.vm == _pfrPanel)
        {
            return a.generation != _pfrQueueGeneration;
        }

        return true;
    }

    internal static Vector3 PictureFrameTransform(double x, double y, double z, Matrix4x4 m)
    {
        // The coordinates are narrowed to float before transforming, so very large or very precise
        // values lose precision.
        return Vector3.Transform(new Vector3((float)x, (float)y, (float)z), m);
    }

    internal static CadVector3 PictureFrameOffset(double x, double y, double z, (double dx, double dy, double dz) d)
    {
        return new CadVector3(x + d.dx, y + d.dy, z + d.dz);
    }

    private static string PictureFrameEntryString(string name, ref CadEditorViewModel.PictureFrameEntry a)
    {
        // A missing or non-string property yields "", and so does a JSON string whose value reads
        // as null.
        if (!a.entry.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return "";
        }

        return value.GetString() ?? "";
    }

    private static int? PictureFrameEntryInt(string name, int min, ref CadEditorViewModel.PictureFrameEntry a)
    {
        // Returns null when the property is missing, is not a number, does not fit Int32 or is
        // below min. With min 1, the values 0 and 2.5 both give null.
        if (!a.entry.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result) || result < min)
        {
            return null;
        }

        return result;
    }

    internal static string PictureFrameActionKey(string action)
    {
        // Each ':', '=' and ';' becomes '.', so "a:b=c;d" becomes "a.b.c.d".
        return action.Replace(':', '.').Replace('=', '.').Replace(';', '.');
    }

    private string PictureFrameHwFieldLabel(string k)
    {
        return PictureFrameFieldLabel("hw." + k);
    }

    private string PictureFramePmFieldLabel(string k)
    {
        return PictureFrameFieldLabel("pm." + k);
    }

    /// <summary>
    /// Same rules as PhotoPlaqueStepAction, except that the label text comes from argKey and the
    /// progress value is count.
    /// </summary>
    private DeskPlateAction PictureFrameStepAction((string prop, string argKey, int count) a)
    {
        return new DeskPlateAction(CadTexts.Format("PictureFrame.Action.Label", PictureFrameArgumentText(a.argKey), a.count), new RelayCommand(delegate
        {
            SetPictureFrameProgress(a.count);
        }), "Design.PictureFrame.Action." + a.prop, _pfrViewMode == "path" && _pfrProgress == a.count ? "soft" : "ghost", "");
    }

    /// <summary>
    /// Same decision order as PhotoPlaqueJoin, using the picture-frame split and part mapping.
    /// </summary>
    private static string PictureFrameJoin(string[] parts, string? separator, Func<string[], string> join, bool keepFallback, ref CadEditorViewModel.PictureFrameJoinState a)
    {
        if (parts == null || parts.Length <= 1)
        {
            return null;
        }
        if (separator != null)
        {
            string[] array = PictureFrameMergedSplit(parts, separator);
            if (array != null)
            {
                return join(array);
            }
        }

        (string text, bool mapped, bool wordy)[] array2 = parts.Select((string part) => PictureFramePart(part)).ToArray();
        if (!array2.All(((string text, bool mapped, bool wordy) i) => i.mapped))
        {
            return null;
        }

        string text = join(array2.Select(((string text, bool mapped, bool wordy) i) => i.text).ToArray());
        if (array2.All(((string text, bool mapped, bool wordy) i) => i.wordy))
        {
            return text;
        }

        if (keepFallback && a.fallback == null)
        {
            a.fallback = text;
        }

        return null;
    }

    private static (double dx, double dy, double dz) PoseOffset(string k, ref CadEditorViewModel.PoseLookup a)
    {
        // A missing key gives a zero offset, so unposed entries stay where they are.
        if (!a.pose.TryGetValue(k, out var value))
        {
            return (dx: 0.0, dy: 0.0, dz: 0.0);
        }

        return (dx: value.Item1, dy: value.Item2, dz: value.Item3);
    }

    internal static (Matrix4x4 frame, Vector3 lo, Vector3 hi) PlantClipOutputBounds(CadPartSetTemplateOutput o)
    {
        // Vertices are moved into the print frame and an axis-aligned box is taken over them. An
        // empty mesh gives a zero box but still returns the frame.
        Matrix4x4 m = PoseMatrix(o.PrintFrame);
        Vector3[] array = (from v in o.Mesh.Vertices
                           select Vector3.Transform(new Vector3((float)v.Position.X, (float)v.Position.Y, (float)v.Position.Z), m)).ToArray();
        if (array.Length != 0)
        {
            return (m, new Vector3(array.Min((Vector3 p) => p.X), array.Min((Vector3 p) => p.Y), array.Min((Vector3 p) => p.Z)), new Vector3(array.Max((Vector3 p) => p.X), array.Max((Vector3 p) => p.Y), array.Max((Vector3 p) => p.Z)));
        }

        return (m, Vector3.Zero, Vector3.Zero);
    }

    private Task RefreshPlantClipAsync()
    {
        return RebuildPlantClipAsync(null, null);
    }

    private void MarkPlantClipFinishRequested()
    {
        _pclFinishRequest++;
        if (_pclPanel != null)
        {
            _pclPanel.ShowDiscardDraft = false;
        }
    }

    private bool CanPlantClipOutput()
    {
        return ActiveTemplateEdit?.CanOutput ?? true;
    }

    private string PlantClipFingerprint(string role)
    {
        string text = _pclEdit?.Committed?.Output(role)?.GeometryFingerprint;
        if (string.IsNullOrEmpty(text) || text!.Length < 16)
        {
            return "";
        }

        return text!.Substring(0, 16);
    }

    private bool IsPlantClipQueueStale(ref CadEditorViewModel.PlantClipQueueCheck a)
    {
        if (a.edit == _pclEdit && a.vm == _pclPanel)
        {
            return a.generation != _pclQueueGeneration;
        }

        return true;
    }

    internal static Vector3 PlantClipTransform(double x, double y, double z, Matrix4x4 m)
    {
        return Vector3.Transform(new Vector3((float)x, (float)y, (float)z), m);
    }

    private static bool HasHitId(string id, ref CadEditorViewModel.HitLookup a)
    {
        // An id matches a hit that ends with ":id" or contains ":id.". For id "7", "x:7" and
        // "x:7.a" match, while "x:17" and "x:70" do not.
        return a.hitIds.Any((string h) => h.EndsWith(":" + id, StringComparison.Ordinal) || h.Contains(":" + id + ".", StringComparison.Ordinal));
    }

    internal static CadVector3[] PlanterCircle(double cx, double cy, double r, double z)
    {
        // The circle is approximated with 48 points, all at height z.
        return PlanterPlanar.Circle(cx, cy, r, 48).Select<(double x, double y), CadVector3>(((double x, double y) p) => new CadVector3(p.x, p.y, z)).ToArray();
    }

    private static CadVector3[] RectangleRing(double z, ref CadEditorViewModel.RectangleBounds a)
    {
        // The corners go (x0,y0), (x1,y0), (x1,y1), (x0,y1), which is counterclockwise when x0 <
        // x1 and y0 < y1.
        return new CadVector3[4]
        {
            new CadVector3(a.x0, a.y0, z),
            new CadVector3(a.x1, a.y0, z),
            new CadVector3(a.x1, a.y1, z),
            new CadVector3(a.x0, a.y1, z)
        };
    }

    private static string PlantClipEntryString(string name, ref CadEditorViewModel.PlantClipEntry a)
    {
        if (!a.entry.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return "";
        }

        return value.GetString() ?? "";
    }

    private static int? PlantClipEntryInt(string name, int min, ref CadEditorViewModel.PlantClipEntry a)
    {
        if (!a.entry.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result) || result < min)
        {
            return null;
        }

        return result;
    }

    internal static string PlantClipActionKey(string action)
    {
        return action.Replace(':', '.').Replace('=', '.').Replace(';', '.');
    }

    private DeskPlateAction PlantClipStepAction((string prop, int count) a)
    {
        return new DeskPlateAction(CadTexts.Format("PlantClip.Action.Label", UiTexts[PlantClipArgKey("action." + a.prop)], a.count), new RelayCommand(delegate
        {
            SetPlantClipProgress(a.count);
        }), "Design.PlantClip.Action." + a.prop, _pclViewMode == "path" && _pclProgress == a.count ? "soft" : "ghost", "");
    }

    private Task RefreshPlanterAsync()
    {
        return RebuildPlanterAsync(null, null);
    }

    private void MarkPlanterFinishRequested()
    {
        _plnFinishRequest++;
        if (_plnPanel != null)
        {
            _plnPanel.ShowDiscardDraft = false;
        }
    }

    private bool CanPlanterOutput()
    {
        return ActiveTemplateEdit?.CanOutput ?? true;
    }

    private string PlanterFingerprint(string role)
    {
        string text = _plnEdit?.Committed?.Output(role)?.GeometryFingerprint;
        if (string.IsNullOrEmpty(text) || text!.Length < 16)
        {
            return "";
        }

        return text!.Substring(0, 16);
    }

    private bool IsPlanterQueueStale(ref CadEditorViewModel.PlanterQueueCheck a)
    {
        if (a.edit == _plnEdit && a.vm == _plnPanel)
        {
            return a.generation != _plnQueueGeneration;
        }

        return true;
    }

    internal static Vector3 PlanterTransform(double x, double y, double z, Matrix4x4 m)
    {
        return Vector3.Transform(new Vector3((float)x, (float)y, (float)z), m);
    }

    private static CadVector3[] PolygonRing(double z, ref CadEditorViewModel.PlanterOutline a)
    {
        return a.polygon.Select<(double x, double y), CadVector3>(((double x, double y) p) => new CadVector3(p.x, p.y, z)).ToArray();
    }

    private static CadVector3[] OuterBoxRing(double z, ref CadEditorViewModel.PlanterOutline a)
    {
        // Here ob.Item1 and ob.Item2 give the X extents and ob.Item3 and ob.Item4 the Y extents,
        // in the same corner order as RectangleRing.
        return new CadVector3[4]
        {
            new CadVector3(a.ob.Item1, a.ob.Item3, z),
            new CadVector3(a.ob.Item2, a.ob.Item3, z),
            new CadVector3(a.ob.Item2, a.ob.Item4, z),
            new CadVector3(a.ob.Item1, a.ob.Item4, z)
        };
    }

    private static string PlanterEntryString(string name, ref CadEditorViewModel.PlanterEntry a)
    {
        if (!a.entry.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return "";
        }

        return value.GetString() ?? "";
    }

    private static int? PlanterEntryInt(string name, int min, ref CadEditorViewModel.PlanterEntry a)
    {
        if (!a.entry.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result) || result < min)
        {
            return null;
        }

        return result;
    }

    internal static string PlanterActionKey(string action)
    {
        return action.Replace(':', '.').Replace('=', '.').Replace(';', '.');
    }

    private Task RefreshPlantLabelAsync()
    {
        return RebuildPlantLabelAsync(null, null);
    }

    private void MarkPlantLabelFinishRequested()
    {
        _pltFinishRequest++;
        if (_pltPanel != null)
        {
            _pltPanel.ShowDiscardDraft = false;
        }
    }

    private bool CanPlantLabelOutput()
    {
        return ActiveTemplateEdit?.CanOutput ?? true;
    }

    private string PlantLabelFontMissingText()
    {
        // The font name comes from PlantLabelFontName called with null.
        return CadTexts.Format("PlantLabel.Host.FontMissing", PlantLabelFontName(null));
    }

    private string PlantLabelFingerprint(string role)
    {
        string text = _pltEdit?.Committed?.Output(role)?.GeometryFingerprint;
        if (string.IsNullOrEmpty(text) || text!.Length < 16)
        {
            return "";
        }

        return text!.Substring(0, 16);
    }

    private bool IsPlantLabelQueueStale(ref CadEditorViewModel.PlantLabelQueueCheck a)
    {
        if (a.edit == _pltEdit && a.vm == _pltPanel)
        {
            return a.generation != _pltQueueGeneration;
        }

        return true;
    }

    /// <summary>
    /// Each cut falls just after an ASCII or full-width comma or semicolon, or after " · ", and the
    /// separator stays with the preceding segment. "a, b · c" yields "a,", " b · " and "c", and an
    /// empty string yields nothing.
    /// </summary>
    internal static IEnumerable<string> PlantLabelWrapSegments(string s)
    {
        int start = 0;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            bool isSep = c == ',' || c == ';' || c == '，' || c == '；';
            int cut = isSep
                ? i + 1
                : (string.CompareOrdinal(s, i, " · ", 0, 3) == 0 ? i + 3 : -1);
            if (cut >= 0)
            {
                yield return s.Substring(start, cut - start);
                start = cut;
                // Setting i to cut - 1 lets the loop increment resume at cut, so the rest of " · "
                // is not scanned again.
                i = cut - 1;
            }
        }

        if (start < s.Length)
        {
            yield return s.Substring(start, s.Length - start);
        }
    }

    internal static Vector3 PlantLabelTransform(double x, double y, double z, Matrix4x4 m)
    {
        return Vector3.Transform(new Vector3((float)x, (float)y, (float)z), m);
    }

    private static CadVector3[] RectangleRingAtY(double y, ref CadEditorViewModel.XzRectangle a)
    {
        // A rectangle in the XZ plane at the fixed height y.
        return new CadVector3[4]
        {
            new CadVector3(a.x0, y, a.z0),
            new CadVector3(a.x1, y, a.z0),
            new CadVector3(a.x1, y, a.z1),
            new CadVector3(a.x0, y, a.z1)
        };
    }

    private static CadVector3[] BoxRing(double z, ref CadEditorViewModel.BoxBounds a)
    {
        return new CadVector3[4]
        {
            new CadVector3(a.box.X0, a.box.Y0, z),
            new CadVector3(a.box.X1, a.box.Y0, z),
            new CadVector3(a.box.X1, a.box.Y1, z),
            new CadVector3(a.box.X0, a.box.Y1, z)
        };
    }

}
