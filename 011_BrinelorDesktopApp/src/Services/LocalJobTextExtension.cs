/*
 * Turns a stored local print job record into display text for XAML. LocalJobPresentation maps the
 * job's message code to a localization key, or, for records without a code, a code recovered from
 * the exact stored message text; when no key is found it falls back to a generic text or to a
 * state-based one. LocalJobTextExtension builds a multi-binding on the job and the text source's
 * LanguageCode. Its converter renders one of four fields (state, message, G-code file name, raw
 * details) through those helpers and the text source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.Services;

internal static class LocalJobPresentation
{
    internal static string Message(LocalPrintJobRecord job, IDesktopLocalizationService texts)
    {
        // A set MessageCode always wins, and only records with a null MessageCode fall back to
        // matching their stored Message text. For example, code "dispatch.io" yields the Io
        // failure key whatever Message holds.
        var code=job.MessageCode??LegacyCode(job.Message);
        // Codes not listed here go on to SendFailureReasonKey, where null means no key.
        // "jobs.cancelled" and "jobs.send_cancelled" share one key, and "jobs.submitted" and the
        // "usb.*" codes reuse state and USB stage keys.
        var key=code switch
        {
            "jobs.queued"=>"Jobs.Message.Queued",
            "jobs.preflight"=>"Jobs.Message.Preflight",
            "jobs.deleted"=>"Jobs.Message.Deleted",
            "jobs.files_missing"=>"Jobs.Message.FilesMissing",
            "jobs.hash_mismatch"=>"Jobs.Message.HashMismatch",
            "jobs.files_unavailable"=>"Jobs.Message.FilesUnavailable",
            "jobs.cancelled" or "jobs.send_cancelled"=>"Jobs.Message.SendCancelled",
            "jobs.submitted"=>"Jobs.State.Submitted",
            "usb.completed"=>"UsbPrint.Stage.Completed",
            "usb.stopped"=>"UsbPrint.Stage.Stopped",
            "usb.interrupted"=>"UsbPrint.Stage.Interrupted",
            "usb.blocked"=>"UsbPrint.Stage.Blocked",
            "dispatch.busy"=>"Jobs.Failure.Busy",
            "dispatch.denied"=>"Jobs.Failure.Denied",
            "dispatch.storage"=>"Jobs.Failure.Storage",
            "dispatch.unsupported"=>"Jobs.Failure.Unsupported",
            "dispatch.connection"=>"Jobs.Failure.Connection",
            "dispatch.communication"=>"Jobs.Failure.Communication",
            "dispatch.timeout"=>"Jobs.Failure.Timeout",
            "dispatch.permission"=>"Jobs.Failure.Permission",
            "dispatch.file_missing"=>"Jobs.Failure.FileMissing",
            "dispatch.io"=>"Jobs.Failure.Io",
            "dispatch.invalid_data"=>"Jobs.Failure.InvalidData",
            "dispatch.invalid_state"=>"Jobs.Failure.InvalidState",
            "dispatch.recovery"=>"Jobs.Failure.Recovery",
            "dispatch.failed"=>"Jobs.Failure.Unknown",
            _=>SendFailureReasonKey(code)
        };
        // The fallback order is a mapped key first, then a generic see-details text when the
        // record still has a non-blank but unmatched message. The job state picks the text only
        // when there is no usable message.
        if(key is not null)return texts[key];
        if(!string.IsNullOrWhiteSpace(job.Message))return texts["Jobs.Message.SeeDetails"];
        // Failed and any unlisted state both give the failed text, and Completed reuses the USB
        // completed stage key.
        return texts[job.State switch
        {
            LocalPrintJobState.Queued=>"Jobs.State.Queued",
            LocalPrintJobState.Submitting=>"Jobs.State.Submitting",
            LocalPrintJobState.Submitted=>"Jobs.State.Submitted",
            LocalPrintJobState.Completed=>"UsbPrint.Stage.Completed",
            LocalPrintJobState.Cancelled=>"Jobs.State.Cancelled",
            _=>"Jobs.State.Failed"
        }];
    }

    /// <summary>
    /// Maps the finer send-failure codes. It is internal and can be called outside Message, and it
    /// returns null for null or unknown codes, which Message reads as no key.
    /// </summary>
    internal static string? SendFailureReasonKey(string? code)=>code switch
    {
        "dispatch.file_exists"=>"Jobs.Failure.FileExists",
        "dispatch.device_not_idle"=>"Jobs.Failure.DeviceNotIdle",
        "dispatch.device_busy"=>"Jobs.Failure.DeviceBusy",
        "dispatch.storage_unavailable"=>"Jobs.Failure.StorageUnavailable",
        "dispatch.storage_io"=>"Jobs.Failure.StorageIo",
        "dispatch.storage_full"=>"Jobs.Failure.StorageFull",
        "dispatch.printer_error"=>"Jobs.Failure.PrinterError",
        "dispatch.core_offline"=>"Jobs.Failure.CoreOffline",
        "dispatch.file_too_large"=>"Jobs.Failure.FileTooLarge",
        "dispatch.remote_file_missing"=>"Jobs.Failure.RemoteFileMissing",
        "dispatch.device_offline"=>"Jobs.Failure.DeviceOffline",
        "dispatch.start_failed"=>"Jobs.Failure.StartFailed",
        "dispatch.start_unconfirmed"=>"Jobs.Failure.StartUnconfirmed",
        "dispatch.out_of_travel"=>"Jobs.Failure.OutOfTravel",
        _=>null
    };

    /// <summary>
    /// Recovers a code for records stored with only a message text. Each entry must match the whole
    /// string exactly (ordinal switch equality), except the one case tested with an ordinal
    /// StartsWith prefix. The code string "jobs.send_cancelled" is also accepted as a message, and
    /// null or unmatched text yields null.
    /// </summary>
    private static string? LegacyCode(string? message)=>
        message switch
        {
            "正在执行发送前检查"=>"jobs.preflight",
            "已加入本地队列，尚未访问设备"=>"jobs.queued",
            "本地删除；未访问设备"=>"jobs.deleted",
            "队列文件缺失，任务已停止"=>"jobs.files_missing",
            "队列 G-code 校验失败，任务已停止"=>"jobs.hash_mismatch",
            "发送任务已取消" or "jobs.send_cancelled"=>"jobs.send_cancelled",
            "打印机当前正忙或存储卡不可用，请确认打印机处于空闲状态并检查存储卡后重试。"=>"dispatch.busy",
            "打印机拒绝了访问，请重新确认设备身份或访问凭据。"=>"dispatch.denied",
            "打印机存储空间不足，请删除不需要的文件后重试。"=>"dispatch.storage",
            "打印机不支持当前文件操作接口，或目标文件已不存在，请重新确认设备后再试。"=>"dispatch.unsupported",
            "无法连接打印机或发送过程中连接中断，请确认电脑与打印机仍在同一局域网后重试。"=>"dispatch.connection",
            "打印机通信失败，请确认设备在线、地址未变化，并稍后重试。"=>"dispatch.communication",
            "打印机响应超时，请确认网络稳定且打印机没有卡在其他任务中。"=>"dispatch.timeout",
            "无法读取要发送的 G-code 文件，请检查文件权限后重试。"=>"dispatch.permission",
            "要发送的 G-code 文件已不存在，请重新切片后再发送。"=>"dispatch.file_missing",
            "读取 G-code 或向打印机传输文件时发生错误，请检查磁盘和网络后重试。"=>"dispatch.io",
            "打印机返回了无法识别的数据，文件没有被确认，请重新连接设备后重试。"=>"dispatch.invalid_data",
            "文件发送没有完成，请检查打印机连接后重试。"=>"dispatch.failed",
            _ when message is not null && message.StartsWith("队列文件不可用，任务已停止：",System.StringComparison.Ordinal)=>"jobs.files_unavailable",
            _=>null
        };
}

public sealed class LocalJobTextExtension : MarkupExtension
{
    /// <summary>
    /// Holds one of the four field names accepted by the constructor and selects the converter
    /// branch.
    /// </summary>
    private readonly string _kind;
    /// <summary>
    /// Path is the binding path to the job record; the default "." binds the data context itself.
    /// </summary>
    public string Path{get;set;}=".";
    public LocalJobTextExtension(string kind){
        // Unknown field names throw as soon as the extension is constructed from XAML, instead of
        // rendering blank text later.
        if(kind is not("StateText" or "Message" or "GCodeFileName" or "TechnicalDetails"))
            throw new System.ArgumentException("Unsupported job presentation field.",nameof(kind));
        _kind=kind;
    }
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // The converter and the LanguageCode binding share this one text source, which is resolved
        // once per ProvideValue call.
        var texts=ControlLanguageSubscription.ResolveTexts();
        return new MultiBinding{Mode=BindingMode.OneWay,
            Converter=new JobTextConverter(texts,_kind),
            Bindings={new Binding(Path),new Binding("LanguageCode"){Source=texts}}};
    }

    private sealed class JobTextConverter(IDesktopLocalizationService texts,string kind):IMultiValueConverter
    {
        public object Convert(IList<object?>values,System.Type targetType,object? parameter,System.Globalization.CultureInfo culture)
        {
            // Returns an empty string until the bound value is a LocalPrintJobRecord and
            // LanguageCode is a string, so a null or wrongly typed context shows nothing.
            if(values.Count!=2||values[0] is not LocalPrintJobRecord job||values[1] is not string)return string.Empty;
            // Details pass the raw stored Message through a format string instead of the
            // code-mapped text.
            if(kind=="TechnicalDetails")return texts.Format("Jobs.Message.OriginalDetails",job.Message);
            // Prefers the local G-code file name, so "/jobs/a/part.gcode" gives "part.gcode". If
            // that path is blank it uses the remote name, and if both are blank it shows the
            // local-file-deleted text.
            if(kind=="GCodeFileName")return !string.IsNullOrWhiteSpace(job.GCodePath)
                ?System.IO.Path.GetFileName(job.GCodePath)
                :!string.IsNullOrWhiteSpace(job.RemoteName)
                    ?job.RemoteName
                    :texts["Jobs.LocalFileDeleted"];
            // Any remaining field is StateText. A cancelled job with code "usb.stopped" reads as
            // USB stopped, and an enum value missing from this switch shows its raw name
            // untranslated.
            return kind=="Message"
                ?LocalJobPresentation.Message(job,texts)
                :job.State switch{
                    LocalPrintJobState.Queued=>texts["Jobs.State.Queued"],
                    LocalPrintJobState.Submitting=>texts["Jobs.State.Submitting"],
                    LocalPrintJobState.Submitted=>texts["Jobs.State.Submitted"],
                    LocalPrintJobState.Failed=>texts["Jobs.State.Failed"],
                    LocalPrintJobState.Cancelled=>texts[job.MessageCode=="usb.stopped"?"UsbPrint.Stage.Stopped":"Jobs.State.Cancelled"],
                    LocalPrintJobState.Completed=>texts["UsbPrint.Stage.Completed"],
                    _=>job.State.ToString()};
        }
    }
}
