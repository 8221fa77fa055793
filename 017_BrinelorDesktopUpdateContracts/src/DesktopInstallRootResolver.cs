/*
 * Works out the install root directory in a fixed order. An explicit root argument wins.
 * Otherwise, if the base directory is named "r", its parent is used. If neither applies, a fixed
 * folder under local application data is used. Each path returned has been through
 * Path.GetFullPath.
 */
namespace Brinelor.Desktop.Update.Contracts;

public static class DesktopInstallRootResolver
{
    public static string Resolve(
        IEnumerable<string>? arguments,
        string? baseDirectory = null,
        string? localApplicationData = null)
    {
        // A null argument list becomes an empty array, so the scan below never needs a null check.
        var argumentsArray = arguments?.ToArray() ?? Array.Empty<string>();
        var explicitRoot = TryGetRootArgument(argumentsArray);
        if (!string.IsNullOrWhiteSpace(explicitRoot))
            return Path.GetFullPath(explicitRoot);

        // Trailing separators are trimmed so that the last path segment is read as the directory
        // name. For example, "C:\App\r\" becomes "C:\App\r", whose name is "r", and the method
        // returns "C:\App".
        var normalizedBase = Path.GetFullPath(string.IsNullOrWhiteSpace(baseDirectory)
            ? AppContext.BaseDirectory
            : baseDirectory).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
        var baseDirectoryInfo = new DirectoryInfo(normalizedBase);
        // A drive root named "r" has no parent, so it falls through to the application data
        // default.
        if (baseDirectoryInfo.Name.Equals("r", StringComparison.OrdinalIgnoreCase) &&
            baseDirectoryInfo.Parent is not null)
            return baseDirectoryInfo.Parent.FullName;

        var applicationData = string.IsNullOrWhiteSpace(localApplicationData)
            ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            : localApplicationData!;
        return Path.GetFullPath(Path.Combine(
            applicationData,
            "Brinelor Desktop Global"));
    }

    /// <summary>
    /// The first matching argument wins, whether it is "--root=value" or "--root value", and
    /// surrounding quotes are stripped. An empty or blank value such as "--root=" stops the scan,
    /// and Resolve then falls back to the later rules.
    /// </summary>
    private static string? TryGetRootArgument(IReadOnlyList<string> arguments)
    {
        for (var index = 0; index < arguments.Count; index++)
        {
            var argument = arguments[index];
            if (argument.StartsWith("--root=", StringComparison.OrdinalIgnoreCase))
                return argument[7..].Trim('"');

            if (argument.Equals("--root", StringComparison.OrdinalIgnoreCase) &&
                index + 1 < arguments.Count)
                return arguments[index + 1].Trim('"');
        }

        return null;
    }
}
