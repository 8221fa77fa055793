namespace TorviNia.Core.Procedural;

using System.Text;

/// <summary>Machine-readable capacity refusal before a state would exceed the atomic local budget.</summary>
public sealed record CadProceduralCapacityFailure(long ActualBytes, long LimitBytes)
{
    public const string MessageFormat = "工程的生成数据超过 {0} MiB 安全上限，本次未更新；请减少本工程中的模板物品或分成多个工程后重试。";
    /// <summary>
    /// Parsed once and reused for every message.
    /// </summary>
    private static readonly CompositeFormat MessageComposite = CompositeFormat.Parse(MessageFormat);

    /// <summary>Gets the complete deterministic UTF-8 artifact required for a write.</summary>
    public long ActualBytes { get; init; } = ActualBytes;

    /// <summary>Gets the configured per-file local store limit.</summary>
    public long LimitBytes { get; init; } = LimitBytes;

    /// <summary>Gets the limit whole MiB only, never describing precision that was rounded away.</summary>
    public long LimitMebibytes => LimitBytes / 1_048_576;

    /// <summary>Gets GUI text independent of any remote or local provider identity.</summary>
    public string Message => string.Format(
        System.Globalization.CultureInfo.InvariantCulture,
        MessageComposite,
        LimitMebibytes);

    /// <summary>Creates an invalid-data exception that preserves this testable typed result.</summary>
    public InvalidDataException ToException()
    {
        var error = new InvalidDataException(Message);
        // The record rides in Data under its type name so From can recover the typed value. From
        // returns null for a null exception or one without this entry.
        error.Data[nameof(CadProceduralCapacityFailure)] = this;
        return error;
    }

    /// <summary>Returns the same typed value carried by <see cref="ToException"/>, if any.</summary>
    public static CadProceduralCapacityFailure? From(Exception? error) =>
        error?.Data[nameof(CadProceduralCapacityFailure)] as CadProceduralCapacityFailure;
}
