using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorviNia.Core.Templates;

public static partial class PhotoPlaqueParameterResolver
{
    public static string? PresetOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        foreach (var id in PhotoPlaqueTemplateDefinition.PresetIds)
        {
            var (mode, mount) = PhotoPlaqueTemplateDefinition.PresetDimensions(id);
            if (Mode(values) == mode && Mount(values) == mount)
            {
                return id;
            }
        }

        return null;
    }

    private static string DimsLabel(IReadOnlyDictionary<string, TemplateParameterValue> v) =>
        Phrase("preset.dimsLabel", PhotoPlaqueTemplateDefinition.ModeName(Mode(v)), PhotoPlaqueTemplateDefinition.MountName(Mount(v)),
            string.Join("＋", PhotoPlaqueTemplateDefinition.MembersOf(Mount(v)).Select(PhotoPlaqueTemplateDefinition.RoleName)));

    public static string ImageLabel(IReadOnlyDictionary<string, TemplateParameterValue> v)
    {
        ArgumentNullException.ThrowIfNull(v);
        var r = ImageResource(v);
        if (r is null)
        {
            return Phrase(T(v, "im.res").Length == 0 ? "img.none" : "img.unknown");
        }

        if (r.Id == "img-c942a3872c95703e")
        {
            return Phrase("img.demo");
        }

        return r.Name.Length <= 0 ? r.Id : r.Name;
    }

    /// <summary>各句式模板键 → 中文 zh 原句。</summary>
    public static IReadOnlyDictionary<string, string> Phrases
    {
        get { return LazyPhrases.Value; }
    }

    private static Dictionary<string, string> BuildPhrases()
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in BasePhrases.Concat(IssuePhrases).Concat(RelationPhrases).Concat(StatusPhrases))
        {
            if (!dict.TryAdd(key, value))
            {
                throw new InvalidOperationException($"F28 句式键重复：{key}");
            }
        }

        foreach (var (key, value) in IssuePhrases.Concat(RelationPhrases.Where(p => IsIssueKey(p.Item1))))
        {
            var head = Head(value);
            if (head != value && head.Length > 0 && Regex.Replace(head, @"\{\d+\}", "").Trim().Length > 0)
            {
                dict["head." + key] = head;
            }
        }

        return dict;
    }

    private static bool IsIssueKey(string key)
    {
        var ns = key.Split('.')[0];
        return (ns.Length > 0 && char.IsLower(ns[0]) && ns.Any(char.IsUpper))
               || ns is "thin" or "range" or "island" or "internal" or "dormant";
    }

    public static string Head(string message)
    {
        ArgumentNullException.ThrowIfNull(message);
        var depth = 0;
        for (var i = 0; i < message.Length; i++)
        {
            var c = message[i];
            if (c is '(' or '“' or '「' or '（')
            {
                depth++;
            }
            else if (c is ')' or '”' or '」' or '）')
            {
                depth = Math.Max(0, depth - 1);
            }
            else if (depth == 0)
            {
                if (c == '：' || (c == '—' && i + 1 < message.Length && message[i + 1] == '—'))
                {
                    return message[..i];
                }
            }
        }

        return message;
    }

    /// <summary>按 key 代替句式模板；每次 InvariantCulture(ADR-0006 零 locale)。</summary>
    public static string Phrase(string key, params object[] args)
    {
        var format = Phrases[key];
        return args.Length == 0
            ? format
            : string.Format(CultureInfo.InvariantCulture, format, args.Select(static a => a is double d ? R(d, 4) : a).ToArray());
    }
}
