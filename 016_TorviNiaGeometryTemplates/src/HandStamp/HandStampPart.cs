using System.Globalization;
using System.Linq;
using TorviNia.Core;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>
/// Stable vocabulary for stamp parts. A part is either a declared <see cref="HandStampLayer"/>
/// (keyed <c>work.pos</c>, <c>work.neg</c>, <c>base</c>, <c>root</c>, <c>flare.N</c>, <c>grip</c>,
/// <c>cone</c>, <c>flange</c>, <c>stud</c>, <c>hole</c>, <c>chamfer</c>, <c>raise</c>) or a joint
/// <c>joint:&lt;kinds&gt;</c> over the layer kinds that meet there. Each exposes a localised
/// <see cref="Name"/>/<see cref="ShortName"/> and a locale-independent <see cref="Key"/>.
/// </summary>
public sealed class HandStampPart : IEquatable<HandStampPart>
{
    private HandStampPart(
        HandStampLayerKind? layer,
        int step,
        bool negative,
        IReadOnlyList<HandStampLayerKind> joint,
        string key)
    {
        Layer = layer;
        Step = step;
        Negative = negative;
        JointKinds = joint;
        Key = key;
    }

    /// <summary>The declared layer kind; <see langword="null"/> for a joint.</summary>
    public HandStampLayerKind? Layer { get; }

    /// <summary>Sweep index for flare layers, -1 otherwise.</summary>
    public int Step { get; }

    /// <summary>Work face only: whether the part is the negative.</summary>
    public bool Negative { get; }

    /// <summary>A joint's layer kinds; empty for a declared layer.</summary>
    public IReadOnlyList<HandStampLayerKind> JointKinds { get; }

    /// <summary>Whether this is a joint part rather than a layer.</summary>
    public bool IsJoint => Layer == null;

    /// <summary>Locale-independent key; sort by it, never the localised name.</summary>
    public string Key { get; }

    /// <summary>Long localised name.</summary>
    public HandStampPhrase Name
    {
        get
        {
            switch (Layer)
            {
                case null:
                    // Joint parts have no short form of their own, so ShortName reuses this long
                    // name, built from the short names of the joint's kinds.
                    return HandStampPhrase.Of("rel.part.joint", HandStampPhrase.Join("rel.sep.joint", JointKinds.Select(k => (object)KindShort(k))));
                case HandStampLayerKind.WorkFace:
                    return HandStampPhrase.Of(Negative ? "rel.part.work.neg" : "rel.part.work.pos");
                case HandStampLayerKind.HandleTransition:
                    // Step is zero-based, so step 0 reads as flare 1 of 8.
                    return HandStampPhrase.Of("rel.part.flare", Step + 1, 8);
                default:
                    return HandStampPhrase.Of("rel.part." + KindKey(Layer.Value));
            }
        }
    }

    /// <summary>Short localised name for table columns.</summary>
    public HandStampPhrase ShortName => Layer is HandStampLayerKind kind ? KindShort(kind) : Name;

    /// <summary>The declared layer's part.</summary>
    public static HandStampPart Of(HandStampLayer layer, bool negative) =>
        Of((layer ?? throw new ArgumentNullException(nameof(layer))).Kind, layer.Step, negative);

    /// <summary>A declared-layer part by kind.</summary>
    public static HandStampPart Of(HandStampLayerKind kind, int step = -1, bool negative = false)
    {
        // Step is kept only for flare layers and Negative only for the work face, so Of(Base, 3,
        // true) yields the same Key "base" and compares equal to Of(Base).
        var liveStep = kind == HandStampLayerKind.HandleTransition ? step : -1;
        var liveNeg = kind == HandStampLayerKind.WorkFace && negative;
        var key = kind switch
        {
            HandStampLayerKind.WorkFace => liveNeg ? "work.neg" : "work.pos",
            HandStampLayerKind.HandleTransition => "flare." + liveStep.ToString(CultureInfo.InvariantCulture),
            _ => KindKey(kind),
        };
        return new HandStampPart(kind, liveStep, liveNeg, Array.Empty<HandStampLayerKind>(), key);
    }

    /// <summary>A joint over its kinds (de-duplicated in first-seen order).</summary>
    public static HandStampPart Joint(IEnumerable<HandStampLayerKind> layers)
    {
        // The null check comes first so the enumeration below never sees null.
        ArgumentNullException.ThrowIfNull(layers);
        var kinds = new List<HandStampLayerKind>();
        foreach (var kind in layers)
        {
            // A linear Contains is used for de-duplication; order matters for the key, so a set
            // cannot replace the list here.
            if (!kinds.Contains(kind))
            {
                kinds.Add(kind);
            }
        }
        // The key keeps first-seen order, so joints over the same kinds listed in a different
        // order get different keys and are not equal; an empty input yields the key "joint:".
        return new HandStampPart(null, -1, false, kinds.AsReadOnly(), "joint:" + string.Join("+", kinds.Select(KindKey)));
    }

    /// <inheritdoc />
    public bool Equals(HandStampPart? other) =>
        other != null && string.Equals(Key, other.Key, StringComparison.Ordinal);

    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as HandStampPart);

    /// <inheritdoc />
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Key);

    /// <inheritdoc />
    public override string ToString() => Key;

    private static HandStampPhrase KindShort(HandStampLayerKind k) =>
        HandStampPhrase.Of("rel.part.short." + KindKey(k));

    private static string KindKey(HandStampLayerKind k) => k switch
    {
        HandStampLayerKind.WorkFace => "work",
        HandStampLayerKind.Base => "base",
        HandStampLayerKind.HandleRoot => "root",
        HandStampLayerKind.HandleTransition => "flare",
        HandStampLayerKind.HandleGrip => "grip",
        HandStampLayerKind.HandleCone => "cone",
        HandStampLayerKind.HandleFlange => "flange",
        HandStampLayerKind.HandleStud => "stud",
        HandStampLayerKind.BaseHole => "hole",
        HandStampLayerKind.BaseHoleChamfer => "chamfer",
        _ => "raise",
    };
}
