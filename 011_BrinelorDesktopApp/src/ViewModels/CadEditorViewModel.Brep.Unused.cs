/*
 * Builds the face overlays drawn while the shell or round face picker is active. Each overlay
 * carries the object's display matrix and a pick-order number. A new array is built on every read.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Numerics;
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Geometry;
using TorviNia.Importing;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brinelor.Desktop.App.ViewModels;

// Left out of the build (011_remove.txt): moved unchanged from CadEditorViewModel.Brep.cs.
public sealed partial class CadEditorViewModel
{
    public IReadOnlyList<BrepFacePickVisual> BrepFaceVisuals
    {
        get
        {
            // Nothing is drawn unless a shell or round picker is active, a B-rep selection exists
            // and a display matrix resolves for its object.
            if (ActiveBrepPicker is not ("shell" or "round") || _brepSelection is null
                || !TryGetBrepDisplayMatrix(out var objectId, out var matrix)) return [];
            var numbers = new Dictionary<DesktopCadBrepFaceReference, int>();
            // Numbers label faces in pick order: the shell face is always 1, and round faces get
            // their slot position, 1 to 3.
            if (ActiveBrepPicker == "shell" && SelectedBrepShellFace?.Value is { } shell) numbers[shell] = 1;
            if (ActiveBrepPicker == "round")
                for (var i = 0; i < 3; i++) if (RoundSlots[i] is { } face) numbers[face] = i + 1;
            // Every face in BrepRoundFaces gets a visual, not only picked ones. Unpicked faces get
            // number 0 from GetValueOrDefault, and null triangle, region or polyline data becomes
            // an empty array. For example, the face in RoundSlots[2] is drawn with number 3.
            return BrepRoundFaces.Select(face => new BrepFacePickVisual(objectId, face.Value.Instance, face.Value.Role, face.Value.Triangles ?? [],
                face.Value.Region ?? [], face.Value.Polyline ?? [], matrix,
                numbers.GetValueOrDefault(face.Value), face.Value.Geometry, face.Value.Fingerprint)).ToArray();
        }
    }
}
