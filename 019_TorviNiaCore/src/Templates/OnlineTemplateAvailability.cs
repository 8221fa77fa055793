/*
 * Lists the availability states an online template can report, from Available through Unsupported.
 */
using System.Text.Json;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

public enum OnlineTemplateAvailability
{
    Available,
    CachedStale,
    LoginRequired,
    HttpsRequired,
    Offline,
    Unsupported
}
