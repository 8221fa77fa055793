using System.Globalization;

namespace TorviNia.Core.Procedural;

/// <summary>
/// One override row for a parameter: the affected object, a display label such as "rotation.z/deg",
/// the direct override if any, and the value the object currently holds.
/// </summary>
public sealed record CadDesignParameterEffect(
    Guid ObjectId,
    string PropertyPath,
    double? OverrideValue,
    double EffectiveValue);

/// <summary>
/// Per-parameter view model built by Resolve. A non-null DisabledReason is a localization key
/// explaining why the value cannot be edited.
/// </summary>
public sealed record CadDesignParameterCard(
    CadParameterDefinition Definition,
    double? SourceValue,
    string? DisabledReason)
{
    public IReadOnlyList<CadDesignParameterEffect> Effects { get; init; } = [];
    public TorviNia.Core.Models.CadDesignParameterInterface? Interface { get; init; }

    /// <summary>Editable engineering value; authored interfaces may map this independently of the storage value.</summary>
    public double? EditableValue { get; init; }

    /// <summary>One display-only source value plus every effective override. Callers localize the labels.</summary>
    public string FormatValueLayers(Func<string, string> localize)
    {
        // A missing source value shows as an em dash rather than an empty string, and numbers use
        // invariant "G" formatting so the output does not depend on the current culture.
        string source = SourceValue?
            .ToString("G", CultureInfo.InvariantCulture) ?? "—";
        return localize("Design.Value.Source") + ": " + source +
            string.Concat(Effects.Select(effect => "\n" +
                effect.PropertyPath + " [" + effect.ObjectId.ToString("N")[..8] + "] " +
                localize("Design.Value.Override") + ": " +
                (effect.OverrideValue?.ToString("G", CultureInfo.InvariantCulture) ?? "—") + " " +
                localize("Design.Value.Effective") + ": " +
                effect.EffectiveValue.ToString("G", CultureInfo.InvariantCulture)));
    }

    public bool IsEditable => SourceValue.HasValue && DisabledReason is null;
    /// <summary>
    /// A null Interface yields a null WriteOperation, which matches neither excluded operation, so
    /// plain parameters stay writable whenever they are editable.
    /// </summary>
    public bool CanWriteValue => IsEditable && Interface?.WriteOperation is not ("rebind_parameter" or "clear_direct_override");

    public static IReadOnlyList<CadDesignParameterCard> Resolve(
        TorviNia.Core.Models.CadDocument document,
        TorviNia.AiServer.Contracts.CadCapabilityManifest? capabilities = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        CadProceduralState? state = document.Procedural;
        // Without procedural state there are no definitions and no resolved values, so every card
        // would be stale.
        IReadOnlyList<CadParameterDefinition> definitions = state?.Program.Parameters ?? [];
        var interfaces = document.DesignData?.DesignSemantics.ParameterInterfaces ?? [];
        IReadOnlyDictionary<string, double> values = state is null
            ? new Dictionary<string, double>()
            : CadProceduralGraph.ResolveParameters(state.Program);
        // When authored interfaces exist, only their parameters are shown, in interface order, and
        // each range is the intersection of both ranges. For example, a definition of 0..100 with
        // a binding of 10..200 becomes 10..100. An interface whose parameter has no definition
        // gets a zero-valued scalar placeholder.
        IReadOnlyList<CadParameterDefinition> visibleParameters = interfaces.Length == 0
            ? definitions
            : interfaces.Select(binding =>
                definitions.SingleOrDefault(p => p.Id == binding.ParameterId) is { } p
                    ? p with
                    {
                        Name = binding.Label,
                        Minimum = Math.Max(p.Minimum, binding.Minimum),
                        Maximum = Math.Min(p.Maximum, binding.Maximum)
                    }
                    : new CadParameterDefinition(binding.ParameterId, binding.Label, CadParameterUnit.Scalar, 0, 0, 0)
            ).ToArray();
        return visibleParameters.Select(definition =>
        {
            bool hasSourceValue = values.TryGetValue(definition.Id, out double sourceValue);
            TorviNia.Core.Models.CadDesignParameterInterface? binding =
                interfaces.SingleOrDefault(x => x.ParameterId == definition.Id);
            // Later checks overwrite this value, so the final precedence is Locked, then Range,
            // then missing capability, then the target and stale checks.
            string? disabled = !hasSourceValue ? "Design.Value.Stale"
                : state?.ReadOnlyReason is not null ? "Design.Value.ReadOnly" : null;
            double? editableValue = hasSourceValue ? sourceValue : null;
            TorviNia.Core.Models.CadDesignParameterTarget? interfaceTarget = binding?.Target;
            if (interfaceTarget is not null)
            {
                // The authored target must still be one of the parameter's current binding
                // targets. Otherwise the card is stale.
                bool targetExists = CadDesignPatchFactory.Targets(document, definition.Id).Any(x =>
                    x.FeatureId == interfaceTarget.FeatureId && x.ObjectId == interfaceTarget.ObjectId &&
                    x.PropertyPath == interfaceTarget.PropertyPath);
                if (!targetExists) disabled = "Design.Value.Stale";
                else if (binding!.WriteOperation == "set_direct_override")
                    editableValue = CadTransformProperty.Read(document.GetRequiredObject(interfaceTarget.ObjectId), interfaceTarget.PropertyPath);
            }
            string[]? capabilityIds = binding?.RequiredCapabilities;
            // Required capability ids must appear among the execution or editing entries. Without
            // a manifest, any requirement makes the card read-only.
            if (capabilityIds is { Length: > 0 } &&
                (capabilities is null || capabilityIds.Any(id =>
                    !capabilities.Execution.Concat(capabilities.Editing).Any(x => x.Id == id))))
                disabled = "Design.Value.ReadOnly";
            // An empty intersection is caught here, e.g. 0..100 narrowed by 150..200 gives
            // 150..100.
            if (definition.Minimum > definition.Maximum) disabled = "Design.Value.Range";
            // A constraint whose Active is null counts as active.
            if (document.DesignData?.DesignSemantics.Constraints.Any(c =>
                    c.Active is not false && c.ParameterId == definition.Id) == true)
                disabled = "Design.Value.Locked";
            // This runs only for otherwise editable cards. It collects the nodes that reference
            // the parameter, expands them to the affected nodes, and treats an
            // InvalidDataException from the rebuild check as read-only.
            if (disabled is null && capabilities is not null && state is not null)
            {
                var objects = state.Program.Nodes.Where(n => CadProceduralGraph.ReferencedParameters(n).Contains(definition.Id))
                    .Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
                try { CadDesignCapabilities.RequireRebuild(state.Program, capabilities, CadProceduralGraph.Affected(state.Program, objects)); }
                catch (InvalidDataException) { disabled = "Design.Value.ReadOnly"; }
            }
            return new CadDesignParameterCard(definition, hasSourceValue ? sourceValue : null, disabled)
            {
                Effects = ReadEffects(document, definition.Id),
                Interface = binding,
                EditableValue = editableValue
            };
        }).ToArray();
    }

    /// <summary>
    /// Lists one effect per binding target, pairing the matching direct edit's override with the
    /// object's current value.
    /// </summary>
    internal static CadDesignParameterEffect[] ReadEffects(TorviNia.Core.Models.CadDocument document, string parameterId)
    {
        CadProceduralState? state = document.Procedural;
        if (state is null) return [];
        var effects = new List<CadDesignParameterEffect>();
        foreach (CadParameterBindingTarget target in CadDesignPatchFactory.Targets(document, parameterId))
        {
            // The direct edit must match both the object and the feature it follows. A duplicate
            // match makes SingleOrDefault throw.
            CadDirectObjectEdit? edit = state.DirectEdits?.SingleOrDefault(x =>
                x.ObjectId == target.ObjectId && x.AfterNodeId == target.AfterFeatureId);
            string unit = target.PropertyPath.StartsWith("transform.rotation.", StringComparison.Ordinal) ? "deg" : "mm";
            // The "transform." prefix is cut off, so "transform.position.x" becomes
            // "position.x/mm".
            string label = target.PropertyPath[("transform.".Length)..] + "/" + unit;
            effects.Add(new CadDesignParameterEffect(
                target.ObjectId,
                label,
                CadTransformProperty.Override(edit, target.PropertyPath),
                CadTransformProperty.Read(document.GetRequiredObject(target.ObjectId), target.PropertyPath)));
        }
        // Record value equality removes repeated identical effects.
        return [.. effects.Distinct()];
    }
}

/// <summary>
/// Outcome of a parameter edit: the resulting document, the source value before and after, whether
/// geometry changed, and a status string for the effect.
/// </summary>
public sealed record CadDesignParameterEditResult(
    TorviNia.Core.Models.CadDocument Document,
    double SourceBefore, double SourceAfter, bool GeometryChanged, string EffectStatus);
