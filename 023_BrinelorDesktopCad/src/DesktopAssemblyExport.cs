/*
 * Exports an assembly print snapshot as STL, 3MF, OBJ or GLB by writing everything into a hidden
 * staging directory beside the destination. OBJ output, and STL output with more than one object,
 * become a parts package with a JSON manifest of SHA-256 file hashes. Only after the caller's
 * ensureCurrent check passes is the stage moved onto the final path. The finally block deletes any
 * leftover stage whether the export succeeded, failed or was cancelled.
 */
namespace Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace; using TorviNia.Core.Models; using TorviNia.Core.Importing;
using System.Security.Cryptography; using System.Text; using System.Text.Json;
public sealed record DesktopAssemblyPartMesh(Guid PartId, string Name, CadPartPurpose Purpose,
    CadMeshData LocalMesh, CadAppearance Appearance)
{ public IReadOnlyList<Guid> OutputIds { get; init; } = []; }
/// <summary>同布局整套打印输入</summary>
public sealed record DesktopAssemblyPrintSnapshot(Guid ProjectId, long Revision, Guid LayoutId,
    CadAssemblyPrintBatch Batch, CadDocument OutputDocument, IReadOnlyList<string> Excluded)
{ public IReadOnlyList<DesktopAssemblyExclusion> Exclusions { get; init; } = []; }
/// <summary>
/// Unassigned reports only Count; other reasons show the name and the occurrence id as 32 hex
/// digits, and any reason other than NotSelected or Purchased reads as a reference part.
/// </summary>
public sealed record DesktopAssemblyExclusion(DesktopAssemblyExclusionReason Reason, string Name,
    Guid OccurrenceId, int Count = 1)
{ public string DiagnosticText => Reason is DesktopAssemblyExclusionReason.Unassigned
        ? $"{Count} 个未登记输出：不属于所选零件" : $"{Name} [{OccurrenceId:N}]：" +
        (Reason is DesktopAssemblyExclusionReason.NotSelected ? "本次未选中" : Reason is DesktopAssemblyExclusionReason.Purchased ? "外购件" : "参考件"); }
/// <summary>先写暂存和清单，校验通过后替换目标，避免留下不可发布的半成品</summary>
public static class DesktopAssemblyExport
{
 /// <summary>导出零件包或合并的毫米 STL/OBJ/GLB/3MF</summary>
 public static async Task<string> WriteAsync(DesktopCadMeshCompiler compiler, DesktopAssemblyPrintSnapshot snapshot,string destination,string format,Action ensureCurrent,CancellationToken cancellationToken=default){
  if(format is not ("stl" or "obj" or "glb" or "3mf"))throw new ArgumentException("未知制造格式。",nameof(format));
  var target=Path.GetFullPath(destination);var parent=Path.GetDirectoryName(target)!;Directory.CreateDirectory(parent);
  var stage=Path.Combine(parent,".assembly-"+Guid.NewGuid().ToString("N"));
  // && binds tighter than ||, so OBJ is always packaged and STL only with more than one object;
  // single-object STL, GLB and 3MF write one file.
  var package=format=="obj"||format=="stl"&&snapshot.OutputDocument.Objects.Count>1;
  // For example, "out/frame.stl" with three objects publishes the directory "out/frame-stl-parts".
  var finalTarget=package?Path.Combine(parent,Path.GetFileNameWithoutExtension(target)+"-"+format+"-parts"):target;
  // Checked before any staging work, because the directory move at the end cannot merge into an
  // existing directory.
  if(package&&Directory.Exists(finalTarget))throw new IOException("输出包目录已存在，请选择新名称，避免覆盖已有文件。");
  Directory.CreateDirectory(stage);
  try{var parts=new List<object>();
   if(format=="stl")foreach(var item in snapshot.OutputDocument.Objects){cancellationToken.ThrowIfCancellationRequested();
    // Each object is centered and dropped on its own, and that pose is recorded in the manifest
    // entry.
    var raw=compiler.CompileObjectForOperation(item);var pose=DesktopAssemblyGeometry.CenterAndDrop(raw,CadRigidPose.Identity);
    var model=ImportedMeshFactory.Create(DesktopAssemblyGeometry.Transform(raw,pose),item.Name,"#36C6D3",null,CadVector3.Zero)with{Id=item.Id};
    var file=package?$"part-{item.Id:N}.stl" : Path.GetFileName(target);
    await compiler.ExportStlAsync(new(new[]{model},new HashSet<Guid>()),Path.Combine(stage,file),cancellationToken);
    parts.Add(new{item.Id,item.Name,File=file,Pose=pose,Unit="mm"});
   }else if(format=="3mf"){
    var sources=snapshot.OutputDocument.Objects.Select(item=>(item.Id,item.Name,compiler.CompileObjectForOperation(item))).ToArray();
    var p=snapshot.Batch.Platform;var vertices=sources.SelectMany(x=>x.Item3.Vertices).Select(x=>x.Position).ToArray();
    // A missing platform size falls back to the extent of all compiled vertices on that axis, at
    // least 1 mm.
    var board=new BuildVolume(p.Width??Math.Max(1,vertices.Max(v=>v.X)-vertices.Min(v=>v.X)),p.Depth??Math.Max(1,vertices.Max(v=>v.Y)-vertices.Min(v=>v.Y)),p.Height??Math.Max(1,vertices.Max(v=>v.Z)-vertices.Min(v=>v.Z)));
    // Shifts every mesh by half the board width and depth in XY so the layout sits at the board
    // centre; Z is unchanged.
    var offset=CadRigidPose.Identity with{Origin=new(board.Width/2,board.Depth/2,0)};
    await WorkspaceMeshExporter.Export3mfAsync(sources.Select(x=>(x.Id,x.Name,DesktopAssemblyGeometry.Transform(x.Item3,offset))).ToArray(),Path.Combine(stage,Path.GetFileName(target)),snapshot.Batch.Id,snapshot.Batch.Name,board,cancellationToken);
   }else if(format=="obj")await compiler.ExportObjAsync(snapshot.OutputDocument,Path.Combine(stage,Path.GetFileName(target)),cancellationToken);
   else await compiler.ExportGlbAsync(snapshot.OutputDocument,Path.Combine(stage,Path.GetFileName(target)),cancellationToken);
   // Hashes are taken before the manifest is written, so manifest.json itself is not listed.
   if(package){var files=Directory.GetFiles(stage).Select(path=>new{Name=Path.GetFileName(path),Sha256=Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)))}).ToArray();
    await File.WriteAllTextAsync(Path.Combine(stage,"manifest.json"),JsonSerializer.Serialize(new{snapshot.ProjectId,snapshot.Revision,snapshot.LayoutId,snapshot.Batch,Unit="mm",Parts=parts,snapshot.Excluded,Files=files},new JsonSerializerOptions{WriteIndented=true}),cancellationToken);
   }
   // This is the last cancellation and staleness check before publishing; throwing here leaves the
   // destination untouched.
   cancellationToken.ThrowIfCancellationRequested();ensureCurrent();
   // A package moves the whole stage directory, while a single file overwrites any existing
   // target.
   if(package)Directory.Move(stage,finalTarget);else File.Move(Path.Combine(stage,Path.GetFileName(target)),finalTarget,true);
   return finalTarget;
  }finally{if(Directory.Exists(stage))Directory.Delete(stage,true);}
 }
}
