/*
 * Writes the prepared item meshes as STL files into a new output directory, one file per item or,
 * where an item can be split, one file each for its main and accent parts. Files are first written
 * to a randomly named staging directory beside the target. The staging directory is renamed to the
 * target only after every file is written and the source is confirmed unchanged. Each written file
 * is returned as a record with its triangle count and a SHA-256 hash.
 */
using System.IO;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using Brinelor.Desktop.Shared;

namespace Brinelor.Desktop.Cad;
public sealed record DesktopColorPartFile(Guid ItemId,string Name,string Part,string FileName,int TriangleCount,string Sha256,string SplitBlocker);
public static class DesktopColorPartsOutput
{
 public static async Task<IReadOnlyList<DesktopColorPartFile>> WriteAsync(CadDocument document, IReadOnlyList<Guid> itemIds, IReadOnlyList<DesktopDesignItemMesh> prepared, string destinationDirectory, bool perItemPlacement, bool centerAndDrop, (string First,string Second) partNames, Func<bool> stillCurrent, CancellationToken token = default)
 { ArgumentNullException.ThrowIfNull(document); ArgumentNullException.ThrowIfNull(prepared); ArgumentNullException.ThrowIfNull(stillCurrent);
  // The prepared meshes must list exactly the frozen item ids, in the same order, so that each
  // output file matches the range the caller confirmed.
  if(!prepared.Select(x=>x.ItemId).SequenceEqual(itemIds)) throw new InvalidOperationException("预检网格与冻结范围不一致。");
  if(!stillCurrent()) throw new InvalidOperationException("预检后物品源已改变，请重新确认。");
  // The target must not exist yet, so an existing folder or file is never merged into or
  // overwritten.
  var target=Path.GetFullPath(destinationDirectory); if(Directory.Exists(target)||File.Exists(target)) throw new IOException("输出目录已存在，请选择新名称。");
  var parent=Path.GetDirectoryName(target)??throw new ArgumentException("输出目录无效。",nameof(destinationDirectory)); Directory.CreateDirectory(parent);
  // The staging folder sits in the same parent as the target, so the final Directory.Move is a
  // rename inside one volume.
  var stage=Path.Combine(parent,".color-parts-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
  try
  {
   var files=new List<DesktopColorPartFile>(); var used=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   foreach(var raw in DesktopMultiItemOutput.ProjectPlacement(prepared,perItemPlacement,centerAndDrop))
    {
     token.ThrowIfCancellationRequested();
     // Splitting runs off the calling thread, and the token is passed into the split itself so a
     // long split can be cancelled.
     var split=await Task.Run(()=>PreparePieces(document,raw,token),token).ConfigureAwait(false);
     foreach(var part in split.Pieces)
      {
       // The part name chooses the suffix: "main" gets "-" plus the stem of partNames.First,
       // "accent" gets "-" plus the stem of partNames.Second, and a "whole" piece gets none.
       var suffix=part.Part=="main"?"-"+PartStem(partNames.First):part.Part=="accent"?"-"+PartStem(partNames.Second):"";
       var stl=await Task.Run(()=>StlMeshExporter.Export(part.Mesh),token).ConfigureAwait(false);
       // The used set ignores case, so names that differ only in letter case are made unique
       // before they are written.
       var file=PortableFileName.Unique(used,raw.Name,suffix+".stl",raw.ItemId);
       await DesktopMultiItemOutput.WriteNewStagedFileAsync(Path.Combine(stage,file),stl.Data,token).ConfigureAwait(false);
       // The hash is taken from the exact bytes written and stored as lowercase hex. Blocker holds
       // the reason an item stayed whole, and is null for split items.
       files.Add(new DesktopColorPartFile(raw.ItemId,raw.Name,part.Part,file,stl.TriangleCount,Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stl.Data)).ToLowerInvariant(),split.Blocker!));
      }
    }
   // The source is checked again after all writing, because it may have changed while the files
   // were being written.
   token.ThrowIfCancellationRequested(); if(!stillCurrent()) throw new InvalidOperationException("写盘期间相关工程源已改变，请重新确认。");
   if(Directory.Exists(target)||File.Exists(target)) throw new IOException("输出目录已被占用，请重新选择名称。");
   // After a successful move the stage path no longer exists, so the cleanup below only removes a
   // staging folder that was left after a failure or cancellation.
   Directory.Move(stage,target); return files;
  }
  finally { if(Directory.Exists(stage)) Directory.Delete(stage,true); }
 }
 private static (IReadOnlyList<(string Part,CadMeshData Mesh)> Pieces,string? Blocker) PreparePieces(CadDocument document, DesktopDesignItemMesh item, CancellationToken token)
 { token.ThrowIfCancellationRequested(); var split=DesktopTemplateAccentOutput.Split(document,item.ItemId,item.Mesh,out var blocker,token); return split is null?(new[]{("whole",item.Mesh)},blocker):(new[]{("main",split.Main),("accent",split.Accent)},null); }
 private static string PartStem(string name)=>PortableFileName.LimitUtf8(DesktopMultiItemOutput.SafeFileStem(name),48);
}
