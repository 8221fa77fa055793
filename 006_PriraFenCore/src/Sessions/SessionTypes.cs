/*
 * Session types: storage keeps a version string synchronously, apart from a secret read and
 * written async. Also the startup authentication outcome and whether the startup session is fresh,
 * stale or needs login.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PriraFen.Core.Sessions;

public interface ISessionCredentialStorage
{
  string ReadVersion();

  void WriteVersion(string version);

  Task<string> ReadSecretAsync(CancellationToken cancellationToken);

  Task WriteSecretAsync(string payload, CancellationToken cancellationToken);

  void RemoveSecret();
}

public enum StartupAuthenticationResult
{
  NotAttempted = 0,
  Valid = 1,
  Unavailable = 2,
  Invalid = 3,
  InvalidFormat = 4,
  Expired = 5,
  SubjectMismatch = 6,
  AccountAmbiguous = 7,
}

public enum StartupSessionState
{
  LoginRequired = 0,
  Fresh = 1,
  Stale = 2,
}
