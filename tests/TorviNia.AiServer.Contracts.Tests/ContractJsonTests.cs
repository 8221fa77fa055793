/*
 * Round-trips AI contract records through the source-generated AiContractsJsonContext. It checks
 * camelCase output and case-insensitive reading of property names. It also checks that a member
 * the contract does not declare makes reading fail.
 */
using System.Text.Json;
using TorviNia.AiServer.Contracts;

namespace TorviNia.AiServer.Contracts.Tests;

public class ContractJsonTests
{
    [Fact]
    public void CapabilitiesRoundTripThroughTheContext()
    {
        var sent = new AiCapabilitiesResponse(3, "torvinia-ai-v3", true, 4000, 40, ["box"], ["addShape"],
            Features: new AiFeatureFlagsDto(false, true, false, false, true, false, true));

        var json = JsonSerializer.Serialize(sent, AiContractsJsonContext.Default.AiCapabilitiesResponse);
        var read = JsonSerializer.Deserialize(json, AiContractsJsonContext.Default.AiCapabilitiesResponse)!;

        // Output property names are camelCase.
        Assert.Contains("\"capabilityVersion\":\"torvinia-ai-v3\"", json);
        // Features is a record, so the tuple compares it by value.
        Assert.Equal((sent.SchemaVersion, sent.CapabilityVersion, sent.AiModelingEnabled, sent.Features),
            (read.SchemaVersion, read.CapabilityVersion, read.AiModelingEnabled, read.Features));
        // Record equality would compare the Operations array by reference, so it is checked
        // separately; Assert.Equal compares the elements.
        Assert.Equal(sent.Operations, read.Operations);
    }

    [Fact]
    public void NamesAreReadWithoutCaseButUnknownMembersAreRefused()
    {
        // "CREDENTIAL" still binds to Credential because names are matched without regard to case.
        var read = JsonSerializer.Deserialize("""{"CREDENTIAL":"abc","expiresAtUtc":"2030-01-01T00:00:00+00:00"}""",
            AiContractsJsonContext.Default.AiDeviceCredentialResponse)!;
        Assert.Equal("abc", read.Credential);

        // The extra "scope" member is not part of the contract, so deserialization throws instead
        // of ignoring it.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize(
            """{"credential":"abc","expiresAtUtc":"2030-01-01T00:00:00+00:00","scope":"all"}""",
            AiContractsJsonContext.Default.AiDeviceCredentialResponse));
    }
}
