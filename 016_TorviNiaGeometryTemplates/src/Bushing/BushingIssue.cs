using System.Collections.Generic;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>One analysis observation on a bushing design: its code, level,
/// message, the input field it concerns and the place it is shown.</summary>
public sealed record BushingIssue(
    string Code,
    string Level,                                 // error | warn | info
    string Message,                               // the thing that is wrong
    string Field,                                 // the factual input, named once
    string Layer,
    string Tab,                                   // result tab or input rail
    string Group)                                 // result group or row group
{
    /// <summary>The observation identity: a named prototype condition.</summary>
    public string Check { get; init; }
    /// <summary>
    /// These flags are independent init-only switches; nothing here keeps them consistent with each
    /// other or with Level.
    /// </summary>
    public bool Hard { get; init; }
    public bool Gate { get; init; }
    public bool Required { get; init; }
    public bool Unknown { get; init; }
    public bool NotEvaluated { get; init; }
    public bool OutputGate { get; init; }
    /// <summary>The catalog parameter or label that names the field to change.</summary>
    public string Target { get; init; }
    public string Step { get; init; }
    /// <summary>
    /// Axis and Value are nullable, so an issue that has no axis or number leaves them null instead
    /// of zero.
    /// </summary>
    public int? Axis { get; init; }
    public double? Value { get; init; }
    public string Where { get; init; }
    /// <summary>
    /// Also and Who start as empty lists rather than null, so readers can enumerate them without a
    /// null check.
    /// </summary>
    public IReadOnlyList<string> Also { get; init; } = [];
    /// <summary>
    /// Null when the issue has no readback member; only one key is held, never a list.
    /// </summary>
    public string ReadbackKey { get; init; }  // the one readback member, if any
    public IReadOnlyList<string> Who { get; init; } = [];
    /// <summary>The printed native code, read off <see cref="Code"/>.</summary>
    public string NativeCode => BushingIssueCodes.NativeCode(Code);
    /// <summary>
    /// Level is matched exactly, so only the lowercase "error", "warn" and "info" set these flags;
    /// any other spelling leaves all three false.
    /// </summary>
    public bool IsError => Level == "error";
    public bool IsWarning => Level == "warn";
    public bool IsInfo => Level == "info";
    /// <summary>The tab and group this issue is shown under.</summary>
    public (string Tab, string Group) Place => (Tab, Group);
    /// <summary>The head of the message, as the parameter resolver reads it.</summary>
    public string Head => BushingParameterResolver.Head(Message);
    /// <summary>The prototype form of the message that writers group on
    /// (<see cref="BushingIssueCodes.PrototypeHead"/>).</summary>
    public string PrototypeHead => BushingIssueCodes.PrototypeHead(Message);
    /// <summary>The catalog's printed tag for this observation's code, read off
    /// <see cref="BushingTemplateDefinition"/>; falls back to the code itself when
    /// the catalog has no tag for it.</summary>
    public string Tag => BushingTemplateDefinition.Issue(Code)?.Tag is { Length: > 0 } tag ? tag : Code;
}
