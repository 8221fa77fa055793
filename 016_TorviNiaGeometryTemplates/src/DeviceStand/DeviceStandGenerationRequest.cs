/*
 * Input record for one device-stand generation: keyed parameter values, item ids and member names,
 * origin, suite name, result version, and an optional prior instance.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
namespace TorviNia.Geometry.Templates.DeviceStand;
public sealed record DeviceStandGenerationRequest(System.Guid InstanceId,IReadOnlyDictionary<string,TemplateParameterValue>Parameters,IReadOnlyDictionary<string,Guid>ItemIds,IReadOnlyDictionary<string,string>MemberNames,CadVector3 Origin,string SuiteName,int ResultVersion)
{
    public CadPartSetTemplateInstance? Previous{get;init;}
}
