/*
 * Checks whether a model, and the size a legacy preflight step would compute for it, fit a
 * printer's build volume, optionally after laying several copies out on the bed. Evaluate
 * validates every input, derives a minimum size from the raw and final dimensions, and scales the
 * raw dimensions by the matrix's M11 entry to get the preflight size. It then arranges copies of
 * both sizes into rows, tests the final size first and the preflight size second, and reports both
 * arranged sizes either way. PredictLegacyPreflightSize repeats the preflight scaling for a
 * minimum size the caller supplies. All members are static and share no state.
 */
using System.Numerics;

namespace PriraFen.Core.Printing.Estimation;

public static class AigcLegacyServerCompatibilityPolicy
{
    /// <summary>
    /// Makes the minimum size 99% of the smaller of the two largest axes; for example, a raw
    /// maximum of 100 and a final maximum of 50 give 50 × 0.99 = 49.5.
    /// </summary>
    private const float NoOpSafetyFactor = 0.99f;
    /// <summary>
    /// Gap in millimeters left between neighbouring copies, both along a row and between rows.
    /// </summary>
    private const float DuplicateSpacingMillimeters = 6f;

    /// <summary>
    /// Only the first three entries of each list count. Invalid or null lists throw from
    /// ValidateDimensions, so callers must validate first or catch.
    /// </summary>
    public static float CalculateNoOpMinSize(
        IReadOnlyList<float> rawDimensions,
        IReadOnlyList<float> finalDimensions)
    {
        ValidateDimensions(rawDimensions, nameof(rawDimensions));
        ValidateDimensions(finalDimensions, nameof(finalDimensions));

        float rawMaximum = rawDimensions.Take(3).Max();
        float finalMaximum = finalDimensions.Take(3).Max();
        float result = MathF.Min(rawMaximum, finalMaximum) * NoOpSafetyFactor;
        if (!float.IsFinite(result) || result <= 0f)
        {
            throw new ArgumentOutOfRangeException(
                nameof(finalDimensions),
                "无法生成有效的 AIGC MinSize 兼容值。");
        }

        return result;
    }

    public static AigcPrintCompatibilityResult Evaluate(
        IReadOnlyList<float> rawDimensions,
        IReadOnlyList<float> finalDimensions,
        Matrix4x4 finalMatrix,
        IReadOnlyList<float> printVolume,
        string shapeType,
        int slicer,
        string adhesionType,
        int duplicate)
    {
        // ArgumentNullException derives from ArgumentException, so null lists and bad values alike
        // turn into an InvalidInput result instead of an exception.
        try
        {
            ValidateDimensions(rawDimensions, nameof(rawDimensions));
            ValidateDimensions(finalDimensions, nameof(finalDimensions));
            ValidateDimensions(printVolume, nameof(printVolume));
            ValidateMatrix(finalMatrix);
        }
        catch (ArgumentException)
        {
            return InvalidResult();
        }

        float minSize = CalculateNoOpMinSize(rawDimensions, finalDimensions);
        // Only M11 is read as the uniform scale, and a zero entry means 1. A negative M11 carries
        // through and gives negative preflight sizes.
        float minSizeFactor = finalMatrix.M11 == 0f ? 1f : finalMatrix.M11;
        float rawMaximum = rawDimensions.Take(3).Max();
        if (rawMaximum < minSize)
        {
            minSizeFactor *= minSize / rawMaximum;
        }

        // The final size uses the first three final dimensions as they are, with no scaling.
        var finalSize = new Vector3(
            finalDimensions[0],
            finalDimensions[1],
            finalDimensions[2]);
        var preflightSize = new Vector3(
            rawDimensions[0] * minSizeFactor,
            rawDimensions[1] * minSizeFactor,
            rawDimensions[2] * minSizeFactor);
        var volume = new Vector3(printVolume[0], printVolume[1], printVolume[2]);
        // Adhesion reserves apply only to the exact, case-sensitive strings "raft" and "brim".
        bool hasAdhesion =
            string.Equals(adhesionType, "raft", StringComparison.Ordinal) ||
            string.Equals(adhesionType, "brim", StringComparison.Ordinal);

        // Both sizes use the same layout and copy count, so the preflight result can be compared
        // with the final one.
        Vector3 arrangedFinal = ArrangeDuplicates(finalSize, volume, duplicate);
        Vector3 arrangedPreflight = ArrangeDuplicates(preflightSize, volume, duplicate);
        // A final-bounds failure returns at once, without running the preflight check, but still
        // reports both arranged sizes.
        if (!FitsPrintVolume(arrangedFinal, volume, shapeType, slicer, hasAdhesion, false))
        {
            return new AigcPrintCompatibilityResult(
                false,
                AigcPrintCompatibilityFailure.FinalBoundsOutOfRange,
                minSize,
                minSizeFactor,
                arrangedFinal,
                arrangedPreflight);
        }

        // The preflight check passes true, so it compares signed sizes and, for circular beds,
        // skips the height test.
        bool preflightPasses = FitsPrintVolume(
            arrangedPreflight,
            volume,
            shapeType,
            slicer,
            hasAdhesion,
            true);

        return new AigcPrintCompatibilityResult(
            preflightPasses,
            preflightPasses
                ? AigcPrintCompatibilityFailure.None
                : AigcPrintCompatibilityFailure.LegacyPreflightOutOfRange,
            minSize,
            minSizeFactor,
            arrangedFinal,
            arrangedPreflight);
    }

    /// <summary>
    /// Uses the same factor rule as Evaluate but throws on bad input. For example, raw (2, 3, 4),
    /// M11 = 0 and minSize 8 give factor 1 × 8 / 4 = 2, so the result is (4, 6, 8).
    /// </summary>
    public static Vector3 PredictLegacyPreflightSize(
        IReadOnlyList<float> rawDimensions,
        Matrix4x4 matrix,
        float minSize)
    {
        ValidateDimensions(rawDimensions, nameof(rawDimensions));
        ValidateMatrix(matrix);
        if (!float.IsFinite(minSize) || minSize <= 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(minSize));
        }

        float factor = matrix.M11 == 0f ? 1f : matrix.M11;
        float rawMaximum = rawDimensions.Take(3).Max();
        if (rawMaximum < minSize)
        {
            factor *= minSize / rawMaximum;
        }

        return new Vector3(
            rawDimensions[0] * factor,
            rawDimensions[1] * factor,
            rawDimensions[2] * factor);
    }

    /// <summary>
    /// Places copies left to right along the volume's X, starting a new row when the next copy
    /// would pass X. It returns the width and depth of the whole layout and the model's Z. A
    /// duplicate of 1 or less returns the model size unchanged.
    /// </summary>
    private static Vector3 ArrangeDuplicates(
        Vector3 modelSize,
        Vector3 printVolume,
        int duplicate)
    {
        int quantity = Math.Max(1, duplicate);
        if (quantity == 1)
        {
            return modelSize;
        }

        bool portraitVolume = printVolume.X >= printVolume.Y;
        bool portraitModel = modelSize.X >= modelSize.Y;
        // Turns the model so that its longer side lies along the volume's longer side before
        // laying it out.
        float columnSize = portraitVolume == portraitModel ? modelSize.X : modelSize.Y;
        float rowSize = portraitVolume == portraitModel ? modelSize.Y : modelSize.X;
        float row = 0f;
        float rowBase = 0f;
        float rowHeight = 0f;
        float usedWidth = 0f;

        for (int index = 0; index < quantity; index++)
        {
            // The row > 0 test places the first copy of each row even when it is wider than the
            // volume, so such a layout still ends and just reports an oversized width.
            if (row > 0f && row + columnSize > printVolume.X)
            {
                rowBase += rowHeight + DuplicateSpacingMillimeters;
                row = 0f;
                rowHeight = 0f;
            }

            row += columnSize + DuplicateSpacingMillimeters;
            rowHeight = MathF.Max(rowHeight, rowSize);
            // The spacing added after the last copy in a row is taken off again. Worked case:
            // volume 200×200, model 60×40, 4 copies gives rows of 192 and 60 wide, a height of 46
            // + 40 = 86, and a result of (192, 86).
            usedWidth = MathF.Max(usedWidth, row - DuplicateSpacingMillimeters);
        }

        float usedHeight = rowBase + rowHeight;
        bool arrangementPortrait = usedWidth >= usedHeight;
        // Turns the whole layout so that its longer side matches the volume's longer side.
        if (portraitVolume != arrangementPortrait)
        {
            (usedWidth, usedHeight) = (usedHeight, usedWidth);
        }

        return new Vector3(usedWidth, usedHeight, modelSize.Z);
    }

    private static bool FitsPrintVolume(
        Vector3 size,
        Vector3 volume,
        string shapeType,
        int slicer,
        bool hasAdhesion,
        bool preserveLegacySignedComparison)
    {
        // The 2 mm edge reserve applies only with adhesion and only when slicer is not 1. The 1.36
        // mm height reserve applies whenever there is adhesion.
        float edgeReserve = slicer == 1 ? 0f : hasAdhesion ? 2f : 0f;
        float topReserve = hasAdhesion ? 1.36f : 0f;
        if (string.Equals(shapeType, "circular", StringComparison.Ordinal))
        {
            const float QTouchOffsetRadians = 0.098174770424681f;
            // The usable radius is half the reserved X width, shrunk by the cosine of the offset
            // angle. The footprint fits when half its diagonal is within that radius.
            float radius = (volume.X - edgeReserve) / 2f * MathF.Cos(QTouchOffsetRadians);
            float horizontalRadius = MathF.Abs(size.X) / 2f;
            float verticalRadius = MathF.Abs(size.Y) / 2f;
            bool insideCircle = horizontalRadius * horizontalRadius + verticalRadius * verticalRadius <= radius * radius;
            return preserveLegacySignedComparison
                ? insideCircle
                : insideCircle && MathF.Abs(size.Z) <= volume.Z - topReserve;
        }

        // The final check compares absolute values. The preflight check keeps signs, so a negative
        // component passes its axis.
        if (!preserveLegacySignedComparison)
        {
            size = Vector3.Abs(size);
        }

        return size.X <= volume.X - edgeReserve &&
               size.Y <= volume.Y - edgeReserve &&
               size.Z <= volume.Z - topReserve;
    }

    /// <summary>
    /// Returns zero sizes and a factor of 1 when the input cannot be evaluated.
    /// </summary>
    private static AigcPrintCompatibilityResult InvalidResult() => new(
        false,
        AigcPrintCompatibilityFailure.InvalidInput,
        0f,
        1f,
        Vector3.Zero,
        Vector3.Zero);

    /// <summary>
    /// Entries after the third are ignored. A null list throws ArgumentNullException, and a short
    /// list, NaN, infinity or a value at or below zero throws ArgumentException.
    /// </summary>
    private static void ValidateDimensions(IReadOnlyList<float> dimensions, string parameterName)
    {
        ArgumentNullException.ThrowIfNull(dimensions);
        if (dimensions.Count < 3 ||
            dimensions.Take(3).Any(value => !float.IsFinite(value) || value <= 0f))
        {
            throw new ArgumentException("尺寸必须包含三个有限正数。", parameterName);
        }
    }

    /// <summary>
    /// Checks all sixteen entries, even though the scaling reads only M11.
    /// </summary>
    private static void ValidateMatrix(Matrix4x4 matrix)
    {
        if (new[] {
            matrix.M11, matrix.M12, matrix.M13, matrix.M14,
            matrix.M21, matrix.M22, matrix.M23, matrix.M24,
            matrix.M31, matrix.M32, matrix.M33, matrix.M34,
            matrix.M41, matrix.M42, matrix.M43, matrix.M44
        }.Any(value => !float.IsFinite(value)))
        {
            throw new ArgumentException("矩阵必须只包含有限数字。");
        }
    }
}
