/*
 * Holds a CadQuery Python source with bounded numeric parameters, checks it, and round-trips it
 * through a fixed seven-property JSON payload. Payload always validates before serialising. Read
 * rebuilds the record from a payload and revalidates it, then requires that re-serialising gives
 * the same canonical hash. ChangeValues and RequireValueEdit allow value edits only and reject
 * structural changes. CadPythonRequirements turns the CadPythonGoals result into a bound-goals
 * document.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
namespace TorviNia.AiServer.Contracts;
public sealed record CadPythonParameter(string Id,string Label,string Unit,double Value,double Minimum,double Maximum);
public sealed record CadPythonDecision(bool CanSave,bool CanPreparePrint,bool CanAdopt,string Category,string Message);
public sealed record CadPythonSource(string Code,IReadOnlyList<CadPythonParameter> Parameters,string? Checkpoint=null)
{
  public const string Kind="cadquery_python_v1";
  public const string Policy="native-python-v1";
  public const string Runtime="cadquery-2.8.0-occt-7.9.3.1.1";
  /// <summary>
  /// Every failure shares one error code. The rules are: non-blank code of at most 128 KiB of
  /// UTF-8, 1 to 32 parameters, unique ids (ordinal), finite bounds within ±100000, and min ≤ value
  /// ≤ max. A "count" value must be integral, so 2.5 fails. A checkpoint looks like "name:7", with
  /// a suffix from 1 to 99.
  /// </summary>
  public void Validate(){if(string.IsNullOrWhiteSpace(Code)||Encoding.UTF8.GetByteCount(Code)>128*1024||Parameters is not {Count:>=1 and <=32}||
    Parameters.Any(p=>p is null||!Regex.IsMatch(p.Id??"","^[a-z][a-z0-9_]{0,47}$")||string.IsNullOrWhiteSpace(p.Label)||p.Label.Length>80||p.Unit is not("mm" or "deg" or "count" or "ratio")||!double.IsFinite(p.Value)||!double.IsFinite(p.Minimum)||!double.IsFinite(p.Maximum)||Math.Abs(p.Minimum)>100000||Math.Abs(p.Maximum)>100000||p.Minimum>p.Maximum||p.Value<p.Minimum||p.Value>p.Maximum||(p.Unit=="count"&&p.Value!=Math.Truncate(p.Value)))||
    Parameters.Select(p=>p.Id).Distinct(StringComparer.Ordinal).Count()!=Parameters.Count||(Checkpoint is not null&&!Regex.IsMatch(Checkpoint,"^[A-Za-z0-9_-]{1,64}:[1-9][0-9]?$")))throw new InvalidDataException("PYTHON_SOURCE_INVALID");}
  /// <summary>
  /// Values and metadata are split. Values go into a map keyed by id, and labels, units and bounds
  /// go into parameter_contract. A null checkpoint is still written, so the payload keeps seven
  /// properties.
  /// </summary>
  public JsonElement Payload(){Validate();return JsonSerializer.SerializeToElement(new{source_kind=Kind,code=Code,runtime=Runtime,policy=Policy,checkpoint=Checkpoint,parameters=Parameters.ToDictionary(p=>p.Id,p=>p.Value,StringComparer.Ordinal),parameter_contract=Parameters.Select(p=>new{id=p.Id,label=p.Label,unit=p.Unit,minimum=p.Minimum,maximum=p.Maximum})});}
  public static bool IsNative(JsonElement payload)=>payload.ValueKind==JsonValueKind.Object&&payload.TryGetProperty("source_kind",out var kind)&&kind.ValueKind==JsonValueKind.String&&kind.GetString()==Kind;
  /// <summary>
  /// The property count, runtime and policy must match exactly. Missing keys, wrong JSON kinds and
  /// duplicate ids raise library exceptions, which are rewrapped as PYTHON_SOURCE_INVALID.
  /// </summary>
  public static CadPythonSource Read(JsonElement payload){try{if(!IsNative(payload)||payload.EnumerateObject().Count()!=7||payload.GetProperty("runtime").GetString()!=Runtime||payload.GetProperty("policy").GetString()!=Policy)throw new InvalidDataException("PYTHON_SOURCE_INVALID");
    // Each contract entry takes its value by looking up its id in the values map.
    var values=payload.GetProperty("parameters");var parameters=payload.GetProperty("parameter_contract").EnumerateArray().Select(p=>new CadPythonParameter(p.GetProperty("id").GetString()!,p.GetProperty("label").GetString()!,p.GetProperty("unit").GetString()!,values.GetProperty(p.GetProperty("id").GetString()!).GetDouble(),p.GetProperty("minimum").GetDouble(),p.GetProperty("maximum").GetDouble())).ToArray();
    // The hash check rejects anything that Payload would not reproduce, such as extra fields in
    // contract entries or values for ids that are not in the contract.
    var result=new CadPythonSource(payload.GetProperty("code").GetString()!,parameters,payload.GetProperty("checkpoint").GetString());result.Validate();if(CadOperationsCanonicalJson.Hash(payload)!=result.InputHash())throw new InvalidDataException("PYTHON_SOURCE_INVALID");return result;
  }catch(Exception ex) when(ex is KeyNotFoundException or InvalidOperationException or FormatException or OverflowException or ArgumentException){throw new InvalidDataException("PYTHON_SOURCE_INVALID",ex);}}
  public string CodeHash()=>CadCanonicalJson.ResourceHash(Encoding.UTF8.GetBytes(Code));
  public string InputHash()=>CadOperationsCanonicalJson.Hash(Payload());
  /// <summary>
  /// Ids left out keep their values. The edited record is revalidated, so a value above its maximum
  /// throws.
  /// </summary>
  public CadPythonSource ChangeValues(IReadOnlyDictionary<string,double> values){Validate();if(values.Keys.Except(Parameters.Select(p=>p.Id),StringComparer.Ordinal).Any())throw new InvalidDataException("PYTHON_PARAMETER_UNKNOWN");
    var result=this with{Parameters=Parameters.Select(p=>values.TryGetValue(p.Id,out var value)?p with{Value=value}:p).ToArray()};result.Validate();return result;}
  /// <summary>
  /// Applying the candidate's values to this source must reproduce the candidate's hash, so code,
  /// labels, units, bounds, checkpoint and parameter order must all match. An added id fails
  /// earlier with PYTHON_PARAMETER_UNKNOWN.
  /// </summary>
  public void RequireValueEdit(CadPythonSource candidate){candidate.Validate();if(ChangeValues(candidate.Parameters.ToDictionary(p=>p.Id,p=>p.Value,StringComparer.Ordinal)).InputHash()!=candidate.InputHash())throw new InvalidDataException("PARAMETER_STRUCTURE_CHANGED");
    // At least one value must actually differ.
    if(InputHash()==candidate.InputHash())throw new InvalidDataException("PARAMETERS_UNCHANGED");}
}
public static class CadPythonRequirements
{
  public static JsonElement Evaluate(CadPythonSource source,JsonElement manifest,string target,JsonElement review,string imageHash)
  {
    var goals=CadPythonGoals.Evaluate(source,manifest);
    // verified is true only when the goal state is "supported".
    return JsonSerializer.SerializeToElement(new{schema_version="native-goals-v1",source_hash=manifest.GetProperty("source_hash").GetString()!,manifest_source_hash=manifest.GetProperty("candidate_source_hash").GetString()!,image_hash=imageHash,target,verified=goals.State=="supported",state=goals.State,validation_scope="bound_goals_only",results=goals.Results});
  }
  public static bool IsVerified(CadPythonSource source,JsonElement manifest)=>CadPythonGoals.Evaluate(source,manifest).State=="supported";
}
