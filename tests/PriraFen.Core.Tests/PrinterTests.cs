/*
 * Tests the printer-side core: the calibration service's local G-code and device-driven flows,
 * firmware capability and state text mapping, ESP file-transfer framing and replies, temperature
 * validation and legacy error classification. A private fake transport stands in for the printer.
 * It records each G-code line and semantic command, keeps an offset that saving overwrites, and
 * can fail one offset read on request. The calibration tests call the service's steps in one
 * sequence: initialize and prepare, confirm the inspection position, open the adjustment, move,
 * then confirm.
 */
using System.Text;
using PriraFen.Core.Printers.Calibration;
using PriraFen.Core.Printers.Firmware;
using PriraFen.Core.Printers.Legacy.Belraren;

namespace PriraFen.Core.Tests;

public class PrinterTests
{
    /// <summary>
    /// Fake calibration transport whose offset starts at the constructor value. Every send, move,
    /// save and home call reports success, so the only transport failure a test can see is the
    /// injected offset-read exception.
    /// </summary>
    private sealed class Printer(decimal offset) : ICalibrationTransport
    {
        public List<string> GCode { get; } = [];
        public List<SemanticCalibrationCommand> Commands { get; } = [];
        public SemanticCalibrationSnapshot? Semantic { get; set; }
        public decimal Offset { get; private set; } = offset;

        /// <summary>
        /// Appends each G-code string in send order, so tests can check a command by its position
        /// from the end of the list.
        /// </summary>
        public Task<bool> SendLegacyGCodeAsync(CalibrationDeviceTarget t, string gcode, CancellationToken c) { GCode.Add(gcode); return Task.FromResult(true); }
        /// <summary>
        /// Answers every observation request for the target's device id with a timestamp one second
        /// after the current time and the same two flags.
        /// </summary>
        public Task<CalibrationDeviceObservation> ReadDeviceObservationAsync(CalibrationDeviceTarget t, CancellationToken c) =>
            Task.FromResult(new CalibrationDeviceObservation(t.DeviceId, DateTimeOffset.UtcNow.AddSeconds(1), false, true));
        /// <summary>
        /// One-shot failure: when set, only the next offset read throws it.
        /// </summary>
        public Exception? NextOffsetReadFailure { get; set; }
        public Task<decimal?> ReadLegacyOffsetAsync(CalibrationDeviceTarget t, CancellationToken c)
        {
            // The failure is cleared before the task is returned, so the read after a failed one
            // returns the stored offset again; the retry test depends on this.
            var failure = NextOffsetReadFailure; NextOffsetReadFailure = null;
            return failure is null ? Task.FromResult<decimal?>(Offset) : Task.FromException<decimal?>(failure);
        }
        public Task<bool> MoveLegacyZAsync(CalibrationDeviceTarget t, decimal delta, CancellationToken c) => Task.FromResult(true);
        /// <summary>
        /// Saving overwrites Offset, so a test reads the persisted value back through that
        /// property.
        /// </summary>
        public Task<bool> SaveLegacyOffsetAsync(CalibrationDeviceTarget t, decimal final, CancellationToken c) { Offset = final; return Task.FromResult(true); }
        /// <summary>
        /// Returns whatever snapshot the test last assigned to Semantic, which is null until a test
        /// sets it.
        /// </summary>
        public Task<SemanticCalibrationSnapshot> ReadSemanticStateAsync(CalibrationDeviceTarget t, CancellationToken c) => Task.FromResult(Semantic!);
        /// <summary>
        /// Records each submitted command, so a test can inspect the last one sent.
        /// </summary>
        public Task<bool> SubmitSemanticCommandAsync(CalibrationDeviceTarget t, SemanticCalibrationCommand command, CancellationToken c) { Commands.Add(command); return Task.FromResult(true); }
        public Task<bool> HomeAsync(CalibrationDeviceTarget t, CancellationToken c) => Task.FromResult(true);
    }

    [Fact]
    public async Task Calibrates_the_z_offset_of_a_local_legacy_printer()
    {
        // Starts from an offset of -1.20, the base for the saved value checked at the end.
        var printer = new Printer(-1.20m);
        var service = new CalibrationService(printer);
        var target = new CalibrationDeviceTarget("p1", CalibrationPrinterModel.Tina2S, CalibrationConnectionKind.Local);

        var state = await service.InitializeAndPrepareAsync(target, default);
        Assert.Equal(CalibrationPagePhase.PreparingInspection, state.Phase);
        // Preparing the local printer sends the move to X50 Y50 as its second-to-last G-code line.
        Assert.Equal("G1 X50 Y50 F2000", printer.GCode[^2]);
        await service.ConfirmInspectionPositionAsync(default);
        Assert.Equal(CalibrationPagePhase.AdjustingOffset, (await service.OpenAdjustmentAsync(default)).Phase);
        // A move of 0.02 comes back with InvalidStep. The -0.05 move on the next line is applied,
        // as the final offset shows.
        Assert.Equal(CalibrationError.InvalidStep, (await service.MoveAsync(0.02m, default)).Error);
        await service.MoveAsync(-0.05m, default);
        state = await service.ConfirmAsync(default);

        Assert.Equal(CalibrationPagePhase.Saved, state.Phase);
        // -1.20 plus the -0.05 move gives -1.25, written through SaveLegacyOffsetAsync.
        Assert.Equal(-1.25m, printer.Offset);
    }

    [Fact]
    public async Task Opening_the_adjustment_again_after_a_failed_offset_read_succeeds()
    {
        var printer = new Printer(-1.20m);
        var service = new CalibrationService(printer);
        await service.InitializeAndPrepareAsync(new CalibrationDeviceTarget("p1", CalibrationPrinterModel.Tina2S, CalibrationConnectionKind.Local), default);
        await service.ConfirmInspectionPositionAsync(default);
        // Armed after the inspection is confirmed, so the failure hits the offset read made while
        // opening the adjustment.
        printer.NextOffsetReadFailure = new TimeoutException();

        await Assert.ThrowsAsync<TimeoutException>(() => service.OpenAdjustmentAsync(default));

        // The failure was one-shot, so this second open reads -1.20 and reaches AdjustingOffset.
        // The thrown timeout has not left the service stuck.
        Assert.Equal(CalibrationPagePhase.AdjustingOffset, (await service.OpenAdjustmentAsync(default)).Phase);
    }

    [Fact]
    public async Task Semantic_calibration_follows_the_device_state()
    {
        var printer = new Printer(0);
        // The function passed here returns 7, the same value Device puts first in every snapshot
        // it builds.
        var service = new CalibrationService(printer, () => 7);
        var target = new CalibrationDeviceTarget("p2", CalibrationPrinterModel.Tina2PlusV4, CalibrationConnectionKind.Remote,
            CalibrationFirmwareCapability.PlusV4Default);
        // Builds a device snapshot with the fixed 7, the given phase, status and Z value, a true
        // flag and the current time.
        SemanticCalibrationSnapshot Device(SemanticCalibrationPhase phase, SemanticCalibrationStatus status, decimal z) =>
            new(7, phase, status, z, true, DateTimeOffset.UtcNow);

        await service.InitializeAndPrepareAsync(target, default);
        printer.Semantic = Device(SemanticCalibrationPhase.Adjusting, SemanticCalibrationStatus.Progress, -0.8m);
        // With the device adjusting at Z -0.8, a refresh takes -0.8 as the draft offset.
        Assert.Equal(-0.8m, (await service.RefreshAsync(default)).DraftOffset);
        await service.OpenAdjustmentAsync(default);
        await service.MoveAsync(0.10m, default);
        Assert.Equal(CalibrationPagePhase.SavingOffset, (await service.ConfirmAsync(default)).Phase);
        // -0.8 plus the 0.10 move gives -0.7, sent as FinalOffset of the last submitted command.
        // On this path, confirming leaves the page in SavingOffset rather than Saved.
        Assert.Equal(-0.7m, printer.Commands[^1].FinalOffset);
        printer.Semantic = Device(SemanticCalibrationPhase.Done, SemanticCalibrationStatus.Failed, -0.8m);

        // The device now reports Done with Failed status, and the refresh turns that into the
        // Failed phase with PersistRejected.
        var state = await service.RefreshAsync(default);
        Assert.Equal((CalibrationPagePhase.Failed, CalibrationError.PersistRejected), (state.Phase, state.Error));
    }

    /// <summary>
    /// Each row gives family, connection mode, protocol number and the allow-wifi-local flag, then
    /// the expected wifi transport and reason. For example, local Tina2C on protocol 2 gets
    /// LocalFirmwareRpc, while protocol 1 with the flag off gets no transport and
    /// WifiLocalDisabled.
    /// </summary>
    [Theory]
    [InlineData(FirmwareFamily.Tina2C, FirmwareConnectionMode.Local, 2, false, FirmwareUpdateTransport.LocalFirmwareRpc, FirmwareCapabilityReason.None)]
    [InlineData(FirmwareFamily.Tina2C, FirmwareConnectionMode.Local, 1, false, FirmwareUpdateTransport.None, FirmwareCapabilityReason.WifiLocalDisabled)]
    [InlineData(FirmwareFamily.Tina2C, FirmwareConnectionMode.Remote, 1, true, FirmwareUpdateTransport.None, FirmwareCapabilityReason.CloudPolicyRequired)]
    [InlineData(FirmwareFamily.PlusV4, FirmwareConnectionMode.Local, 2, false, FirmwareUpdateTransport.None, FirmwareCapabilityReason.ServerPolicyRequired)]
    public void Firmware_wifi_channel_follows_family_connection_and_protocol(FirmwareFamily family, FirmwareConnectionMode mode,
        int protocol, bool allowWifiLocal, FirmwareUpdateTransport transport, FirmwareCapabilityReason reason)
    {
        var wifi = FirmwareCapabilityCatalog.GetProfile(family, mode, protocol, allowWifiLocal).Wifi;
        Assert.Equal((transport, reason), (wifi.Transport, wifi.Reason));
    }

    /// <summary>
    /// Each row gives the state text and the legacy text, then the expected parse kind and update
    /// state. "idle" alone yields NoState/NotChecked. With no state text, "update_downloading 42%"
    /// is recognized as Downloading. "download_ok" gives AwaitingPrinterConfirmation even though
    /// the legacy text says "failed". Unknown text is Invalid and maps to Failed.
    /// </summary>
    [Theory]
    [InlineData("idle", null, FirmwareStateParseKind.NoState, FirmwareUpdateState.NotChecked)]
    [InlineData(null, "update_downloading 42%", FirmwareStateParseKind.Recognized, FirmwareUpdateState.Downloading)]
    [InlineData("download_ok", "failed", FirmwareStateParseKind.Recognized, FirmwareUpdateState.AwaitingPrinterConfirmation)]
    [InlineData("exploded", null, FirmwareStateParseKind.Invalid, FirmwareUpdateState.Failed)]
    public void Firmware_state_text_maps_to_update_state(string? state, string? legacy, FirmwareStateParseKind kind, FirmwareUpdateState expected)
    {
        var result = FirmwareStateParser.Parse(state, legacy);
        Assert.Equal((kind, expected), (result.Kind, result.State));
    }

    [Fact]
    public void Builds_the_esp_file_transfer_frames()
    {
        // Forty G-code lines, enough to check that data frames are split and rejoined in order.
        var lines = Enumerable.Range(0, 40).Select(i => $"G1 X{i} Y{i} F3000").ToArray();

        var transfer = BelrarenEspFileTransferProtocol.Build("benchy_model.gcode", lines);

        // The long file name is reduced to this upper-case short form, which the start frame also
        // carries.
        Assert.Equal("BENCHY~1.GCO", transfer.ShortFileName);
        // The first frame must decode as the file-start packet whose ASCII payload is the short
        // name with a leading slash.
        Assert.True(BelrarenPacketProtocol.TryDecode(transfer.Frames[0], out var start, out _));
        Assert.Equal(((byte)BelrarenEspCommand.FileStart, "/BENCHY~1.GCO"), (start!.Command, Encoding.ASCII.GetString(start.Data)));
        // Decodes the DataFrameCount frames that follow the start frame. The decode result is not
        // checked here; each packet is checked below.
        var data = transfer.Frames.Skip(1).Take(transfer.DataFrameCount).Select(f => { BelrarenPacketProtocol.TryDecode(f, out var p, out _); return p!; }).ToArray();
        Assert.All(data, p => Assert.Equal((byte)BelrarenEspCommand.FileData, p.Command));
        // The data payloads joined in frame order must equal every line followed by CR LF.
        Assert.Equal(string.Concat(lines.Select(l => l + "\r\n")), Encoding.ASCII.GetString(data.SelectMany(p => p.Data).ToArray()));
        // Start frame plus data frames plus exactly one frame after them.
        Assert.Equal(transfer.DataFrameCount + 2, transfer.Frames.Count);
    }

    /// <summary>
    /// A FileData reply whose one-byte payload is ASCII '0', '1' or '2' is read as Accepted, Error
    /// or Retry.
    /// </summary>
    [Theory]
    [InlineData((byte)'0', BelrarenEspTransferReplyKind.Accepted)]
    [InlineData((byte)'1', BelrarenEspTransferReplyKind.Error)]
    [InlineData((byte)'2', BelrarenEspTransferReplyKind.Retry)]
    public void Esp_transfer_replies_tell_accept_error_and_retry(byte status, BelrarenEspTransferReplyKind kind) =>
        Assert.Equal(kind, BelrarenEspFileTransferProtocol.ParseReply(BelrarenPacketProtocol.Encode((byte)BelrarenEspCommand.FileData, [status])).Kind);

    /// <summary>
    /// Validating a Tool0 target of 200 returns a result whose ObservedTemperature is null, because
    /// no reading was taken from the printer.
    /// </summary>
    [Fact]
    public void A_validated_temperature_reports_no_reading_the_printer_never_gave() =>
        Assert.Null(PriraFen.Core.Printers.Temperature.TemperatureCommandPolicy.Validate(
            new(true, 1, true, 260, 100, 1, true, PriraFen.Core.Printers.Temperature.TemperatureCapabilitySource.VerifiedFirmware),
            PriraFen.Core.Printers.Temperature.TemperatureTargetKind.Tool0, 200).ObservedTemperature);
}

/// <summary>
/// Classify (with a null second argument) sorts a legacy error record by its text. Empty text and a
/// link retry are suppressed. A heater timeout is a fault, a cancelled job is a print record and
/// "idle" is activity.
/// </summary>
public class LegacyErrorRecordTests
{
    [Theory]
    [InlineData("", PriraFen.Core.Printers.Wpcp.PrinterLegacyErrorRecordDisposition.Suppress)]
    [InlineData("internal link retry", PriraFen.Core.Printers.Wpcp.PrinterLegacyErrorRecordDisposition.Suppress)]
    [InlineData("heater timeout printing", PriraFen.Core.Printers.Wpcp.PrinterLegacyErrorRecordDisposition.Fault)]
    [InlineData("print job cancelled", PriraFen.Core.Printers.Wpcp.PrinterLegacyErrorRecordDisposition.Print)]
    [InlineData("idle", PriraFen.Core.Printers.Wpcp.PrinterLegacyErrorRecordDisposition.Activity)]
    public void Legacy_error_records_are_sorted_by_their_text(string text, PriraFen.Core.Printers.Wpcp.PrinterLegacyErrorRecordDisposition expected) =>
        Assert.Equal(expected, PriraFen.Core.Printers.Wpcp.PrinterLegacyErrorRecordPolicy.Classify(text, null));
}
