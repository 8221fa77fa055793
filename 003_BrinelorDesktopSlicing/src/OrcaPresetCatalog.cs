/*
 * Carries the inputs for importing a user profile, and signals through a dedicated exception that
 * a user profile with the given name already exists.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;

namespace Brinelor.Desktop.Slicing;

public sealed record OrcaUserProfileImportContext(
    OrcaSettingDomain Domain,
    string BaseProfile,
    string CompatiblePrinter,
    IReadOnlyList<EngineSettingDefinition> Definitions);

public sealed class OrcaUserProfileNameConflictException : InvalidOperationException
{
    public OrcaUserProfileNameConflictException(string name)
        : base($"已经存在名为“{name}”的用户配置。")
    {
        // Keeps the clashing name available to callers apart from the localized message text.
        ConflictingName = name;
    }

    public string ConflictingName { get; }
}
