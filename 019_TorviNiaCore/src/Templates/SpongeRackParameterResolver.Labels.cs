using System.Globalization;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class SpongeRackParameterResolver
{
    // ---- Labels ----

    /// <summary>Label text for a key; unknown keys pass through.</summary>
    public static string Fragment(string key) => Fragments.TryGetValue(key, out var text) ? text : key;

    /// <summary>Pattern-bearing fragment text formatted with the invariant culture.</summary>
    public static string Phrase(string key, params object[] args) =>
        string.Format(CultureInfo.InvariantCulture, Phrases[key], args);

    /// <summary>Matches a name against the fragment texts, exactly or through a numeric {0} slot,
    /// and returns the fragment key with the slot number (0 for an exact match).</summary>
    public static (string Kind, int Index)? PartFragment(string name)
    {
        foreach (var (kind, pattern) in Fragments)
        {
            // Only the first {0} in a pattern is treated as a numeric slot; patterns without one
            // must match exactly.
            var slot = pattern.IndexOf("{0}", StringComparison.Ordinal);
            if (slot < 0)
            {
                if (name == pattern) return (kind, 0);
                continue;
            }
            var prefix = pattern[..slot];
            var suffix = pattern[(slot + 3)..];
            // The name must be longer than prefix plus suffix, so the slot holds at least one
            // character.
            if (name.Length > prefix.Length + suffix.Length
                && name.StartsWith(prefix, StringComparison.Ordinal)
                && name.EndsWith(suffix, StringComparison.Ordinal)
                && int.TryParse(name[prefix.Length..^suffix.Length], NumberStyles.None, CultureInfo.InvariantCulture, out var index))
            {
                return (kind, index);
            }
        }
        // Returns null when no fragment matches; with overlapping patterns the first match in
        // dictionary order wins.
        return null;
    }

    /// <summary>Step label for the animated path.</summary>
    public static string PathLabel(SpongeRackModel model, double progress)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Steps beyond 1 all share the final label.
        return model.PathPose(progress).Step switch
        {
            0 => model.Path.Entry > 0 ? Phrase("path.step0", R(model.Path.Entry, 2)) : Phrase("path.step0.2"),
            1 => Phrase("path.step1", R(model.Path.Rise, 1), R(5, 2)),
            _ => Phrase("path.step2"),
        };
    }

    /// <summary>Step label for the animated hang.</summary>
    public static string HangLabel(SpongeRackModel model, double progress)
    {
        ArgumentNullException.ThrowIfNull(model);
        return model.HangPose(progress).Step switch
        {
            0 => Phrase("hang.step0", R((model.Hang ?? new SpongeRackHangPlan(20, -20)).Lift, 1)),
            1 => Phrase("hang.step1"),
            _ => Phrase("hang.step2"),
        };
    }

    /// <summary>
    /// Screw labels depend only on progress, not on a model.
    /// </summary>
    public static string ScrewLabel(double progress) => SpongeRackModel.ScrewPose(progress).Step switch
    {
        0 => Phrase("screw.step0"),
        1 => Phrase("screw.step1"),
        _ => Phrase("screw.step2"),
    };
}
