// STAND-IN: the stand-in printer's USB serial line (Protocol=usb; see Program.cs). A USB printer is
// a serial port to the desktop app: the stand-in makes a pseudo-terminal and plugs it in as the
// kernel does a USB modem (CDC ACM) printer, so that System.IO.Ports lists it: a link /dev/ttyACM<n>
// (UsbPort, default the first free one) to the pseudo-terminal, and its /sys/class/tty/ttyACM<n>
// entry (a tmpfs over /sys/class/tty keeping the entries already there); both go when the stand-in
// stops. This needs root. It answers only at its BaudRate (the speed the app set on the line), as
// Marlin answers over USB: numbered lines carry their checksum ("N<n> <command> *<xor>") and must
// follow the last line (else "Error:…" and "Resend: <n>"); M110 sets the line number, M115 reports
// the firmware (FIRMWARE_NAME, PROTOCOL_VERSION, MACHINE_TYPE: MachineType, EXTRUDER_COUNT, and
// UUID: Uuid when set), M105 the temperatures ("ok T:<now> /<target> B:<now> /<target>"), M109 and
// M190 wait for their heater, reporting its temperature each second; the rest is the G-code of
// StandInPrinter.GCode.cs (homing and moves keep the position). Every line is answered with "ok",
// and every command taken is appended to <DataDirectory>/usb-received.gcode.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Brinelor.PrinterStandIn;

public sealed partial class UsbSerialLine(StandInPrinter printer, string dataDirectory, int baudRate, string machineType, string? uuid,
    string? usbPort, ILogger<UsbSerialLine> logger) : BackgroundService
{
    private const string ClassDirectory = "/sys/class/tty";
    private int _master = -1;
    private int _slave = -1;
    private string? _link;
    private int _lastLine;

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        // The pseudo-terminal: its other end stays open here, so the line lives while the app closes and opens it.
        _master = posix_openpt(OpenReadWrite | OpenNoControllingTerminal);
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            throw new IOException($"No pseudo-terminal: errno {Marshal.GetLastWin32Error()}.");
        var terminal = Marshal.PtrToStringAnsi(ptsname(_master))!;
        _slave = open(terminal, OpenReadWrite | OpenNoControllingTerminal);
        var settings = new Termios2();
        if (_slave < 0 || ioctl(_slave, GetTermios2, ref settings) != 0)
            throw new IOException($"Cannot open {terminal}: errno {Marshal.GetLastWin32Error()}.");
        // Raw, at the printer's speed, until the app sets the line up.
        (settings.InputFlags, settings.OutputFlags, settings.LocalFlags) = (0, 0, 0);
        settings.ControlFlags = (settings.ControlFlags & ~(SpeedMask | SizeMask)) | OtherSpeed | EightBits | EnableReceiver | Local;
        (settings.InputSpeed, settings.OutputSpeed) = ((uint)baudRate, (uint)baudRate);
        ioctl(_slave, SetTermios2, ref settings);

        _link = usbPort ?? Enumerable.Range(0, 64).Select(index => $"/dev/ttyACM{index}").First(path => new FileInfo(path).LinkTarget is null && !File.Exists(path));
        File.CreateSymbolicLink(_link, terminal);
        var entries = new DirectoryInfo(ClassDirectory).GetFileSystemInfos()
            .Select(entry => (entry.Name, Target: entry.LinkTarget is { } target ? Path.GetFullPath(target, ClassDirectory) : null)).ToArray();
        if (mount("tmpfs", ClassDirectory, "tmpfs", 0, "mode=755") != 0)
            throw new IOException($"Cannot add {Path.GetFileName(_link)} to {ClassDirectory}: errno {Marshal.GetLastWin32Error()} (run as root).");
        foreach (var (name, target) in entries)
        {
            if (target is null) Directory.CreateDirectory(Path.Combine(ClassDirectory, name, "device", "tty"));
            else File.CreateSymbolicLink(Path.Combine(ClassDirectory, name), target);
        }
        Directory.CreateDirectory(Path.Combine(ClassDirectory, Path.GetFileName(_link), "device", "tty"));
        logger.LogInformation("USB printer {MachineType} plugged in at {Port} ({Terminal}), {Baud} baud", machineType, _link, terminal, baudRate);
        return base.StartAsync(cancellationToken);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken);
        if (_link is not null)
        {
            umount2(ClassDirectory, DetachMount);
            File.Delete(_link);
            _link = null;
        }
        close(_slave);
        close(_master);
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.Factory.StartNew(() =>
    {
        var buffer = new byte[4096];
        var pending = new StringBuilder();
        while (!stoppingToken.IsCancellationRequested)
        {
            // Waits a moment at a time for the app's bytes, so that a stop is noticed.
            var ready = new PollDescriptor { Descriptor = _master, Events = PollInput };
            if (poll(ref ready, 1, 200) <= 0)
                continue;
            var count = ReadBytes(_master, buffer);
            if (count <= 0)
                return;
            // A line sent at another speed arrives garbled: it is not understood and not answered.
            var settings = new Termios2();
            if (ioctl(_slave, GetTermios2, ref settings) != 0 || settings.OutputSpeed != baudRate)
                continue;
            foreach (var character in Encoding.ASCII.GetString(buffer, 0, count))
            {
                if (character != '\n')
                {
                    pending.Append(character);
                    continue;
                }
                var line = pending.ToString().Trim();
                pending.Clear();
                if (line.Length > 0)
                    Answer(line);
            }
        }
    }, stoppingToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    private void Answer(string line)
    {
        var command = line;
        if (line.StartsWith('N'))
        {
            var star = line.IndexOf('*');
            _ = int.TryParse(new string(line.Skip(1).TakeWhile(char.IsAsciiDigit).ToArray()), CultureInfo.InvariantCulture, out var number);
            var checksum = 0;
            foreach (var character in star < 0 ? line : line[..star])
                checksum ^= character;
            command = (star < 0 ? line : line[..star]).Split(' ', 2) is [_, var rest] ? rest.Trim() : string.Empty;
            var error = star < 0 ? "No Checksum with line number"
                : !int.TryParse(line[(star + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var sent) || sent != checksum ? "checksum mismatch"
                : number != _lastLine + 1 && !command.StartsWith("M110", StringComparison.OrdinalIgnoreCase) ? "Line Number is not Last Line Number+1"
                : null;
            if (error is not null)
            {
                Write($"Error:{error}, Last Line: {_lastLine}\nResend: {_lastLine + 1}\nok");
                return;
            }
            _lastLine = number;
        }
        File.AppendAllText(Path.Combine(dataDirectory, "usb-received.gcode"), command + "\n");
        var code = command.Split(' ', 2)[0].ToUpperInvariant();
        switch (code)
        {
            case "M110":
                _lastLine = command.Split(' ').FirstOrDefault(word => word.StartsWith('N')) is { Length: > 1 } value ? int.Parse(value[1..], CultureInfo.InvariantCulture) : _lastLine;
                Write("ok");
                return;
            case "M115":
                Write($"FIRMWARE_NAME:Marlin (Brinelor stand-in) PROTOCOL_VERSION:1.0 MACHINE_TYPE:{machineType} EXTRUDER_COUNT:1"
                    + (string.IsNullOrWhiteSpace(uuid) ? string.Empty : $" UUID:{uuid}") + "\nok");
                return;
            case "M105":
                Write("ok " + printer.MarlinTemperatures());
                return;
            case "T0":
                Write("ok");
                return;
        }
        var reply = printer.ExecuteGCode(command);
        // M109 and M190 hold the line until their heater is at its target.
        while (code is "M109" or "M190" && reply == "ok" && printer.IsHeating(bed: code == "M190"))
        {
            Write(printer.MarlinTemperatures());
            Thread.Sleep(1000);
        }
        Write(reply.EndsWith("ok", StringComparison.Ordinal) ? reply : reply + "\nok");
    }

    private void Write(string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text + "\n");
        write(_master, bytes, bytes.Length);
    }

    private static int ReadBytes(int descriptor, byte[] buffer)
    {
        while (true)
        {
            var count = read(descriptor, buffer, buffer.Length);
            if (count >= 0 || Marshal.GetLastWin32Error() != 4) // EINTR
                return (int)count;
        }
    }

    private const short PollInput = 1;
    private const int OpenReadWrite = 2, OpenNoControllingTerminal = 0x100, DetachMount = 2;
    private const uint SpeedMask = 0x100F, SizeMask = 0x30, OtherSpeed = 0x1000, EightBits = 0x30, EnableReceiver = 0x80, Local = 0x800;
    private const ulong GetTermios2 = 0x802C542A, SetTermios2 = 0x402C542B;

    /// <summary>Linux's struct termios2: the flags, the control characters and the line's speeds.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct Termios2
    {
        public uint InputFlags, OutputFlags, ControlFlags, LocalFlags;
        public byte Discipline;
        public fixed byte ControlCharacters[19];
        public uint InputSpeed, OutputSpeed;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PollDescriptor
    {
        public int Descriptor;
        public short Events, ReturnedEvents;
    }

    [LibraryImport("libc", SetLastError = true)] private static partial int poll(ref PollDescriptor descriptors, ulong count, int milliseconds);
    [LibraryImport("libc", SetLastError = true)] private static partial int posix_openpt(int flags);
    [LibraryImport("libc", SetLastError = true)] private static partial int grantpt(int descriptor);
    [LibraryImport("libc", SetLastError = true)] private static partial int unlockpt(int descriptor);
    [LibraryImport("libc")] private static partial IntPtr ptsname(int descriptor);
    [LibraryImport("libc", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)] private static partial int open(string path, int flags);
    [LibraryImport("libc")] private static partial int close(int descriptor);
    [LibraryImport("libc", SetLastError = true)] private static partial int ioctl(int descriptor, ulong request, ref Termios2 settings);
    [LibraryImport("libc", SetLastError = true)] private static partial nint read(int descriptor, byte[] buffer, nint count);
    [LibraryImport("libc", SetLastError = true)] private static partial nint write(int descriptor, byte[] buffer, nint count);
    [LibraryImport("libc", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int mount(string source, string target, string type, ulong flags, string data);
    [LibraryImport("libc", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)] private static partial int umount2(string target, int flags);
}
