/*
 * Defines constants for two contract versions, each with a schema number, a capability string and
 * a prompt identifier, plus the request header names that identify a client.
 */
namespace TorviNia.AiServer.Contracts;

public static class AiContractVersions
{
    public const int V1Schema = 1;
    public const int V3Schema = 3;
    public const string V1Capability = "torvinia-ai-v1";
    public const string V3Capability = "torvinia-ai-v3";
    /// <summary>
    /// Prompt identifiers number separately: the V1 contract uses plan v3, V3 uses v6.
    /// </summary>
    public const string V1Prompt = "modeling-plan-v3";
    public const string V3Prompt = "modeling-plan-v6";
}

public static class AiClientHeaders
{
    public const string ClientId = "X-TorviNia-Client";
    public const string InstallationId = "X-TorviNia-Installation-Id";
    public const string Platform = "X-TorviNia-Platform";
    public const string Manufacturer = "X-TorviNia-Manufacturer";
    public const string DeviceModel = "X-TorviNia-Device-Model";
    /// <summary>
    /// Unlike the others, these two headers lack the X-TorviNia prefix.
    /// </summary>
    public const string AppVersion = "X-Client-Version";
    public const string CapabilityVersion = "X-Capability-Version";
}
