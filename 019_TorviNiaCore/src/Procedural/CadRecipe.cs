/*
 * Holds a B-rep object's source JSON with its fingerprints and edge-binding confirmations, and
 * checks them. Validate checks a confirmation's ids, revisions and digests before its two edge
 * lists, and ReadProgram turns the source into a validated program.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.Core.Models;
namespace TorviNia.Core.Procedural;
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed partial record CadBrepBindingConfirmation(Guid EventId,Guid ProjectId,Guid ItemId,Guid OperatorInstance,long FromRevision,long ToRevision,string PreviousSourceFingerprint,string SourceFingerprint,string QueryFingerprint,string PreviousEdgesJson,string SelectedEdgesJson){
 /// <summary>
 /// The edge lists are checked only after the header passes. ToRevision must exceed FromRevision,
 /// so 3 to 4 passes while 3 to 3 throws.
 /// </summary>
 public void Validate(Guid project,Guid item){ if(EventId==Guid.Empty||ProjectId!=project||ItemId!=item||OperatorInstance==Guid.Empty||FromRevision<0||ToRevision<=FromRevision||!Digest(PreviousSourceFingerprint)||!Digest(SourceFingerprint)||!Digest(QueryFingerprint))throw new InvalidDataException("BREP_CONFIRMATION_INVALID");ValidateEdges(PreviousEdgesJson);ValidateEdges(SelectedEdgesJson);}
 /// <summary>
 /// Accepts exactly 64 lowercase hex characters, so null or uppercase input fails.
 /// </summary>
 static bool Digest(string? value)=>value is {Length:64}&&value.All(c=>char.IsAsciiHexDigitLower(c)||char.IsAsciiDigit(c));
}
/// <summary>
/// Unknown JSON properties fail deserialization.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CadBrepObjectSource(Guid ObjectId,Guid ItemId,string SourceJson,string SourceFingerprint,string BuiltSourceJson,string BuiltSourceFingerprint,string MeshHash,CadBrepBuildError? Error=null,CadTransform? BuiltTransform=null,[property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<CadBrepBindingConfirmation>? BindingConfirmations=null,[property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] CadBrepAdoption? LocalAdoption=null){
 /// <summary>
 /// Any fingerprint mismatch means the built output is stale.
 /// </summary>
 [JsonIgnore] public bool NeedsRebuild=>SourceFingerprint!=BuiltSourceFingerprint;
 /// <summary>
 /// The version is read before full deserialization, so version 2 throws NotSupportedException. A
 /// missing version property throws from GetProperty, and a JSON null root gives BREP_SOURCE_EMPTY.
 /// </summary>
 public CadBrepProgram ReadProgram(){using var document=JsonDocument.Parse(SourceJson);if(document.RootElement.GetProperty("version").GetInt32()!=1)throw new NotSupportedException("BREP_SOURCE_VERSION_UNSUPPORTED");var program=JsonSerializer.Deserialize<CadBrepProgram>(SourceJson,CadBrepDocumentState.SourceOptions)??throw new InvalidDataException("BREP_SOURCE_EMPTY");program.Validate();return program;}
}
