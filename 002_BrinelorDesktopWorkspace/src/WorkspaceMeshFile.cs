/*
 * Stores a mesh in a binary cache file and reads it back. The file has a 56-byte header (magic,
 * version 2, vertex count, index count, stride, and 32 identity bytes at offset 24), then the raw
 * vertex bytes, the raw index bytes, and a trailing SHA-256 of everything before it. Write builds
 * the file under a temporary name and moves it over the target. Read checks the header, the
 * identity, the exact length and the hash before it returns a validated mesh. Both methods copy
 * structs as raw memory, so both first call EnsureLayout.
 */
using TorviNia.Core.Models;using Brinelor.Desktop.Resources;using System.Buffers.Binary;using System.Runtime.InteropServices;using System.Security.Cryptography;using System.Text;
namespace Brinelor.Desktop.Workspace;internal static class WorkspaceMeshFile{private const long Magic=0x31304853454D5050;private const int HeaderBytes=56,VertexBytes=64,ChunkBytes=256*1024;
/// <summary>
/// A 64-character hex identity decodes to exactly the 32 bytes at header[24..56]. Without one,
/// those bytes stay zero from Clear. FileMode.CreateNew on a GUID-named temp file will not reuse an
/// existing file. The BinaryWriter is used only to append the final hash.
/// </summary>
internal static void Write(string path,CadMeshData mesh,CancellationToken token,bool validateInput=true,string? identity=null){EnsureLayout();if(identity is not null&&(identity.Length!=64||!identity.All(Uri.IsHexDigit)))throw new ArgumentException("Mesh identity must be SHA-256 hexadecimal.",nameof(identity));if(validateInput)mesh.Validate(token);var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,ChunkBytes)){using var writer=new BinaryWriter(stream,Encoding.UTF8,true);using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);Span<byte> header=stackalloc byte[HeaderBytes];header.Clear();BinaryPrimitives.WriteInt64LittleEndian(header,Magic);BinaryPrimitives.WriteInt32LittleEndian(header[8..],2);BinaryPrimitives.WriteInt32LittleEndian(header[12..],mesh.Vertices.Length);BinaryPrimitives.WriteInt32LittleEndian(header[16..],mesh.TriangleIndices.Length);BinaryPrimitives.WriteInt32LittleEndian(header[20..],VertexBytes);if(identity is not null)Convert.FromHexString(identity).CopyTo(header[24..]);stream.Write(header);hash.AppendData(header);Write(MemoryMarshal.AsBytes(mesh.Vertices.AsSpan()),token,stream,hash);Write(MemoryMarshal.AsBytes(mesh.TriangleIndices.AsSpan()),token,stream,hash);writer.Write(hash.GetHashAndReset());
// Flush(true) pushes the bytes to disk before the move. The cancellation check after the stream
// closes keeps a cancelled write from replacing the target. The finally block removes the temp
// file whenever the move did not happen.
stream.Flush(true);}token.ThrowIfCancellationRequested();File.Move(temp,path,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
internal static CadMeshData Read(string path,CancellationToken token,string? expectedIdentity=null){EnsureLayout();using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,ChunkBytes,FileOptions.SequentialScan);using var reader=new BinaryReader(stream,Encoding.UTF8,true);
// 88 bytes is the smallest possible file: a 56-byte header plus a 32-byte hash with no payload.
if(stream.Length<88)throw new InvalidDataException("Truncated mesh header.");Span<byte> header=stackalloc byte[HeaderBytes];stream.ReadExactly(header);if(BinaryPrimitives.ReadInt64LittleEndian(header)!=Magic||BinaryPrimitives.ReadInt32LittleEndian(header[8..])!=2)throw new InvalidDataException("Invalid mesh cache format.");int vertexCount=BinaryPrimitives.ReadInt32LittleEndian(header[12..]),indexCount=BinaryPrimitives.ReadInt32LittleEndian(header[16..]),stride=BinaryPrimitives.ReadInt32LittleEndian(header[20..]);var expected=expectedIdentity is null?new byte[32]:Convert.FromHexString(expectedIdentity);
// The identity must equal the one Write stored; with no expected identity, the stored bytes must
// be all zero. Counts are capped at 30,000,000, and the index count must be a multiple of 3.
if(expected.Length!=32||!CryptographicOperations.FixedTimeEquals(expected,header[24..]))throw new InvalidDataException("Mesh source identity mismatch.");if(vertexCount is < 3 or > 30_000_000||indexCount is < 3 or > 30_000_000||indexCount%3!=0||stride!=VertexBytes)throw new InvalidDataException("Invalid mesh cache declaration.");
// The length must match exactly. For example, 3 vertices and 3 indices give 56+192+12+32=292
// bytes. This also guarantees that exactly 32 bytes remain for the hash after the payload. The
// payload size is reserved in the shared budget before allocating, and the reservation is released
// when the method returns.
long vertexLength=checked((long)vertexCount*VertexBytes),indexLength=checked((long)indexCount*4);if(stream.Length!=checked(HeaderBytes+vertexLength+indexLength+32))throw new InvalidDataException("Truncated or oversized mesh cache.");using var reservation=ResourceBudget.Shared.Reserve(vertexLength+indexLength,"IpcReceive",token);
var vertices=reservation.Allocate(vertexLength,()=>new CadMeshVertex[vertexCount]);var indices=reservation.Allocate(indexLength,()=>new int[indexCount]);using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);hash.AppendData(header);
// Reads straight into the arrays' memory in chunks of up to 256 KiB, hashing each chunk and
// checking cancellation between chunks.
void Read(Span<byte> bytes){while(!bytes.IsEmpty){token.ThrowIfCancellationRequested();int chunk=Math.Min(ChunkBytes,bytes.Length);stream.ReadExactly(bytes[..chunk]);hash.AppendData(bytes[..chunk]);bytes=bytes[chunk..];}}
// The result is validated again under the desktop limits after the checksum passes.
Read(MemoryMarshal.AsBytes(vertices.AsSpan()));Read(MemoryMarshal.AsBytes(indices.AsSpan()));if(!CryptographicOperations.FixedTimeEquals(reader.ReadBytes(32),hash.GetHashAndReset()))throw new InvalidDataException("Mesh cache checksum mismatch.");var result=new CadMeshData(vertices,indices){Limits=CadMeshLimits.Desktop};result.Validate(token);return result;}
/// <summary>
/// The raw copy is only correct when the platform is little-endian and a vertex is exactly 64
/// bytes.
/// </summary>
private static void EnsureLayout(){if(!BitConverter.IsLittleEndian||Marshal.SizeOf<CadMeshVertex>()!=VertexBytes)throw new PlatformNotSupportedException("Mesh IPC layout is unavailable on this platform.");}
/// <summary>
/// Mirrors the local reader: chunked writes that feed the same hash the header started.
/// </summary>
private static void Write(ReadOnlySpan<byte> bytes,CancellationToken token,FileStream stream,IncrementalHash hash){while(!bytes.IsEmpty){token.ThrowIfCancellationRequested();int chunk=Math.Min(ChunkBytes,bytes.Length);stream.Write(bytes[..chunk]);hash.AppendData(bytes[..chunk]);bytes=bytes[chunk..];}}}
