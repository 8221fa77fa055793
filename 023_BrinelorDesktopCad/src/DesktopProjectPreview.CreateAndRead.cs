/*
 * Builds and reads a size-bounded preview for a zipped CAD project. CreateAsync compiles the
 * snapshot's meshes, takes their bounding box and renders an isometric PNG; when the model is too
 * large or rendering fails, it returns only the summary. ReadAsync opens the archive and checks
 * the manifest. It then checks the summary and PNG against lengths and SHA-256 hashes in the
 * manifest's preview descriptor, and checks the summary's model hash against model.json. A failed
 * check returns null or drops only the PNG.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using SkiaSharp;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Brinelor.Desktop.Cad;
public static class DesktopProjectPreview
{
    /// <summary>
    /// Caps are 64 KiB of summary JSON, 2 MiB of PNG and 1,048,576 decoded pixels (for example 1024
    /// by 1024); the summary cap also sets the file buffer size in OpenReadSnapshot.
    /// </summary>
    public const int MaximumSummaryBytes=65536,MaximumPngBytes=2097152,MaximumPixels=1048576;
    private static readonly JsonSerializerOptions Options=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,MaxDepth=16};
    public static async Task<DesktopProjectPreviewData> CreateAsync(CadProjectSnapshot snapshot,string name,string modelHash,CancellationToken cancellationToken=default)
    {
        // The name is cut to 256 characters so the reader's length check accepts it; bounds and
        // size stay empty until rendering succeeds.
        var summary=new DesktopProjectPreviewSummary(1,name.Length<=256?name:name[..256],snapshot.Document.Objects.Count,modelHash,null,null,0,0);
        // Rendering is skipped above 256 objects or 300,000 triangle indices in total; objects
        // without mesh data count as zero, and the long sum cannot overflow.
        if(snapshot.Document.Objects.Count>256||snapshot.Document.Objects.Sum(static item=>(long)(item.MeshData?.TriangleIndices.Length??0))>300_000)
            return new(summary);
        try {
            using var compiler=new DesktopCadMeshCompiler(null);
            var data=await compiler.CompileForExportAsync(snapshot.Document,100_000,cancellationToken).ConfigureAwait(false);
            var vertices=data.Vertices;
            // Min and Max throw InvalidOperationException on an empty vertex list, which the catch
            // below turns into a summary-only result.
            var minimum=new CadVector3(vertices.Min(static v=>v.Position.X),vertices.Min(static v=>v.Position.Y),vertices.Min(static v=>v.Position.Z));
            var maximum=new CadVector3(vertices.Max(static v=>v.Position.X),vertices.Max(static v=>v.Position.Y),vertices.Max(static v=>v.Position.Z));
            var view=DesktopProjectPreviewRenderer.RenderIsometric(data,cancellationToken);
            var png=Convert.FromBase64String(view.Base64);
            // The rendered image gets the same checks the reader applies, so the result never
            // holds a PNG that ReadAsync would reject.
            ValidatePng(png,view.Width,view.Height);
            return new(summary with{Minimum=minimum,Maximum=maximum,Width=view.Width,Height=view.Height},png);
        } catch (Exception ex) when(ex is InvalidDataException||ex is InvalidOperationException||ex is NotSupportedException){ return new(summary); }
    }
    public static async Task<DesktopProjectPreviewData?> ReadAsync(string path,CancellationToken cancellationToken=default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try {
            await using var input=OpenReadSnapshot(path);
            // The file size is checked against the compressed budget before the zip directory is
            // parsed.
            if(input.Length>CadProjectResourceBudget.Default.MaximumCompressedBytes)return null;
            using var archive=new ZipArchive(input,ZipArchiveMode.Read);
            // Archives with more than 10,008 entries or duplicate ordinal names are rejected, so
            // each GetEntry lookup below is unambiguous.
            if(archive.Entries.Count>10008||archive.Entries.Select(static e=>e.FullName).Distinct(StringComparer.Ordinal).Count()!=archive.Entries.Count)return null;
            // A missing or oversized manifest makes ReadBounded throw InvalidDataException, which
            // ends as null.
            var bytes=ReadBounded(archive.GetEntry("manifest.json"),4096,cancellationToken);
            using var document=JsonDocument.Parse(bytes,new(){MaxDepth=16});
            // A missing "format" key makes GetProperty throw KeyNotFoundException, which is caught
            // as null.
            var root=document.RootElement;if(root.GetProperty("format").GetString()!="selritiax"||!root.TryGetProperty("preview",out var descriptor)||descriptor.ValueKind!=JsonValueKind.Object)return null;
            var summaryBytes=ReadBounded(archive.GetEntry("preview.json"),MaximumSummaryBytes,cancellationToken);
            if(!Matches(summaryBytes,descriptor,"summaryLength","summaryHash"))return null;
            var summary=JsonSerializer.Deserialize<DesktopProjectPreviewSummary>(summaryBytes,Options);
            // The descriptor and summary must name the same model hash, which is then checked
            // against model.json itself.
            if(summary is null||summary.Version!=1||summary.Name is null||summary.Name.Length>256||summary.ObjectCount<0||summary.ModelHash!=descriptor.GetProperty("modelHash").GetString())return null;
            var model=archive.GetEntry("model.json");if(model is null||model.Length>33_554_432L)return null;
            // model.json, up to 32 MiB, is hashed as a stream and compared in lowercase hex, the
            // same form Hash produces.
            await using(var modelStream=model.Open())if(Convert.ToHexString(await SHA256.HashDataAsync(modelStream,cancellationToken).ConfigureAwait(false)).ToLowerInvariant()!=summary.ModelHash)return null;
            byte[]? png=null;
            // A bad PNG is dropped here, and the verified summary is still returned.
            if(descriptor.TryGetProperty("pngLength",out var pngLength)&&pngLength.GetInt64()>0)
                try{
                    png=ReadBounded(archive.GetEntry("preview.png"),MaximumPngBytes,cancellationToken);
                    if(!Matches(png,descriptor,"pngLength","pngHash"))
                        png=null;
                    else
                        ValidatePng(png,summary.Width,summary.Height);
                }
                catch(Exception ex)when(ex is InvalidDataException or System.Text.Json.JsonException or ArgumentException)
                {png=null;}
            return new(summary,png);
        } catch (Exception ex) when(ex is IOException or InvalidDataException or System.Text.Json.JsonException or InvalidOperationException or KeyNotFoundException or ArgumentException){return null;}
    }
    internal static byte[] Serialize(DesktopProjectPreviewSummary summary)=>JsonSerializer.SerializeToUtf8Bytes(summary,Options);
    /// <summary>
    /// FileShare.Delete lets other processes delete or rename the file while it is open for
    /// reading.
    /// </summary>
    internal static FileStream OpenReadSnapshot(string path)=>new(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete,MaximumSummaryBytes,FileOptions.Asynchronous|FileOptions.SequentialScan);
    internal static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    private static bool Matches(byte[] bytes,JsonElement descriptor,string lengthKey,string hashKey)=>bytes.Length==descriptor.GetProperty(lengthKey).GetInt64()&&Hash(bytes)==descriptor.GetProperty(hashKey).GetString();
    /// <summary>
    /// The declared entry length is checked against the cap before allocating. The stream must then
    /// end exactly there, and extra bytes throw InvalidDataException.
    /// </summary>
    private static byte[] ReadBounded(ZipArchiveEntry? entry,int maximum,CancellationToken token)
    {if(entry is null||entry.Length<0||entry.Length>maximum)throw new InvalidDataException("工程预览超限或缺失。");token.ThrowIfCancellationRequested();var bytes=new byte[checked((int)entry.Length)];using(var input=entry.Open()){input.ReadExactly(bytes);if(input.ReadByte()!=-1)throw new InvalidDataException("工程预览长度不符。");token.ThrowIfCancellationRequested();return bytes;}}
    /// <summary>
    /// Cheap checks run first: caps, positive size and the fixed 8-byte signature. Then the codec's
    /// dimensions must match, and a full decode catches corrupt image data.
    /// </summary>
    private static void ValidatePng(byte[] png,int width,int height)
    {if(png.Length>MaximumPngBytes||width<=0||height<=0||(long)width*height>MaximumPixels||png.Length<8||!png.AsSpan(0,8).SequenceEqual(new byte[]{137,80,78,71,13,10,26,10}))throw new InvalidDataException("缩略图编码或像素超限。");using var stream=new SKMemoryStream(png);using var codec=SKCodec.Create(stream)??throw new InvalidDataException("缩略图尺寸不一致。");if(codec.Info.Width!=width||codec.Info.Height!=height)throw new InvalidDataException("缩略图尺寸不一致。");using var _=SKBitmap.Decode(codec)??throw new InvalidDataException("缩略图损坏。");}
}
/// <summary>
/// Holds a rendered image as width, height and Base64 PNG text, which CreateAsync decodes to bytes.
/// </summary>
internal sealed record DesktopProjectPreviewView(int Width,int Height,string Base64);
