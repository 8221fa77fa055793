/*
 * Declares private immutable records that group parameter values used inside this workspace, some
 * holding raw JSON elements and others nullable arrays, with value-based equality from the record
 * type.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Utilities;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Geometry;
using PriraFen.Modeling;
using SkiaSharp;

namespace Brinelor.Desktop.Cad;

public sealed partial class DesktopCadBrepToolWorkspace
{
    /// <summary>
    /// Nothing here checks that Min is at most Max, so an inverted range can be built.
    /// </summary>
    private sealed record NumberRange(double Min, double Max);
    /// <summary>
    /// Every member except Direction and ExpectedCount is nullable and may be left unset.
    /// </summary>
    private sealed record EdgeQueryInput(
        Face[]? Faces,
        string? Node,
        string? Curve,
        EdgeDirection Direction,
        EdgeBox? Within,
        NumberRange? Radius,
        NumberRange? Length,
        int ExpectedCount);
    private sealed record EngineeringInput(
        double MinimumThickness,
        Face[]? OuterFaces,
        Face[]? InnerFaces,
        double[]? Direction,
        DesktopCadBrepSectionPlane Section);
    private sealed record ExportInspectionInput(double Threshold);
    private sealed record ItemSetInput(IReadOnlyList<ItemSetMember> Items);
    /// <summary>
    /// A JsonElement stays usable only while the JsonDocument it came from is not disposed.
    /// </summary>
    private sealed record ItemSetMember(string Role, string Name, JsonElement Definition);
    private sealed record LocalRegionControlNet(JsonElement Poles);
}
