using System.Globalization;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class SpongeRackParameterResolver
{
    // ---- Explicit style switching ----

    private static string StyleGroup(string style) => style switch { "S02" => "hang", "S03" => "holes", _ => "desk" };

    /// <summary>Switches the style, keeps the other values and re-derives the derived cluster;
    /// reports the style groups left and entered and the envelope before and after.</summary>
    public static SpongeRackStyleChange StyleSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        var from = E(values, "style");
        // The new style is applied first and the derived cluster re-synced, so the returned values
        // are consistent with the target style.
        var next = SyncDerived(Apply(values, new Dictionary<string, TemplateParameterValue> { ["style"] = new TemplateEnumValue(to) }));
        var before = EvaluateCached(values, default);
        var after = EvaluateCached(next, default);
        return new SpongeRackStyleChange(
            next,
            from,
            to,
            from == to ? Array.Empty<string>() : new[] { StyleGroup(from) },
            from == to ? Array.Empty<string>() : new[] { StyleGroup(to) },
            after.IsValid,
            before.EnvelopeSize.Length == 3 ? before.EnvelopeSize : null,
            after.EnvelopeSize.Length == 3 ? after.EnvelopeSize : null,
            [.. after.Issues.Take(2)]);
    }

    // ---- Reverse basis switching ----

    private static double Q10(double v) => double.Parse(v.ToString("F10", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    private static SpongeRackBasisChange Reject(string code, params string[] args) => new(false, new Dictionary<string, TemplateParameterValue>(), code, args);
    private static SpongeRackBasisChange Same() => new(true, new Dictionary<string, TemplateParameterValue>(), string.Empty, []);

    /// <summary>Switches the dimension-reference frame while keeping the physical design fixed.
    /// Net reference requires W/D >= polygon span + WTH*2 (dL/dT >= 0) within the allowed maximum
    /// and fails otherwise with the current values and that maximum.</summary>
    public static SpongeRackBasisChange DimensionBasisSwitch(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Switching to the current basis succeeds with no changes and no message code.
        if (E(values, "dimBy") == to) return Same();
        // Net reference is defined relative to the sponge, so it requires cushion use to be on.
        if (to == "net" && !B(values, "s.use")) return Reject("S-SPR-DIM-REJECT.2");
        var (spanX, spanY, spanZ) = SpongePose(values);
        var thickness = N(values, "tw");
        if (to == "net")
        {
            var w = N(values, "W"); var d = N(values, "D");
            // Net margin per axis is outer size minus both walls minus sponge span. Example: W
            // 120, tw 3, span 100 gives dL 14.
            var dl = w - 2 * thickness - spanX;
            var dt = d - 2 * thickness - spanY;
            // Negated comparisons also reject NaN margins, since NaN >= 0 is false.
            if (!(dl >= 0) || !(dt >= 0) || dl > Max("dL") || dt > Max("dT"))
                return Reject("S-SPR-DIM-REJECT", R(w, 2), R(d, 2), R(dl, 2), R(dt, 2), R(Max("dL"), 2));
            return new SpongeRackBasisChange(true, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
            {
                ["dimBy"] = new TemplateEnumValue("net"),
                ["dL"] = new TemplateNumberValue(Q10(dl)),
                ["dT"] = new TemplateNumberValue(Q10(dt)),
            }, "S-SPR-DIM-NET", [R(dl, 3), R(dt, 3)]);
        }
        // Switching back to outer writes the currently resolved outer size so the physical design
        // stays the same.
        var (width, depth) = ResolveDims(values);
        return new SpongeRackBasisChange(true, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["dimBy"] = new TemplateEnumValue("outer"),
            ["W"] = new TemplateNumberValue(Q10(width)),
            ["D"] = new TemplateNumberValue(Q10(depth)),
        }, "S-SPR-DIM-OUTER", [R(width, 3), R(depth, 3)]);
    }

    /// <summary>Toggles cushion use. Turning cushion use off while net reference is
    /// active is rejected.</summary>
    public static SpongeRackBasisChange SpongeUseSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, bool on)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (B(values, "s.use") == on) return Same();
        // Turning cushion use off under net reference is refused, since net dimensions would lose
        // their basis.
        if (!on && E(values, "dimBy") == "net") return Reject("S-SPR-DIM-REJECT.3");
        return new SpongeRackBasisChange(true, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["s.use"] = new TemplateBooleanValue(on),
        }, string.Empty, []);
    }

    /// <summary>Switches the slope input basis while preserving the run LEN and the physical
    /// slope. Rejects when the current slope does not resolve to a finite positive run and
    /// a finite rise and angle.</summary>
    public static SpongeRackBasisChange SlopeBasisSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (E(values, "dr.by") == to) return Same();
        var s = SlopeOf(values);
        // The run, rise and angle must all be usable before either basis value is written.
        if (!double.IsFinite(s.Length) || s.Length <= 0 || !double.IsFinite(s.Rise) || !double.IsFinite(s.Angle))
            return Reject("S-SPR-SLOPE-REJECT");
        // Only the target basis's own input is written; the run LEN stays as it is.
        if (to == "rise")
        {
            return new SpongeRackBasisChange(true, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
            {
                ["dr.by"] = new TemplateEnumValue("rise"),
                ["dr.dh"] = new TemplateNumberValue(Q10(s.Rise)),
            }, "S-SPR-SLOPE-RISE", [R(s.Rise, 3), R(s.Length, 2)]);
        }
        return new SpongeRackBasisChange(true, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["dr.by"] = new TemplateEnumValue("angle"),
            ["dr.a"] = new TemplateNumberValue(Q10(s.Angle)),
        }, "S-SPR-SLOPE-ANGLE", [R(s.Angle, 3)]);
    }

    /// <summary>Switches the hook-top basis between a fixed gap G and a gap derived as
    /// G = T + dh, keeping the current gap.</summary>
    public static SpongeRackBasisChange HookModeSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (E(values, "k.gm") == to) return Same();
        var gap = HookGap(values);
        if (to == "fixed")
        {
            // Fixed mode freezes the current gap, which must be finite.
            if (!double.IsFinite(gap)) return Reject("S-SPR-HOOK-REJECT.3");
            return new SpongeRackBasisChange(true, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
            {
                ["k.gm"] = new TemplateEnumValue("fixed"),
                ["k.G"] = new TemplateNumberValue(Q10(gap)),
            }, "S-SPR-HOOK-FIXED", [R(gap, 3)]);
        }
        // Derive mode needs T, since dh is computed from it.
        if (!Known(values, "k.T")) return Reject("S-SPR-HOOK-REJECT", R(gap, 2));
        var retained = N(values, "k.T");
        // dh is the part of the current gap above T. Example: gap 15, T 12 gives dh 3; a gap below
        // T is rejected.
        var dh = gap - retained;
        if (dh < 0 || dh > Max("k.dh"))
            return Reject("S-SPR-HOOK-REJECT.2", R(gap, 2), R(retained, 2), R(dh, 2), R(Max("k.dh"), 2));
        return new SpongeRackBasisChange(true, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["k.gm"] = new TemplateEnumValue("derive"),
            ["k.dh"] = new TemplateNumberValue(Q10(dh)),
        }, "S-SPR-HOOK-DERIVE", [R(dh, 3)]);
    }

    /// <summary>Switches the holes basis between a fixed spacing s and an edge offset derived
    /// as e = W/2 - s/2; the current hole spacing is kept either way.</summary>
    public static SpongeRackBasisChange HoleBasisSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (E(values, "w.hb") == to) return Same();
        // Hole spacing comes from the actual hole X positions, not the stored s or e, so the
        // switch keeps their physical placement.
        var (w, _) = ResolveDims(values);
        var (x0, x1) = HoleXs(values);
        var s = x1 - x0;
        if (to == "derive")
        {
            // Edge offset chosen so the holes stay centred: width 100, spacing 80 gives e 10.
            var ne = w / 2 - s / 2;
            if (ne < Min("w.e") || ne > Max("w.e"))
                return Reject("S-SPR-HOLE-REJECT", R(ne, 2), R(Min("w.e"), 2), R(Max("w.e"), 2));
            return new SpongeRackBasisChange(true, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
            {
                ["w.hb"] = new TemplateEnumValue("derive"),
                ["w.e"] = new TemplateNumberValue(Q10(ne)),
            }, "S-SPR-HOLE-DERIVE", [R(ne, 3)]);
        }
        if (s < Min("w.s") || s > Max("w.s"))
            return Reject("S-SPR-HOLE-REJECT.2", R(s, 2), R(Min("w.s"), 2), R(Max("w.s"), 2));
        return new SpongeRackBasisChange(true, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["w.hb"] = new TemplateEnumValue("fixed"),
            ["w.s"] = new TemplateNumberValue(Q10(s)),
        }, "S-SPR-HOLE-FIXED", [R(s, 3)]);
    }
}
