/*
 * Turns one UDP discovery reply, made of whitespace-separated KEY:VALUE tokens, into a
 * BelrarenDiscoveryRecord, or into a short error code without throwing. TryParse keeps only the
 * five keys IsKnownField accepts, in a case-insensitive dictionary, and rejects the message when a
 * key repeats with a different value. It then checks the fields in a fixed order: IP, name, type,
 * id, then the optional protocol version. TryRequired treats a missing or blank value as absent.
 */
using System.Net;
using System.Net.Sockets;

namespace PriraFen.Core.Printers.Legacy.Belraren;

/// <summary>
/// Deterministic Belraren/ESP3D printer discovery reply helpers.
/// </summary>
public static class BelrarenDiscoveryProtocol
{
    /// <summary>Classic Belraren/ESP3D discovery UDP port.</summary>
    public const int Port = 5090;

    /// <summary>
    /// Caps are counted in UTF-16 characters of the trimmed value, so a name of 65 characters fails
    /// with invalid_discovery_name.
    /// </summary>
    private const int MaxNameLength = 64;
    private const int MaxMachineTypeLength = 64;
    private const int MaxDeviceIdLength = 128;
    private const int MaxProtocolVersionLength = 16;

    /// <summary>
    /// Strictly parses one complete, already-bounded discovery reply message.
    /// </summary>
    /// <param name="message">UDP text payload of the discovery reply.</param>
    /// <param name="record">Validated record when parsing succeeds.</param>
    /// <param name="errorCode">Stable safe reason when parsing fails.</param>
    public static bool TryParse(string message, out BelrarenDiscoveryRecord? record, out string errorCode)
    {
        record = null;
        errorCode = string.Empty;

        // Null, empty or all-whitespace input fails here, before any splitting.
        if (string.IsNullOrWhiteSpace(message))
        {
            errorCode = "empty_discovery_message";
            return false;
        }

        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A null separator array splits on any whitespace, so "WTNAME:My Printer" keeps only "My"
        // as the name. The leftover token "Printer" has no colon and is skipped.
        foreach (var rawField in message.Trim('\0', '\r', '\n', ' ', '\t')
                     .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = rawField.IndexOf(':');
            // Skips tokens with no colon, with an empty key (":x") or with an empty value
            // ("WTIP:"). Only the first colon splits, so "WTID:a:b" gives the value "a:b".
            if (separator <= 0 || separator == rawField.Length - 1)
            {
                continue;
            }

            var key = rawField[..separator];
            if (!IsKnownField(key))
            {
                continue;
            }

            var value = rawField[(separator + 1)..].Trim();
            // Keys match case-insensitively, so "WTIP" and "wtip" count as one field. A repeat is
            // allowed only with an ordinally equal value; any difference fails the whole message.
            if (fields.TryGetValue(key, out var existing) && !string.Equals(existing, value, StringComparison.Ordinal))
            {
                errorCode = "conflicting_discovery_field";
                return false;
            }

            fields[key] = value;
        }

        // Only IPv4 passes: "::1" parses but fails the family check. The checks run in this order,
        // so the first bad field sets the error code.
        if (!TryRequired(fields, "WTIP", out var ipText) ||
            !IPAddress.TryParse(ipText, out var ip) ||
            ip.AddressFamily != AddressFamily.InterNetwork)
        {
            errorCode = "invalid_discovery_ip";
            return false;
        }

        if (!TryRequired(fields, "WTNAME", out var name) || name.Length > MaxNameLength)
        {
            errorCode = "invalid_discovery_name";
            return false;
        }

        if (!TryRequired(fields, "WTTYPE", out var machineType) || machineType.Length > MaxMachineTypeLength)
        {
            errorCode = "invalid_discovery_machine_type";
            return false;
        }

        if (!TryRequired(fields, "WTID", out var deviceId) || deviceId.Length > MaxDeviceIdLength)
        {
            errorCode = "invalid_discovery_device_id";
            return false;
        }

        // WTPV is optional, and only its length can fail the parse.
        fields.TryGetValue("WTPV", out var protocolVersion);
        if (protocolVersion?.Length > MaxProtocolVersionLength)
        {
            errorCode = "invalid_discovery_protocol_version";
            return false;
        }

        // The stored IP is the parsed address's own string form, not the raw text. A blank version
        // is stored as null.
        record = new BelrarenDiscoveryRecord(
            ip.ToString(),
            name,
            machineType,
            deviceId,
            string.IsNullOrWhiteSpace(protocolVersion) ? null : protocolVersion);
        return true;
    }

    private static bool IsKnownField(string key) => key.Equals("WTIP", StringComparison.OrdinalIgnoreCase)
                                                    || key.Equals("WTNAME", StringComparison.OrdinalIgnoreCase)
                                                    || key.Equals("WTTYPE", StringComparison.OrdinalIgnoreCase)
                                                    || key.Equals("WTID", StringComparison.OrdinalIgnoreCase)
                                                    || key.Equals("WTPV", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true only for a present, non-blank value; otherwise value is empty and the caller
    /// reports its own field-specific code.
    /// </summary>
    private static bool TryRequired(IReadOnlyDictionary<string, string> fields, string key, out string value)
    {
        if (fields.TryGetValue(key, out var candidate) && !string.IsNullOrWhiteSpace(candidate))
        {
            value = candidate;
            return true;
        }

        value = string.Empty;
        return false;
    }
}
