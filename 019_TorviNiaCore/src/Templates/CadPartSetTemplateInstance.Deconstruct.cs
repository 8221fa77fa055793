/*
 * Lets callers unpack a part-set template instance into its fifteen properties with positional
 * deconstruction, such as var (id, templateId, …) = instance. It also declares a static weak table
 * keyed by instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// A complete, immutable output entity from the versioned part-set template core.
/// </summary>
public sealed partial record CadPartSetTemplateInstance
{
    /// <summary>
    /// Keys are held weakly, so an entry does not keep its instance alive. Lookups use reference
    /// identity, not the record's value equality.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CadPartSetTemplateInstance, object> ValidatedInstances = new();

    /// <summary>
    /// The out parameters come in a fixed order. A deconstruction must supply all fifteen targets
    /// in that order.
    /// </summary>
    public void Deconstruct(out Guid InstanceId, out string TemplateId, out int SchemaVersion,
        out int GeneratorVersion, out int LayoutPolicyVersion,
        out IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
        out IReadOnlyDictionary<string, TemplateTextOutline> TextOutlines,
        out IReadOnlyDictionary<string, TemplateVectorRegion> Patterns,
        out IReadOnlyDictionary<string, TemplateQrCodeSnapshot> QrCodes,
        out IReadOnlyList<CadPartSetTemplateOutput> Outputs, out CadVector3 Origin,
        out IReadOnlyDictionary<string, double> Measurements, out IReadOnlyList<string> Notes,
        out string SuiteName, out string InputFingerprint)
    {
        InstanceId = this.InstanceId; TemplateId = this.TemplateId; SchemaVersion = this.SchemaVersion;
        GeneratorVersion = this.GeneratorVersion; LayoutPolicyVersion = this.LayoutPolicyVersion;
        // The collection properties are passed out as the same references, not copies.
        Parameters = this.Parameters; TextOutlines = this.TextOutlines; Patterns = this.Patterns; QrCodes = this.QrCodes;
        Outputs = this.Outputs; Origin = this.Origin; Measurements = this.Measurements; Notes = this.Notes;
        SuiteName = this.SuiteName; InputFingerprint = this.InputFingerprint;
    }
}
