/*
 * Builds a hand-stamp model from a spec and keeps results in a bounded, process-wide cache keyed
 * by a string made from the normalized inputs. Build first turns the spec into outer, face, art
 * and text-line inputs. It joins their keys with the glyph keys, face flags, body parameters and
 * the fixture raise value, and returns the cached model when that key is found. On a miss,
 * BuildCore runs the outer region, the face, the face content, the handle or flange checks, and
 * finally the layer stack with its top-face check. It returns a partial model as soon as a stage
 * is invalid or layers are skipped, and one diagnostics list collects messages from every stage.
 */
using System.Collections.Concurrent;
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>
/// Orchestrates the whole hand-stamp model rebuild.
/// </summary>
public static class HandStampModelBuilder
{
    /// <summary>
    /// Maximum number of cached models; beyond it the oldest inserted keys are removed first, and a
    /// cache hit does not move a key forward in Order.
    /// </summary>
    private const int CacheLimit = 64;
    private static readonly ConcurrentDictionary<string, HandStampModel> Cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Insertion order used for eviction; a key is enqueued only after its TryAdd succeeds, so a
    /// key that is evicted and later re-added is enqueued again.
    /// </summary>
    private static readonly ConcurrentQueue<string> Order = new();

    /// <summary>Drops the model cache.</summary>
    public static void ClearCache()
    {
        Cache.Clear();
        // Draining the queue matters: a stale key left here could later be dequeued and evict a
        // newly added entry with the same key.
        while (Order.TryDequeue(out _)) { }
    }

    /// <summary>
    /// When two callers miss on the same key at once, both build; only the first TryAdd is cached,
    /// and the other caller returns its own instance.
    /// </summary>
    public static HandStampModel Build(
        HandStampSpec spec,
        HandStampTextGlyphs? glyphs1,
        HandStampTextGlyphs? glyphs2,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var outerInput = OuterInput(spec);
        var faceInput = FaceInput(spec);
        var art = ArtInput(spec);
        var l1 = LineInput(spec, 1);
        var l2 = LineInput(spec, 2);
        // The raise value is read on every call and is part of the key, so a different value
        // yields a separate cache entry.
        var raise = HandStampTestFixtures.Raise;
        // A missing glyph set contributes "-", so the key for no glyphs differs from the key for
        // any glyph set.
        var key = string.Join("‖",
            "model",
            outerInput.Key,
            faceInput.Key,
            ArtKey(art),
            l1.Key,
            glyphs1?.Key ?? "-",
            l2.Key,
            glyphs2?.Key ?? "-",
            spec.Face.IsNegative ? "n" : "p",
            spec.Face.Blank ? "blank" : "-",
            BodyKey(spec.Body),
            HandStampGeometryCache.Num(raise));
        if (Cache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // BuildCore can throw OperationCanceledException, in which case nothing is added to the
        // cache.
        var built = BuildCore(key, spec, outerInput, faceInput, art, l1, glyphs1, l2, glyphs2, raise, token);
        if (Cache.TryAdd(key, built))
        {
            Order.Enqueue(key);
            // Example: adding the 65th distinct key makes Count 65, so the first enqueued key is
            // dequeued and removed; if that key is already gone, TryRemove does nothing and the
            // loop continues.
            while (Cache.Count > CacheLimit && Order.TryDequeue(out var drop))
            {
                Cache.TryRemove(drop, out _);
            }
        }

        return built;
    }

    public static HandStampOuterInput OuterInput(HandStampSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var o = spec.Outer;
        // SVG data is copied only when Source is "svg", and drawing rings and ids only when it is
        // "draw", so data left over from another source stays out of the input and its key.
        var svg = o.Source == "svg";
        return new HandStampOuterInput
        {
            Source = o.Source,
            Shape = o.LibraryKey,
            Width = o.W,
            Height = o.H,
            CornerRadius = o.CornerRadius,
            Length = o.L,
            Rotation = o.Rotation,
            SvgRings = svg ? o.Svg?.Rings : null,
            SvgResource = svg ? o.Svg?.Resource : null,
            DrawRings = o.Source == "draw" ? o.Drawing?.Rings : null,
            DrawIds = o.Source == "draw" ? o.DrawIds : null,
        };
    }

    public static HandStampFaceInput FaceInput(HandStampSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        return new HandStampFaceInput(
            spec.Face.Margin,
            spec.Face.BorderOn,
            spec.Face.BorderWidth,
            spec.Face.BorderGap);
    }

    public static HandStampArtInput ArtInput(HandStampSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var a = spec.Art;
        return new HandStampArtInput(a.On, a.Items, a.ScalePercent, a.Rotation, a.Dx, a.Dy, a.Width);
    }

    public static HandStampTextLineInput LineInput(HandStampSpec spec, int line)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var l = spec.Line(line);
        return new HandStampTextLineInput(line, l.Enabled, l.Text, l.Height, l.X, l.Y, l.Rotation, l.Spacing,
            l.Align);
    }

    /// <summary>
    /// Art items, joined by their Json with a record separator, are included only when art is on,
    /// but the numeric parameters are always included, so changing the scale while art is off still
    /// produces a new key.
    /// </summary>
    private static string ArtKey(HandStampArtInput a) =>
        (a.On ? "on" : "off") + "|"
        + (a.On ? string.Join("\u001E", a.Items.Select(i => i.Json)) : "-") + "|"
        + string.Join(",",
            new[] { a.ScalePercent, a.Rotation, a.Dx, a.Dy, a.StrokeWidth }
                .Select(HandStampGeometryCache.Num));

    /// <summary>
    /// T and H are always part of the key; the handle dimensions are added only when HandleOn is
    /// set, otherwise "|nh" is written, and the joint key is appended in both cases.
    /// </summary>
    private static string BodyKey(HandStampBodySpec b) =>
        string.Join(",",
            new[] { b.T, b.H }.Select(HandStampGeometryCache.Num))
        + (b.HandleOn
            ? "|h|" + string.Join(",",
                new[] { b.HandleHeight, b.RootDiameter, b.GripDiameter, b.HandleX, b.HandleY }.Select(HandStampGeometryCache.Num))
            : "|nh")
        + "|" + HandStampLayerInput.JointKey(b);

    private static HandStampModel BuildCore(
        string key,
        HandStampSpec spec,
        HandStampOuterInput outerInput,
        HandStampFaceInput faceInput,
        HandStampArtInput art,
        HandStampTextLineInput l1,
        HandStampTextGlyphs? g1,
        HandStampTextLineInput l2,
        HandStampTextGlyphs? g2,
        double raise,
        CancellationToken token)
    {
        var diags = new List<HandStampDiagnostic>();
        var negative = spec.Face.IsNegative;
        var baseThickness = spec.Body.T;
        var outer = HandStampOuter.Evaluate(outerInput);
        diags.AddRange(outer.Diagnostics);
        var emptyCut = Array.Empty<HandStampLayer>();
        // With an invalid outer region, the model carries only the outer result and its
        // diagnostics; the face, content, handle and top face are null and the layers are empty.
        if (!outer.IsValid)
        {
            return new HandStampModel(key, outer, null, null, null, emptyCut, null, diags.AsReadOnly(),
                baseThickness, negative, spec.Face.BorderOn, body: spec.Body);
        }

        // Cancellation is checked before each later stage; the content stage also receives the
        // token itself.
        token.ThrowIfCancellationRequested();
        var face = HandStampFace.Build(outer.Region, faceInput);
        diags.AddRange(face.Diagnostics);
        if (!face.IsValid)
        {
            return new HandStampModel(key, outer, face, null, null, emptyCut, null, diags.AsReadOnly(),
                baseThickness, negative, spec.Face.BorderOn, body: spec.Body);
        }

        token.ThrowIfCancellationRequested();
        var content = HandStampFaceSets.Build(new HandStampContentInput
        {
            Face = face,
            Art = art,
            Line1 = l1,
            Glyphs1 = g1,
            Line2 = l2,
            Glyphs2 = g2,
            Negative = negative,
            Blank = spec.Face.Blank,
        }, token);
        diags.AddRange(content.Diagnostics);
        HandStampHandleConnection? handle = null;
        HandStampFlangeConnection? flange = null;
        HandStampThreadLayout? thread = null;
        var body = spec.Body;
        var threadSkip = false;
        if (body.HandleOn)
        {
            // The handle connection is recorded even when it sits outside or on the edge; when joined,
            // the flange checks below apply instead of the handle checks.
            var hp = new CookieCutterPoint(Finite(body.HandleX), Finite(body.HandleY));
            // The root disc and its overlap with the outer region give the total and inside areas,
            // from which the connection reports Off and Edge.
            var hCircle = HandStampLayers.Disc(hp, body.RootRadius);
            var handleArea = CookieCutterPlanar.Area(hCircle);
            var handleInside = CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(hCircle, outer.Region));
            handle = new HandStampHandleConnection(hp, body.RootRadius, body.GripRadius, body.HandleHeight,
                handleArea, handleInside);
            // Handle off and edge errors are reported only for an unjoined handle; when the handle
            // is joined, the flange disc is checked instead.
            if (!body.Joined)
            {
                if (handle.Off)
                {
                    diags.Add(new HandStampDiagnostic("handleOff", HandStampDiagnosticLevel.Error, hp)
                        { Field = "hl.x", Values = [body.RootRadius] });
                }
                else if (handle.Edge)
                {
                    diags.Add(new HandStampDiagnostic("handleEdge", HandStampDiagnosticLevel.Error, hp)
                        { Field = "hl.x", Values = [handle.OutPercent, handleInside, handleArea], Area = handleInside });
                }
            }
            if (body.Joined)
            {
                // The flange is centred on the same finite handle point but uses the flange
                // radius, so its inside and total areas are measured separately from the handle's.
                var fp = new CookieCutterPoint(Finite(body.HandleX), Finite(body.HandleY));
                var circle = HandStampLayers.Disc(fp, body.FlangeRadius);
                var total = CookieCutterPlanar.Area(circle);
                var inside = CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(circle, outer.Region));
                flange = new HandStampFlangeConnection(fp, body.FlangeRadius, total, inside);
                if (flange.Off)
                {
                    diags.Add(new HandStampDiagnostic("flangeOff", HandStampDiagnosticLevel.Error, fp)
                        { Field = "hl.x", Values = [body.FlangeRadius] });
                }
                else if (flange.Edge)
                {
                    diags.Add(new HandStampDiagnostic("flangeEdge", HandStampDiagnosticLevel.Error, fp)
                        { Field = "hl.x", Values = [flange.OutPercent, inside, total], Area = inside });
                }

                if (body.FlangeTooTall)
                {
                    diags.Add(new HandStampDiagnostic("flangeTall", HandStampDiagnosticLevel.Error)
                    {
                        Field = "hl.ft",
                        Values =
                        [
                            body.FlangeThickness, body.ConeHeight, body.FlangeStackHeight,
                            body.RootSectionHeight,
                        ],
                    });
                }

                // The layer stack is skipped (not truncated) when the flange is too tall, the hole too thin,
                // a bearing too narrow or the thread fit fails.
                threadSkip = body.FlangeTooTall;
                if (body.HoleTooThin)
                {
                    diags.Add(new HandStampDiagnostic("holeThin", HandStampDiagnosticLevel.Error)
                    {
                        Field = "k.t",
                        Values =
                        [
                            body.HoleCeiling, body.T, HandStampBodySpec.HoleDepth,
                            1.2, Core.Templates.HandStampTemplateDefinition.Thread.MinThickness,
                        ],
                    });
                    threadSkip = true;
                }

                if (body.BearingNarrow)
                {
                    diags.Add(new HandStampDiagnostic("bearingNarrow", HandStampDiagnosticLevel.Error)
                    {
                        Field = "hl.fd",
                        Values = [body.FlangeDiameter, body.ChamferRadius * 2, 1, body.BearingMinimum],
                    });
                    threadSkip = true;
                }

                // The thread layout is computed even when an earlier check already set threadSkip,
                // so the returned model still carries it.
                thread = HandStampThread.Of(body);
                if (!thread.Gap.Ok)
                {
                    diags.Add(new HandStampDiagnostic("threadFit", HandStampDiagnosticLevel.Error)
                    {
                        Field = "hl.cr",
                        Values = [thread.Gap.Minimum, thread.Gap.Sag, thread.Gap.Margin,
                            0.05, body.ThreadClearance],
                    });
                    threadSkip = true;
                }
            }
        }

        // Handle and flange off or edge errors do not stop the build; only pending text or
        // threadSkip return a model without layers or a top face.
        if (content.TextPending || threadSkip)
        {
            return new HandStampModel(key, outer, face, content, handle, emptyCut, null, diags.AsReadOnly(),
                baseThickness, negative, spec.Face.BorderOn, body: body, flange: flange, thread: thread);
        }

        token.ThrowIfCancellationRequested();
        var layerInput = new HandStampLayerInput(
            outer.Region,
            content.C,
            face.B,
            negative,
            body,
            raise);
        // Layers and members are both derived from the same layer input, so they describe the same
        // stack.
        var layers = HandStampLayers.Build(layerInput);
        var members = HandStampLayers.Members(layerInput);
        var top = TopFace(layers, content.C, face.B);
        if (top != null && !top.Matches)
        {
            // Detail "onlyB" marks a top region that lies entirely within the face border.
            diags.Add(new HandStampDiagnostic("contactMismatch", HandStampDiagnosticLevel.Error)
            {
                Values = [top.Z, top.Area, content.AreaC],
                Area = top.Area,
                Detail = top.OnlyBorder ? "onlyB" : null,
            });
        }

        return new HandStampModel(key, outer, face, content, handle, layers, top, diags.AsReadOnly(),
            baseThickness, negative, spec.Face.BorderOn, body: body, flange: flange, members: members,
            thread: thread);
    }

    /// <summary>
    /// Finds the raised material sitting exactly on max z and measures its set difference to the contact region.
    /// </summary>
    public static HandStampTopFace? TopFace(
        IReadOnlyList<HandStampLayer> layers,
        Paths64 contact,
        Paths64 border)
    {
        ArgumentNullException.ThrowIfNull(layers);
        ArgumentNullException.ThrowIfNull(contact);
        ArgumentNullException.ThrowIfNull(border);
        // Only WorkFace and FixtureRaise layers count as raised material.
        var raised = layers.Where(l => l.Kind is HandStampLayerKind.WorkFace or HandStampLayerKind.FixtureRaise).ToArray();
        if (raised.Length == 0)
        {
            // With no raised layers, the result has z 0, an empty region, zero areas and onlyB
            // false.
            return new HandStampTopFace(0, new Paths64(), 0, 0, false);
        }

        var z = raised.Max(l => l.Z1);
        // The 1e-7 tolerance keeps layers whose top is numerically equal to the maximum; for
        // example, Z1 values of 5.0 and 5.00000005 are both kept.
        var top = raised.Where(l => Math.Abs(l.Z1 - z) <= 1e-7).ToArray();
        // A single top layer's region is used directly without a union; the result is passed
        // through Mirror before being compared with the contact region.
        var region = HandStampLayers.Mirror(top.Length == 1
            ? top[0].Region
            : CookieCutterPlanar.Union(top.Select(l => l.Region)));
        var area = CookieCutterPlanar.Area(region);
        // The mismatch is the symmetric difference area. For example, with a contact region of 100
        // and a top region of 100 that overlap by 90, the mismatch is 10 + 10 = 20; it is 0 only
        // when the two coincide.
        var mismatch = CookieCutterPlanar.Area(CookieCutterPlanar.Difference(contact, region))
            + CookieCutterPlanar.Area(CookieCutterPlanar.Difference(region, contact));
        // onlyB needs a non-empty border and at most 1e-6 of top-region area lying outside that
        // border.
        var onlyB = border.Count > 0
            && CookieCutterPlanar.Area(CookieCutterPlanar.Difference(region, border)) <= 1e-6;
        return new HandStampTopFace(z, region, area, mismatch, onlyB);
    }

    /// <summary>
    /// NaN and infinite handle coordinates become 0, which places the disc at the origin instead of
    /// letting non-finite values reach the area calculations.
    /// </summary>
    private static double Finite(double v) => double.IsFinite(v) ? v : 0;
}
