/*
 * Builds a self-contained snapshot of a Cura machine profile and points its material definition at
 * a chosen quality definition. Compile checks the inputs and recursively copies the machine
 * directory's .json/.cfg/.ini files to output/<machine dir name>. It also copies the parent
 * directory's top-level definition files into the output root, so the copies keep their original
 * parent/child layout. It then rewrites the copied material's "inherits" to the quality name. Only
 * after this rewrite does it walk the inheritance chain inside the snapshot to find the extruder
 * train definitions, so the walk goes from material to quality and onward.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brinelor.Desktop.Slicing;

/// <summary>Audited Cura Profile compilation result.</summary>
/// <param name="ExtruderProfilePaths">Extruder position mapped to resolved Cura definition path.</param>
public sealed record CuraProfileCompilation(
    string ResolvedProfilePath,
    string SnapshotRoot,
    IReadOnlyList<string> SourceFiles,
    IReadOnlyDictionary<int, string> ExtruderProfilePaths);

/// <summary>
/// Copies a printer/material Profile closure,
/// then makes the material definition inherit the quality definition.
/// </summary>
public sealed class CuraProfileCompiler
{
    /// <summary>
    /// Indented output is used when the patched material definition is written back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public CuraProfileCompilation Compile(
        string printerProfileDirectory,
        string qualityProfile,
        string materialProfile,
        string outputDirectory)
    {
        var profileRoot = EnsureDirectory(printerProfileDirectory);
        var quality = ValidateProfileName(qualityProfile, nameof(qualityProfile));
        var material = ValidateProfileName(materialProfile, nameof(materialProfile));
        // Both names are single path segments, so each file must sit directly in the machine
        // directory and already exist.
        var qualityPath = EnsureChildFile(profileRoot, quality + ".def.json");
        var materialPath = EnsureChildFile(profileRoot, material + ".def.json");
        // A filesystem root has no parent, and there would then be no shared definitions to copy.
        var printersRoot = Directory.GetParent(profileRoot)?.FullName
                           ?? throw new InvalidOperationException("Cura machine Profile must have a parent directory.");

        var output = Path.GetFullPath(outputDirectory);
        // For example, a machine directory /defs/x40 and output /out give /out/x40.
        var prefix = Path.Combine(output, Path.GetFileName(profileRoot));
        Directory.CreateDirectory(prefix);
        var copied = new List<string>();
        foreach (var path in Directory.EnumerateFiles(profileRoot, "*", SearchOption.AllDirectories)
                                      .Where(IsProfileSourceFile))
        {
            // Keeping the relative path keeps any subdirectories under the machine directory in
            // the same layout inside the snapshot.
            var relative = Path.GetRelativePath(profileRoot, path);
            CopyFile(path, Path.Combine(prefix, relative));
            copied.Add(path);
        }

        // Copy the shared definitions from the parent directory into the output root.
        foreach (var path in Directory.EnumerateFiles(printersRoot, "*", SearchOption.TopDirectoryOnly)
                                      .Where(IsProfileSourceFile))
        {
            // Shared files land flat in the output root, one level above the copied machine
            // directory, as they sat in the source.
            CopyFile(path, Path.Combine(output, Path.GetFileName(path)));
            copied.Add(path);
        }

        // The material file has already been copied, because it ends in .json and lies under the
        // machine directory; only this copy is edited and the source stays unchanged.
        var materialCopy = Path.Combine(prefix, Path.GetFileName(materialPath));
        var node = JsonNode.Parse(File.ReadAllText(materialCopy))?.AsObject()
                   ?? throw new InvalidDataException("Cura material Profile is invalid: " + materialPath);
        // Stripping the extension twice turns "fine.def.json" into "fine", the bare form that
        // ResolveDefinitionReference later extends again.
        node["inherits"] = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(qualityPath));
        File.WriteAllText(materialCopy, node.ToJsonString(JsonOptions));

        var extruders = ResolveExtruderProfilePaths(materialCopy, output);
        // The list holds source paths, not the copies, and is sorted case-insensitively so it does
        // not depend on enumeration order.
        return new CuraProfileCompilation(materialCopy, output,
            copied.OrderBy(static path => path, StringComparer.OrdinalIgnoreCase).ToArray(),
            extruders);
    }

    /// <summary>
    /// Follows "inherits" links for at most 32 steps, and the visited set ends the loop when a path
    /// repeats. The first definition with a non-empty machine_extruder_trains object supplies the
    /// result; if the chain ends first, the map is empty.
    /// </summary>
    private static IReadOnlyDictionary<int, string> ResolveExtruderProfilePaths(
        string resolvedProfilePath, string snapshotRoot)
    {
        var currentPath = resolvedProfilePath;
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var depth = 0; depth < 32 && visited.Add(currentPath); depth++)
        {
            var node = JsonNode.Parse(File.ReadAllText(currentPath))?.AsObject()
                       ?? throw new InvalidDataException("Cura definition is invalid: " + currentPath);
            if (node["metadata"] is JsonObject metadata &&
                metadata["machine_extruder_trains"] is JsonObject trains)
            {
                var mapped = new SortedDictionary<int, string>();
                foreach (var (key, value) in trains)
                {
                    // NumberStyles.None rejects signs and whitespace, so "-1" or " 1" fail, and
                    // only positions 0–15 are accepted.
                    if (!int.TryParse(key, System.Globalization.NumberStyles.None,
                                      System.Globalization.CultureInfo.InvariantCulture, out var position) ||
                        position is < 0 or > 15 ||
                        value is null)
                    {
                        throw new InvalidDataException("Cura machine_extruder_trains 包含无效喷头索引。");
                    }

                    var reference = value.GetValue<string>();
                    // Each train reference resolves relative to the folder of the definition that
                    // declares it, not the folder of the material.
                    mapped[position] = ResolveDefinitionReference(Path.GetDirectoryName(currentPath)!, reference, snapshotRoot);
                }
                // An empty trains object does not end the search, which moves on to the parent
                // definition.
                if (mapped.Count > 0)
                {
                    return mapped;
                }
            }

            // A missing, non-string or blank "inherits" ends the chain.
            if (node["inherits"] is not JsonValue inheritsValue
                || !inheritsValue.TryGetValue<string>(out var inherits)
                || string.IsNullOrWhiteSpace(inherits))
            {
                break;
            }
            currentPath = ResolveDefinitionReference(Path.GetDirectoryName(currentPath)!, inherits, snapshotRoot);
        }
        return new Dictionary<int, string>();
    }

    private static string ResolveDefinitionReference(string currentDirectory, string reference, string snapshotRoot)
    {
        // A bare name gets the suffix, e.g. "x40_extruder_0" becomes "x40_extruder_0.def.json".
        var relative = reference.EndsWith(".def.json", StringComparison.OrdinalIgnoreCase)
            ? reference : reference + ".def.json";
        var candidate = Path.GetFullPath(Path.Combine(currentDirectory, relative));
        var separator = Path.DirectorySeparatorChar;
        var root = Path.GetFullPath(snapshotRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Appending the separator stops a sibling such as /out2 from matching the root /out; the
        // target must also exist.
        if (!candidate.StartsWith(root + separator, StringComparison.OrdinalIgnoreCase) || !File.Exists(candidate))
        {
            throw new InvalidDataException("Cura definition inheritance is missing or escapes snapshot: " + reference);
        }
        return candidate;
    }

    private static void CopyFile(string sourcePath, string destinationPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        // Overwriting lets a repeat compile into the same output directory replace the earlier
        // snapshot's files.
        File.Copy(sourcePath, destinationPath, overwrite: true);
    }

    private static bool IsProfileSourceFile(string path) =>
        path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".ini", StringComparison.OrdinalIgnoreCase);

    private static string EnsureDirectory(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        var full = Path.GetFullPath(directory);
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException(full);
        // Trimming trailing separators makes Path.GetFileName return the directory name rather
        // than an empty string, and lets GetParent return the real parent.
        return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private static string ValidateProfileName(string value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        // The suffix is optional, so "fine" and "fine.def.json" give the same name.
        var bare = value.EndsWith(".def.json", StringComparison.OrdinalIgnoreCase)
            ? value[..^".def.json".Length]
            : value;
        // The name must be exactly one segment, so values such as "a/b", "." and ".." are
        // rejected.
        if (bare is "." or ".." ||
            !string.Equals(Path.GetFileName(bare), bare, StringComparison.Ordinal) ||
            bare.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new ArgumentException("Profile name must be a single safe path segment.", parameterName);
        }
        return bare;
    }

    private static string EnsureChildFile(string directory, string fileName)
    {
        var candidate = Path.GetFullPath(Path.Combine(directory, fileName));
        // The resolved path must lie under the directory and the file must exist; otherwise
        // FileNotFoundException reports the resolved path.
        if (!candidate.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(candidate))
        {
            throw new FileNotFoundException("Cura Profile was not found.", candidate);
        }
        return candidate;
    }
}
