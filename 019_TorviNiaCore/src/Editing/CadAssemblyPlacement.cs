/*
 * Keeps an assembly's fixed connections and anchors consistent and computes each occurrence's
 * world pose from them. Validate enforces a forest: each child has one parent, no grounded part is
 * a child, there are no cycles, and every link uses either a stored relative pose or an anchor
 * pair with an offset. Evaluate resolves poses down each parent chain. The editing methods return
 * new documents built with record with-expressions, revalidating after an anchor or connection is
 * added.
 */
using TorviNia.Core.Models;
namespace TorviNia.Core.Editing;
public static class CadAssemblyPlacement{
 public static void Validate(CadAssembly assembly){
  if(assembly.Connections is null||assembly.Anchors is null||assembly.Connections.Count>1000||assembly.Anchors.Count>10000||assembly.Connections.Any(x=>x is null)||assembly.Anchors.Any(x=>x is null))throw new InvalidDataException("装配连接或锚点集合无效。");
  var ids=assembly.Occurrences.Select(x=>x.Id).ToHashSet();var anchors=new Dictionary<Guid,CadAssemblyAnchor>();
  foreach(var a in assembly.Anchors){if(a.Id==Guid.Empty||!anchors.TryAdd(a.Id,a)||!ids.Contains(a.OccurrenceId)||string.IsNullOrWhiteSpace(a.Name)||a.Name.Length>200||string.IsNullOrWhiteSpace(a.Source)||a.Source.Length>1000||a.Frame is null)throw new InvalidDataException("安装锚点身份、来源或局部框架无效。");a.Frame.Validate();}
  var children=new Dictionary<Guid,Guid>();var linkIds=new HashSet<Guid>();
  foreach(var link in assembly.Connections){
   // TryAdd on the child key rejects a second link to the same child, so each occurrence has at
   // most one parent and Evaluate can key links by ChildId.
   if(link.Id==Guid.Empty||!linkIds.Add(link.Id)||!ids.Contains(link.ParentId)||!ids.Contains(link.ChildId)||!children.TryAdd(link.ChildId,link.ParentId)||assembly.Occurrences.Single(x=>x.Id==link.ChildId).IsGrounded)throw new InvalidDataException("连接引用无效、子件重复绑定或固定基准不能作为子件。");
   var rigidMode=link.RelativePose is not null;
   // A stored relative pose excludes every anchor field, so exactly one placement rule governs
   // each link.
   if(rigidMode){link.RelativePose!.Validate();if(link.ParentAnchorId is not null||link.ChildAnchorId is not null||link.Offset is not null||link.OpposedAxes)throw new InvalidDataException("一条连接只能有一种权威放置规则。");continue;}
   if(link.Offset is null||link.ParentAnchorId is not {} pa||link.ChildAnchorId is not {} ca||!anchors.TryGetValue(pa,out var parent)||parent.OccurrenceId!=link.ParentId||!anchors.TryGetValue(ca,out var child)||child.OccurrenceId!=link.ChildId)throw new InvalidDataException("锚点固定缺少匹配的父子基准或偏移。");
   link.Offset.Validate();
  }
  // Walks each occurrence up its parent chain; revisiting an id means a loop, which would
  // otherwise make the recursion in Evaluate never end.
  foreach(var id in ids){var seen=new HashSet<Guid>();var current=id;while(children.TryGetValue(current,out var parent)){if(!seen.Add(current))throw new InvalidDataException("固定连接不能形成循环。");current=parent;}}
 }
 public static IReadOnlyDictionary<Guid,CadRigidPose> Evaluate(CadAssembly assembly){
  Validate(assembly);var links=assembly.Connections.ToDictionary(x=>x.ChildId);var result=new Dictionary<Guid,CadRigidPose>();
  CadRigidPose Resolve(Guid id){
   // Memoised, so each occurrence is resolved once even when many children share one parent chain.
   if(result.TryGetValue(id,out var known))return known;
   var occurrence=assembly.Occurrences.Single(x=>x.Id==id);
   // Occurrences with no incoming link are roots and keep their stored Pose.
   if(!links.TryGetValue(id,out var link))return result[id]=occurrence.Pose;
   // For anchor links, the chain is parent anchor frame, then offset, then an optional half-turn
   // from Euler angles (180,0,0), then the inverse child anchor frame. This places the child so
   // its anchor frame lands on the offset parent anchor frame.
   var relative=link.RelativePose??assembly.Anchors.Single(x=>x.Id==link.ParentAnchorId).Frame.Compose(link.Offset).Compose(link.OpposedAxes?CadRigidPose.FromEuler(CadVector3.Zero,new(180,0,0)):CadRigidPose.Identity).Compose(assembly.Anchors.Single(x=>x.Id==link.ChildAnchorId).Frame.Inverse());
   return result[id]=Resolve(link.ParentId).Compose(relative);
  }
  foreach(var occurrence in assembly.Occurrences)Resolve(occurrence.Id);
  return result;
 }
 public static CadDocument Move(CadDocument document,Guid id,CadRigidPose pose){
  // A connected child's pose comes from Evaluate, so a stored Pose on it would be ignored; the
  // part must be disconnected first.
  pose.Validate();var assembly=Required(document);if(assembly.Occurrences.Single(x=>x.Id==id).IsGrounded||assembly.Connections.Any(x=>x.ChildId==id))throw new InvalidOperationException("固定基准或固定子件不能直接移动；请解除固定或编辑连接。");
  return document with{Assembly=assembly with{Occurrences=[.. assembly.Occurrences.Select(x=>x.Id==id?x with{Pose=pose}:x)]}};
 }
 public static CadDocument Ground(CadDocument document,Guid id,bool grounded){
  var assembly=Required(document);if(assembly.Connections.Any(x=>x.ChildId==id))throw new InvalidOperationException("请先解除子件连接，再设置独立基准。");
  if(!assembly.Occurrences.Any(x=>x.Id==id))throw new InvalidOperationException("零件不存在。");
  return document with{Assembly=assembly with{Occurrences=[.. assembly.Occurrences.Select(x=>x.Id==id?x with{IsGrounded=grounded}:x)]}};
 }
 public static CadDocument Connect(CadDocument document,Guid parent,Guid child){
  // The relative pose parentWorld⁻¹·childWorld reproduces the child's current world pose, so
  // connecting does not move the child.
  var pose=Evaluate(Required(document));return AddConnection(document,new(Guid.NewGuid(),parent,child,pose[parent].Inverse().Compose(pose[child])));
 }
 public static CadDocument ConnectAnchors(CadDocument document,Guid parentAnchor,Guid childAnchor,CadRigidPose offset,bool opposedAxes=false){
  var assembly=Required(document);offset.Validate();
  var parent=assembly.Anchors.Single(x=>x.Id==parentAnchor);var child=assembly.Anchors.Single(x=>x.Id==childAnchor);
  if(parent.RequiresReview||child.RequiresReview)throw new InvalidOperationException("源几何已变化，请复核安装锚点后再对接。");
  return AddConnection(document,new(Guid.NewGuid(),parent.OccurrenceId,child.OccurrenceId,null,parentAnchor,childAnchor,offset){OpposedAxes=opposedAxes});
 }
 public static CadDocument Disconnect(CadDocument document,Guid child){
  // The current world pose is written into the occurrence before its link is removed, so the part
  // stays where it was. Its own children keep their links.
  var assembly=Required(document);var pose=Evaluate(assembly)[child];
  return document with{Assembly=assembly with{Connections=[.. assembly.Connections.Where(x=>x.ChildId!=child)],Occurrences=[.. assembly.Occurrences.Select(x=>x.Id==child?x with{Pose=pose}:x)]}};
 }
 public static CadDocument AddAnchor(CadDocument document,Guid part,string name,CadVector3 origin,CadVector3 primary,CadVector3 transverse){
  // Validating the whole next assembly checks the new anchor's part and name before the document
  // is replaced.
  var assembly=Required(document);var next=assembly with{Anchors=[.. assembly.Anchors,new(Guid.NewGuid(),part,name,CadRigidPose.FromAxes(origin,primary,transverse),"用户输入的局部坐标基准")]};Validate(next);return document with{Assembly=next};
 }
 /// <summary>
 /// Full revalidation catches duplicate parents, grounded children and cycles introduced by the new
 /// link. On failure the exception propagates and no new document is returned.
 /// </summary>
 static CadDocument AddConnection(CadDocument document,CadFixedConnection link){var assembly=Required(document);var next=assembly with{Connections=[.. assembly.Connections,link]};Validate(next);return document with{Assembly=next};}
 static CadAssembly Required(CadDocument document)=>document.Assembly??throw new InvalidOperationException("请先登记零件。");
}
