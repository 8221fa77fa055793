/*
 * Network diagnostics types: a resolver returning the public IP as a string, an overall verdict,
 * and the service areas a diagnostic covers.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PriraFen.Core.Diagnostics;

public interface IPublicIpResolver
{
  Task<string> ResolveAsync(CancellationToken cancellationToken);
}

public enum NetworkDiagnosticOverallStatus
{
  Normal = 0,
  Slow = 1,
  Abnormal = 2,
  NoNetwork = 3,
}

public enum NetworkDiagnosticTargetKind
{
  Auth = 0,
  Iot = 1,
  Gallery = 2,
  Shop = 3,
  Chat = 4,
  Video = 5,
}
