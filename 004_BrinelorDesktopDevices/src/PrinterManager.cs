/*
 * Binds one printer target at a time as a session snapshot carrying a generation number, and
 * routes every device operation through that session. A typical operation captures the session,
 * checks the matching flag from GetManagerCapabilities, refuses device writes while a firmware
 * request is active, runs the device call under a single-slot semaphore, then calls EnsureCurrent
 * so that a result from a superseded or disposed session raises PrinterSessionChangedException. A
 * background loop polls status at an interval that depends on the protocol and publishes runtime
 * snapshots through SessionChanged. While a USB print job is dispatching, a shared flag blocks
 * every other device call and any switch to another target.
 */
using System.Runtime.CompilerServices;
using Brinelor.Desktop.Devices.Firmware;
using PriraFen.Core.Printers.Calibration;
using PriraFen.Core.Printers.Filament;
using PriraFen.Core.Printers.Firmware;
using PriraFen.Core.Printers.Legacy.Belraren;
using PriraFen.Core.Printers.Settings;
namespace Brinelor.Desktop.Devices;
/// <summary>
/// _sync guards _session, _generation, _monitorCancellation, _monitorTask and the calibration
/// fields, and is held only for short checks and swaps. _operationGate serializes the device I/O
/// itself, so the lock is never held across an await.
/// </summary>
public sealed class PrinterManager : IAsyncDisposable, IDisposable
{
 /// <summary>
 /// Status polling periods. Cloud targets poll every 2 s and other targets every 20 s. A WpcpV2
 /// target whose manifest sets IsKcSg2002 polls every 1 s while realtime monitoring is requested
 /// and every 5 s otherwise.
 /// </summary>
 private static readonly TimeSpan DefaultMonitorInterval=TimeSpan.FromSeconds(20);
 private static readonly TimeSpan CloudMonitorInterval=TimeSpan.FromSeconds(2);
 private static readonly TimeSpan KcSg2002VisibleMonitorInterval=TimeSpan.FromSeconds(1);
 private static readonly TimeSpan KcSg2002BackgroundMonitorInterval=TimeSpan.FromSeconds(5);
 private readonly UdpPrinterDiscoveryService _discoveryService;
 private readonly PrinterConnectionCoordinator _connectionCoordinator;
 private readonly PrinterStatusService _statusService;
 private readonly PrinterControlService _controlService;
 private readonly PrintDispatchService _dispatchService;
 private readonly IPrintTransportAdapterFactory _adapterFactory;
 private readonly PrinterDeviceCatalog? _deviceCatalog;
 private readonly IPrinterDeviceManagementTransport? _managementTransport;
 private readonly PriraFen.Core.Printers.Filament.IFilamentOperationService? _filamentOperationService;
 private readonly IRemotePrinterDiagnosticsGateway? _remoteDiagnosticsGateway;
 private readonly PrinterFirmwareUpdateCoordinator? _firmwareUpdateCoordinator;
 private readonly IPrinterLocalAccessGateway? _localAccessGateway;
 private readonly IPrinterCalibrationGateway? _calibrationGateway;
 /// <summary>
 /// Set to 1 only by DispatchAsync for a USB target, and reset to 0 in its finally block. It is
 /// read with Volatile.Read and changed with Interlocked, so it can be checked without taking
 /// _sync.
 /// </summary>
 private int _usbDispatchActive;
 private readonly bool _monitoringEnabled;
 private CancellationTokenSource? _monitorCancellation;
 /// <summary>
 /// Volatile because SetRealtimeMonitoring writes it from the caller's thread while MonitorAsync
 /// reads it on every loop iteration.
 /// </summary>
 private volatile bool _realtimeMonitoringRequested;
 private PrinterSessionSnapshot? _session;
 /// <summary>
 /// Incremented under _sync each time Bind switches to a different target, including an unbind to
 /// null. Every session records the value it was created with, and operations compare against it to
 /// detect a switch.
 /// </summary>
 private long _generation;
 private ICalibrationService? _calibrationService;
 /// <summary>
 /// Generation that owns _calibrationService. Zero means none is active; since the first Bind
 /// raises _generation to 1, zero never matches a live session.
 /// </summary>
 private long _calibrationGeneration;
 /// <summary>
 /// 0 while live and 1 once DisposeAsync has started. The CompareExchange in DisposeAsync makes
 /// only the first call do the teardown.
 /// </summary>
 private int _disposeState;
 private readonly object _sync=new();
 /// <summary>
 /// Single-slot gate for device I/O, shared by RunExclusiveAsync and the monitor loop. The monitor
 /// tries it without waiting, so polling never queues behind a user operation.
 /// </summary>
 private readonly SemaphoreSlim _operationGate=new(1,1);
 /// <summary>
 /// Starts as a completed task, so DisposeAsync can await it even if no monitor was ever started.
 /// </summary>
 private Task _monitorTask=Task.CompletedTask;
 /// <summary>
 /// CloudIot maps to the 2 s cloud period. Every other protocol, including ones that have no
 /// special handling, maps to the 20 s default.
 /// </summary>
 public static TimeSpan ResolveMonitorInterval(BelrarenProtocolKind protocol) => protocol == BelrarenProtocolKind.CloudIot ? CloudMonitorInterval : DefaultMonitorInterval;
 /// <summary>
 /// KC-SG2002 uses a faster LAN polling cadence only while realtime monitoring is requested.
 /// </summary>
 public static TimeSpan ResolveMonitorInterval(PrintDispatchTarget target, bool realtimeRequested)
 {
  ArgumentNullException.ThrowIfNull(target);
  // A USB target always polls every 5 s, whatever the manifest says or whether realtime monitoring
  // is requested.
  if (target.Selection.Protocol == BelrarenProtocolKind.LegacyRepRapUsb) { return TimeSpan.FromSeconds(5); }
  // Worked cases: a CloudIot target gives 2 s. A WpcpV2 target with no manifest, or with
  // IsKcSg2002 false, gives 20 s. A WpcpV2 target with IsKcSg2002 true falls through to the
  // realtime choice on the next line.
  if (target.Selection.Protocol != BelrarenProtocolKind.WpcpV2 || !(target.Manifest?.IsKcSg2002 ?? false)) { return ResolveMonitorInterval(target.Selection.Protocol); }
  return realtimeRequested ? KcSg2002VisibleMonitorInterval : KcSg2002BackgroundMonitorInterval;
 }
 /// <summary>
 /// Takes effect only when MonitorAsync next computes its period. A switch from 5 s to 1 s can
 /// therefore wait up to one old period before the faster polling starts.
 /// </summary>
 public void SetRealtimeMonitoring(bool requested) => _realtimeMonitoringRequested = requested;
public PrinterManager(UdpPrinterDiscoveryService discoveryService, PrinterConnectionCoordinator connectionCoordinator, PrinterStatusService statusService,
 PrinterControlService controlService, PrintDispatchService dispatchService, bool monitoringEnabled = true, PrinterDeviceCatalog? deviceCatalog = null, IPrinterDeviceManagementTransport? managementTransport = null,
 PriraFen.Core.Printers.Filament.IFilamentOperationService? filamentOperationService = null, IRemotePrinterDiagnosticsGateway? remoteDiagnosticsGateway = null,
 PrinterFirmwareUpdateCoordinator? firmwareUpdateCoordinator = null, IPrinterLocalAccessGateway? localAccessGateway = null,
 IPrinterCalibrationGateway? calibrationGateway = null)
{
 // The adapter factory is taken from the status service, so the adapters created here for files,
 // filament and readiness checks come from the same factory the status reads use. Every optional
 // collaborator left null turns off the capabilities that depend on it.
 _discoveryService=discoveryService; _connectionCoordinator=connectionCoordinator; _statusService=statusService; _controlService=controlService; _dispatchService=dispatchService; _adapterFactory=statusService.AdapterFactory; _monitoringEnabled=monitoringEnabled; _deviceCatalog=deviceCatalog; _managementTransport=managementTransport; _filamentOperationService=filamentOperationService; _remoteDiagnosticsGateway=remoteDiagnosticsGateway; _firmwareUpdateCoordinator=firmwareUpdateCoordinator; _localAccessGateway=localAccessGateway; _calibrationGateway=calibrationGateway;
}

/// <summary>
/// Raised outside _sync from Bind, where the argument is null on unbind, and from PublishRuntime.
/// The PublishRuntime calls can come from the monitor loop's thread, so handlers must not assume
/// the UI thread.
/// </summary>
public event EventHandler<PrinterSessionSnapshot>? SessionChanged;
/// <summary>
/// Returns the snapshot reference under the lock. Callers get an immutable view that can be stale
/// by the time they use it; operations re-check it with EnsureCurrent.
/// </summary>
public PrinterSessionSnapshot? CurrentSession { get { lock(_sync) return _session; } }
public PrinterDeviceCatalog? DeviceCatalog => _deviceCatalog;
/// <summary>Refreshes the device catalog for the given duration.</summary>
public Task<PrinterDeviceCatalogSnapshot> RefreshDeviceCatalogAsync(TimeSpan duration, CancellationToken cancellationToken = default)
 => RequireCatalog().RefreshAsync(duration, cancellationToken);
public Task<PrinterDeviceCatalogSnapshot> RefreshDeviceCatalogAsync(TimeSpan duration, PrinterDeviceCatalogRefreshOptions options, CancellationToken cancellationToken = default)
 => RequireCatalog().RefreshAsync(duration, options, cancellationToken);
/// <summary>Feeds already-enumerated USB candidates to the catalog.</summary>
public void UpdateUsbCandidates(IReadOnlyList<SerialPortCandidate> candidates) => RequireCatalog().UpdateUsbCandidates(candidates);
/// <summary>
/// These catalog methods forward to RequireCatalog, which throws InvalidOperationException when no
/// catalog was supplied. They do not require a bound session and do not pass through
/// _operationGate.
/// </summary>
public Task<bool> AddDeviceCandidateAsync(string stableId, CancellationToken cancellationToken = default)
 => RequireCatalog().AddCandidateAsync(stableId, cancellationToken);
public Task<bool> RememberUsbDeviceAsync(string serialNumber, string displayName, string machineType, SerialPortCandidate port, CancellationToken cancellationToken = default)
 => RequireCatalog().RememberUsbAsync(serialNumber, displayName, machineType, port, cancellationToken);
public Task<bool> SelectDeviceAsync(string stableId, CancellationToken cancellationToken = default)
 => RequireCatalog().SelectAsync(stableId, cancellationToken);
public Task<bool> SetConnectionPreferenceAsync(string stableId, PrinterConnectionPreference preference, CancellationToken cancellationToken = default)
 => RequireCatalog().SetConnectionPreferenceAsync(stableId, preference, cancellationToken);
public Task<bool> RenameDeviceAsync(string stableId, string displayName, CancellationToken cancellationToken = default)
 => RequireCatalog().RenameAsync(stableId, displayName, cancellationToken);
/// <summary>Removes a stored candidate from the catalog.</summary>
public Task<bool> RemoveDeviceAsync(string stableId, CancellationToken cancellationToken = default)
 => RequireCatalog().RemoveAsync(stableId, cancellationToken);

/// <summary>Reads the WPCP access policy for the device owned by the current generation only.</summary>
public async Task<PrinterLocalAccessState> ReadLocalAccessAsync(CancellationToken cancellationToken = default)
{
 // The read requires a bound WpcpV2 session and a configured access gateway; otherwise it throws
 // NotSupportedException. It is not serialized through _operationGate and skips the firmware
 // check, but the result is still discarded with an exception if the session changed meanwhile.
 PrinterSessionSnapshot session=RequireSession();
 if(session.Target.Selection.Protocol!=BelrarenProtocolKind.WpcpV2 || _localAccessGateway is null)
 { throw new NotSupportedException("当前设备或账号不支持 WPCP 访问模式管理。"); }
 var state=await _localAccessGateway.GetAsync(session.Target.Selection.DeviceId,cancellationToken).ConfigureAwait(false);
 EnsureCurrent(session.Generation); return state;
}
/// <summary>Updates the device privacy flag and returns the resulting access state.</summary>
public async Task<PrinterLocalAccessState> SetLocalAccessPrivateAsync(bool isPrivate,CancellationToken cancellationToken=default)
{
 PrinterSessionSnapshot session=RequireSession();
 if(session.Target.Selection.Protocol!=BelrarenProtocolKind.WpcpV2 || _localAccessGateway is null)
 { throw new NotSupportedException("当前设备或账号不支持 WPCP 访问模式管理。"); }
 // Writing the privacy flag counts as a device write, so it is refused while a firmware request is
 // active. It then runs under the gate, which also rejects it while a USB job owns the device.
 await EnsureNoFirmwareUpdateAsync(session,cancellationToken).ConfigureAwait(false);
 var state=await RunExclusiveAsync(token=>_localAccessGateway.SetPrivateAsync(session.Target.Selection.DeviceId,isPrivate,token),cancellationToken).ConfigureAwait(false);
 EnsureCurrent(session.Generation); return state;
}
/// <summary>
/// Discovery needs no bound session and runs outside the gate, so it can proceed during other
/// operations.
/// </summary>
public Task<IReadOnlyList<DiscoveredPrinter>> ScanAsync(TimeSpan duration, CancellationToken cancellationToken=default)=>_discoveryService.ScanAsync(duration,cancellationToken);
public Task<PrinterConnectionProbe> ProbeAsync(BelrarenDiscoveryRecord discovery, CancellationToken cancellationToken=default)
{
 // The catalog snapshot supplies the protocol used the last time a device connected.
 var snapshot=DeviceCatalog?.Snapshot;
 // That protocol is passed on only when the last connected stable id matches the discovered device
 // id, ignoring case. Any other device is probed with null, so one printer's history does not
 // steer the probe of another.
 var previousProtocol=snapshot is not null
  && string.Equals(snapshot.LastConnectedStableId,discovery.DeviceId,StringComparison.OrdinalIgnoreCase)
  ? snapshot.LastConnectedProtocol : null;
 return _connectionCoordinator.ProbeUserSelectedWifiAsync(discovery,cancellationToken,previousProtocol);
}
/// <summary>Switches the bound printer and restarts monitoring for the new generation.</summary>
public void Bind(PrintDispatchTarget target)
{
 // Switches the bound target. State changes happen under _sync; cancelling the old monitor,
 // raising the event and starting the new monitor happen after the lock is released.
 CancellationTokenSource? oldCancellation; PrinterSessionSnapshot? next;
 lock(_sync)
 {
  ThrowIfDisposed();
  // While a USB job is active, binding a different target (or null) throws. Binding the same
  // target again falls through to the no-op below.
  if(Volatile.Read(ref _usbDispatchActive)!=0 && !Equals(_session?.Target,target)) throw new InvalidOperationException("A USB print job owns the current printer session.");
  // Binding an equal target, or null when nothing is bound, returns without a new generation, so
  // the running monitor and any calibration are kept.
  if(Equals(_session?.Target,target)) return;
  // The old token source is detached inside the lock so that StartMonitor and DisposeAsync cannot
  // pick it up. It is cancelled after the lock is released.
  oldCancellation=_monitorCancellation; _monitorCancellation=null;
  _generation++;
  // A calibration started under the old generation cannot continue on the new target, so it is
  // dropped here and RunCalibrationAsync will refuse it.
  _calibrationService=null; _calibrationGeneration=0;
  // A null target clears the session, which unbinds the printer. Otherwise the new snapshot starts
  // with no runtime and no error.
  _session=target is null?null:new(_generation,target,DateTimeOffset.UtcNow,null,null); next=_session;
 }
 // Cancelling ends the old monitor loop. Any status it was about to publish is already ignored,
 // because PublishRuntime checks the generation.
 oldCancellation?.Cancel(); oldCancellation?.Dispose();
 SessionChanged?.Invoke(this,next);
 // No monitor runs when monitoring is disabled or the target is null. A USB target gets one only
 // when its UsbManagementVersion is 1. StartMonitor re-checks the generation, because a newer Bind
 // may run between the lock and this call.
 if(_monitoringEnabled && target is not null && (target.Selection.Protocol!=BelrarenProtocolKind.LegacyRepRapUsb || target.UsbManagementVersion==1)) StartMonitor(next!);
}
/// <summary>
/// Control capabilities come from the control service for the currently bound target, or for null
/// when nothing is bound.
/// </summary>
public PrinterControlCapabilities GetCapabilities()=>_controlService.GetCapabilities(CurrentSession?.Target);
public PrinterManagerCapabilities GetManagerCapabilities()
{
 PrinterSessionSnapshot? session=CurrentSession;
 // With no session the protocol is Unsupported, so every route flag below is false and HasSession
 // is reported false.
 var protocol=session?.Target.Selection.Protocol ?? BelrarenProtocolKind.Unsupported;
 bool isLegacyLan=protocol is BelrarenProtocolKind.LegacyEspUdpTcp or BelrarenProtocolKind.LegacyOctoLikeHttp;
 bool isCloudChannel=protocol==BelrarenProtocolKind.CloudIot;
 bool wpcpFiles=protocol==BelrarenProtocolKind.WpcpV2 && session?.Target.Manifest?.FilesSupported==true;
 // Legacy LAN and cloud targets get every file route. A WpcpV2 target needs FilesSupported for
 // listing and upload, and the matching manifest command for deletion and start. For example, a
 // manifest with FilesSupported but without "file.delete" allows list, upload and
 // start-if-declared, but not delete.
 bool filesRoute=isLegacyLan || wpcpFiles || isCloudChannel;
 // Uploading is limited to the legacy LAN and WpcpV2-with-files routes; a cloud target can list,
 // delete and start files but cannot upload.
 bool uploadRoute=isLegacyLan || wpcpFiles;
 // wpcpFiles is true only when both session and manifest are non-null, so the null-forgiving
 // operators in this and the next line hold whenever they are reached.
 bool deleteRoute=isLegacyLan || isCloudChannel || (wpcpFiles && session!.Target.Manifest!.Commands.Contains("file.delete"));
 bool startRoute=isLegacyLan || isCloudChannel || (wpcpFiles && session!.Target.Manifest!.Commands.Contains("job.start"));
 // Legacy LAN targets get the management features only after their legacy protocol was verified
 // and when a management transport is present.
 bool managedLegacy=isLegacyLan && session?.Target.LegacyProtocolVerified==true && _managementTransport is not null;
 var manifest=session?.Target.Manifest;
 bool hasWpcpSettingRoute=protocol==BelrarenProtocolKind.WpcpV2
  && manifest is not null
  && manifest.Commands.Contains("setting.get")
  && manifest.Commands.Contains("setting.set")
  && _managementTransport is not null;
 bool hasWpcpManagementRoute=protocol==BelrarenProtocolKind.WpcpV2
  && manifest is not null && _managementTransport is not null;
 // Cloud diagnostics apply when an endpoint or a catalog lookup yields a cloud device id, which
 // makes log reads route to the remote gateway.
 bool hasCloudDiagnosticsRoute=session is not null && _remoteDiagnosticsGateway is not null
  && TryResolveCloudDiagnosticsDeviceId(session.Target,out _);
 bool canCaptureCamera=isCloudChannel && _remoteDiagnosticsGateway is not null;
 var control=GetCapabilities();
 var settings=managedLegacy || hasWpcpSettingRoute;
 var writeSettings=managedLegacy || hasWpcpSettingRoute;
 // Endstop reading is offered for WpcpV2 management except when the manifest sets IsKcSg2002.
 var endstops=managedLegacy || (hasWpcpManagementRoute && manifest?.IsKcSg2002 != true);
 var logs=managedLegacy || hasCloudDiagnosticsRoute;
 // Firmware status counts as readable on the cloud channel when the diagnostics gateway exists,
 // which matches ReadFirmwareUpdateStatusAsync sending cloud targets to that gateway.
 var firmwareStatus=managedLegacy || hasWpcpManagementRoute || canCaptureCamera;
 // managedLegacy implies a bound session and a non-null transport, so the null-forgiving operators
 // hold. A LAN camera is offered only when the transport returns a descriptor for this target.
 var lanCamera=managedLegacy && _managementTransport!.GetCameraDescriptor(session!.Target) is not null;
 // Filament management needs a machine type that resolves to a filament model, plus a route. The
 // cloud route also needs the filament service. USB and legacy LAN need nothing more. WpcpV2 needs
 // both load and unload commands in its manifest.
 bool canManageFilament=session is not null && TryResolveFilamentModel(session.Target.MachineType,out _) &&
  (isCloudChannel && _filamentOperationService is not null ||
   protocol is BelrarenProtocolKind.LegacyRepRapUsb or BelrarenProtocolKind.LegacyEspUdpTcp or BelrarenProtocolKind.LegacyOctoLikeHttp ||
   protocol==BelrarenProtocolKind.WpcpV2 && manifest is not null && manifest.Commands.Contains("filament.load")
   && manifest.Commands.Contains("filament.unload"));
 // A missing manifest, or a FirmwareUpdateSupported that is null, counts as supported; only an
 // explicit false disables the firmware check.
 bool canCheckFirmware=session is not null && _firmwareUpdateCoordinator is not null &&
  protocol is BelrarenProtocolKind.WpcpV2 or BelrarenProtocolKind.LegacyEspUdpTcp or BelrarenProtocolKind.LegacyOctoLikeHttp or BelrarenProtocolKind.CloudIot &&
  (manifest is null || manifest.FirmwareUpdateSupported != false);
 // The constructor takes its arguments by position, so the order of these flags must follow the
 // PrinterManagerCapabilities parameter list exactly.
 return new(protocol,session is not null,filesRoute,uploadRoute,deleteRoute,startRoute,control,settings,writeSettings,endstops,
  logs,firmwareStatus,lanCamera,canManageFilament,canCaptureCamera,canCheckFirmware,
  session is not null && CanCalibrate(session.Target,_calibrationGateway is not null),
  managedLegacy || manifest?.DeclaredSettings.Contains("work_light")==true,
  managedLegacy || manifest?.DeclaredSettings.Contains("quiet_printing")==true,
  manifest?.DeclaredSettings.Contains("runout")==true,managedLegacy || manifest?.DeclaredSettings.Contains("z_offset")==true,
  protocol == BelrarenProtocolKind.WpcpV2 && manifest?.SupportsSettingList == true && _managementTransport is not null,
  protocol == BelrarenProtocolKind.WpcpV2 && manifest?.TimelapseSupported == true && _managementTransport is not null,
  protocol == BelrarenProtocolKind.WpcpV2 && manifest?.CameraLiveSupported == true && _managementTransport is not null);
}

/// <summary>Creates one active wizard owned by the current printer generation and serializes entry.</summary>
public async Task<CalibrationSessionState> BeginCalibrationAsync(CancellationToken cancellationToken=default)
{
 // The session is captured once, and every await below is followed by a generation check so that a
 // wizard for a previous printer is never stored.
 var session=RequireSession();
 if(!GetManagerCapabilities().CanCalibrate) throw new NotSupportedException("当前机型、连接方式或固件不支持校准向导。");
 await EnsureNoFirmwareUpdateAsync(session,cancellationToken).ConfigureAwait(false);
 var target=await CreateCalibrationTargetAsync(session,cancellationToken).ConfigureAwait(false);
 // A new service and transport are built for every call. The previously stored service stays in
 // place until initialization succeeds and the store below replaces it.
 var service=new CalibrationService(new DesktopPrinterCalibrationTransport(session,_adapterFactory,_managementTransport,_calibrationGateway));
 // Initialization moves the device, so it runs under the gate and is rejected while a USB job owns
 // the device.
 var state=await RunExclusiveAsync(token=>service.InitializeAndPrepareAsync(target,token),cancellationToken).ConfigureAwait(false);
 EnsureCurrent(session.Generation);
 // Re-checked under the lock, so the service and its generation are stored together only if no
 // Bind happened after EnsureCurrent returned.
 lock(_sync){if(_session?.Generation!=session.Generation)throw new PrinterSessionChangedException();_calibrationService=service;_calibrationGeneration=session.Generation;}
 return state;
}
/// <summary>
/// Refresh, inspection confirmation and opening adjustment pass writesDevice false and skip the
/// firmware check. Move, confirm and exit pass true and are refused while a firmware request is
/// active.
/// </summary>
public Task<CalibrationSessionState> RefreshCalibrationAsync(CancellationToken cancellationToken=default)=>RunCalibrationAsync(
 (service,token)=>service.RefreshAsync(token),false,cancellationToken);
public Task<CalibrationSessionState> ConfirmCalibrationInspectionAsync(CancellationToken cancellationToken=default)=>RunCalibrationAsync(
 (service,token)=>service.ConfirmInspectionPositionAsync(token),false,cancellationToken);
public Task<CalibrationSessionState> OpenCalibrationAdjustmentAsync(CancellationToken cancellationToken=default)=>RunCalibrationAsync(
 (service,token)=>service.OpenAdjustmentAsync(token),false,cancellationToken);
public Task<CalibrationSessionState> MoveCalibrationAsync(decimal deltaMm,CancellationToken cancellationToken=default)=>RunCalibrationAsync(
 (service,token)=>service.MoveAsync(deltaMm,token),true,cancellationToken);
public Task<CalibrationSessionState> ConfirmCalibrationAsync(CancellationToken cancellationToken=default)=>RunCalibrationAsync(
 (service,token)=>service.ConfirmAsync(token),true,cancellationToken);
public Task<CalibrationExitResult> ExitCalibrationAsync(CancellationToken cancellationToken=default)=>RunCalibrationAsync(
 (service,token)=>service.ExitAndHomeAsync(token),true,cancellationToken);

public async Task<PrinterRuntimeSnapshot> ReadStatusAsync(CancellationToken cancellationToken=default)
{
 // Status reads do not check for firmware updates, so they keep working while an update is in
 // progress.
 var session=RequireSession();
 var runtime=await RunExclusiveAsync(token=>_statusService.ReadAsync(session.Target,token),cancellationToken).ConfigureAwait(false);
 // PublishRuntime silently drops a result from a stale generation; EnsureCurrent then turns the
 // same situation into an exception for the caller.
 PublishRuntime(session.Generation,runtime); EnsureCurrent(session.Generation);return runtime;
}
public async Task<PrintDispatchResult> DispatchAsync(PrintDispatchRequest request,IProgress<PrintDispatchProgress>? progress=null,CancellationToken cancellationToken=default)
{
 // The request must target exactly the bound printer; a request built for an earlier binding
 // throws PrinterSessionChangedException before anything is sent.
 ArgumentNullException.ThrowIfNull(request); var session=RequireSession(); if(!Equals(session.Target,request.Target)) throw new PrinterSessionChangedException(); await EnsureNoFirmwareUpdateAsync(session,cancellationToken).ConfigureAwait(false);
 bool usb=request.Target.Selection.Protocol==BelrarenProtocolKind.LegacyRepRapUsb;
 // For USB, the generation check and setting the flag happen under _sync, the same lock Bind reads
 // the flag under. Either a Bind completes first and EnsureCurrent throws, or the flag is set
 // before Bind can switch targets. A second USB dispatch finds the flag already 1 and throws.
 if(usb)lock(_sync){EnsureCurrent(session.Generation);if(Interlocked.CompareExchange(ref _usbDispatchActive,1,0)!=0)throw new InvalidOperationException("A USB print job is already active.");}
 // allowUsbOwner lets this dispatch pass the USB check it just armed. Every other
 // RunExclusiveAsync call, and the monitor's USB polling, stays blocked until the finally block
 // clears the flag.
 try{var result=await RunExclusiveAsync(token=>_dispatchService.DispatchAsync(request,progress,token),cancellationToken,usb).ConfigureAwait(false);EnsureCurrent(session.Generation);return result;}
 finally{if(usb)Interlocked.Exchange(ref _usbDispatchActive,0);}
}
public async Task<PrinterControlResult> ExecuteControlAsync(PrinterControlRequest request,CancellationToken cancellationToken=default)
{
 var session=RequireSession(); await EnsureNoFirmwareUpdateAsync(session,cancellationToken).ConfigureAwait(false);
 var result=await RunExclusiveAsync(token=>_controlService.ExecuteAsync(session.Target,request,token),cancellationToken).ConfigureAwait(false);
 // A control result may carry a fresh snapshot, which is published right away instead of waiting
 // for the next monitor tick.
 if(result.Snapshot is not null)PublishRuntime(session.Generation,result.Snapshot);
 EnsureCurrent(session.Generation);return result;
}
public async Task<PrinterFilePage> ListFilesAsync(int pageIndex=0,CancellationToken cancellationToken=default)
{
 // Page indices start at zero, and a negative index is rejected before any capability check or
 // I/O.
 var session=RequireSession(); if(pageIndex<0)throw new ArgumentOutOfRangeException(nameof(pageIndex));
 if(!GetManagerCapabilities().CanListFiles)throw new NotSupportedException("当前打印机协议未声明文件列表能力。");
 // Each call creates its own adapter and disposes it with await using, inside the gate, so no
 // adapter outlives its operation.
 var page=await RunExclusiveAsync(async token=>{await using var adapter=_adapterFactory.Create(session.Target);return await adapter.ListFilesAsync(pageIndex,token).ConfigureAwait(false);},cancellationToken).ConfigureAwait(false);
 EnsureCurrent(session.Generation);return page;
}
public async Task<PrintUploadReceipt> UploadFileAsync(string gcodePath,IProgress<DeviceTransferProgress>? progress=null,CancellationToken cancellationToken=default)
{
 ArgumentException.ThrowIfNullOrWhiteSpace(gcodePath);
 // Only the .gcode and .gco extensions are accepted, compared without case. The path is made
 // absolute first, so later checks and the upload use the same file.
 string fullPath=Path.GetFullPath(gcodePath); string extension=Path.GetExtension(fullPath);
 if(!extension.Equals(".gcode",StringComparison.OrdinalIgnoreCase) && !extension.Equals(".gco",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("只能上传 G-code 文件（.gcode 或 .gco）。");
 // A missing or zero-length file is rejected before a session is even required, so these errors
 // appear even when no printer is bound.
 var file=new FileInfo(fullPath); if(!file.Exists) throw new FileNotFoundException("要上传的 G-code 文件不存在。",fullPath); if(file.Length<=0) throw new InvalidDataException("不能上传空的 G-code 文件。");
 var session=RequireSession(); if(!GetManagerCapabilities().CanUploadFiles)throw new NotSupportedException("当前打印机协议未声明文件上传能力。");
 // A machine type with no known travel envelope yields null and skips the inspection. Otherwise
 // the first out-of-range travel found in the file stops the upload before any bytes are sent.
 var travelEnvelope=PrinterTravelEnvelope.ForMachineType(session.Target.MachineType);
 GCodeTravelViolation? violation=null;
 if(travelEnvelope is not null) violation=await GCodeTravelInspector.FindFirstViolationAsync(fullPath,travelEnvelope,cancellationToken).ConfigureAwait(false);
 if(violation is not null) throw new GCodeTravelException(violation);
 await EnsureNoFirmwareUpdateAsync(session,cancellationToken).ConfigureAwait(false);
 // The readiness check runs inside the gate on the same adapter, so no other managed operation can
 // change the printer's state between the check and the upload.
 var receipt=await RunExclusiveAsync(async token=>{await using var adapter=_adapterFactory.Create(session.Target);await EnsureDeviceReadyForFileWriteAsync(adapter,"上传文件",token).ConfigureAwait(false);return await adapter.UploadAsync(fullPath,PrintSubmissionMode.UploadOnly,progress,token).ConfigureAwait(false);},cancellationToken).ConfigureAwait(false);
 EnsureCurrent(session.Generation);return receipt;
}
public async Task DeleteFileAsync(string remotePath,CancellationToken cancellationToken=default)
{
 ArgumentException.ThrowIfNullOrWhiteSpace(remotePath); var session=RequireSession(); if(!GetManagerCapabilities().CanDeleteFiles)throw new NotSupportedException("当前打印机协议未声明文件删除能力。");
 await EnsureNoFirmwareUpdateAsync(session,cancellationToken).ConfigureAwait(false);
 await RunExclusiveAsync(async token=>{await using var adapter=_adapterFactory.Create(session.Target);await EnsureDeviceReadyForFileWriteAsync(adapter,"删除文件",token).ConfigureAwait(false);await adapter.DeleteFileAsync(remotePath,token).ConfigureAwait(false);},cancellationToken).ConfigureAwait(false);
 EnsureCurrent(session.Generation);
}
/// <summary>Deletes several stored files in one exclusive session, reporting progress after each file.</summary>
public async Task<DeviceDeleteResult> DeleteFilesAsync(IReadOnlyList<string> paths,IProgress<DeviceDeleteProgress>? progress=null,CancellationToken cancellationToken=default)
{
 // A null list throws; an empty list, or one with only blank entries, still opens the adapter and
 // runs the readiness check, then reports 0 of 0.
 ArgumentNullException.ThrowIfNull(paths); var session=RequireSession(); if(!GetManagerCapabilities().CanDeleteFiles)throw new NotSupportedException("当前打印机协议未声明文件删除能力。");
 await EnsureNoFirmwareUpdateAsync(session,cancellationToken).ConfigureAwait(false);
 // Blank and repeated paths are not sent; each file is deleted at most once.
 var targets=paths.Where(path=>!string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.Ordinal).ToArray();
 // All deletions share one adapter, one readiness check and one hold on the gate, so the batch is
 // not interleaved with other operations.
 var deleted=await RunExclusiveAsync(async token=>{
  await using var adapter=_adapterFactory.Create(session.Target);await EnsureDeviceReadyForFileWriteAsync(adapter,"删除文件",token).ConfigureAwait(false);
  // Progress is reported as zero done before the first delete, against the de-duplicated count.
  var count=0; progress?.Report(new DeviceDeleteProgress(0,targets.Length));
  for(var i=0;i<targets.Length;i++)
  {
   // A file the printer no longer has is skipped rather than failing the rest of the batch.
   try{await adapter.DeleteFileAsync(targets[i],token).ConfigureAwait(false);count++;}
   catch(WpcpRequestException error) when(error.StatusCode==System.Net.HttpStatusCode.NotFound){}
   // Progress advances for skipped files too, so the final report always equals targets.Length.
   progress?.Report(new DeviceDeleteProgress(i+1,targets.Length));
  }
  return count;},cancellationToken).ConfigureAwait(false);
 // The second value is counted against the caller's original list. For ["a","a"," ","b"] with both
 // "a" and "b" deleted, deleted is 2 and the second value is 4 minus 2, also 2.
 EnsureCurrent(session.Generation); return new DeviceDeleteResult(deleted,paths.Count-deleted);
}
/// <summary>Starts a file already stored on the printer without uploading bytes again.</summary>
public async Task StartStoredFileAsync(string remotePath,CancellationToken cancellationToken=default)
{
 ArgumentException.ThrowIfNullOrWhiteSpace(remotePath); var session=RequireSession();
 if(!GetManagerCapabilities().CanStartStoredFile)throw new NotSupportedException("当前打印机协议未声明已有文件启动能力。");
 await EnsureNoFirmwareUpdateAsync(session,cancellationToken).ConfigureAwait(false);
 // No upload happens here. A receipt marked RemoteFileVerified is built for the given path, and
 // the job id is a fresh GUID in "N" form (32 hex digits, no hyphens).
 await RunExclusiveAsync(async token=>{await using var adapter=_adapterFactory.Create(session.Target);await EnsureDeviceReadyForFileWriteAsync(adapter,"启动打印",token).ConfigureAwait(false);var receipt=new PrintUploadReceipt(remotePath,PrintUploadConfirmationKind.RemoteFileVerified,false);await adapter.StartAsync(Guid.NewGuid().ToString("N"),receipt,token).ConfigureAwait(false);},cancellationToken).ConfigureAwait(false);
 EnsureCurrent(session.Generation);
}
/// <summary>Reads device settings for the current session.</summary>
public async Task<PrinterDeviceSettingsSnapshot> ReadDeviceSettingsAsync(CancellationToken cancellationToken=default)
{
 // Settings reads need the read capability and a management transport but no firmware check.
 var session=RequireSession(); var transport=RequireManagementCapability(GetManagerCapabilities().CanReadDeviceSettings,"当前打印机协议未声明设备设置读取能力。");
 var settings=await RunExclusiveAsync(token=>transport.ReadSettingsAsync(session.Target,token),cancellationToken).ConfigureAwait(false);
 EnsureCurrent(session.Generation); return settings;
}
public async Task<DeviceSettingWriteResult> WriteDeviceSettingAsync(DeviceSettingKind setting,bool value,CancellationToken cancellationToken=default)
{
 var session=RequireSession(); await EnsureNoFirmwareUpdateAsync(session,cancellationToken).ConfigureAwait(false);
 var transport=RequireManagementCapability(GetManagerCapabilities().CanWriteDeviceSettings,"当前打印机协议未声明设备设置写入能力。");
 var result=await RunExclusiveAsync(token=>transport.WriteSettingAsync(session.Target,setting,value,token),cancellationToken).ConfigureAwait(false);
 EnsureCurrent(session.Generation); return result;
}

/// <summary>
/// Writes every non-null setting of the request in one exclusive session and returns the settings
/// read back afterwards. A write the printer does not accept stops the rest.
/// </summary>
public async Task<PrinterDeviceSettingsSnapshot> UpdateDeviceSettingsAsync(PrinterDeviceSettingsWriteRequest request,CancellationToken cancellationToken=default)
{
 ArgumentNullException.ThrowIfNull(request); var session=RequireSession(); await EnsureNoFirmwareUpdateAsync(session,cancellationToken).ConfigureAwait(false);
 var transport=RequireManagementCapability(GetManagerCapabilities().CanWriteDeviceSettings,"当前打印机协议未声明设备设置写入能力。");
 var snapshot=await RunExclusiveAsync(async token=>{
  var pending=false;
  // Settings are written in the fixed order work light, quiet printing, runout detection, and null
  // entries are skipped. A rejected write throws and leaves the earlier writes in place.
  foreach(var (setting,value) in new[]{(DeviceSettingKind.WorkLight,request.WorkLightOn),(DeviceSettingKind.QuietPrinting,request.QuietPrintingEnabled),(DeviceSettingKind.RunoutDetection,request.RunoutDetectionEnabled)})
  {
   if(value is not { } on)continue;
   var result=await transport.WriteSettingAsync(session.Target,setting,on,token).ConfigureAwait(false);
   if(!result.Accepted)throw new InvalidOperationException($"打印机未接受设备设置 {setting}：{result.ErrorCode}");
   // Accepted but not read back applied: the printer takes it on its next start.
   pending|=!result.Applied;
  }
  // The Z offset is written only after all accepted flag writes. A false return throws, again
  // without undoing the writes before it.
  if(request.ZOffsetMillimeters is { } millimeters && !await transport.WriteZOffsetAsync(session.Target,millimeters,token).ConfigureAwait(false))
   throw new InvalidOperationException("打印机未接受 Z 偏移写入。");
  var settings=await transport.ReadSettingsAsync(session.Target,token).ConfigureAwait(false);
  // The settings read back come from the printer, and only the restart flag is overridden. It is
  // true if at least one accepted write was not reported as applied.
  return settings with{ConfigurationRestartRequired=pending};},cancellationToken).ConfigureAwait(false);
 EnsureCurrent(session.Generation); return snapshot;
}

/// <summary>Writes the Z offset for the current session.</summary>
public async Task<bool> WriteZOffsetAsync(double millimeters,CancellationToken cancellationToken=default)
{
 var session=RequireSession(); await EnsureNoFirmwareUpdateAsync(session,cancellationToken).ConfigureAwait(false);
 var transport=RequireManagementCapability(
  GetManagerCapabilities().CanWriteDeviceSettings,"当前打印机协议未声明 Z 偏移写入能力。");
 var result=await RunExclusiveAsync(token=>transport.WriteZOffsetAsync(session.Target,millimeters,token),cancellationToken).ConfigureAwait(false);
 EnsureCurrent(session.Generation); return result;
}

/// <summary>Reads the printer parameter inventory for the current session.</summary>
public async Task<IReadOnlyList<WpcpSettingDescriptor>> ReadPrinterParametersAsync(CancellationToken cancellationToken=default)
{
 var session=RequireSession();
 var transport=RequireManagementCapability(
  GetManagerCapabilities().CanEditPrinterParameters,"当前打印机协议未声明参数清单能力。");
 var values=await RunExclusiveAsync(
  token=>transport.ReadParametersAsync(session.Target,token),cancellationToken).ConfigureAwait(false);
 EnsureCurrent(session.Generation);
 return values;
}

/// <summary>Writes one printer parameter for the current session.</summary>
public async Task<PrinterParameterWriteResult> WritePrinterParameterAsync(
 WpcpSettingValue value,CancellationToken cancellationToken=default)
{
 ArgumentNullException.ThrowIfNull(value);
 var session=RequireSession();
 await EnsureNoFirmwareUpdateAsync(session,cancellationToken).ConfigureAwait(false);
 var transport=RequireManagementCapability(GetManagerCapabilities().CanEditPrinterParameters,"当前打印机协议未声明参数写入能力。");
 var result=await RunExclusiveAsync(token=>transport.WriteParameterAsync(session.Target,value,token),cancellationToken).ConfigureAwait(false);
 EnsureCurrent(session.Generation);
 return result;
}

public async Task<IReadOnlyList<PrinterTimelapseVideo>> ReadTimelapseVideosAsync(CancellationToken cancellationToken=default)
{
 var session=RequireSession(); var transport=RequireManagementCapability(
  GetManagerCapabilities().CanManageTimelapseVideos,"当前打印机未声明延时录像能力。");
 var videos=await RunExclusiveAsync(token=>transport.ReadTimelapseVideosAsync(session.Target,token),cancellationToken).ConfigureAwait(false);
 EnsureCurrent(session.Generation); return videos;
}
/// <summary>The caller retains destination lifetime.</summary>
public async Task<long> DownloadTimelapseVideoAsync(string name,Stream destination,IProgress<DeviceTransferProgress>? progress=null,CancellationToken cancellationToken=default)
{
 ArgumentException.ThrowIfNullOrWhiteSpace(name);ArgumentNullException.ThrowIfNull(destination);
 var session=RequireSession(); var transport=RequireManagementCapability(
  GetManagerCapabilities().CanManageTimelapseVideos,"当前打印机未声明延时录像能力。");
 // The download runs outside _operationGate and without a USB-owner or firmware check, so it can
 // overlap other operations. The byte count is returned only if the session is unchanged
 // afterwards.
 ThrowIfDisposed();var length=await transport.DownloadTimelapseVideoAsync(session.Target,name,destination,progress,cancellationToken).ConfigureAwait(false);
 EnsureCurrent(session.Generation);return length;
}
public async Task DeleteTimelapseVideoAsync(string name,CancellationToken cancellationToken=default)
{
 ArgumentException.ThrowIfNullOrWhiteSpace(name); var session=RequireSession(); await EnsureNoFirmwareUpdateAsync(session,cancellationToken).ConfigureAwait(false);
 var transport=RequireManagementCapability(GetManagerCapabilities().CanManageTimelapseVideos,"当前打印机未声明延时录像能力。");
 await RunExclusiveAsync(token=>transport.DeleteTimelapseVideoAsync(session.Target,name,token),cancellationToken).ConfigureAwait(false); EnsureCurrent(session.Generation);
}

/// <summary>Reads endstop states only from the current locked session.</summary>
public async Task<PrinterEndstopSnapshot> ReadEndstopsAsync(CancellationToken cancellationToken=default)
{
 var session=RequireSession(); var transport=RequireManagementCapability(GetManagerCapabilities().CanReadEndstops,"当前打印机协议未声明限位状态读取能力。");
 var snapshot=await RunExclusiveAsync(token=>transport.ReadEndstopsAsync(session.Target,token),cancellationToken).ConfigureAwait(false);
 EnsureCurrent(session.Generation); return snapshot;
}

/// <summary>Reads the selected device log through the cloud or the management transport.</summary>
public async Task<IReadOnlyList<PrinterDeviceLogEntry>> ReadDeviceLogsAsync(PrinterDeviceLogKind kind,CancellationToken cancellationToken=default)
{
 var session=RequireSession();
 if(!GetManagerCapabilities().CanReadDeviceLogs)throw new NotSupportedException("当前打印机协议未声明设备日志读取能力。");
 IReadOnlyList<PrinterDeviceLogEntry> logs;
 // A resolvable cloud device id takes precedence: cloud targets and catalog-linked WpcpV2 targets
 // read through the remote gateway. Otherwise the capability check guarantees managed legacy, so
 // the management transport is used.
 if(TryResolveCloudDiagnosticsDeviceId(session.Target,out var cloudDeviceId))
 {
  logs=await RunExclusiveAsync(token=>_remoteDiagnosticsGateway!.ReadLogsAsync(cloudDeviceId,kind,token),cancellationToken).ConfigureAwait(false);
 }
 else
 {
  logs=await RunExclusiveAsync(token=>_managementTransport!.ReadLogsAsync(session.Target,kind,token),cancellationToken).ConfigureAwait(false);
 }
 EnsureCurrent(session.Generation); return logs;
}
/// <summary>Reads one diagnostic log snapshot under the bound generation.</summary>
public async Task<PrinterDeviceLogSnapshot> ReadDeviceLogSnapshotAsync(int limit=100,CancellationToken cancellationToken=default)
{
 // The limit must lie between 1 and 500 inclusive; 0 or 501 throws before any session or
 // capability check.
 if(limit is <1 or >500)throw new ArgumentOutOfRangeException(nameof(limit));
 var session=RequireSession();
 if(!GetManagerCapabilities().CanReadDeviceLogs)throw new NotSupportedException("当前打印机协议未声明设备日志读取能力。");
 PrinterDeviceLogSnapshot snapshot;
 if(TryResolveCloudDiagnosticsDeviceId(session.Target,out var cloudDeviceId))
 {
  snapshot=await RunExclusiveAsync(token=>_remoteDiagnosticsGateway!.ReadLogSnapshotAsync(cloudDeviceId,limit,token),cancellationToken).ConfigureAwait(false);
 }
 else
 {
  snapshot=await RunExclusiveAsync(token=>_managementTransport!.ReadLogSnapshotAsync(session.Target,limit,token),cancellationToken).ConfigureAwait(false);
 }
 EnsureCurrent(session.Generation);
 return snapshot;
}
/// <summary>Reads the current firmware update status.</summary>
public async Task<PrinterFirmwareUpdateSnapshot> ReadFirmwareUpdateStatusAsync(CancellationToken cancellationToken=default)
{
 var session=RequireSession();
 if(!GetManagerCapabilities().CanReadFirmwareUpdateStatus)throw new NotSupportedException("当前打印机协议未声明固件状态读取能力。");
 PrinterFirmwareUpdateSnapshot snapshot;
 // CloudIot targets read through the diagnostics gateway, keyed by the endpoint, and all other
 // targets through the management transport. The capability check makes the null-forgiving
 // operators hold on both branches.
 if(session.Target.Selection.Protocol==BelrarenProtocolKind.CloudIot)
 {
  snapshot=await RunExclusiveAsync(token=>_remoteDiagnosticsGateway!.ReadFirmwareUpdateStatusAsync(
   session.Target.Selection.Endpoint,token),cancellationToken).ConfigureAwait(false);
 }
 else
 {
  snapshot=await RunExclusiveAsync(token=>_managementTransport!.ReadFirmwareUpdateStatusAsync(session.Target,token),
   cancellationToken).ConfigureAwait(false);
 }
 EnsureCurrent(session.Generation);
 return snapshot;
}
/// <summary>Reports only the descriptor selected for the current bound generation. No endpoint is opened.</summary>
public PrinterCameraDescriptor? GetCameraDescriptor()
 => CurrentSession is { } session && _managementTransport is not null
  ? _managementTransport.GetCameraDescriptor(session.Target)
  : null;
/// <summary>Creates a current-session live player descriptor only.</summary>
public Camera.LanCameraLiveEndpoint CreateLiveCameraEndpoint()
{
 // Only builds a descriptor for the current session; no I/O runs and the gate is not taken.
 var session=RequireSession();
 var transport=RequireManagementCapability(
  GetManagerCapabilities().CanViewLiveCamera,"当前打印机未声明实时画面能力。");
 ThrowIfDisposed();
 return transport.CreateLiveCameraEndpoint(session.Target) ??
  throw new NotSupportedException("当前打印机未声明实时画面能力。");
}
/// <summary>Requests a remote camera snapshot for the current session.</summary>
public async Task<bool> CaptureCameraSnapshotAsync(CancellationToken cancellationToken = default)
{
 var session = RequireSession();
 await EnsureNoFirmwareUpdateAsync(session, cancellationToken).ConfigureAwait(false);
 // Here the firmware check comes before the capability check, so an active update is reported even
 // on a device that cannot capture.
 if (!GetManagerCapabilities().CanCaptureCamera || _remoteDiagnosticsGateway is null)
  throw new NotSupportedException("当前设备不支持账号远程拍照。");
 var accepted = await RunExclusiveAsync(
  token => _remoteDiagnosticsGateway.CaptureCameraSnapshotAsync(session.Target.Selection.Endpoint, token),
  cancellationToken).ConfigureAwait(false);
 EnsureCurrent(session.Generation);
 return accepted;
}

public async Task<string> ReadCameraSnapshotStatusAsync(CancellationToken cancellationToken = default)
{
 var session = RequireSession();
 if (!GetManagerCapabilities().CanCaptureCamera || _remoteDiagnosticsGateway is null)
  throw new NotSupportedException("当前设备不支持账号远程拍照状态读取。");
 var status = await RunExclusiveAsync(
  token => _remoteDiagnosticsGateway.ReadCameraSnapshotStatusAsync(session.Target.Selection.Endpoint, token),
  cancellationToken).ConfigureAwait(false);
 EnsureCurrent(session.Generation);
 return status;
}

/// <summary>
/// Starts a material operation for a supported model; a locally connected printer must be idle.
/// The cancellation token covers only submission.
/// </summary>
public async Task<FilamentOperationStartResult> StartFilamentOperationAsync(
 FilamentOperationKind operation,
 FilamentMaterial material,
 CancellationToken cancellationToken = default)
{
 var session=RequireSession();
 await EnsureNoFirmwareUpdateAsync(session,cancellationToken).ConfigureAwait(false);
 // An unsupported model or route returns a rejected result with CloudBindingRequired rather than
 // throwing.
 if(!GetManagerCapabilities().CanManageFilament || !TryResolveFilamentModel(session.Target.MachineType,out var model))
  return FilamentOperationStartResult.Rejected(FilamentOperationError.CloudBindingRequired);
 // The cloud path hands off to the filament service and does not check whether the printer is
 // idle.
 if(session.Target.Selection.Protocol==BelrarenProtocolKind.CloudIot)
 {
  var accepted=await RunExclusiveAsync(
   token=>_filamentOperationService!.StartAsync(session.Target.Selection.Endpoint,model,operation,material,token),
   cancellationToken).ConfigureAwait(false);
  EnsureCurrent(session.Generation);
  return accepted;
 }
 // For local routes the material must appear in the model's profile catalog; its maintenance
 // temperature is what the adapter receives.
 var profile=PriraFen.Core.Printers.Filament.FilamentOperationProfileCatalog.Get(model)
  .Materials.FirstOrDefault(item=>item.Material==material);
 if(profile is null)return FilamentOperationStartResult.Rejected(FilamentOperationError.UnsupportedMaterial);
 var result=await RunExclusiveAsync(async token=>
 {
  await using var adapter=_adapterFactory.Create(session.Target);
  var state=await adapter.GetStateAsync(token).ConfigureAwait(false);
  // Only Idle or Finished printers may start a local material operation; any other state throws
  // inside the gate.
  if(state is not (BelrarenPrinterState.Idle or BelrarenPrinterState.Finished))
   throw new InvalidOperationException("打印机正在执行其它任务，不能开始耗材维护。");
  var accepted=await adapter.ExecuteFilamentOperationAsync(operation,profile.MaintenanceTemperature,token).ConfigureAwait(false);
  bool latest=session.Target.Selection.Protocol==BelrarenProtocolKind.WpcpV2;
  // The operation id is derived from the tick count: masking with int.MaxValue keeps 31 bits and
  // adding 1 keeps it non-zero. For example, a TickCount64 of 0x100000005 masks to 5 and yields id
  // 6. The last flag is true only for WpcpV2.
  return accepted
   ? new FilamentOperationStartResult(true,(uint)(Environment.TickCount64 & int.MaxValue) + 1,latest)
   : FilamentOperationStartResult.Rejected(FilamentOperationError.TransportRejected);
 },cancellationToken).ConfigureAwait(false);
 EnsureCurrent(session.Generation);
 return result;
}
public async Task<bool> StopFilamentOperationAsync(CancellationToken cancellationToken=default)
{
 // Stopping always goes through a local adapter, whatever the protocol, including CloudIot.
 var session=RequireSession(); await EnsureNoFirmwareUpdateAsync(session,cancellationToken).ConfigureAwait(false); if(!GetManagerCapabilities().CanManageFilament)throw new NotSupportedException("当前机型或协议不支持耗材维护。");
 var stopped=await RunExclusiveAsync(async token=>{await using var adapter=_adapterFactory.Create(session.Target);return await adapter.StopFilamentOperationAsync(token).ConfigureAwait(false);},cancellationToken).ConfigureAwait(false);
 EnsureCurrent(session.Generation); return stopped;
}
/// <summary>Reads the state of a filament operation for the current session.</summary>
public async Task<FilamentOperationSnapshot?> ReadFilamentOperationAsync(uint operationId,CancellationToken cancellationToken=default)
{
 var session=RequireSession();
 if(!GetManagerCapabilities().CanManageFilament)throw new NotSupportedException("当前设备不支持耗材管理。");
 FilamentOperationSnapshot? snapshot;
 if(session.Target.Selection.Protocol==BelrarenProtocolKind.CloudIot)
 {
  if(_filamentOperationService is null)throw new NotSupportedException("当前设备不支持账号耗材管理。");
  snapshot=await RunExclusiveAsync(token=>_filamentOperationService.ReadStatusAsync(session.Target.Selection.Endpoint,operationId,token),
   cancellationToken).ConfigureAwait(false);
 }
 else if(session.Target is { Selection.Protocol: BelrarenProtocolKind.WpcpV2 })
 {
  snapshot=await RunExclusiveAsync(async token=>
  {
   await using var adapter=_adapterFactory.Create(session.Target);
   var state=await adapter.GetWpcpStateAsync(token).ConfigureAwait(false);
   var filament=state?.Filament;
   // A SessionId of 0 from the printer falls back to the id the caller passed. A null error code
   // becomes an empty string, and a missing filament section yields null.
   return filament is null ? null : new FilamentOperationSnapshot(
    filament.SessionId == 0 ? operationId : filament.SessionId,
    ParseFilamentPhase(filament.Phase,filament.State),
    filament.IsActive,filament.CanConfirm,filament.CanPurgeMore,filament.CanResume,
    filament.ErrorCode ?? string.Empty);
  },cancellationToken).ConfigureAwait(false);
 }
 else return null;
 EnsureCurrent(session.Generation);
 return snapshot;
}
/// <summary>Sends a confirmation or cancellation for a cloud filament operation.</summary>
public async Task<bool> ControlFilamentOperationAsync(uint operationId,FilamentSessionControl control,CancellationToken cancellationToken=default)
{
 // Non-cloud sessions return false before the firmware or capability checks run.
 var session=RequireSession(); if(session.Target.Selection.Protocol != BelrarenProtocolKind.CloudIot) return false;
 await EnsureNoFirmwareUpdateAsync(session,cancellationToken).ConfigureAwait(false);
 if(!GetManagerCapabilities().CanManageFilament || _filamentOperationService is null)throw new NotSupportedException("当前设备不支持账号耗材管理。");
 bool accepted=await RunExclusiveAsync(
  token=>_filamentOperationService.ControlAsync(session.Target.Selection.Endpoint,operationId,control,token),
  cancellationToken).ConfigureAwait(false);
 EnsureCurrent(session.Generation); return accepted;
}

/// <summary>Checks firmware updates for the locked session.</summary>
public async Task<PrinterFirmwareCheckContext> CheckFirmwareUpdatesAsync(CancellationToken cancellationToken=default)
{
 var session=RequireSession();
 if(!GetManagerCapabilities().CanCheckFirmwareUpdates || _firmwareUpdateCoordinator is null)throw new NotSupportedException("当前打印机协议不支持固件检查。");
 var context=await RunExclusiveAsync(token=>_firmwareUpdateCoordinator.CheckAsync(session,token),cancellationToken).ConfigureAwait(false);
 EnsureCurrent(session.Generation); return context;
}

/// <summary>Submits the firmware update for the reviewed check context.</summary>
public async Task<(FirmwareUpdateRequest Request,FirmwareCommandResult Result)> SubmitFirmwareUpdateAsync(
 PrinterFirmwareCheckContext context,FirmwareChannel channel,CancellationToken cancellationToken=default)
{
 ArgumentNullException.ThrowIfNull(context);var session=RequireSession();
 if(!GetManagerCapabilities().CanCheckFirmwareUpdates || _firmwareUpdateCoordinator is null)throw new NotSupportedException("当前打印机协议不支持固件更新。");
 // The coordinator receives a delegate that reads status for this target, so it can poll the
 // printer during submission inside the same hold on the gate.
 var accepted=await RunExclusiveAsync(
  token=>_firmwareUpdateCoordinator.SubmitAsync(session,context,channel,inner=>_statusService.ReadAsync(session.Target,inner),token),
  cancellationToken).ConfigureAwait(false);
 EnsureCurrent(session.Generation); return accepted;
}
public async IAsyncEnumerable<FirmwareUpdateSnapshot> MonitorFirmwareUpdateAsync(FirmwareUpdateRequest request,[EnumeratorCancellation] CancellationToken cancellationToken=default)
{
 ArgumentNullException.ThrowIfNull(request);var session=RequireSession();
 if(_firmwareUpdateCoordinator is null)throw new NotSupportedException("当前宿主未配置固件更新协调器。");
 // Enumeration happens outside _operationGate. Every snapshot is checked against the generation
 // before it is yielded, so a Bind or Dispose ends the stream with PrinterSessionChangedException.
 await foreach(var snapshot in _firmwareUpdateCoordinator.MonitorAsync(session,request,cancellationToken).ConfigureAwait(false))
 { EnsureCurrent(session.Generation); yield return snapshot; }
}
/// <summary>Reads the active firmware request for the supplied check context.</summary>
public async Task<FirmwareUpdateRequest?> GetActiveFirmwareRequestAsync(
 PrinterFirmwareCheckContext context,FirmwareChannel channel,CancellationToken cancellationToken=default)
{
 ArgumentNullException.ThrowIfNull(context);var session=RequireSession();
 if(_firmwareUpdateCoordinator is null)throw new NotSupportedException("当前宿主未配置固件更新协调器。");
 // Not serialized through the gate and needs no capability flag, only a configured coordinator and
 // a bound session.
 var active=await _firmwareUpdateCoordinator.GetActiveRequestAsync(context,channel,cancellationToken).ConfigureAwait(false);
 EnsureCurrent(session.Generation); return active;
}
/// <summary>
/// Blocks the calling thread until the monitor loop has finished.
/// </summary>
public void Dispose()=>DisposeAsync().AsTask().GetAwaiter().GetResult();
public async ValueTask DisposeAsync()
{
 CancellationTokenSource? cancellation; Task monitor;
 // Only the first call gets past the CompareExchange. Clearing the session makes RequireSession
 // throw ObjectDisposedException, and makes EnsureCurrent in any running operation throw
 // PrinterSessionChangedException.
 lock(_sync){if(Interlocked.CompareExchange(ref _disposeState,1,0)!=0)return;cancellation=_monitorCancellation;_monitorCancellation=null;monitor=_monitorTask;_session=null;}
 // The monitor's cancellation is awaited and swallowed. The token source is disposed only after
 // the loop has stopped using it.
 cancellation?.Cancel(); try { await monitor.ConfigureAwait(false); } catch(OperationCanceledException) { }
 finally { cancellation?.Dispose(); }
}
private void StartMonitor(PrinterSessionSnapshot session)
{ var cts=new CancellationTokenSource(); lock(_sync) { if(Volatile.Read(ref _disposeState)!=0 || _session?.Generation!=session.Generation) { cts.Dispose(); return; } _monitorCancellation=cts; _monitorTask=MonitorAsync(session,cts.Token); } }
/// <summary>
/// The capability flag and the transport are checked together, so the transport returned here is
/// non-null for the caller.
/// </summary>
private IPrinterDeviceManagementTransport RequireManagementCapability(bool supported,string message)
{ if(!supported || _managementTransport is null) throw new NotSupportedException(message); return _managementTransport; }

private static bool TryResolveFilamentModel(string machineType,out FilamentPrinterModel model)
{
 // Letters and digits are kept from the canonical machine type and then compared in upper case, so
 // a canonical form like "AB-2 C" becomes "AB2C".
 string key=new(BelrarenPrinterRegistry.ResolveCanonicalMachineType(machineType).Where(char.IsLetterOrDigit).ToArray());
 // Unlisted keys also get the switch's fallback model, but the boolean result below is false for
 // them, so callers must rely on the return value, not the model.
 model=key.ToUpperInvariant() switch {
  "TINA2S"=>FilamentPrinterModel.Tina2S,
  "TINA2C"=>FilamentPrinterModel.Tina2C,
  "TINA2PLUS" or "TINA2PLUSV4" or "TINA2SPLUS" or "TINA2SV14"=>FilamentPrinterModel.Tina2Plus,
  _=>FilamentPrinterModel.Tina2S
 };
 return key.ToUpperInvariant() is "TINA2S" or "TINA2C" or "TINA2PLUS" or "TINA2PLUSV4" or "TINA2SPLUS" or "TINA2SV14";
}

private static PriraFen.Core.Printers.Filament.FilamentOperationPhase ParseFilamentPhase(string? phase,string? state)
{
 // Phase text is trimmed and lower-cased first. A null or unknown phase falls back on state:
 // "failed" gives Failed, "succeeded" gives Completed, and anything else gives Idle.
 return (phase?.Trim().ToLowerInvariant()) switch {
  "accepted"=>PriraFen.Core.Printers.Filament.FilamentOperationPhase.Accepted,
  "heating"=>PriraFen.Core.Printers.Filament.FilamentOperationPhase.Heating,
  "unloading"=>PriraFen.Core.Printers.Filament.FilamentOperationPhase.Unloading,
  "waiting_insert"=>PriraFen.Core.Printers.Filament.FilamentOperationPhase.WaitingInsert,
  "loading"=>PriraFen.Core.Printers.Filament.FilamentOperationPhase.Loading,
  "purging"=>PriraFen.Core.Printers.Filament.FilamentOperationPhase.Purging,
  "waiting_confirm"=>PriraFen.Core.Printers.Filament.FilamentOperationPhase.WaitingConfirm,
  "resuming"=>PriraFen.Core.Printers.Filament.FilamentOperationPhase.Resuming,
  "cooling"=>PriraFen.Core.Printers.Filament.FilamentOperationPhase.Cooling,
  "completed"=>PriraFen.Core.Printers.Filament.FilamentOperationPhase.Completed,
  "failed"=>PriraFen.Core.Printers.Filament.FilamentOperationPhase.Failed,
  _=>string.Equals(state,"failed",StringComparison.OrdinalIgnoreCase)?PriraFen.Core.Printers.Filament.FilamentOperationPhase.Failed
   : string.Equals(state,"succeeded",StringComparison.OrdinalIgnoreCase)?PriraFen.Core.Printers.Filament.FilamentOperationPhase.Completed
   : PriraFen.Core.Printers.Filament.FilamentOperationPhase.Idle
 };
}
private static bool CanCalibrate(PrintDispatchTarget target,bool hasSemanticGateway)
{
 if(!PrinterCalibrationModelResolver.TryResolve(target.MachineType,out var model))return false;
 var protocol=target.Selection.Protocol;
 // KC-SG2002 calibration runs only over the cloud channel and needs the semantic calibration
 // gateway. Other resolvable models accept USB, the legacy LAN protocols or Cloud.
 return model==CalibrationPrinterModel.Tina2PlusV4 ? protocol==BelrarenProtocolKind.CloudIot && hasSemanticGateway :
  protocol is BelrarenProtocolKind.LegacyRepRapUsb or BelrarenProtocolKind.LegacyEspUdpTcp or BelrarenProtocolKind.LegacyOctoLikeHttp or BelrarenProtocolKind.CloudIot;
}
private async Task<CalibrationDeviceTarget> CreateCalibrationTargetAsync(PrinterSessionSnapshot session,CancellationToken cancellationToken)
{
 if(!PrinterCalibrationModelResolver.TryResolve(session.Target.MachineType,out var model))throw new NotSupportedException("当前机型不支持校准向导。");
 // CloudIot targets are calibrated as Remote and every other protocol as Local.
 var connection=session.Target.Selection.Protocol==BelrarenProtocolKind.CloudIot
  ? CalibrationConnectionKind.Remote : CalibrationConnectionKind.Local;
 // The device capability is read only for the model value tested here, and only when the
 // calibration gateway exists; otherwise it is null.
 var capability=model==CalibrationPrinterModel.Tina2PlusV4 && _calibrationGateway is not null
  ? await _calibrationGateway.ReadCapabilityAsync(session.Target.Selection.Endpoint,cancellationToken).ConfigureAwait(false) : null;
 EnsureCurrent(session.Generation);
 return new(session.Target.Selection.Endpoint,model,connection,capability);
}
private async Task<T> RunCalibrationAsync<T>(Func<ICalibrationService,CancellationToken,Task<T>> action,
 bool writesDevice,CancellationToken cancellationToken)
{
 ArgumentNullException.ThrowIfNull(action);var session=RequireSession();
 ICalibrationService? service;
 // The stored service must belong to the session's generation. After any Bind the calibration must
 // be started again with BeginCalibrationAsync.
 lock(_sync){if(_calibrationService is null || _calibrationGeneration!=session.Generation)throw new InvalidOperationException("请先开始当前打印机的校准流程。");service=_calibrationService;}
 if(writesDevice)await EnsureNoFirmwareUpdateAsync(session,cancellationToken).ConfigureAwait(false);
 // Calibration steps share the gate with other operations and are therefore refused while a USB
 // job owns the device.
 var result=await RunExclusiveAsync(token=>action(service,token),cancellationToken).ConfigureAwait(false);
 EnsureCurrent(session.Generation);
 return result;
}
private async Task MonitorAsync(PrinterSessionSnapshot session,CancellationToken cancellationToken)
{
 // The first period is resolved when the loop starts; later iterations adjust it when the realtime
 // request changes.
 using var timer=new PeriodicTimer(ResolveMonitorInterval(
  session.Target,_realtimeMonitoringRequested));
 while(!cancellationToken.IsCancellationRequested)
 {
  var desiredInterval=ResolveMonitorInterval(
   session.Target,_realtimeMonitoringRequested);
  // Changing Period in place keeps one timer for the whole loop instead of recreating it.
  if(timer.Period!=desiredInterval)timer.Period=desiredInterval;
  try
  {
   // A zero timeout means the poll is skipped whenever a user operation holds the gate, rather
   // than queuing behind it.
   if(await _operationGate.WaitAsync(0,cancellationToken).ConfigureAwait(false))
   { try{ if(session.Target.Selection.Protocol!=BelrarenProtocolKind.LegacyRepRapUsb || Volatile.Read(ref _usbDispatchActive)==0){var runtime=await _statusService.ReadAsync(session.Target,cancellationToken).ConfigureAwait(false);PublishRuntime(session.Generation,runtime);}} finally { _operationGate.Release(); } }
  }
  catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested) { return; }
  catch(Exception ex) when(ex is HttpRequestException or IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException or System.Net.Sockets.SocketException or TimeoutException or WpcpRequestException or OperationCanceledException) { PublishRuntime(session.Generation,null,ex.Message); }
  // WaitForNextTickAsync returns false once the timer is disposed, which also ends the loop.
  try { if(!await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false)) return; } catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested) { return; }
 }
}
private static async Task EnsureDeviceReadyForFileWriteAsync(IPrintTransportAdapter adapter,string operationName,CancellationToken cancellationToken)
{
 // A printer that is offline, not Idle or Finished, or flagged busy refuses file writes and job
 // starts. Busy is rejected only when it is explicitly true.
 var runtime=await adapter.GetRuntimeSnapshotAsync(cancellationToken).ConfigureAwait(false);
 if(!runtime.IsOnline || runtime.State is not (BelrarenPrinterState.Idle or BelrarenPrinterState.Finished))
  throw new InvalidOperationException($"无法{operationName}：打印机当前状态为 {DescribeRuntimeState(runtime)}。请刷新设备状态，确认打印机空闲后重试。");
 if(runtime.Busy==true)throw new InvalidOperationException($"无法{operationName}：打印机正在执行其他操作（如回零、停靠或接收文件）。请稍后重试。");
}
private static string DescribeRuntimeState(PrinterRuntimeSnapshot runtime)
{
 // Offline takes precedence over any state; other states without a listed text fall back to the
 // enum name.
 if(!runtime.IsOnline)return "离线或无法确认";
 return runtime.State switch {
  BelrarenPrinterState.Starting=>"正在启动打印",
  BelrarenPrinterState.Printing=>"正在打印",
  BelrarenPrinterState.Paused=>"已暂停",
  BelrarenPrinterState.Cancelling=>"正在取消任务",
  BelrarenPrinterState.Error=>"错误",
  BelrarenPrinterState.Unknown=>"无法确认",
  _=>runtime.State.ToString()
 };
}
private void PublishRuntime(long generation,PrinterRuntimeSnapshot? runtime,string? error=null)
{ PrinterSessionSnapshot? updated; lock(_sync){ if(Volatile.Read(ref _disposeState)!=0 || _session?.Generation!=generation) return; _session=_session with { Runtime=runtime ?? _session.Runtime, LastError=error }; updated=_session; } var changed=SessionChanged; changed?.Invoke(this,updated); }
/// <summary>
/// The dispose check and the read happen under one lock, so a session is never returned after
/// disposal has started.
/// </summary>
private PrinterSessionSnapshot RequireSession(){lock(_sync){ThrowIfDisposed();return _session ?? throw new InvalidOperationException("请先锁定并确认一台打印机。");}}
private async Task EnsureNoFirmwareUpdateAsync(PrinterSessionSnapshot session,CancellationToken cancellationToken)
{
 // Without a coordinator there is nothing to wait for, and every write proceeds.
 if(_firmwareUpdateCoordinator is null)return;
 var active=await _firmwareUpdateCoordinator.GetAnyActiveRequestAsync(session,cancellationToken).ConfigureAwait(false);
 // A generation change takes precedence: a stale caller gets PrinterSessionChangedException even
 // when an update is active.
 EnsureCurrent(session.Generation);
 if(active is not null)throw new InvalidOperationException("打印机固件正在更新或等待版本确认，完成前不能执行其它设备写操作。");
}
private PrinterDeviceCatalog RequireCatalog() => _deviceCatalog ?? throw new InvalidOperationException("当前宿主未配置统一打印机设备目录。");
private bool TryResolveCloudDiagnosticsDeviceId(PrintDispatchTarget target, out string cloudDeviceId)
{
 // A CloudIot target uses its endpoint as the cloud id when the endpoint is not blank.
 if(target.Selection.Protocol==BelrarenProtocolKind.CloudIot && !string.IsNullOrWhiteSpace(target.Selection.Endpoint))
 {
  cloudDeviceId=target.Selection.Endpoint; return true;
 }
 cloudDeviceId=string.Empty;
 // Otherwise only WpcpV2 targets with a device id and a catalog can be linked to a cloud id.
 if(target.Selection.Protocol!=BelrarenProtocolKind.WpcpV2 || _deviceCatalog is null || string.IsNullOrWhiteSpace(target.Selection.DeviceId))return false;
 var deviceId=target.Selection.DeviceId.Trim();
 // The first catalog entry with a non-blank cloud id wins if its stable id, serial number or
 // discovered device id equals the trimmed device id, ignoring case.
 var device=_deviceCatalog.Snapshot.Devices.FirstOrDefault(device=>
  !string.IsNullOrWhiteSpace(device.CloudDeviceId) &&
  (string.Equals(device.StableId,deviceId,StringComparison.OrdinalIgnoreCase) ||
   string.Equals(device.SerialNumber,deviceId,StringComparison.OrdinalIgnoreCase) ||
   string.Equals(device.LocalDiscovery?.Record.DeviceId,deviceId,StringComparison.OrdinalIgnoreCase)));
 if(device is null)return false;
 cloudDeviceId=device.CloudDeviceId;return true;
}
/// <summary>
/// Disposal counts as a session change, so callers see one exception type for both.
/// </summary>
private void EnsureCurrent(long generation){lock(_sync){if(Volatile.Read(ref _disposeState)!=0 || _session?.Generation!=generation) throw new PrinterSessionChangedException();}}
private void ThrowIfDisposed(){ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState)!=0,this);}
private async Task<T> RunExclusiveAsync<T>(
 Func<CancellationToken,Task<T>> operation,CancellationToken cancellationToken,
 bool allowUsbOwner=false)
{
 // Checked before waiting so a blocked call fails fast, and checked again after entering the gate
 // because a USB dispatch may have armed the flag while this call waited.
 if(!allowUsbOwner && Volatile.Read(ref _usbDispatchActive)!=0)
  throw new InvalidOperationException("A USB print job owns the device; concurrent I/O is blocked.");
 await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
 // The operation receives the caller's token, and the gate is released even when the operation
 // throws.
 try { ThrowIfDisposed(); if(!allowUsbOwner && Volatile.Read(ref _usbDispatchActive)!=0) throw new InvalidOperationException("A USB print job owns the device; concurrent I/O is blocked."); return await operation(cancellationToken).ConfigureAwait(false); } finally { _operationGate.Release(); }
}
/// <summary>
/// This overload has no USB-owner exemption, so a USB dispatch never uses it.
/// </summary>
private async Task RunExclusiveAsync(Func<CancellationToken,Task> operation,CancellationToken cancellationToken)
{
 if(Volatile.Read(ref _usbDispatchActive)!=0)
  throw new InvalidOperationException("A USB print job owns the device; concurrent I/O is blocked.");
 await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
 try { ThrowIfDisposed(); if(Volatile.Read(ref _usbDispatchActive)!=0) throw new InvalidOperationException("A USB print job owns the device; concurrent I/O is blocked."); await operation(cancellationToken).ConfigureAwait(false); } finally { _operationGate.Release(); }
}
}
