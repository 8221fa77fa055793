namespace TorviNia.Core.Services;

/// <summary>Project format versions written for operation-backed projects.</summary>
internal static class CadProjectCodec
{
    internal const int OperationsProjectVersion = 8;
    internal const int DraftProjectVersion = 9;
    internal const int FeaturePlanProjectVersion = 10;
}
