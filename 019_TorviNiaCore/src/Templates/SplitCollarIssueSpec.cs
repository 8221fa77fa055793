using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Core.Templates;

/// <summary>
/// One validation entry of the split-collar check catalog.
/// </summary>
/// <param name="Code">validation code.</param>
/// <param name="NativeCode">native code of the check.</param>
/// <param name="Tag">format/option tag.</param>
/// <param name="Pass">whether the entry has a pass line.</param>
/// <param name="DesignLevels">design-context levels, in catalog order.</param>
/// <param name="InstallLevels">constructed-context levels, in catalog order.</param>
/// <param name="Layers">layer(s) the finding is attributed to, in catalog order.</param>
/// <param name="Checks">checks the entry documents, in catalog order.</param>
/// <param name="Tab">UI-page aggregation.</param>
/// <param name="Group">UI-lines aggregation.</param>
/// <param name="ObservedLocations">every page the entry may surface on, in catalog order.</param>
/// <param name="Fields">user-settings fields the entry blocks on, in catalog order.</param>
/// <param name="Gate">catalog <c>Gate</c> flag.</param>
/// <param name="Required">catalog <c>Required</c> flag.</param>
/// <param name="Unconfirmed">catalog <c>Unconfirmed</c> flag.</param>
/// <param name="NotEvaluated">catalog <c>NotEvaluated</c> flag.</param>
/// <param name="OutputGate">catalog <c>OutputGate</c> flag.</param>
/// <param name="Hard">spec marker.</param>
/// <param name="Trigger">trigger kind, e.g. <c>constructed</c> or <c>none</c>.</param>
public sealed record SplitCollarIssueSpec(
    string Code,
    string NativeCode,
    string Tag,
    bool Pass,
    IReadOnlyList<string> DesignLevels,
    IReadOnlyList<string> InstallLevels,
    IReadOnlyList<string> Layers,
    IReadOnlyList<string> Checks,
    string Tab,
    string Group,
    IReadOnlyList<string> ObservedLocations,
    IReadOnlyList<string> Fields,
    bool Gate,
    bool Required,
    bool Unconfirmed,
    bool NotEvaluated,
    bool OutputGate,
    bool Hard,
    string Trigger)
{
    /// <summary>The design/constructed context's level (<c>error</c> wins over <c>warn</c> wins over <c>info</c>).</summary>
    public string Level(bool install)
    {
        // Each context falls back to the other context's levels when its own list is empty, so an
        // entry catalogued for only one context still reports a level in both.
        var levels = install
            ? (InstallLevels.Count > 0 ? InstallLevels : DesignLevels)
            : (DesignLevels.Count > 0 ? DesignLevels : InstallLevels);
        // With neither list filled, the entry counts as an error, so an uncatalogued level blocks
        // instead of passing silently.
        if (levels.Count == 0)
            return "error";
        // Any "error" in the list decides the level regardless of order; an unknown level string
        // alone yields "info". For example, ["info","warn"] gives "warn" and ["warn","error"]
        // gives "error".
        return levels.Contains("error") ? "error" : levels.Contains("warn") ? "warn" : "info";
    }

    /// <summary>The design/constructed context's level is <c>error</c>.</summary>
    public bool IsError(bool install)
        => Level(install) == "error";

    /// <summary>The primary reporting layer (G when none is named).</summary>
    public string Layer => Layers.Count > 0 ? Layers[0] : "G";

    /// <summary>The trigger is constructed-state.</summary>
    public bool ConstructedOnly => Trigger == "constructed";

    /// <summary>The entry has no trigger.</summary>
    public bool Untriggerable => Trigger == "none";
}
