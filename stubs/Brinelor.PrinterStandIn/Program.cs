// STAND-IN: not a real printer. A small local process standing in for a Belraren LAN printer, so
// the desktop app's printer pages can be run and tested without one. It announces itself on UDP the
// way the app's discovery listens (PriraFen.Core BelrarenDiscoveryProtocol: "WTIP:… WTNAME:…
// WTTYPE:… WTID:…" to port 5090) and answers the WPCP v2 HTTP calls that
// Brinelor.Desktop.Devices.WpcpClient makes (api/v2/manifest, state, command, file, files, camera),
// keeping the files it is sent, a print job that job.start/pause/resume/cancel change, its heaters
// (thermal.set_hotend/set_bed), its axes (motion.home/jog/motors.disable), filament operations
// (filament.load/unload/change/cancel), firmware updates (firmware.update, the image downloaded from
// the url the app passes on) and a fault written to <DataDirectory>/fault.json. With Protocol=esp it
// is instead a legacy printer answering part 006's ESP control protocol on UDP port EspPort (5060):
// status, temperatures, version and G-code, with the Z probe offset it keeps (calibration). With
// Protocol=usb it is a printer on a USB serial line instead (UsbSerialLine.cs): a pseudo-terminal
// plugged in as /dev/ttyACM<n>, answering Marlin's G-code over it at BaudRate (115200), its M115
// reporting MachineType (TINA2S) and Uuid (none unless set); no announcement, no HTTP service.
// The app reaches it at http://<Address>/ (the WPCP client has no port setting, so HttpPort stays
// 80 for the app), found by discovery or added by that address. Settings: --Key=value (Address,
// HttpPort, AnnounceTo, AnnounceSeconds, Name, MachineType, Model, DeviceId, PrintSeconds,
// DataDirectory, FirmwareBytesPerSecond, Protocol, EspPort, BaudRate, Uuid, UsbPort; defaults in PrinterStandInApp). The server is built by PrinterStandInApp.
Brinelor.PrinterStandIn.PrinterStandInApp.Create(args).Run();
