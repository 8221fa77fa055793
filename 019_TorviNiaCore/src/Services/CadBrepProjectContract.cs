/*
 * Wraps a project snapshot that has an editable B-rep in a version 14 envelope. The B-rep travels
 * beside a version 6 snapshot from which it has been removed. Read reverses this: it rebuilds the
 * snapshot through the version 6 contract, reattaches the B-rep and validates it against the
 * rebuilt document.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace TorviNia.Core.Services;

internal static class CadBrepProjectContract
{
    internal static object Write(CadProjectSnapshot snapshot,bool mobile)
    {
        CadBrepDocumentState brep=snapshot.Document.Brep ?? throw new InvalidDataException("BREP_SOURCE_MISSING");
        brep.Validate(snapshot.Document);
        // The shell is stored without the B-rep, which is carried once in the envelope.
        CadProjectSnapshot shell=snapshot with{Document=snapshot.Document with{Brep=null},SourceVersion=6};
        return new Envelope(14,"editable-brep.v1",brep,CadProjectV6Contract.FromDomain(shell,mobile));
    }
    internal static CadProjectSnapshot Read(byte[] bytes,JsonSerializerOptions options,CadProjectResourceBudget budget,CancellationToken token)
    {
        // Copies the caller's options so the strict member handling leaves them unchanged; unknown
        // JSON members fail deserialization.
        var strict=new JsonSerializerOptions(options){UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};
        var envelope=JsonSerializer.Deserialize<Envelope>(bytes,strict)??throw new InvalidDataException("BREP_SOURCE_EMPTY");
        if(envelope.Version!=14||envelope.Capability!="editable-brep.v1"||envelope.Brep is null||envelope.Snapshot is null)
            throw new InvalidDataException("BREP_CONTAINER_VERSION");
        CadProjectSnapshot shell=CadProjectV6Contract.ToDomain(envelope.Snapshot,budget.MobileDesignAssets,budget.ReaderCapabilities,budget.LegacyCacheExecutors,token);
        CadDocument document=shell.Document with{Brep=envelope.Brep};envelope.Brep.Validate(document);return shell with{Document=document,SourceVersion=14};
    }
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record Envelope(int Version,string Capability,CadBrepDocumentState Brep,CadProjectV6Envelope Snapshot);
}
