/*
 * Builds a canonical JSON form of a design in which each mesh is either written out in full or
 * replaced by a SHA-256 hash of its binary encoding. Serializing through Options replaces every
 * mesh with a placeholder object and records the mesh in a list. WriteCanonical then walks the
 * parsed JSON, sorts object properties ordinally, and resolves each placeholder by its list index.
 * Serialization must therefore run on the same context before WriteCanonical.
 */
namespace TorviNia.Core.Services;
using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Runtime.CompilerServices;using System.Security.Cryptography;using System.Text.Json;using System.Text.Json.Serialization;using System.Threading;using TorviNia.Core.Models;
internal sealed class CadDesignMeshHashContext
{internal const string Prefix="m3:";internal const int LargeMeshVertices=100000;private static readonly ConditionalWeakTable<CadMeshData,Lazy<string>> MeshHashes=new();private readonly List<CadMeshData> _meshes=[];
/// <summary>
/// A fresh GUID per context keeps the marker from matching a real property name or another
/// context's marker.
/// </summary>
private readonly string _marker="$mesh-"+Guid.NewGuid().ToString("N");internal JsonSerializerOptions Options{get;} internal bool HasLargeMesh=>_meshes.Any(x =>x.Vertices.Length>=LargeMeshVertices);
/// <summary>
/// Each Insert(0, ...) puts its converter ahead of the earlier ones, so these take priority over
/// the container converters; BytesConverter, when added, ends up first.
/// </summary>
internal CadDesignMeshHashContext(bool summarizeBytes=false)
{Options=CadProjectSerializer.CreateContainerOptions();Options.Converters.Insert(0,new MeshConverter(this));Options.Converters.Insert(0,new DtoConverter(this));
if(summarizeBytes) Options.Converters.Insert(0,new BytesConverter());}
/// <summary>
/// The hash is cached per mesh instance only while that instance is alive; Lazy delays the hashing
/// until Value is read.
/// </summary>
internal static string MeshHash(CadMeshData mesh)=>MeshHashes.GetValue(mesh,key=>new(()=>{using var inc=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);using var a=new CadHashWriteStream(inc);
// The buffered stream is disposed first, so its remaining bytes reach the hash before
// GetHashAndReset.
using(var b=new BufferedStream(a,65536))CadBinaryMeshCodec.Write(key,b,CancellationToken.None);return Convert.ToHexString(inc.GetHashAndReset()).ToLowerInvariant();})).Value;
/// <summary>
/// The count is written before the add, so the index equals the mesh's position in _meshes, for
/// example 0 for the first mesh.
/// </summary>
private void Placeholder(Utf8JsonWriter writer,CadMeshData mesh){writer.WriteStartObject();writer.WriteNumber(_marker,_meshes.Count);writer.WriteEndObject();_meshes.Add(mesh);}
/// <summary>
/// Flushing once 65536 bytes are pending keeps the writer's buffer bounded on large documents.
/// </summary>
internal void WriteCanonical(Utf8JsonWriter writer,JsonElement element,bool meshHashes)
{if(writer.BytesPending>=65536)writer.Flush();if(element.ValueKind==JsonValueKind.Object){if(element.TryGetProperty(_marker,out var i)){var m=_meshes[i.GetInt32()];
if(!meshHashes){CadMeshDtoJsonConverter.WriteMesh(writer,m,Options,true);return;}writer.WriteStartObject();writer.WriteString("meshHash",MeshHash(m));writer.WriteNumber("meshHashVersion",3);writer.WriteEndObject();return;}
// Ordinal ordering makes the output independent of the source property order.
writer.WriteStartObject();foreach(var p in element.EnumerateObject().OrderBy(x =>x.Name,StringComparer.Ordinal)){writer.WritePropertyName(p.Name);WriteCanonical(writer,p.Value,meshHashes);}writer.WriteEndObject();return;}
if(element.ValueKind==JsonValueKind.Array){writer.WriteStartArray();foreach(var x in element.EnumerateArray())WriteCanonical(writer,x,meshHashes);writer.WriteEndArray();return;}element.WriteTo(writer);}
private sealed class DtoConverter(CadDesignMeshHashContext owner):JsonConverter<CadProjectV2MeshData>{public override CadProjectV2MeshData Read(ref Utf8JsonReader reader,Type typeToConvert,JsonSerializerOptions options)=>throw new NotSupportedException();
public override void Write(Utf8JsonWriter writer,CadProjectV2MeshData value,JsonSerializerOptions options)=>owner.Placeholder(writer,CadProjectV2Contract.ToDomain(value));}
private sealed class MeshConverter(CadDesignMeshHashContext owner):JsonConverter<CadMeshData>{public override CadMeshData Read(ref Utf8JsonReader reader,Type typeToConvert,JsonSerializerOptions options)=>throw new NotSupportedException();
public override void Write(Utf8JsonWriter writer,CadMeshData value,JsonSerializerOptions options)=>owner.Placeholder(writer,value);}
private sealed class BytesConverter:JsonConverter<byte[]>{public override byte[] Read(ref Utf8JsonReader reader,Type typeToConvert,JsonSerializerOptions options)=>throw new NotSupportedException();
/// <summary>
/// Used only when summarizeBytes is set; each byte array becomes its hash and length.
/// </summary>
public override void Write(Utf8JsonWriter writer,byte[] value,JsonSerializerOptions options){writer.WriteStartObject();writer.WriteString("byteHash",CadDesignArchiveContract.Hash(value));
writer.WriteNumber("byteLength",value.Length);writer.WriteEndObject();}}}
