namespace TorviNia.AiServer.Contracts;

/// <summary>AI能力目录中的参数描述；只表达接口语义，不包含预览代码。</summary>
public sealed record CadCapabilityParameter(
    string Name,
    string ValueType,
    string? Unit,
    double? Minimum,
    double? Maximum,
    bool Required);

/// <summary>能力执行前必须满足的稳定谓词；验证方法只指向服务端测试证据。</summary>
public sealed record CadCapabilityPrecondition(
    string Id,
    string Description,
    string VerificationMethod,
    bool Required);

/// <summary>已验证的基础CAD能力项。版本与组合用于阻止模型使用未测试能力。</summary>
public sealed record CadCapability(
    string Id,
    int Version,
    string Category,
    CadCapabilityParameter[] Parameters,
    string[] InputTypes,
    string[] OutputTypes,
    string[] RequiredResources,
    CadCapabilityPrecondition[] Preconditions,
    string[] VerifiedCombinations,
    string[] ErrorCodes);
