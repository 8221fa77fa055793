using System.IO;
using System.Text.Json;

namespace Brinelor.Desktop.AiCad;

public sealed partial class CadSessionGuard
{
    /// <summary>
    /// A marker left by an earlier run of this edition and build, younger than a day, whose exit is
    /// not confirmed benign. Oversized or unreadable markers count as not current.
    /// </summary>
    private bool IsCurrentUncleanMarker(string path)
    {
        CadSessionMarker? marker;
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists || file.Length > MaximumMarkerBytes)
                return false;
            marker = JsonSerializer.Deserialize<CadSessionMarker>(File.ReadAllBytes(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
        if (marker is null || marker.Edition != CurrentEdition() ||
            marker.AppVersion != host.Options.AppVersion || marker.BuildNumber != host.Options.BuildNumber)
            return false;
        var age = DateTimeOffset.UtcNow - marker.StartedUtc;
        if (age < TimeSpan.Zero || age > MaximumMarkerAge)
            return false;
        return previousExitClassifier.Classify(marker.StartedUtc).Disposition != CadPreviousExitDisposition.Benign;
    }
}
