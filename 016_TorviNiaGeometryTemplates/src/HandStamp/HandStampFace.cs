using Clipper2Lib;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>Parámetros geométricos de la cara.</summary>
public readonly record struct HandStampFaceInput(
    double Margin, bool BorderOn, double BorderWidth, double BorderClearance)
{
    /// <summary>Clave de memo: solo los campos que afectan a la geometría.</summary>
    public string Key => HandStampGeometryCache.Num(Margin) + "|"
        + (BorderOn
            ? "b|" + HandStampGeometryCache.Num(BorderWidth) + ","
                   + HandStampGeometryCache.Num(BorderClearance)
            : "nb");
}

/// <summary>Resultado de construir la cara: define <c>ART</c> para el diseño.</summary>
public sealed record HandStampFaceResult
{
    /// <summary>Silueta que el usuario ve encima (<c>Q</c>).</summary>
    public required Paths64 Q { get; init; }

    /// <summary>Silueta reducida por el margen (<c>I</c>), tanto con el borde encendido como
    /// apagado.</summary>
    public Paths64 I { get; init; } = new();

    /// <summary>Interior de <c>I</c> tras descontar el ancho del borde; solo con el borde
    /// encendido.</summary>
    public Paths64? Inner { get; init; }

    /// <summary>Banda del borde (<c>I</c> menos <c>Inner</c>); decorativa y opcional.</summary>
    public Paths64 B { get; init; } = new();

    /// <summary>Área de diseño <c>A</c>: <c>I</c> reducida por el ancho y la holgura del borde, o
    /// <c>I</c> sin borde.</summary>
    public Paths64 A { get; init; } = new();

    /// <summary>
    /// Each area is recomputed on every access, not stored.
    /// </summary>
    public double AreaQ => CookieCutterPlanar.Area(Q);
    public double AreaI => CookieCutterPlanar.Area(I);
    public double AreaB => CookieCutterPlanar.Area(B);
    public double AreaA => CookieCutterPlanar.Area(A);

    /// <summary><c>B</c> aplicado (cara fiel a "Borde").</summary>
    public bool BorderOn { get; init; }

    /// <summary>Diagnóstico de la construcción, en orden estable: <c>faceNone</c>,
    /// <c>faceSplit</c>, <c>borderCollapse</c> y <c>areaNone</c>.</summary>
    public IReadOnlyList<HandStampDiagnostic> Diagnostics { get; init; } =
        Array.Empty<HandStampDiagnostic>();

    /// <summary>Válido cuando no hay diagnóstico de error (una advertencia no lo invalida).</summary>
    public bool IsValid => !Diagnostics.Any(d => d.IsError);
}

/// <summary>Construcción de <c>Q</c>, <c>I</c>, <c>Inner</c>, <c>B</c> y <c>A</c> a partir de la
/// silueta local.</summary>
public static class HandStampFace
{
    public static HandStampFaceResult Build(Paths64 q, HandStampFaceInput input)
    {
        ArgumentNullException.ThrowIfNull(q);
        // The cache key is the geometry plus input.Key. With the border off, input.Key leaves out
        // width and clearance, so changing them reuses the same result.
        return HandStampGeometryCache.Result(
            "face|" + HandStampGeometryCache.GeoKey(q) + "|" + input.Key,
            () => BuildCore(q, input));
    }

    private static HandStampFaceResult BuildCore(Paths64 source, HandStampFaceInput input)
    {
        // Copy each path so the cached result never shares lists with the caller's outline, which
        // the caller may still change.
        var q = new Paths64(source.Select(p => new Path64(p)));
        var diag = new List<HandStampDiagnostic>();

        double margin = double.IsFinite(input.Margin) ? input.Margin : 0d;
        var marginRegion = margin > 1e-12
            ? HandStampGeometryCache.Offset(q, -margin)
            : q;

        // The margin swallowed the whole outline. This is an error, and I, B and A stay empty.
        if (marginRegion.Count == 0)
        {
            diag.Add(new HandStampDiagnostic("faceNone", HandStampDiagnosticLevel.Error)
            {
                Field = "k.m", Values = [margin]
            });
            return new HandStampFaceResult
            {
                Q = q,
                BorderOn = input.BorderOn,
                Diagnostics = diag.AsReadOnly()
            };
        }

        // Islands are only a warning, so building continues. The marker sits on the centroid of
        // the last piece.
        var pieces = HandStampRegions.Pieces(marginRegion);
        if (pieces.Count > 1)
        {
            diag.Add(new HandStampDiagnostic("faceSplit", HandStampDiagnosticLevel.Warning,
                CookieCutterPlanar.Centroid(pieces[^1].Outer))
            {
                Field = "k.m",
                Count = pieces.Count
            });
        }

        // Without a border there is no clearance either, so the design area is all of I.
        if (!input.BorderOn)
        {
            return new HandStampFaceResult
            {
                Q = q,
                I = marginRegion,
                A = marginRegion,
                BorderOn = false,
                Diagnostics = diag.AsReadOnly()
            };
        }

        double width = input.BorderWidth;
        double clear = input.BorderClearance;

        // The border width eats all of I. A is left empty, and B is not built.
        var inner = HandStampGeometryCache.Offset(marginRegion, -width);
        if (inner.Count == 0)
        {
            diag.Add(new HandStampDiagnostic("borderCollapse", HandStampDiagnosticLevel.Error)
            {
                Field = "b.w", Values = [width]
            });
            return new HandStampFaceResult
            {
                Q = q,
                I = marginRegion,
                Inner = inner,
                BorderOn = true,
                Diagnostics = diag.AsReadOnly()
            };
        }

        var b = HandStampGeometryCache.Region(
            "B|" + HandStampGeometryCache.GeoKey(marginRegion) + "|" + HandStampGeometryCache.Num(width),
            () => CookieCutterPlanar.Difference(marginRegion, inner));

        var a = HandStampGeometryCache.Offset(marginRegion, -(width + clear));
        // The border exists, but the clearance leaves no room for the design. B is still returned
        // so it can be shown.
        if (a.Count == 0)
        {
            diag.Add(new HandStampDiagnostic("areaNone", HandStampDiagnosticLevel.Error)
            {
                Field = "b.c", Values = [width + clear]
            });
            return new HandStampFaceResult
            {
                Q = q,
                I = marginRegion,
                Inner = inner,
                B = b,
                BorderOn = true,
                Diagnostics = diag.AsReadOnly()
            };
        }

        return new HandStampFaceResult
        {
            Q = q,
            I = marginRegion,
            Inner = inner,
            B = b,
            A = a,
            BorderOn = true,
            Diagnostics = diag.AsReadOnly()
        };
    }
}
