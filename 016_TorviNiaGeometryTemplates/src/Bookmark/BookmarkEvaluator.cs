/*
 * Evaluates bookmark inputs into a BookmarkEvaluation and keeps recent results in a small
 * process-wide cache. EvaluateCached, EvaluateAsync and SwitchEvaluation all pass through one
 * semaphore, so at most one evaluation runs through that path at a time. Each call then goes to
 * Run, which turns any exception other than cancellation into an "internal" issue. EvaluateCore
 * resolves the spec and builds the model, stops early at each failing stage, and otherwise adds
 * relation issues; each of its exits ends in Finish, which records evidence and builds the status.
 * Cache keys include global rule, check and fixture state, so changing any of these leaves old
 * entries unreachable.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;
namespace TorviNia.Geometry.Templates.Bookmark;
public static class BookmarkEvaluator
{
 public const double Eps=1e-7;
 public static IReadOnlySet<string> DiagnosticCodes{get;}=new HashSet<string>(BookmarkModelBuilder.DiagnosticErrorCodes,StringComparer.Ordinal);
 /// <summary>
 /// Cache and CacheOrder together form a first-in-first-out cache: CacheOrder keeps the insertion
 /// order so the oldest keys are removed once Cache holds more than CacheLimit entries.
 /// </summary>
 static readonly ConcurrentDictionary<string,BookmarkEvaluation> Cache=new(StringComparer.Ordinal);
 static readonly ConcurrentQueue<string> CacheOrder=new();
 /// <summary>
 /// A single-slot semaphore that serializes every EvaluateCached call, even for different keys.
 /// </summary>
 static readonly SemaphoreSlim Gate=new(1,1);
 const int CacheLimit=32;
 /// <summary>
 /// Test hook that makes EvaluateCached in the current async flow wait for delay before evaluating;
 /// disposing the result restores the previous delay, so scopes nest.
 /// </summary>
 public static IDisposable SlowEvaluationForTests(TimeSpan delay)
 {
  var before=SlowEvaluation.Value;SlowEvaluation.Value=delay;return new Scoped(()=>SlowEvaluation.Value=before);
 }
 sealed class Scoped(Action restore):IDisposable{public void Dispose()=>restore.Invoke();}
 static readonly AsyncLocal<TimeSpan?> SlowEvaluation=new();
 /// <summary>
 /// Clears this cache and the output, identity and geometry caches together, so no layer keeps
 /// results from before the reset.
 /// </summary>
 public static void ClearCaches()
 {
  Cache.Clear();while(CacheOrder.TryDequeue(out _)){}BookmarkOutput.ClearCache();BookmarkGenerator.ClearIdentityCache();BookmarkGeometryCache.ClearAll();
 }
 public static BookmarkEvaluation EvaluateCached(BookmarkInputs inputs,BookmarkDevice? device=null,CancellationToken token=default)
 {
  ArgumentNullException.ThrowIfNull(inputs);
  // While a test fixture override is active, the cache is neither read nor written, so fixture
  // results never mix with normal lookups.
  var key=CacheKey(inputs,device); bool overriden=BookmarkTestFixtures.HasOverride;
  if(!overriden&&Cache.TryGetValue(key,out var cached))return cached;
  // If the token is cancelled while waiting, Wait throws before the try block is entered, so no
  // Release is owed.
  Gate.Wait(token);
  try
  {
   // Second check: another caller may have stored this key while this one waited at the gate.
   if(!overriden&&Cache.TryGetValue(key,out cached))return cached;
   var slow=SlowEvaluation.Value;if(slow is not null)Task.Delay(slow.GetValueOrDefault(),token).GetAwaiter().GetResult();
   var value=Evaluate(inputs,device,token);
   // Pending results are not stored, so a later call evaluates again; TryAdd fails only for an
   // existing key, and the queue is then left alone, so each stored key is queued once.
   if(!value.Pending&&!overriden&&Cache.TryAdd(key,value))
   {
    // Example: with 32 entries, adding a 33rd queues its key, then dequeues and removes the
    // oldest, leaving 32.
    CacheOrder.Enqueue(key);while(Cache.Count>CacheLimit&&CacheOrder.TryDequeue(out var old))Cache.TryRemove(old,out _);
   }
   return value;
  }
  finally{Gate.Release();}
 }
 public static Task<BookmarkEvaluation> EvaluateAsync(BookmarkInputs inputs,BookmarkDevice? device=null,CancellationToken token=default)
 {
  // Runs the blocking cached evaluation on the thread pool; a token that is already cancelled
  // stops the task from starting.
  ArgumentNullException.ThrowIfNull(inputs);return Task.Run(()=>EvaluateCached(inputs,device,token),token);
 }
 public static BookmarkEvaluation? TryCached(BookmarkInputs inputs,BookmarkDevice? device=null)
 {
  // Lookup only: never evaluates and ignores the fixture override.
  ArgumentNullException.ThrowIfNull(inputs);return Cache.TryGetValue(CacheKey(inputs,device),out var value)?value:null;
 }
 public static string CacheKey(BookmarkInputs inputs,BookmarkDevice? device)
 {
  // Raw pairs are sorted ordinally, so dictionary order cannot change the key.
  ArgumentNullException.ThrowIfNull(inputs);var sb=new StringBuilder(BookmarkParameterResolver.InputKey(inputs.Values));
  if(inputs.Raw is not null&&inputs.Raw.Count>0)foreach(var pair in inputs.Raw.OrderBy(p=>p.Key,StringComparer.Ordinal))sb.Append("|raw:").Append(pair.Key).Append('=').Append(pair.Value);
  sb.Append("|t1:").Append(inputs.GlyphKey);
  // A null device maps to the default key, so null and an explicit default share entries.
  sb.Append("|dev:").Append((device??BookmarkDevice.Default).Key);
  // The current global rule and epoch are part of every key, so a change to either makes older
  // entries unreachable.
  sb.Append("|rule:").Append(inputs.Rule?.ToString(CultureInfo.InvariantCulture)??"-").Append(':').Append(BookmarkGeometryRules.Current).Append(':').Append(BookmarkGeometryRules.Epoch);
  sb.Append("|ck:").Append(BookmarkCheckRules.Current);
  sb.Append('|').Append(BookmarkTestFixtures.Key);return sb.ToString();
 }
 /// <summary>
 /// Evaluate passes store true and EvaluatePrecheck passes false to the model builder; neither uses
 /// the cache or the gate.
 /// </summary>
 public static BookmarkEvaluation Evaluate(BookmarkInputs inputs,BookmarkDevice? device=null,CancellationToken token=default)=>Run(inputs,device,true,token);
 public static BookmarkEvaluation EvaluatePrecheck(BookmarkInputs inputs,BookmarkDevice? device=null,CancellationToken token=default)=>Run(inputs,device,false,token);
 public static BookmarkSwitchEvaluation SwitchEvaluation(BookmarkInputs inputs,BookmarkDevice? device=null,CancellationToken token=default)
 {
  ArgumentNullException.ThrowIfNull(inputs);
  var result=EvaluateCached(inputs,device,token);
  // A size is reported only for a drawable result; errors carry only the Head of each entry in
  // result.Errors.
  var drawable=result.Drawable?result.EnvelopeSize:null;
  var errors=new List<string>();errors.AddRange(result.Errors.Select(i=>i.Head));
  return new(drawable,errors,result.Dims?.ActualHeight);
 }
 public static Func<IReadOnlyDictionary<string,TemplateParameterValue>,BookmarkSwitchEvaluation> SwitchEvaluator(
  Func<IReadOnlyDictionary<string,TemplateParameterValue>,BookmarkInputs>? inputs=null,BookmarkDevice? device=null)
 =>values=>SwitchEvaluation(inputs?.Invoke(values)??new BookmarkInputs(values,null),device);
 /// <summary>
 /// Recognizes mesh-stage issues: meshInvalid, def90, and island only when it has no Field;
 /// EvaluateCore removes these when it discards the mesh.
 /// </summary>
 public static bool IsMeshStage(BookmarkIssue issue){ArgumentNullException.ThrowIfNull(issue);return issue.Code is "meshInvalid" or "def90"||(issue.Code=="island"&&issue.Field==null);}
 static BookmarkEvaluation Run(BookmarkInputs inputs,BookmarkDevice? device,bool store,CancellationToken token)
 {
  ArgumentNullException.ThrowIfNull(inputs);
  try{return EvaluateCore(inputs,device,store,token);}
  catch(Exception exception) when(exception is not OperationCanceledException)
  {
   // The failed result still gets a resolved spec and the same cache key, then a single "internal"
   // error built from the exception message.
   var failed=new BookmarkEvaluation{Values=inputs.Values,Raw=inputs.Raw,Spec=BookmarkParameterResolver.Resolve(inputs.Values,inputs.Raw),Device=device??BookmarkDevice.Default,InputKey=CacheKey(inputs,device)};
   failed.Issues.Add(BookmarkIssue.Of("internal","error",BookmarkParameterResolver.Phrase("internal",exception.Message)));
   BookmarkStatusBuilder.Build(failed);return failed;
  }
 }
 static BookmarkEvaluation EvaluateCore(BookmarkInputs inputs,BookmarkDevice? device,bool store,CancellationToken token)
 {
  BookmarkTestFixtures.ThrowIfRequested();
  var values=inputs.Values;var spec=BookmarkParameterResolver.Resolve(values,inputs.Raw);
  // Rule precedence: the fixture rule, then the inputs' rule, then the current global rule.
  int rule=BookmarkTestFixtures.Rule??inputs.Rule??BookmarkGeometryRules.Current;
  var result=new BookmarkEvaluation{Values=values,Raw=inputs.Raw,Spec=spec,Rule=rule,Device=device??BookmarkDevice.Default,InputKey=CacheKey(inputs,device)};
  if(!BookmarkGeometryRules.IsKnown(rule))
  {result.Issues.Add(BookmarkIssue.Of("geoRule","error",BookmarkParameterResolver.Phrase("geoRule",rule.ToString(CultureInfo.InvariantCulture))));Finish(result,inputs);return result;}
  foreach(var issue in spec.Issues)result.Issues.Add(BookmarkIssue.FromBasic(issue));token.ThrowIfCancellationRequested();
  var model=BookmarkModelBuilder.Build(spec,inputs with{Rule=null},store,token);result.Model=model;
  // When geometry is not ready or the chain failed, memberMissing is added only if no earlier
  // error already explains the failure.
  if(!spec.GeometryReady||!model.Chain.Ok)
  {if(!result.Issues.Any(i=>i.IsError))result.Issues.Add(BookmarkIssue.Of("memberMissing","error",BookmarkParameterResolver.Phrase("memberMissing",BookmarkTemplateDefinition.RoleName("body"))));Finish(result,inputs);return result;}
  result.Edges=model.EdgeCount;result.Pending=model.TextPending;
  var mesh=model.Issues.Select(BookmarkIssue.FromModel).ToList();int budget=BookmarkTestFixtures.EdgeBudget??60000;
  // Counts as over budget only for a ready model whose own issues lack edgeBudget, so that issue
  // is never duplicated.
  bool overBudget=model.Ready&&model.EdgeCount>budget&&!mesh.Any(i=>i.Code=="edgeBudget");
  bool hasMesh=model.Body is not null&&model.Body.Mesh.TriangleIndices.Length>0;
  bool meshDropped=BookmarkTestFixtures.MemberDropped&&hasMesh;
  // Example: EdgeCount 61234 against budget 60000 removes the mesh-stage issues and adds an
  // edgeBudget error that shows "61,234" and "60,000" and carries Count 61234; the result is not
  // drawable.
  if(overBudget||meshDropped)
  {
   mesh=mesh.Where(i=>!IsMeshStage(i)).ToList();
   if(overBudget)mesh.Add(BookmarkIssue.FromModel(new("edgeBudget","error",BookmarkParameterResolver.Phrase("edgeBudget",model.EdgeCount.ToString("N0",CultureInfo.InvariantCulture),budget.ToString("N0",CultureInfo.InvariantCulture))){Count=model.EdgeCount}));
  }
  // Pending text returns before the mesh check, leaving Drawable false with no memberMissing
  // added.
  result.Issues.AddRange(mesh);if(result.Pending){Finish(result,inputs);return result;}
  if(!hasMesh||overBudget||meshDropped)
  {
   // Over budget already has its error; a dropped mesh always gets memberMissing; a missing mesh
   // gets it only if no other error is present.
   if(!overBudget&&(meshDropped||!result.Issues.Any(i=>i.IsError)))result.Issues.Add(BookmarkIssue.Of("memberMissing","error",BookmarkParameterResolver.Phrase("memberMissing",BookmarkTemplateDefinition.RoleName("body"))));
   Finish(result,inputs);return result;
  }
  // Success path: the body becomes the only member, and the envelope comes from its box and size.
  result.Body=model.Body;result.Drawable=true;result.DiagnosticOnly=model.DiagnosticOnly;result.Members=["body"];result.EnvelopeBox=model.Body!.Box;result.EnvelopeSize=model.Body.Size;result.Default90=model.Default90;
  token.ThrowIfCancellationRequested();
  var relations=BookmarkRelations.Evaluate(BookmarkRelationInput.From(spec,model.Field),token);
  result.Relations=relations;
  foreach(var issue in BookmarkRelations.Issues(relations))result.Issues.Add(BookmarkIssue.FromRelation(issue));
  if(spec.IsS03)result.Issues.Add(BookmarkStatusBuilder.ClipPending(model.Chain));
  // Added to every drawable result, after any clip-pending issue.
  result.Issues.Add(BookmarkStatusBuilder.RealUnverified());
  Finish(result,inputs);return result;
 }
 static void Finish(BookmarkEvaluation r,BookmarkInputs inputs)
 {
  // Records evidence for each kind before the status is built from the result.
  var facts=r.Facts;foreach(var kind in BookmarkTemplateDefinition.EvidenceKinds)r.Evidence[kind]=BookmarkParameterResolver.RecordState(r.Values,facts,kind,inputs.Raw);
  BookmarkStatusBuilder.Build(r);
 }
}
