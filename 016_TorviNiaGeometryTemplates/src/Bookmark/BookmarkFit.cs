/*
 * Finds an art scale percentage that lets the bookmark's art fit its layout zone. ToZone compares
 * the bounds of the unscaled art with the zone's bounds to get a starting ratio. It then rebuilds
 * the model at each candidate scale and shrinks the ratio by six percent after each failed try,
 * until no issue in Codes remains or 24 tries are used. Set supplies the overrides applied on each
 * try.
 */
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bookmark;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;
namespace TorviNia.Geometry.Templates.Bookmark;
public sealed record BookmarkFitResult(bool Ok,string? Why,double FromPercent,double ScalePercent,bool Resolved);
public static class BookmarkFit
{
 const double Shrink=0.94,MinimumPercent=5,MaximumPercent=400;const int Tries=24;
 public static IReadOnlyList<string> Codes{get;}=["contentOut","contentRod","holeHit","marginIn"];
 public static BookmarkFitResult ToZone(BookmarkInputs inputs,CancellationToken token=default)
 {
  ArgumentNullException.ThrowIfNull(inputs);
  var values=inputs.Values;var spec=BookmarkParameterResolver.Resolve(values,inputs.Raw);
  // A missing, non-finite or non-positive scale counts as 100.
  var art=spec.Art;double original=art.Scale is{} value&&double.IsFinite(value)&&value>0?value:100;
  var domains=BookmarkContent.FaceDomains(spec);
  if(!art.On||art.Items.Count==0||!domains.Item1||domains.Item3.Count==0)return new(false,"noArt",original,original,false);
  var raw=BookmarkModelBuilder.Build(spec,inputs,false,token).Content.Art;
  if(raw.Count==0||CookieCutterPlanar.Bounds(raw) is not{Width:>0,Height:>0}rawBox)return new(false,"noRegion",original,original,false);
  var zoneOption=BookmarkContent.ZoneOptions(domains.Item4,spec.Name.Direction);
  var zone=BookmarkContent.Zones(spec.Layout,domains.Item3,zoneOption.Item1,zoneOption.Item2);
  if(zone is null||CookieCutterPlanar.Bounds(zone.Art)is not{}zoneBox)return new(false,"noArt",original,original,false);
  // Example: raw 100×40 against zone 80×50 gives min(0.8, 1.25) × 0.94 = 0.752, so the first try
  // is 75 and the second is floor(100 × 0.70688) = 70.
  double ratio=Math.Min(zoneBox.Width/rawBox.Width,zoneBox.Height/rawBox.Height)*Shrink;
  double result=original;bool satisfied=false;
  for(int attempt=0;attempt<Tries&&!satisfied;attempt++)
  {
   // Floored, then clamped to 5..400, so repeated tries can return the same value at the lower
   // bound.
   token.ThrowIfCancellationRequested();result=Math.Max(MinimumPercent,Math.Min(MaximumPercent,Math.Floor(original*ratio)));
   var changed=BookmarkParameterResolver.Apply(values,Set(result));
   var model=BookmarkModelBuilder.Build(inputs with{Values=changed},false,token);
   var issues=model.AllIssues;satisfied=!issues.Any(i=>Codes.Contains(i.Code));if(!satisfied)ratio*=Shrink;
  }
  // Ok is true even when no try succeeded; Resolved false means ScalePercent is the last
  // candidate, which still raised an issue.
  return new(true,null,original,result,satisfied);
 }
 /// <summary>
 /// Writes scalePercent under i.sc and 0 under both i.dx and i.dy.
 /// </summary>
 public static IReadOnlyDictionary<string,TemplateParameterValue> Set(double scalePercent)=>new Dictionary<string,TemplateParameterValue>(StringComparer.Ordinal)
 {
  ["i.sc"]=new TemplateNumberValue(scalePercent),["i.dx"]=new TemplateNumberValue(0),["i.dy"]=new TemplateNumberValue(0)};
}
