/*
 * Checks a model provider's capabilities with up to four live requests: a plain-text echo of a
 * random nonce, a single tool call whose JSON arguments must match a tight schema, a follow-up
 * turn that returns a random acknowledgement taken from a tool result, and an optional image
 * colour question. Each check sets its own flag. The result code is "CAPABILITY_VERIFIED" only
 * when the text, tool-call and tool-result checks all pass, and vision never affects it. A
 * CadModelServiceException from any request stops the remaining requests and its Code becomes the
 * result code.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TorviNia.AiServer.Contracts;

namespace TorviNia.AiClient.Native;

public static class CadModelCapabilityProbe
{
    /// <summary>
    /// Used as the schema's required list; the argument check further down separately demands
    /// exactly these two properties and no others.
    /// </summary>
    private static readonly string[] RequiredProperties = ["nonce", "length_mm"];

    public static async Task<CadModelCapabilities> ProbeAsync(
        ICadModelTurnProvider provider,
        CadModelServiceConfiguration configuration,
        CadModelImage? visionChallenge = null,
        string? expectedVisionAnswer = null,
        CancellationToken cancellationToken = default)
    {
        // The answer is validated before any request is sent and is compared case-sensitively
        // later; without an image, expectedVisionAnswer is ignored entirely.
        if (visionChallenge is not null && expectedVisionAnswer is not ("RED" or "GREEN" or "BLUE"))
            throw new ArgumentException("图像能力挑战答案无效。", nameof(expectedVisionAnswer));
        var fingerprint = configuration.Fingerprint();
        // A fresh 8-byte nonce (16 hex characters) for each probe means a fixed or cached reply
        // cannot pass the checks.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        bool text = false, tools = false, structured = false, vision = false;
        var code = "CAPABILITY_INCOMPLETE";
        try
        {
            var textReply = await provider.CompleteAsync(configuration,
                "Follow the exact capability probe instructions.",
                [new CadModelMessage("user", "Reply with exactly READY_" + nonce)],
                [], cancellationToken).ConfigureAwait(false);
            // Passes only with no tool calls and exact trimmed text; for example, nonce
            // "0A1B2C3D4E5F6071" requires the reply "READY_0A1B2C3D4E5F6071".
            text = textReply.Calls.Count == 0 && textReply.Text.Trim() == "READY_" + nonce;

            // The schema pins nonce to a one-value enum and length_mm to minimum = maximum = 10,
            // so exactly one argument object is valid.
            var tool = new CadModelToolDefinition(
                "capability_probe",
                "Return the requested nonce and dimension. This is a harmless validation probe.",
                JsonSerializer.SerializeToElement(new
                {
                    type = "object",
                    properties = new
                    {
                        nonce = new { type = "string", @enum = new[] { nonce } },
                        length_mm = new { type = "number", minimum = 10, maximum = 10 }
                    },
                    required = RequiredProperties,
                    additionalProperties = false
                }));
            var request = new CadModelMessage("user",
                "Call capability_probe once with nonce " + nonce + " and length_mm 10. Do not answer in text.");
            var firstToolReply = await provider.CompleteAsync(configuration,
                "Perform the requested capability probe using the declared tool.", [request], [tool], cancellationToken).ConfigureAwait(false);
            // Zero calls, several calls or a different tool name leave both structured and tools
            // false, and the continuation turn is skipped.
            if (firstToolReply.Calls.Count == 1 && firstToolReply.Calls[0].Name == tool.Name)
            {
                var arguments = firstToolReply.Calls[0].Arguments;
                // Extra keys fail the count check, and because the value is compared as a double,
                // 10.0 passes just as 10 does.
                structured = arguments.ValueKind == JsonValueKind.Object
                    && arguments.EnumerateObject().Count() == 2
                    && arguments.TryGetProperty("nonce", out var echoedNonce)
                    && echoedNonce.ValueKind == JsonValueKind.String
                    && echoedNonce.GetString() == nonce
                    && arguments.TryGetProperty("length_mm", out var length)
                    && length.ValueKind == JsonValueKind.Number
                    && length.TryGetDouble(out var dimension)
                    && dimension == 10;
                if (structured)
                {
                    // A second, independent random value, so the model must read the tool result
                    // instead of repeating the nonce.
                    var acknowledgement = "ACK_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
                    // The history replays the request, then the model's own tool-call turn, then a
                    // tool message whose result carries that call's Id.
                    var continuation = await provider.CompleteAsync(configuration,
                        "Read the tool result and return exactly its acknowledgement string.",
                        [
                            request,
                            firstToolReply.ToMessage(),
                            new CadModelMessage("tool", null) { Results = [new CadModelToolResult(
                                firstToolReply.Calls[0].Id,
                                JsonSerializer.Serialize(new { acknowledgement }),
                                false)] }
                        ], [tool], cancellationToken).ConfigureAwait(false);
                    // Requires a plain-text reply with the exact acknowledgement and no further
                    // calls; this check runs only when structured is true.
                    tools = continuation.Calls.Count == 0 && continuation.Text.Trim() == acknowledgement;
                }
            }
            // Runs even when earlier checks failed, but not after an exception.
            if (visionChallenge is not null)
            {
                var visionReply = await provider.CompleteAsync(configuration,
                    "Identify the dominant color of the attached image. Reply with exactly RED, GREEN, or BLUE.",
                    [new CadModelMessage("user", "Classify this image.") { Images = [visionChallenge] }],
                    [], cancellationToken).ConfigureAwait(false);
                vision = visionReply.Calls.Count == 0 && visionReply.Text.Trim() == expectedVisionAnswer;
            }
            // Vision is left out of the result code.
            code = text && tools && structured ? "CAPABILITY_VERIFIED" : "CAPABILITY_INCOMPLETE";
        }
        catch (CadModelServiceException exception)
        {
            // Flags set before the failure keep their values and later ones stay false; other
            // exception types propagate.
            code = exception.Code;
        }
        return new CadModelCapabilities(fingerprint, DateTimeOffset.UtcNow, text, tools, structured, vision, code);
    }
}

/// <summary>
/// The message equals the code; DispatchStatus is "outcome_unknown" unless set at creation, and the
/// token counts stay null.
/// </summary>
public sealed class CadModelServiceException(string code) : Exception(code)
{
    public string Code { get; } = code;
    public string DispatchStatus { get; init; } = "outcome_unknown";
    public long? InputTokens { get; init; }
    public long? OutputTokens { get; init; }
}
