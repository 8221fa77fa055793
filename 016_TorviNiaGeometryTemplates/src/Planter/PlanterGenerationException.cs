/*
 * Exception for a failed planter parameter check, carrying the failing field and the issue code.
 */
namespace TorviNia.Geometry.Templates.Planter;

/// <summary>花盆生成前的参数校验失败。</summary>
public sealed class PlanterGenerationException : InvalidOperationException
{
    public PlanterGenerationException(string field, string code, string message) : base(message)
    {
        Field = field;
        Code = code;
    }

    public string Field { get; }

    public string Code { get; }
}
