/*
 * Validates and runs one printer control command against a dispatch target whose protocol is
 * locked and whose identity is confirmed. GetCapabilities maps the protocol to the commands it
 * allows. ExecuteAsync checks the target, the arguments and that capability, then creates an
 * adapter for this call, checks the printer's current state, sends the command and reads the state
 * back to decide whether the effect is confirmed. Cancellation by the caller propagates unchanged,
 * while expiry of the internal timeout is rethrown as TimeoutException.
 */
using System.Runtime.ExceptionServices;
using System.Text.Json;
using PriraFen.Core.Printers.Legacy.Belraren;

namespace Brinelor.Desktop.Devices;
public sealed class PrinterControlService
{
    private readonly IPrintTransportAdapterFactory _adapterFactory;
    private readonly TimeSpan _timeout;
    /// <summary>
    /// When omitted, the timeout is 8 seconds; ExecuteAsync ignores it for USB targets, which
    /// always get 3 minutes.
    /// </summary>
    public PrinterControlService(IPrintTransportAdapterFactory adapterFactory,TimeSpan? timeout=null){_adapterFactory=adapterFactory;_timeout=timeout??TimeSpan.FromSeconds(8);}
    public PrinterControlCapabilities GetCapabilities(PrintDispatchTarget target)
    {
        // Here an unusable target just yields no capabilities, whereas ExecuteAsync throws for the
        // same conditions through ValidateTarget.
        if(target is null||!target.Selection.IsLocked||!target.IdentityConfirmed)return PrinterControlCapabilities.None;
        // The eight flags follow the order used in FromWpcpManifest: pause, resume, cancel,
        // hotend, bed, jog, home, disable motors. USB therefore never offers pause, resume or
        // cancel, and it offers anything only for management version 1 with a non-blank firmware
        // identity; otherwise it falls to None.
        return target.Selection.Protocol switch
        {
            BelrarenProtocolKind.WpcpV2=>FromWpcpManifest(target.Manifest),
            BelrarenProtocolKind.LegacyRepRapUsb when target.UsbManagementVersion==1&&!string.IsNullOrWhiteSpace(target.UsbFirmwareIdentity)=>new(false,false,false,true,true,true,true,true),
            BelrarenProtocolKind.LegacyEspUdpTcp=>new(true,true,true,true,true,true,true,true),
            BelrarenProtocolKind.LegacyOctoLikeHttp=>new(true,true,true,true,true,true,true,true),
            _=>PrinterControlCapabilities.None
        };
    }
    public async Task<PrinterControlResult> ExecuteAsync(PrintDispatchTarget target,PrinterControlRequest request,CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(target);ArgumentNullException.ThrowIfNull(request);ValidateTarget(target);ValidateRequest(target,request);
        // Encode runs for USB before the capability check and its return value is discarded.
        var usb=target.Selection.Protocol==BelrarenProtocolKind.LegacyRepRapUsb;if(usb)UsbManagementProtocol.Encode(request);
        if(!GetCapabilities(target).Supports(request.Command))throw new NotSupportedException($"{target.Selection.Protocol} does not declare {request.Command}.");
        var effectiveTimeout=usb?TimeSpan.FromMinutes(3):_timeout;
        using var timeout=new CancellationTokenSource(effectiveTimeout);
        // The linked token fires on either source; the catch filters below test which one fired,
        // so that only the internal timeout becomes a TimeoutException.
        using var linked=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,timeout.Token);
        await using var adapter=_adapterFactory.Create(target);
        PrinterControlResult? result=null;
        try
        {
            // The state check needs a live snapshot, so it runs only after the adapter exists.
            var before=await adapter.GetRuntimeSnapshotAsync(linked.Token).ConfigureAwait(false);
            ValidateState(request.Command,before.State);
            // For USB, Busy must be exactly false, so a null Busy is rejected. Temperature
            // commands are also restricted here to Idle or Finished, and jog needs AllAxesHomed to
            // be true, not null.
            if(usb&&(!before.IsOnline||before.Busy!=false||(before.State!=BelrarenPrinterState.Idle&&before.State!=BelrarenPrinterState.Finished)||(request.Command==PrinterControlCommand.Jog&&before.AllAxesHomed is not true)))throw new InvalidOperationException("USB control requires a fresh idle snapshot and trusted axes for jog.");
            var receipt=await adapter.ExecuteControlAsync(request,linked.Token).ConfigureAwait(false);
            // A rejected command still returns a result, with the pre-command snapshot and the
            // device's status text in the message.
            if(!receipt.Accepted){result=new(request.RequestId,request.Command,false,false,"设备协议拒绝命令："+receipt.Status,before);}
            else
            {
                PrinterRuntimeSnapshot? after=null;
                // A timed-out or failed readback is swallowed: the command was already accepted,
                // so the result reports it as accepted but unconfirmed instead of throwing.
                try{after=await adapter.GetRuntimeSnapshotAsync(linked.Token).ConfigureAwait(false);}
                catch(OperationCanceledException) when(timeout.IsCancellationRequested&&!cancellationToken.IsCancellationRequested){}catch(Exception ex) when(IsReadbackFailure(ex)){}
                bool confirmed=IsConfirmed(request,after);
                string message=confirmed?CommandText(request.Command)+"已由状态回读确认":CommandText(request.Command)+"已由协议受理；等待设备状态更新";
                // When no readback snapshot exists, the pre-command snapshot is reported.
                result=new(request.RequestId,request.Command,true,confirmed,message,after??before);
            }
        }
        catch(OperationCanceledException) when(timeout.IsCancellationRequested&&!cancellationToken.IsCancellationRequested){throw new TimeoutException($"Printer control did not respond within {effectiveTimeout.TotalSeconds:0.#} seconds.");}
        // Every path that reaches here has assigned result; the only other exits are exceptions.
        return result!;
    }
    /// <summary>
    /// The bed is allowed only when the manifest both declares a heated bed and lists the bed
    /// command.
    /// </summary>
    private static PrinterControlCapabilities FromWpcpManifest(WpcpManifest? manifest)=>manifest is null?PrinterControlCapabilities.None:new(manifest.Commands.Contains("job.pause"),manifest.Commands.Contains("job.resume"),manifest.Commands.Contains("job.cancel"),manifest.Commands.Contains("thermal.set_hotend"),manifest.HeatedBedSupported&&manifest.Commands.Contains("thermal.set_bed"),manifest.Commands.Contains("motion.jog"),manifest.Commands.Contains("motion.home"),manifest.Commands.Contains("motion.motors.disable"));
    private static void ValidateTarget(PrintDispatchTarget target){if(!target.Selection.IsLocked)throw new InvalidOperationException("Printer protocol must be locked before control.");if(!target.IdentityConfirmed)throw new InvalidOperationException("Printer identity must be confirmed before control.");}
    private static void ValidateRequest(PrintDispatchTarget target,PrinterControlRequest request)
    {
        // Any request ID longer than 64 characters, or any command value outside the enum, is
        // rejected.
        ArgumentException.ThrowIfNullOrWhiteSpace(request.RequestId);if(request.RequestId.Length>64||!Enum.IsDefined(request.Command))throw new ArgumentOutOfRangeException(nameof(request));
        // A null temperature fails the pattern and throws. For example, 250 passes and 251 is
        // rejected.
        if(request.Command==PrinterControlCommand.SetHotendTemperature&&request.TargetTemperatureCelsius is not (>=0 and <=250))throw new ArgumentOutOfRangeException(nameof(request.TargetTemperatureCelsius));
        // The bed limit comes from the manifest when one exists and is 120 otherwise, so a target
        // of 121 fails on a target without a manifest.
        if(request.Command==PrinterControlCommand.SetBedTemperature&&(request.TargetTemperatureCelsius is null||request.TargetTemperatureCelsius<0||request.TargetTemperatureCelsius>(target.Manifest?.BedTargetMaximumCelsius??120)))throw new ArgumentOutOfRangeException(nameof(request.TargetTemperatureCelsius));
        if(request.Command==PrinterControlCommand.Jog){ValidateJog(target,request);return;}
        if(request.Command==PrinterControlCommand.Home)ValidateHomeAxes(request.HomeAxes);
    }
    private static void ValidateJog(PrintDispatchTarget target,PrinterControlRequest request)
    {
        var axes=new[]{request.XMillimeters,request.YMillimeters,request.ZMillimeters};
        // Each axis must be finite and at most 102 mm in magnitude, and at least one must be
        // non-zero.
        if(axes.Any(value=>!double.IsFinite(value)||Math.Abs(value)>102)||axes.All(value=>Math.Abs(value)<0.000001))throw new ArgumentOutOfRangeException(nameof(request),"Jog requires a finite non-zero axis within 102 mm.");
        // Non-ESP jogs that move Z are capped at 900 mm/min and others at 9000; for example X=10
        // with Z=0.5 at F1000 fails. ESP is capped at 1000.
        var maximumFeedrate=target.Selection.Protocol==BelrarenProtocolKind.LegacyEspUdpTcp?1000:Math.Abs(request.ZMillimeters)>0.000001?900:9000;
        if(request.FeedrateMillimetersPerMinute<1||request.FeedrateMillimetersPerMinute>maximumFeedrate)throw new ArgumentOutOfRangeException(nameof(request.FeedrateMillimetersPerMinute));
        if(target.Selection.Protocol==BelrarenProtocolKind.LegacyEspUdpTcp){if(axes.Count(value=>Math.Abs(value)>=0.000001)!=1)throw new NotSupportedException("Legacy ESP point movement is limited to one axis per command.");}
        // Together with the cap above, this means ESP accepts only exactly F1000.
        if(target.Selection.Protocol==BelrarenProtocolKind.LegacyEspUdpTcp&&request.FeedrateMillimetersPerMinute!=1000)throw new NotSupportedException("Legacy ESP uses the decompiled fixed F1000 jog contract.");
    }
    private static void ValidateState(PrinterControlCommand command,BelrarenPrinterState state)
    {
        // Commands not listed in this table fall to false and are rejected whatever the state.
        var allowed=command switch
        {
            PrinterControlCommand.Pause=>state==BelrarenPrinterState.Printing,
            PrinterControlCommand.Resume=>state==BelrarenPrinterState.Paused,
            PrinterControlCommand.Cancel=>state is BelrarenPrinterState.Printing or BelrarenPrinterState.Paused,
            PrinterControlCommand.Jog or PrinterControlCommand.Home or PrinterControlCommand.DisableMotors=>state is BelrarenPrinterState.Idle or BelrarenPrinterState.Finished,
            PrinterControlCommand.SetHotendTemperature or PrinterControlCommand.SetBedTemperature=>state is BelrarenPrinterState.Idle or BelrarenPrinterState.Printing or BelrarenPrinterState.Paused or BelrarenPrinterState.Finished,
            _=>false
        };
        if(!allowed)throw new InvalidOperationException($"Printer state {state} does not allow {command}.");
    }
    private static bool IsConfirmed(PrinterControlRequest request,PrinterRuntimeSnapshot? snapshot)
    {
        if(snapshot is null)return false;
        // Jog, Home and DisableMotors are never confirmed by readback, so their results always
        // report accepted-but-pending.
        return request.Command switch
        {
            PrinterControlCommand.Pause=>snapshot.State==BelrarenPrinterState.Paused,
            PrinterControlCommand.Resume=>snapshot.State==BelrarenPrinterState.Printing,
            PrinterControlCommand.Cancel=>snapshot.State is BelrarenPrinterState.Idle or BelrarenPrinterState.Finished,
            PrinterControlCommand.SetHotendTemperature=>Near(snapshot.HotendTarget,request.TargetTemperatureCelsius),
            PrinterControlCommand.SetBedTemperature=>Near(snapshot.BedTarget,request.TargetTemperatureCelsius),
            _=>false
        };
    }
    /// <summary>
    /// A tolerance of 0.5 degrees applies: for a target of 200, 199.6 confirms and 199.4 does not.
    /// </summary>
    private static bool Near(double? actual,int? expected)=>actual.HasValue&&expected.HasValue&&Math.Abs(actual.Value-expected.Value)<=0.5;
    /// <summary>
    /// These are the failure types treated as a lost readback; any other exception still propagates
    /// from ExecuteAsync.
    /// </summary>
    private static bool IsReadbackFailure(Exception exception)=>exception is System.IO.IOException or InvalidDataException or TimeoutException or HttpRequestException or System.Net.Sockets.SocketException;
    private static void ValidateHomeAxes(IReadOnlyList<string>? axes)
    {
        if(axes is null||axes.Count is<1 or>3)throw new ArgumentException("Home requires one to three axes.",nameof(axes));
        // Null entries become empty strings and fail the check. Comparison happens after trimming
        // and lowercasing, so "X" and " x" count as duplicates.
        var normalized=axes.Select(axis=>axis?.Trim().ToLowerInvariant()??string.Empty).ToArray();if(normalized.Any(axis=>axis is not("x" or "y" or "z"))||normalized.Distinct(StringComparer.Ordinal).Count()!=normalized.Length)throw new ArgumentException("Home axes must be unique x, y or z values.",nameof(axes));
    }
    /// <summary>
    /// These localized labels are only prefixes for the result message; unlisted commands fall back
    /// to the enum name.
    /// </summary>
    private static string CommandText(PrinterControlCommand command)=>command switch
    {
        PrinterControlCommand.Pause=>"暂停打印",
        PrinterControlCommand.Resume=>"恢复打印",
        PrinterControlCommand.Cancel=>"停止打印",
        PrinterControlCommand.SetHotendTemperature=>"喷嘴温度设置",
        PrinterControlCommand.SetBedTemperature=>"热床温度设置",
        PrinterControlCommand.Jog=>"点动",
        PrinterControlCommand.Home=>"回零",
        PrinterControlCommand.DisableMotors=>"释放电机",
        _=>command.ToString()
    };
}
