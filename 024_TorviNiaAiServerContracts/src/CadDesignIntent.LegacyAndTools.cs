/*
 * Defines the records for admitting, resolving and running legacy CAD jobs, and checks a legacy
 * artifact manifest against its source and one qualified runtime. It also sets size limits for
 * model images, with a PNG header check, and defines the tool definition and tool call records.
 * Validate runs the source's own validation before it reads any JSON.
 */
using System.Text.Json;
namespace TorviNia.AiServer.Contracts;
public sealed record CadLegacyAdmission(Guid Id,Guid ModelId,bool HistoryVerified,Guid? HeadJobId,string HeadInputHash,int? StructureCharged,int? ParameterCharged,bool IsUnlimited,int StructureReserved=0,int ParameterReserved=0);
public sealed record CadLegacyResolveRequest(string OriginalFileHash,CadLegacySource Source);
public sealed record CadLegacyJobRequest(Guid GenerationIntentId,Guid AdmissionId,Guid? BaseJobId,string ExpectedInputHash,CadLegacySource Source,CadDesignPrinter? Printer=null);
public static class CadLegacyArtifactManifest{
 /// <summary>
 /// Validate accepts a runtime only if it equals this value by ordinal string comparison.
 /// </summary>
 public const string QualifiedRuntime="e4187868aa8927eadd6f536de0c0f30a6617a962fc1635281c8c66156d5a1202";
 /// <summary>
 /// The manifest must be bound to this source: its runtime fingerprint is the qualified runtime and
 /// its source hash the source's execution hash, with exactly one STL artifact carrying a SHA-256
 /// and a positive size.
 /// </summary>
 public static void Validate(CadLegacySource source,JsonElement manifest,string runtime){source.Validate();try{Require(manifest.ValueKind==JsonValueKind.Object&&runtime==QualifiedRuntime&&manifest.GetProperty("runtime_fingerprint").GetString()==runtime&&manifest.GetProperty("source_hash").GetString()==source.ExecutionHash());
   // Artifacts in other formats are ignored, so zero or two STL entries both fail. Missing
   // properties and wrong JSON kinds throw here and are caught below.
   var stl=manifest.GetProperty("artifacts").EnumerateArray().Where(a=>a.GetProperty("format").GetString()=="stl").ToArray();Require(stl.Length==1&&CadCanonicalJson.IsHash(stl[0].GetProperty("sha256").GetString())&&stl[0].GetProperty("size_bytes").GetInt64()>0);}
  catch(Exception ex) when(ex is KeyNotFoundException or InvalidOperationException or FormatException){throw new InvalidDataException("LEGACY_MANIFEST_MISMATCH",ex);}}
 private static void Require(bool valid){if(!valid)throw new InvalidDataException("LEGACY_MANIFEST_MISMATCH");}
}
public static class CadModelImageLimits{
 public const int MaximumBytes=262_144;
 public const int MaximumDimension=1_024;
 /// <summary>
 /// This is the Base64 length of MaximumBytes: ceil(262144/3)=87382 groups, times 4 gives 349528.
 /// </summary>
 public const int MaximumBase64Length=349_528;
 public const int MaximumNameLength=64;
 /// <summary>
 /// The 29-byte minimum covers the 8-byte signature, the length, the type, the width, the height
 /// and the 5 remaining IHDR bytes. The length must be 13, the size of IHDR data. Only this header
 /// is checked, so a 1024 by 1 image passes and a width of 1025 fails.
 /// </summary>
 public static bool AcceptsPng(ReadOnlySpan<byte> content){int n=content.Length;if(n<8+4+4+4+4+5||n>MaximumBytes||!content[..8].SequenceEqual(new byte[]{137,80,78,71,13,10,26,10})||System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(content.Slice(8,4))!=13||!content.Slice(12,4).SequenceEqual("IHDR"u8))return false;var width=System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(content.Slice(16,4));var height=System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(content.Slice(20,4));return width>0&&width<=MaximumDimension&&height>0&&height<=MaximumDimension;}
}
public sealed record CadModelToolDefinition(string Name,string Description,JsonElement Parameters);
public sealed record CadModelToolCall(string Id,string Name,JsonElement Arguments);
