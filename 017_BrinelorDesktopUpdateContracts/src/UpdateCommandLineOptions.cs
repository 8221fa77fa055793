/*
 * Returns the value of a named option, given either as "name=value" or as "name value". The name
 * is matched case-insensitively.
 */
namespace Brinelor.Desktop.Update.Contracts;

public static class UpdateCommandLineOptions
{
    public static string? GetValue(
        IReadOnlyList<string> arguments,
        string name)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // The first match wins, and its value is returned untrimmed. For example, "--channel=beta"
        // gives "beta". A bare name at the end of the list has no value and is skipped, giving
        // null if nothing else matches.
        for (var index = 0; index < arguments.Count; index++)
        {
            var argument = arguments[index];
            if (argument.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                return argument[(name.Length + 1)..];

            if (string.Equals(argument, name, StringComparison.OrdinalIgnoreCase) &&
                index + 1 < arguments.Count)
                return arguments[index + 1];
        }

        return null;
    }
}
