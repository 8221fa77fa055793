/*
 * Decides which protocol to use for a Wi-Fi printer the user picked. It tries to read a WPCP
 * manifest over HTTP. If no fitting manifest comes back, it probes two legacy protocols: an HTTP
 * version request, and a UDP/TCP version exchange on fixed ports. ProbeUserSelectedWifiAsync
 * drives this sequence and packs the chosen protocol, the manifest and the confirmed machine type
 * into a PrinterConnectionProbe. Each network probe has its own time limit and turns expected
 * network, parse and timeout failures into null, so the next option is tried. The caller's own
 * cancellation is never swallowed.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using PriraFen.Core.Printers.Legacy;
using PriraFen.Core.Printers.Legacy.Belraren;

namespace Brinelor.Desktop.Devices
{
    /// <summary>
    /// Manifest holds a value only when the WPCP path wins; on the legacy path it is null.
    /// LegacyProtocolVerified is true only when a legacy probe answered.
    /// </summary>
    public sealed record PrinterConnectionProbe(
        BelrarenProtocolSelection Selection,
        WpcpManifest Manifest,
        string ResolvedMachineType,
        bool LegacyProtocolVerified);

    /// <summary>
    /// Kind is the legacy protocol that answered. ReportedMachineType carries the HTTP probe's
    /// version text and is always null from the ESP probe.
    /// </summary>
    public sealed record LegacyProtocolProbe(
        BelrarenLegacyWifiKind Kind,
        string? ReportedMachineType);

    public static class ApprovedLegacyProtocolRegistry
    {
        public static BelrarenLegacyWifiKind GetApprovedKind(string? machineType)
            => BelrarenPrinterRegistry.GetPreferredLegacyKind(machineType);
    }

    public sealed class PrinterConnectionCoordinator
    {
        private readonly HttpClient _httpClient;
        private readonly TimeSpan _probeTimeout;
        /// <summary>
        /// Defaults to ProbeLegacyProtocolAsync. A caller can pass another delegate to replace all
        /// legacy network probing.
        /// </summary>
        private readonly Func<BelrarenDiscoveryRecord, CancellationToken, Task<LegacyProtocolProbe?>> _legacyProbe;

        public PrinterConnectionCoordinator(
            HttpClient httpClient,
            TimeSpan? probeTimeout = null,
            Func<BelrarenDiscoveryRecord, CancellationToken, Task<LegacyProtocolProbe?>>? legacyProbe = null)
        {
            _httpClient = httpClient;
            // Three seconds unless given. It is the per-attempt limit for the manifest read, the
            // legacy HTTP request and the ESP response wait.
            _probeTimeout = probeTimeout ?? TimeSpan.FromSeconds(3);
            _legacyProbe = legacyProbe ?? ProbeLegacyProtocolAsync;
        }

        /// <summary>
        /// Locks the protocol for a printer the user picked on the LAN: a WPCP manifest that fits
        /// the model wins; otherwise the approved legacy protocol is probed. A printer last
        /// reached over a legacy protocol is probed that way first.
        /// </summary>
        public async Task<PrinterConnectionProbe> ProbeUserSelectedWifiAsync(
            BelrarenDiscoveryRecord discovery,
            CancellationToken cancellationToken,
            BelrarenProtocolKind? previousProtocol = null)
        {
            ArgumentNullException.ThrowIfNull(discovery);
            var identity = BelrarenPrinterRegistry.Resolve(discovery);
            // Only the two legacy protocol kinds start with the legacy probe. A null or any other
            // previous kind starts with the manifest.
            var legacyFirst = previousProtocol is BelrarenProtocolKind.LegacyEspUdpTcp or BelrarenProtocolKind.LegacyOctoLikeHttp;
            LegacyProtocolProbe? legacy = legacyFirst ? await _legacyProbe(discovery, cancellationToken).ConfigureAwait(false) : null;
            if (legacy is null)
            {
                var manifest = await TryReadManifestAsync(discovery, cancellationToken).ConfigureAwait(false);
                // When the identity names a required WPCP model, the manifest must be 2.1 or later
                // within major 2 and match that model. Otherwise any major-2 manifest is accepted.
                // Example: a required model with a 2.0 manifest is rejected and falls through to
                // legacy.
                if (manifest is not null && (identity.RequiredWpcpModel is { } required
                        ? IsCompatibleRequiredWpcpManifest(manifest, required)
                        : manifest.Major == 2))
                {
                    return new PrinterConnectionProbe(
                        BelrarenProtocolResolver.ResolveUserSelectedWifi(discovery, true, BelrarenLegacyWifiKind.Unknown),
                        manifest,
                        BelrarenPrinterRegistry.ResolveConfirmedMachineType(identity, manifest.Model),
                        false);
                }
                // Skipped when the legacy-first probe already ran and found nothing, so the legacy
                // probe runs at most once per call.
                if (!legacyFirst) legacy = await _legacyProbe(discovery, cancellationToken).ConfigureAwait(false);
            }
            // With no legacy answer the kind is Unknown. The caller still receives a probe object
            // with LegacyProtocolVerified false instead of an exception.
            var approved = legacy is null ? BelrarenLegacyWifiKind.Unknown : legacy.Kind;
            return new PrinterConnectionProbe(
                BelrarenProtocolResolver.ResolveUserSelectedWifi(discovery, false, approved),
                null!,
                BelrarenPrinterRegistry.ResolveConfirmedMachineType(identity, legacy?.ReportedMachineType),
                legacy is not null);
        }

        private async Task<WpcpManifest?> TryReadManifestAsync(BelrarenDiscoveryRecord discovery, CancellationToken cancellationToken)
        {
            // The linked token fires on either the caller's cancellation or this probe's timeout.
            // The catch filter below tells them apart by checking which source was cancelled.
            using var timeoutSource = new CancellationTokenSource(_probeTimeout);
            using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);
            try
            {
                return await new WpcpClient(_httpClient, new Uri($"http://{discovery.IpAddress}/"))
                    .GetManifestAsync(linkedSource.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (timeoutSource.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                // Only a timeout becomes null. If the caller cancelled, the filter fails and the
                // exception reaches the caller.
                return null;
            }
            catch (Exception exception) when (exception is HttpRequestException or InvalidDataException or JsonException)
            {
                // A failed request or an unreadable manifest means no WPCP, so the caller moves on
                // to the legacy probe.
                return null;
            }
        }

        private async Task<LegacyProtocolProbe?> ProbeLegacyProtocolAsync(
            BelrarenDiscoveryRecord discovery,
            CancellationToken cancellationToken)
        {
            // An EspUdpTcp preference tries ESP first. Any other preferred kind tries HTTP first.
            // Both kinds are tried unless the first one answers.
            BelrarenLegacyWifiKind[] legacyProbeOrder = BelrarenPrinterRegistry.Resolve(discovery).PreferredLegacyKind == BelrarenLegacyWifiKind.EspUdpTcp
                ? [BelrarenLegacyWifiKind.EspUdpTcp, BelrarenLegacyWifiKind.OctoLikeHttp]
                : [BelrarenLegacyWifiKind.OctoLikeHttp, BelrarenLegacyWifiKind.EspUdpTcp];

            foreach (BelrarenLegacyWifiKind legacyKind in legacyProbeOrder)
            {
                LegacyProtocolProbe? legacyProbe = legacyKind == BelrarenLegacyWifiKind.OctoLikeHttp
                    ? await TryProbeLegacyHttpAsync(discovery, cancellationToken).ConfigureAwait(false)
                    : await TryProbeLegacyEspAsync(discovery, cancellationToken).ConfigureAwait(false);
                if (legacyProbe is not null)
                {
                    // The first protocol that answers wins, and the rest of the order is not
                    // probed.
                    return legacyProbe;
                }
            }

            return null;
        }

        private async Task<LegacyProtocolProbe?> TryProbeLegacyHttpAsync(
            BelrarenDiscoveryRecord discovery,
            CancellationToken cancellationToken)
        {
            using var timeoutSource = new CancellationTokenSource(_probeTimeout);
            using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);

            try
            {
                using HttpRequestMessage request = BelrarenLegacyHttpProtocol.CreateVersionRequest(
                    new Uri($"http://{discovery.IpAddress}/"));
                using HttpResponseMessage response = await _httpClient.SendAsync(request, linkedSource.Token).ConfigureAwait(false);
                // A non-success status throws HttpRequestException, which the catch below turns
                // into null.
                response.EnsureSuccessStatusCode();

                string json = await response.Content.ReadAsStringAsync(linkedSource.Token).ConfigureAwait(false);
                using JsonDocument document = JsonDocument.Parse(json);
                // The version is the root "text" property, used only when it is a JSON string.
                // Example: {"text":"1.2"} gives "1.2", which is passed on as the reported machine
                // type.
                string? version = document.RootElement.TryGetProperty("text", out JsonElement textElement) &&
                                  textElement.ValueKind == JsonValueKind.String
                    ? textElement.GetString()
                    : null;

                // A blank or missing version counts as no legacy HTTP printer.
                return string.IsNullOrWhiteSpace(version)
                    ? null
                    : new LegacyProtocolProbe(BelrarenLegacyWifiKind.OctoLikeHttp, version);
            }
            catch (OperationCanceledException) when (timeoutSource.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                return null;
            }
            catch (Exception exception) when (
                exception is HttpRequestException or InvalidDataException or JsonException)
            {
                return null;
            }
        }

        private async Task<LegacyProtocolProbe?> TryProbeLegacyEspAsync(
            BelrarenDiscoveryRecord discovery,
            CancellationToken cancellationToken)
        {
            // Only a literal IP address can be probed. A host name fails to parse and yields null.
            if (!IPAddress.TryParse(discovery.IpAddress, out IPAddress? address))
            {
                return null;
            }

            try
            {
                // The ESP client gets fixed control and file ports and uses the shared probe
                // timeout as its response wait.
                var client = new LegacyEspPrinterClient(
                    address,
                    controlPort: 5060,
                    filePort: 5050,
                    responseTimeout: _probeTimeout);
                // Only the caller's token is passed here. The time limit comes from the client's
                // response timeout and surfaces as TimeoutException.
                BelrarenEspResponse response = await client.GetVersionAsync(cancellationToken).ConfigureAwait(false);
                // An answer counts only if it is a Version reply with a non-blank Version or
                // RawText.
                return response.Command == BelrarenEspCommand.Version &&
                       (!string.IsNullOrWhiteSpace(response.Version) || !string.IsNullOrWhiteSpace(response.RawText))
                    ? new LegacyProtocolProbe(BelrarenLegacyWifiKind.EspUdpTcp, null)
                    : null;
            }
            catch (Exception exception) when (
                exception is TimeoutException or SocketException or IOException or InvalidDataException)
            {
                return null;
            }
        }

        /// <summary>
        /// Needs major 2, minor 1 or higher, and a case-insensitive model match. Example: 2.3 with
        /// the model in another case passes, while 3.0 fails.
        /// </summary>
        private static bool IsCompatibleRequiredWpcpManifest(WpcpManifest manifest, string requiredModel)
            => manifest.Major == 2
               && manifest.Minor >= 1
               && string.Equals(manifest.Model, requiredModel, StringComparison.OrdinalIgnoreCase);
    }
}
