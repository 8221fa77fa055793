/*
 * Checks a runtime manifest against fixed ocp, python and abi combinations, and a response's
 * kernel string against one constant, throwing NotSupportedException codes on mismatch.
 */
using System.Text.Json;

namespace Brinelor.Desktop.Cad;

internal static class DesktopCadBrepRuntimeContract
{
    private const string Kernel = "7.9.3.1";
    public static void ValidateManifest(JsonElement manifest)
    {
        // Python and abi must match together as one of the three listed pairs, in addition to the
        // ocp value.
        var compatible = String(manifest, "ocp") == "7.9.3.1.1" && (
            (String(manifest, "python"), String(manifest, "abi")) is ("3.13.17", "cp313-win_amd64") or
            ("3.11.9", "cp311-win_amd64") or
            ("3.13.18", "cp313-macosx_11_0_arm64"));
        if (!compatible) throw new NotSupportedException("BREP_RUNTIME_INCOMPATIBLE");
    }
    public static void ValidateResponse(JsonElement response)
    {
        if (String(response, "kernel") != Kernel) throw new NotSupportedException("BREP_KERNEL_INCOMPATIBLE");
    }
    /// <summary>
    /// A missing or non-string property yields null, which fails every comparison above.
    /// </summary>
    private static string? String(JsonElement value, string property) => value.TryGetProperty(property, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() : null;
}
