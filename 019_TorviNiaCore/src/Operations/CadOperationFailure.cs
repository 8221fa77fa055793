/*
 * Turns exceptions from geometry operations into a code-plus-detail record for callers.
 * FromException returns a failure carried by CadOperationFailureException unchanged. Otherwise it
 * unwraps nested InvalidDataException levels looking for a known appearance-lobe code, then tests
 * message fragments in a fixed order to pick a fixed code and text. Short messages with a known
 * input prefix pass through; anything else gets a generic text. CauseOf separately searches an
 * exception chain for a code-like message.
 */
using System.Text.Json.Serialization;

namespace TorviNia.Core.Operations;

/// <summary>Stable, sanitized operation contract.</summary>
public sealed record CadOperationFailure(string Code, string Detail)
{
    /// <summary>
    /// Cause is left out of the JSON when it is null, so only failures that found a cause carry the
    /// property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Cause { get; init; }

    /// <summary>
    /// Walks from the given exception down the InnerException chain and stops at the first
    /// AggregateException, whose inner exceptions are not searched. It returns the first message of
    /// 3 to 64 characters that starts with A–Z and holds only A–Z, digits and underscores. For
    /// example, "CAD_APPEARANCE_LOBE_OUTSIDE" qualifies, but "Bad input" does not because of its
    /// lowercase letters and space.
    /// </summary>
    public static string? CauseOf(Exception error)
    {
        for (Exception? current = error; current is not null and not AggregateException; current = current.InnerException)
        {
            string message = current.Message;
            if (message.Length is >= 3 and <= 64 && message[0] is >= 'A' and <= 'Z'
                && message.All(static c => c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '_'))
                return message;
        }

        // Also reached at once when the error passed in is itself an AggregateException.
        return null;
    }

    public static CadOperationFailure FromException(Exception error)
    {
        // A prepared failure skips all message matching below.
        if (error is CadOperationFailureException typed) return typed.Failure;
        string message = error.Message;
        Exception? current = error;
        // Unwraps at most 16 levels and only while each level is an InvalidDataException, so a
        // lobe code nested under another exception type is not found. With no match, message keeps
        // the outermost text.
        for (int unwrap = 0; unwrap < 16 && current is InvalidDataException; unwrap++, current = current.InnerException)
        {
            if (current.Message is "CAD_APPEARANCE_LOBE_OUTSIDE" or "CAD_APPEARANCE_LOBE_UNDERSAMPLED" or "CAD_APPEARANCE_LOBE_PARAMETERS")
            {
                message = current.Message;
                break;
            }
        }
        if (message == "CAD_APPEARANCE_LOBE_OUTSIDE")
        {
            return new(message, "完整旋转椭圆必须位于底面范围内。");
        }

        if (message == "CAD_APPEARANCE_LOBE_UNDERSAMPLED")
        {
            return new(message, "请增加采样段数：短半径至少为较大网格间距的两倍。");
        }

        if (message == "CAD_APPEARANCE_LOBE_PARAMETERS")
        {
            return new(message, "请检查局部形变参数：数值须有限，非对称系数向量长度不得超过 0.9。");
        }
        // For the watertight-mesh message, the text from the edge-sample marker onward is cut off.
        // The prefix passthrough below still accepts it, because that phrase is in InputPrefixes.
        if (message.StartsWith("STL 网格不是水密实体", StringComparison.Ordinal))
        {
            int boundaryEvidence = message.IndexOf("边样本：", StringComparison.Ordinal);
            if (boundaryEvidence >= 0) message = message[..boundaryEvidence].TrimEnd();
        }

        // These are substring tests run top to bottom, so a message containing several fragments
        // gets the code of the first one that matches.
        if (message.Contains("64 个平面", StringComparison.Ordinal))
            return new("GEOMETRY_PLANE_LIMIT", "当前模型超过 64 个面的支持范围，暂不能继续倒角、圆角或抽壳。");
        if (message.Contains("512 个支撑平面", StringComparison.Ordinal))
            return new("GEOMETRY_SUPPORT_LIMIT", "当前操作需要超过 512 个支撑平面，请减少模型分段或圆角分段。");
        if (message.Contains("裁切顶点", StringComparison.Ordinal))
            return new("GEOMETRY_VERTEX_LIMIT", "当前操作产生的裁切顶点超过 8192 个的支持范围，请减少分段或圆角分段。");
        if (message.Contains("凸多面体", StringComparison.Ordinal))
            return new("GEOMETRY_CONVEX_REQUIRED", "当前操作要求凸实体；凹体或抽壳后的模型暂不支持。");
        if (message.Contains("没有符合阈值", StringComparison.Ordinal))
            return new("GEOMETRY_NO_EDGES", "没有符合条件的实体边，请调整边选择或角度阈值。");
        if (message.Contains("坍缩", StringComparison.Ordinal))
            return new("GEOMETRY_COLLAPSE", "当前距离或壁厚会使模型坍缩，请减小参数。");
        if (message.Contains("开口", StringComparison.Ordinal))
            return new("GEOMETRY_OPENING", "当前模型不支持所选抽壳开口，请更换开口或壁厚。");
        // Checked only after every geometry fragment test has failed to match.
        if (CadTopologySelectionBinding.RequiresRebinding(message))
            return new("TOPOLOGY_REBIND_REQUIRED", "模型拓扑已变化，请重新选择边或面。");

        // The message passes through only if it is at most 256 characters, has no slash or
        // backslash, and starts with a listed prefix. A 300-character message with a matching
        // prefix gets the generic text instead.
        if (message.Length <= 256 && message.IndexOfAny(['\\', '/']) < 0 && InputPrefixes.Any(prefix => message.StartsWith(prefix, StringComparison.Ordinal)))
            return new("GEOMETRY_INVALID_INPUT", message);

        return new("GEOMETRY_INVALID_INPUT", "当前模型或参数不满足此操作要求，请检查输入后重试。");
    }

    /// <summary>
    /// Prefixes are compared ordinally and case-sensitively against the start of the message.
    /// </summary>
    private static readonly string[] InputPrefixes =
    [
        "截面", "轮廓", "旋转", "扫掠", "放样", "拉伸", "路径", "基础形状", "圆角", "圆台", "圆环",
        "参数", "TopRadiusRatio", "CapsuleCapRatio", "CornerRadiusRatio", "CapHeightRatio",
        "EdgeRadiusRatio", "STL 网格不是水密实体"];
}

/// <summary>
/// Carries a ready failure so that FromException returns it as-is, whatever the message says.
/// </summary>
public sealed class CadOperationFailureException(CadOperationFailure failure, string message, Exception inner)
    : InvalidOperationException(message, inner)
{
    /// <summary>
    /// Uses the failure's detail as the exception message and supplies no inner exception.
    /// </summary>
    public CadOperationFailureException(CadOperationFailure failure) : this(failure, failure.Detail, null!) { }

    public CadOperationFailure Failure { get; } = failure;
}
