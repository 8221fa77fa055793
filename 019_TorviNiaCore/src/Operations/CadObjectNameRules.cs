/*
 * Rejects blank names and names over 200 characters, counting surrounding whitespace, then returns
 * the name trimmed.
 */
using System.IO;

namespace TorviNia.Core.Operations;

/// <summary>Validates and normalizes user-provided CAD object/group names.</summary>
public static class CadObjectNameRules
{
    public static string Normalize(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidDataException("名称不能为空");
        if (name.Length > 200)
            throw new InvalidDataException($"名称不能超过 {200} 个字符");
        return name.Trim();
    }
}
