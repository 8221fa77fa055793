/*
 * Loads a small CSV of region targets, where each row pairs a surface parameter (u, v) in [0, 1]
 * with a point (x, y, z) within ±10,000. ReadAsync checks the path and file size, reads at most 64
 * Ki characters of strict UTF-8, and passes the text to Parse. Parse enforces the header, a count
 * of 1 to 64 rows, the field count, value ranges and unique (u, v) pairs. Every violation throws
 * InvalidDataException with the same message, so a caller cannot tell which rule failed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

internal static class BrepRegionTargetFile
{
    public static async Task<IReadOnlyList<DesktopCadBrepRegionTarget>> ReadAsync(
        string path, CancellationToken cancellationToken)
    {
        // Rejects relative paths, other extensions and files over 65,536 bytes before opening; the
        // length is checked again after reading.
        if (!Path.IsPathFullyQualified(path) || !string.Equals(Path.GetExtension(path), ".csv", StringComparison.OrdinalIgnoreCase) || new FileInfo(path).Length > 64L * 1024L) throw new InvalidDataException("LOCAL_REGION_TARGET_FILE");
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous);
        // The second UTF8Encoding argument makes invalid bytes throw instead of being replaced.
        using var reader = new StreamReader(stream, new UTF8Encoding(false, true), true);
        // The one extra slot exposes overlong text: a count of 65,537 means the limit was
        // exceeded.
        var buffer = new char[(64 * 1024) + 1];
        var count = await reader.ReadBlockAsync(buffer.AsMemory(), cancellationToken);
        if (count > 64 * 1024) throw new InvalidDataException("LOCAL_REGION_TARGET_FILE");
        return Parse(new string(buffer, 0, count));
    }

    public static IReadOnlyList<DesktopCadBrepRegionTarget> Parse(string text)
    {
        if (text.Length > 64L * 1024L || Encoding.UTF8.GetByteCount(text) > 64L * 1024L) throw new InvalidDataException("LOCAL_REGION_TARGET_FILE");
        // Trimming drops trailing blank lines, so 2 to 65 lines means a header plus 1 to 64 data
        // rows.
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Trim().Split('\n');
        if (lines.Length is < 2 or > 65 || lines[0].Trim() != "u,v,x,y,z") throw new InvalidDataException("LOCAL_REGION_TARGET_FILE");
        var targets = new List<DesktopCadBrepRegionTarget>();
        var identities = new HashSet<(double, double)>();
        foreach (var line in lines.Skip(1))
        {
            var fields = line.Split(',');
            if (fields.Length != 5) throw new InvalidDataException("LOCAL_REGION_TARGET_FILE");
            var values = new double[5];
            for (var i = 0; i < 5; i++)
            {
                var valid = double.TryParse(fields[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]) && double.IsFinite(values[i]);
                // Fields 0 and 1 (u, v) must lie in [0, 1]; fields 2 to 4 must lie in [-10,000,
                // 10,000]. For example, a u of 1.5 fails, while a z of -9999 passes.
                if (valid) valid = i < 2 ? values[i] is >= 0 and <= 1 : Math.Abs(values[i]) <= 10_000d;
                if (!valid) throw new InvalidDataException("LOCAL_REGION_TARGET_FILE");
            }
            // A repeated (u, v) pair is rejected even when its x, y, z differ.
            if (!identities.Add((values[0], values[1]))) throw new InvalidDataException("LOCAL_REGION_TARGET_FILE");
            targets.Add(new DesktopCadBrepRegionTarget(values[0], values[1], new CadVector3(values[2], values[3], values[4])));
        }
        return targets.AsReadOnly();
    }
}
