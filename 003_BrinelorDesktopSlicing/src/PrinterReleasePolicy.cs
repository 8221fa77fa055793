/*
 * Decides which printer identities are offered for a release channel. The dev channel allows every
 * identity, while beta and stable hide identities that match a pattern read from an embedded JSON
 * resource. The current build's channel comes from assembly metadata; both it and the pattern load
 * once, when the type initializes, so a missing or malformed resource or attribute fails on first
 * use of the class.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Brinelor.Desktop.Slicing;

public static class PrinterReleasePolicy
{
    private static readonly Regex DevOnlyPrinter = LoadPattern();

    public static string BuildChannel { get; } = NormalizeChannel(
        typeof(PrinterReleasePolicy).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(attribute => attribute.Key == "Brinelor.ReleaseChannel")
            .Value!);

    public static bool IsAvailable(string identity, string channel)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identity);
        return NormalizeChannel(channel) == "dev" || !DevOnlyPrinter.IsMatch(identity);
    }

    public static bool IsAvailableInCurrentBuild(string identity)
    {
        return IsAvailable(identity, BuildChannel);
    }

    public static void EnsureAvailableInCurrentBuild(string identity)
    {
        if (!IsAvailableInCurrentBuild(identity))
        {
            throw new NotSupportedException(
                $"This printer is available only in the dev build: {identity}");
        }
    }

    private static string NormalizeChannel(string channel)
    {
        return channel.ToLowerInvariant() switch
        {
            "dev" => "dev",
            "beta" => "beta",
            "stable" => "stable",
            _ => throw new ArgumentException("Unknown release channel.", nameof(channel))
        };
    }

    private static Regex LoadPattern()
    {
        using var stream = typeof(PrinterReleasePolicy).Assembly.GetManifestResourceStream(
            "Brinelor.PrinterReleasePolicy.json")!;
        using var document = JsonDocument.Parse(stream);
        var pattern = document.RootElement.GetProperty("devOnlyPrinterPattern").GetString()!;
        return new Regex(
            pattern,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            TimeSpan.FromSeconds(1));
    }
}
