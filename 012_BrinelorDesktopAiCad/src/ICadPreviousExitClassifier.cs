namespace Brinelor.Desktop.AiCad;

/// <summary>
/// 判定上一次运行结束是不是异常退出。
/// </summary>
public interface ICadPreviousExitClassifier
{
    /// <param name="markerStartedUtc">清洁退出标记里记录的开始时间。</param>
    CadPreviousExitDecision Classify(DateTimeOffset markerStartedUtc);
}
