using System.Runtime.CompilerServices;
using TorviNia.Core.Templates;
using PriraFen.Modeling;
using PriraFen.Modeling.Contracts;
using PriraFen.Modeling.Http;

namespace Brinelor.Desktop.Content.Modeling;

/// <summary>
/// Value-equality record describing one Online template execution request.
/// </summary>
/// <param name="Definition">Template definition.</param>
/// <param name="Parameters">Parameter values for the template.</param>
/// <param name="Uploads">Parts to upload with the task.</param>
/// <param name="UserId">Authenticated account identity.</param>
/// <param name="Region">Cloud region that will receive the task.</param>
/// <param name="AccountFingerprint">Local account identity.</param>
/// <param name="BearerToken">Current access token.</param>
public sealed record OnlineTemplateExecutionRequest(
    ParametricTemplateDefinition Definition,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    IReadOnlyList<ModelingUploadPart> Uploads,
    string UserId,
    string Region,
    string AccountFingerprint,
    string BearerToken);
