/*
 * Resolves parameter-mode switches for a toothbrush rack template and builds the status lines for
 * the pull and clean animations. HoleModeSwitch and PerSwitch read the current parameter
 * dictionary, derive each position's slot through LevelsOf and SlotOf, and return a change set
 * with a message key and arguments rather than mutating values. PullLabel and CleanLabel map a
 * model's pose step to a phrase. All text goes through Phrase, which formats with the invariant
 * culture, so numbers keep a dot decimal separator.
 */
using System.Globalization;

namespace TorviNia.Core.Templates;

public static partial class ToothbrushRackParameterResolver
{
    /// Switches a position's hole mode: manual mode takes over the current D and Dt,
    /// the derived mode checks them and derives the gap dd.
    public static ToothbrushRackBasisChange HoleModeSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string id, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        var positionChanges = new Dictionary<string, TemplateParameterValue>();
        var per = ToothbrushRackTemplateDefinition.ScopeOf(E(values, "per"), id);
        string K(string local) => ToothbrushRackTemplateDefinition.BrushId(per, local);
        // Switching to the mode already set is accepted as a no-op, with no changes and an empty
        // message key.
        if (E(values, K("hm")) == to)
        {
            return new ToothbrushRackBasisChange(true, positionChanges, "", Array.Empty<string>());
        }
        var levels = LevelsOf(values);
        var label = PositionLabel(values, id);
        var slot = SlotOf(values, id, label, levels);
        var holes = levels.Form == "holes";
        // With one shared parameter set, messages name the common brush group with the brush count
        // instead of a single position.
        var posLabel = E(values, "per") == "same" ? Phrase("brush.common", Count(values)) : label;
        var changes = new Dictionary<string, TemplateParameterValue>
        {
            [K("hm")] = new TemplateEnumValue(to),
        };
        if (to == "manual")
        {
            // Because && binds tighter than ||, D is checked only for the holes form, while Dt is
            // checked for every form.
            if (holes && !double.IsFinite(slot.D) || !double.IsFinite(slot.Dt))
            {
                return new ToothbrushRackBasisChange(false, positionChanges, "S-TBR-HOLE-REJECT", new[] { posLabel });
            }
            if (holes && !InRange(K("D"), slot.D) || !InRange(K("Dt"), slot.Dt))
            {
                return new ToothbrushRackBasisChange(false, positionChanges, "S-TBR-HOLE-REJECT", new[] { posLabel });
            }
            // Manual mode freezes the current values, passed through Q10, so the position keeps
            // its geometry after the switch.
            if (holes)
            {
                changes[K("D")] = new TemplateNumberValue(Q10(slot.D));
            }
            changes[K("Dt")] = new TemplateNumberValue(Q10(slot.Dt));
            if (!holes)
            {
                return new ToothbrushRackBasisChange(true, changes, "S-TBR-HOLE-MANUAL.2", new[] { posLabel, R(slot.Dt, 3) });
            }
            return new ToothbrushRackBasisChange(true, changes, "S-TBR-HOLE-MANUAL", new[] { posLabel, R(slot.D, 3), R(slot.Dt, 3) });
        }
        if (!slot.Use)
        {
            return new ToothbrushRackBasisChange(false, positionChanges, "S-TBR-HOLE-REJECT.2", new[] { posLabel });
        }
        // The gap is the clearance between hole D and the brush's needed diameter; D 12.3 with a
        // need of 12.0 gives 0.3.
        var gap = slot.D - slot.Need.Diameter;
        var neck = slot.Dt - slot.DLow;
        var fixedNeck = N(values, "t.dd");
        // Written as !(gap >= -Eps) so a NaN gap is rejected too, as is any gap above the dd
        // maximum plus Eps.
        if (holes && (!(gap >= -Eps) || gap > Max(K("dd")) + Eps))
        {
            return new ToothbrushRackBasisChange(false, positionChanges, "S-TBR-HOLE-REJECT.3", new[] { posLabel, R(slot.D, 2), R(slot.Need.Diameter, 2) });
        }
        // The neck check applies to every form; the rejection message includes DLow + fixedNeck,
        // the Dt that would pass.
        if (Math.Abs(neck - fixedNeck) > Eps)
        {
            return new ToothbrushRackBasisChange(false, positionChanges, "S-TBR-HOLE-REJECT.4", new[] { posLabel, R(slot.Dt, 2), R(slot.DLow, 2), R(fixedNeck, 2), R(slot.DLow + fixedNeck, 2) });
        }
        if (holes)
        {
            // A gap between -Eps and 0 is clamped to 0, so dd is never negative.
            changes[K("dd")] = new TemplateNumberValue(Q10(Math.Max(0, gap)));
            return new ToothbrushRackBasisChange(true, changes, "S-TBR-HOLE-DERIVE", new[] { posLabel, R(gap, 3) });
        }
        return new ToothbrushRackBasisChange(true, changes, "S-TBR-HOLE-DERIVE.2", new[] { posLabel });
    }

    public static ToothbrushRackPerChange PerSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string to, string? source = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var active = ActiveIds(values);
        var changes = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["per"] = new TemplateEnumValue(to),
        };
        // Reselecting the current mode returns an empty change set, so the per entry prepared
        // above is not used.
        if (E(values, "per") == to)
        {
            return new ToothbrushRackPerChange(new Dictionary<string, TemplateParameterValue>(), to, null, Array.Empty<string>(), Array.Empty<(string, string, double, double)>());
        }
        // Splitting out copies the common "cm" values into each active position's scope, so every
        // position starts from the shared parameters.
        if (to == "each")
        {
            foreach (var id in active)
            {
                foreach (var (key, value) in ToothbrushRackPositions.Copy(values, "cm", ToothbrushRackTemplateDefinition.PositionScope(id)))
                {
                    changes[key] = value;
                }
            }
            return new ToothbrushRackPerChange(changes, to, null, Array.Empty<string>(), Array.Empty<(string, string, double, double)>());
        }
        // An inactive or missing source falls back to the first active position, then to the first
        // slot id when none is active.
        var src = source is not null && active.Contains(source) ? source : active.Count > 0 ? active[0] : ToothbrushRackTemplateDefinition.SlotIds[0];
        foreach (var (key, value) in ToothbrushRackPositions.Copy(values, ToothbrushRackTemplateDefinition.PositionScope(src), "cm"))
        {
            changes[key] = value;
        }
        // Active positions whose data differ from the source lose their own values once the common
        // set comes from the source, so they are reported as merged.
        var merged = active.Where(id => id != src && !ToothbrushRackPositions.SameData(values, ToothbrushRackTemplateDefinition.PositionScope(id), ToothbrushRackTemplateDefinition.PositionScope(src))).ToList();
        var after = Apply(values, changes);
        // Slots are computed before and after the changes so only real D and Dt shifts beyond Eps
        // are reported; D counts only when the pre-switch form is holes, and non-finite values are
        // skipped.
        var a = LevelsOf(values);
        var b = LevelsOf(after);
        var effective = new List<(string Group, string Key, double Before, double After)>();
        foreach (var id in active)
        {
            var sa = SlotOf(values, id, PositionLabel(values, id), a);
            var sb = SlotOf(after, id, PositionLabel(after, id), b);
            if (a.Form == "holes" && double.IsFinite(sa.D) && double.IsFinite(sb.D) && Math.Abs(sa.D - sb.D) > Eps)
            {
                effective.Add((id, "D", sa.D, sb.D));
            }
            if (double.IsFinite(sa.Dt) && double.IsFinite(sb.Dt) && Math.Abs(sa.Dt - sb.Dt) > Eps)
            {
                effective.Add((id, "Dt", sa.Dt, sb.Dt));
            }
        }
        return new ToothbrushRackPerChange(changes, to, src, merged, effective);
    }

    /// <summary>
    /// string.Format throws FormatException when args has fewer entries than the phrase's
    /// placeholders.
    /// </summary>
    public static string Phrase(string key, params object[] args) =>
        string.Format(CultureInfo.InvariantCulture, Phrases[key], args);

    /// <summary>The pull status line for a selected brush.</summary>
    public static string PullLabel(ToothbrushRackModel model, string id, double progress)
    {
        ArgumentNullException.ThrowIfNull(model);
        var plan = model.PullPlan(id);
        var pose = model.PullPose(id, progress);
        var topCause = Phrase(model.Form == "holes" ? "pull.topGuide" : "pull.topLip");
        // The model's raise reason is used only when the plan is raised and a RaiseWhy exists;
        // otherwise the base phrase names the top cause.
        var why =
            plan.Raised && model.Pull.TryGetValue(id, out var slotPull) && slotPull.RaiseWhy is not null ? RaiseText(model, slotPull, Phrase(model.Form == "holes" ? "pull.topGuide" : "pull.topFrame"), true) :
            Phrase("pull.base", topCause, R(5, 2));
        // Step 0 reports the vertical move; later steps report the Y travel, choosing the phrase
        // by the sign of plan.Direction.
        return pose.Step switch
        {
            0 => Phrase("pull.step0", R(pose.Move.Z, 1), R(plan.Rise, 1), why),
            _ => Phrase(plan.Direction < 0 ? "pull.step1" : "pull.step1.2", R(plan.Rise, 1), why, R(Math.Abs(pose.Move.Y), 1)),
        };
    }

    public static string CleanLabel(ToothbrushRackModel model, double progress)
    {
        ArgumentNullException.ThrowIfNull(model);
        var pose = model.CleanPose(progress);
        // Any step beyond 2 falls through to the step3 phrase.
        return pose.Step switch
        {
            0 => Phrase("clean.step0", R(pose.BrushProgress, 0)),
            1 => Phrase("clean.step1", R(pose.Rack.Z, 1), R(5, 2)),
            2 => Phrase("clean.step2"),
            _ => Phrase("clean.step3"),
        };
    }
}
