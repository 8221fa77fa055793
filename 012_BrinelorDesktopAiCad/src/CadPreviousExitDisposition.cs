/*
 * Three-way outcome of how the previous run ended; Unknown means neither Crash nor Benign was
 * confirmed.
 */
namespace Brinelor.Desktop.AiCad;

public enum CadPreviousExitDisposition
{
    Unknown,
    /// <summary>确认的异常退出。</summary>
    Crash,
    /// <summary>确认的非异常退出。</summary>
    Benign
}
