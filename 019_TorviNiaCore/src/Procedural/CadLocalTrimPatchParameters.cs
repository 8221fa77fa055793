/*
 * Checks a local-patch node's JSON parameters and throws InvalidDataException with a code naming
 * the first rule broken. The node must be version 1 with one input, and that input must resolve to
 * exactly one version 1 "trimFace" node in nodes. Its parameters must be an object with exactly
 * uInsert, vInsert and edits. A constant 256 is returned once every check passes.
 */
using System.Text.Json;

namespace TorviNia.Core.Procedural;

public static class CadLocalTrimPatchParameters
{
    public static int Validate(CadBrepNode node, IReadOnlyList<CadBrepNode> nodes)
    {
        ArgumentNullException.ThrowIfNull(node); ArgumentNullException.ThrowIfNull(nodes);
        if (node.Version != 1 || node.Inputs.Count != 1 || nodes.SingleOrDefault(n => n.Id==node.Inputs[0]) is not { Kind:"trimFace",Version:1 }) throw new InvalidDataException("LOCAL_PATCH_TRIMMED_FACE_REQUIRED");
        var p=node.Parameters;
        if (p.ValueKind!=JsonValueKind.Object || p.EnumerateObject().Count()!=3 || !p.TryGetProperty("uInsert",out var u) || !p.TryGetProperty("vInsert",out var v) || !p.TryGetProperty("edits",out var edits)) throw new InvalidDataException("LOCAL_PATCH_PARAMETERS");
        // Each list holds at most 12 numbers, strictly increasing inside the open range 0 to 1.
        // Because last starts at 0, a leading 0 fails: [0.25, 0.5] passes, while [0.5, 0.5] and
        // [0, 0.3] fail.
        foreach (var refinement in new[]{u,v})
        {
            if (refinement.ValueKind!=JsonValueKind.Array || refinement.GetArrayLength()>12) throw new InvalidDataException("LOCAL_PATCH_REFINEMENT_LIMIT");
            var last=0.0;
            foreach (var item in refinement.EnumerateArray()) { if (item.ValueKind!=JsonValueKind.Number || !item.TryGetDouble(out var x) || !double.IsFinite(x) || x<=last || x>=1) throw new InvalidDataException("LOCAL_PATCH_REFINEMENT_ORDER"); last=x; }
        }
        if (edits.ValueKind!=JsonValueKind.Array || edits.GetArrayLength() is < 1 or > 64) throw new InvalidDataException("LOCAL_PATCH_EDIT_LIMIT");
        // Holds each (u, v) pair already taken, so two edits aimed at one control index fail.
        var seen=new HashSet<(int U,int V)>();
        foreach (var e in edits.EnumerateArray())
        {
            if (e.ValueKind!=JsonValueKind.Object || e.EnumerateObject().Count()!=3 || !e.TryGetProperty("u",out var eu)||!e.TryGetProperty("v",out var ev)||!e.TryGetProperty("delta",out var d)) throw new InvalidDataException("LOCAL_PATCH_EDIT_FIELDS");
            if (eu.ValueKind!=JsonValueKind.Number||ev.ValueKind!=JsonValueKind.Number||!eu.TryGetInt32(out var a)||!ev.TryGetInt32(out var b)||a<0||a>15||b<0||b>15) throw new InvalidDataException("LOCAL_PATCH_CONTROL_INDEX");
            // Both bounds are inclusive, so a delta of exactly -16 or 16 is accepted.
            if (d.ValueKind!=JsonValueKind.Number||!d.TryGetDouble(out var displacement)||!double.IsFinite(displacement)||displacement<-16||displacement>16) throw new InvalidDataException("LOCAL_PATCH_EDIT_DISPLACEMENT");
            if(!seen.Add((a,b))) throw new InvalidDataException("LOCAL_PATCH_EDIT_DUPLICATE");
        }
        // The result does not depend on how many edits were given.
        return 256;
    }
}
