/*
 * Holds one generated CAD part set together with the inputs that produced it, and derives a
 * fingerprint from those inputs. ComputeInputFingerprint hashes the template id, layout, origin
 * and each input collection, so equal inputs give the same fingerprint. Validate runs ValidateCore
 * and then records the instance, so later calls on the same instance return early.
 */
using System.Collections.Generic;
using System;
using TorviNia.Core.Models;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Text.Json.Serialization;

namespace TorviNia.Core.Templates;

public sealed partial record CadPartSetTemplateInstance(
    Guid InstanceId, string TemplateId, int SchemaVersion, int GeneratorVersion, int LayoutPolicyVersion,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters, IReadOnlyDictionary<string, TemplateTextOutline> TextOutlines,
    IReadOnlyDictionary<string, TemplateVectorRegion> Patterns, IReadOnlyDictionary<string, TemplateQrCodeSnapshot> QrCodes,
    IReadOnlyList<CadPartSetTemplateOutput> Outputs, CadVector3 Origin, IReadOnlyDictionary<string, double> Measurements,
    IReadOnlyList<string> Notes, string SuiteName, string InputFingerprint)
{
    public int Version { get; init; } = 1;

    public int ResultVersion { get; init; } = 1;

    /// <summary>
    /// These three optional source maps are left out of the written JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, string>? PatternSources { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, byte[]>? ImageSources { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, PhotoPlaqueStoredField>? SignalFields { get; init; }

    /// <summary>
    /// Each collection is sorted by ordinal key before hashing, so dictionary order does not change
    /// the result. Texts add only a hash per outline, patterns their content SHA-256, and QR codes
    /// their matrix hash, payload and charset. Members are sorted by role, for example ("b", id2),
    /// ("a", id1) becomes a then b; OrderBy is stable, so members sharing a role stay in input
    /// order.
    /// </summary>
    public static string ComputeInputFingerprint(
        string templateId, IReadOnlyDictionary<string, TemplateParameterValue> parameters,
        IReadOnlyDictionary<string, TemplateTextOutline> texts, IReadOnlyDictionary<string, TemplateVectorRegion> patterns,
        IReadOnlyDictionary<string, TemplateQrCodeSnapshot> qr, IEnumerable<(string Role, Guid Id)> members,
        CadVector3 origin, int layout) =>
        CadTemplateInstance.Hash(new
        {
            templateId,
            layout,
            origin,
            parameters = parameters.OrderBy(p => p.Key, StringComparer.Ordinal),
            texts = texts.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => new { p.Key, Hash = CadTemplateInstance.Hash(p.Value) }),
            patterns = patterns.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => new { p.Key, p.Value.ContentSha256 }),
            qr = qr.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => new { p.Key, p.Value.MatrixSha256, p.Value.Payload, p.Value.Charset }),
            members = members.OrderBy(m => m.Role, StringComparer.Ordinal)
                .Select(m => new { m.Role, m.Id })
        });

    /// <summary>
    /// Matches the role with exact ordinal string equality and returns null when no output has that
    /// role.
    /// </summary>
    public CadPartSetTemplateOutput? Output(string role) => Outputs.FirstOrDefault(x => x.Role == role);

    public void Validate()
    {
        if (ValidatedInstances.TryGetValue(this, out _))
            return;
        // The instance is recorded only after ValidateCore returns, so if it throws, the next call
        // validates again.
        ValidateCore();
        ValidatedInstances.AddOrUpdate(this, ValidatedInstances);
    }
}
