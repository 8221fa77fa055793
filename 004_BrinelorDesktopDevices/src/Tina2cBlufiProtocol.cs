/*
 * Builds and reads BLUFI-style frames used to set up a printer's Wi-Fi over Bluetooth. Each frame
 * has a 4-byte header (type and subtype byte, frame control, sequence, payload length) followed by
 * the payload. Outgoing requests and the station setup frames all go through Encode. Incoming
 * notifications are first joined from fragments by Tina2cBlufiNotificationAssembler into one
 * unfragmented frame, which the TryParse methods then turn into records. The assembler keeps its
 * sequence counter across messages, so frames must be fed in arrival order, and Reset returns the
 * counter to zero.
 */
using System.Text;

namespace Brinelor.Desktop.Devices;

/// <summary>
/// Succeeded is true only for the 0xe7 status; DeviceErrorCode is set only for the 0xee status,
/// which carries a device error byte.
/// </summary>
public sealed record Tina2cProvisioningResult(
    bool Succeeded,
    string Message,
    string DeviceSuffix,
    int? DeviceErrorCode = null);

/// <summary>
/// Rssi comes from a signed byte, so it lies between -128 and 127.
/// </summary>
public sealed record Tina2cWifiNetwork(string Ssid, int Rssi);

public sealed record Tina2cWifiStatus(
    bool IsStationMode,
    bool IsConnected,
    string Ssid);

public static class Tina2cBlufiProtocol
{
    /// <summary>
    /// Header bytes are: type in the low 2 bits and subtype in the upper 6 bits of byte 0, then
    /// frame control, sequence and payload length.
    /// </summary>
    private const int HeaderLength = 4;
    private const byte PackageTypeControl = 0x00;
    private const byte PackageTypeData = 0x01;
    /// <summary>
    /// Control and data subtypes share values (0x02, 0x03) because the package type decides their
    /// meaning.
    /// </summary>
    private const byte SubtypeSetOperationMode = 0x02;
    private const byte SubtypeConnectWifi = 0x03;
    /// <summary>
    /// Also used as the field key for the SSID inside a Wi-Fi status payload.
    /// </summary>
    private const byte SubtypeStaSsid = 0x02;
    private const byte SubtypeStaPassword = 0x03;
    private const byte SubtypeCustomData = 0x13;

    public static byte[] CreateVersionRequestFrame(byte sequence)
    {
        return Encode(PackageTypeControl, 0x07, sequence, ReadOnlySpan<byte>.Empty);
    }

    public static byte[] CreateWifiScanRequestFrame(byte sequence)
    {
        return Encode(PackageTypeControl, 0x09, sequence, ReadOnlySpan<byte>.Empty);
    }

    public static byte[] CreateWifiStatusRequestFrame(byte sequence)
    {
        return Encode(PackageTypeControl, 0x05, sequence, ReadOnlySpan<byte>.Empty);
    }

    public static IReadOnlyList<byte[]> CreateStationConfigurationFrames(
        string wifiSsid,
        string wifiPassword)
    {
        // Lengths are counted in UTF-8 bytes: the SSID must be 1 to 32 bytes, and the password 0
        // to 64 bytes. A null password is sent as an empty one.
        var ssid = ValidateUtf8(wifiSsid, minimumLength: 1, maximumLength: 32, nameof(wifiSsid));
        var password = ValidateUtf8(wifiPassword ?? string.Empty, minimumLength: 0, maximumLength: 64, nameof(wifiPassword));

        // Sequences are fixed at 0 to 3, so the four frames must be sent in this order as a fresh
        // sequence. The first header byte is (0x02 << 2) | 0x00 = 0x08, and its mode payload 0x01
        // is one of the values TryParseWifiStatus treats as station mode.
        return new[]
        {
            Encode(PackageTypeControl, SubtypeSetOperationMode, 0x00, [0x01]),
            Encode(PackageTypeData, SubtypeStaSsid, 0x01, ssid),
            Encode(PackageTypeData, SubtypeStaPassword, 0x02, password),
            Encode(PackageTypeControl, SubtypeConnectWifi, 0x03, ReadOnlySpan<byte>.Empty)
        };
    }

    public static bool TryParseProvisioningStatus(
        ReadOnlySpan<byte> frame,
        out Tina2cProvisioningResult? result)
    {
        result = null;
        if (frame.Length < HeaderLength)
        {
            return false;
        }

        var typeAndSubtype = frame[0];
        var packageType = typeAndSubtype & 0x03;
        var subtype = (typeAndSubtype >> 2) & 0x3f;
        var declaredLength = frame[3];
        // The payload must be exactly 3 bytes, but trailing bytes after it are tolerated, unlike
        // TryGetDataPayload, which needs an exact length.
        if (packageType != PackageTypeData
            || subtype != SubtypeCustomData
            || declaredLength != 3
            || frame.Length < HeaderLength + declaredLength)
        {
            return false;
        }

        var payload = frame.Slice(HeaderLength, declaredLength);
        if (payload[0] != 0xfe)
        {
            return false;
        }

        // 0xe0 means still in progress, so it is reported as not succeeded. Any other status byte
        // leaves result null, and the method returns false.
        result = payload[1] switch
        {
            0xe0 => new Tina2cProvisioningResult(false, "打印机正在连接 Wi-Fi", string.Empty),
            0xe7 => new Tina2cProvisioningResult(true, "打印机已连接 Wi-Fi 并取得 IP 地址", string.Empty),
            0xee => new Tina2cProvisioningResult(
                false,
                ResolveDeviceError(payload[2]),
                string.Empty,
                payload[2]),
            _ => null
        };

        return result is not null;
    }

    public static bool TryParseWifiScan(
        ReadOnlySpan<byte> frame,
        out IReadOnlyList<Tina2cWifiNetwork> networks)
    {
        networks = Array.Empty<Tina2cWifiNetwork>();
        // Needs a data frame with subtype 0x11 whose length matches exactly; otherwise returns
        // false with an empty list.
        if (!TryGetDataPayload(frame, 0x11, out var payload))
        {
            return false;
        }

        var values = new List<Tina2cWifiNetwork>();
        var offset = 0;
        // Each record is a length byte, then an RSSI byte, then SSID bytes. For example, 05 C4 41
        // 42 43 44 gives length 5, RSSI 0xC4 = -60, and a 4-byte SSID "ABCD". A length below 2 (no
        // SSID) or one that runs past the payload throws.
        while (offset < payload.Length)
        {
            var length = payload[offset++];
            if (length < 2 || offset + length > payload.Length)
            {
                throw new InvalidDataException("BLUFI Wi-Fi 扫描记录长度无效。");
            }

            var rssi = unchecked((sbyte)payload[offset]);
            offset++;
            var ssid = Encoding.UTF8.GetString(payload.Slice(offset, length - 1)).Trim();
            offset += length - 1;
            // SSIDs that are empty after trimming or contain control characters are skipped
            // without error.
            if (ssid.Length > 0 && !ssid.Any(char.IsControl))
            {
                values.Add(new Tina2cWifiNetwork(ssid, rssi));
            }
        }

        // Duplicate SSIDs, compared exactly, keep only their strongest entry. The result is sorted
        // strongest first, with ties ordered by SSID.
        networks = values
            .GroupBy(item => item.Ssid, StringComparer.Ordinal)
            .Select(group => group.OrderByDescending(item => item.Rssi).First())
            .OrderByDescending(item => item.Rssi)
            .ThenBy(item => item.Ssid, StringComparer.Ordinal)
            .ToArray();
        return true;
    }

    public static bool TryParseWifiStatus(ReadOnlySpan<byte> frame, out Tina2cWifiStatus? status)
    {
        status = null;
        if (!TryGetDataPayload(frame, 0x0f, out var payload))
        {
            return false;
        }

        // The first three bytes are fixed: operation mode, then connection state (0 means
        // connected), then a byte that is not read. Optional fields start at offset 3.
        if (payload.Length < 3)
        {
            throw new InvalidDataException("BLUFI Wi-Fi 状态长度不足。");
        }

        var opMode = payload[0];
        var connected = payload[1] == 0;
        var ssid = string.Empty;
        var offset = 3;
        // The fields are key, length and value triples. Only key 0x02 is read, and a later SSID
        // field overwrites an earlier one.
        while (offset < payload.Length)
        {
            if (offset + 2 > payload.Length)
            {
                throw new InvalidDataException("BLUFI Wi-Fi 状态字段不完整。");
            }

            var key = payload[offset++];
            var length = payload[offset++];
            if (offset + length > payload.Length)
            {
                throw new InvalidDataException("BLUFI Wi-Fi 状态字段长度无效。");
            }
            if (key == SubtypeStaSsid)
            {
                ssid = Encoding.UTF8.GetString(payload.Slice(offset, length)).Trim();
            }
            offset += length;
        }

        // Only operation modes 0x01 and 0x03 count as station mode.
        var isStationMode = opMode is 0x01 or 0x03;
        status = new Tina2cWifiStatus(isStationMode, connected, ssid);
        return true;
    }

    private static bool TryGetDataPayload(
        ReadOnlySpan<byte> frame,
        int expectedSubtype,
        out ReadOnlySpan<byte> payload)
    {
        payload = default;
        if (frame.Length < HeaderLength)
        {
            return false;
        }

        var typeAndSubtype = frame[0];
        var declaredLength = frame[3];
        // The whole upper six bits are compared with expectedSubtype, and the frame length must
        // equal the header plus the declared length exactly.
        if ((typeAndSubtype & 0x03) != PackageTypeData
            || (typeAndSubtype >> 2) != expectedSubtype
            || frame.Length != HeaderLength + declaredLength)
        {
            return false;
        }

        payload = frame.Slice(HeaderLength, declaredLength);
        return true;
    }

    private static byte[] Encode(
        byte packageType,
        byte subtype,
        byte sequence,
        ReadOnlySpan<byte> payload)
    {
        // The payload length must fit in the single header length byte, so it can be at most 255.
        if (payload.Length > 0xff)
        {
            throw new ArgumentOutOfRangeException(nameof(payload));
        }

        var frame = new byte[HeaderLength + payload.Length];
        // For example, subtype 0x03 with type 0x01 gives (0x03 << 2) | 0x01 = 0x0D. Frame control
        // is always zero, so outgoing frames are never marked as fragments.
        frame[0] = (byte)((subtype << 2) | packageType);
        frame[1] = 0x00;
        frame[2] = sequence;
        frame[3] = (byte)payload.Length;
        payload.CopyTo(frame.AsSpan(HeaderLength));
        return frame;
    }

    private static byte[] ValidateUtf8(
        string value,
        int minimumLength,
        int maximumLength,
        string parameterName)
    {
        // Control characters are rejected before the byte length is checked.
        if (value.Any(char.IsControl))
        {
            throw new ArgumentException("Wi-Fi 凭据不能包含控制字符。", parameterName);
        }

        var bytes = Encoding.UTF8.GetBytes(value);
        if (bytes.Length < minimumLength || bytes.Length > maximumLength)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                $"UTF-8 字节长度必须在 {minimumLength} 到 {maximumLength} 之间。");
        }

        return bytes;
    }

    private static string ResolveDeviceError(byte errorCode)
    {
        return errorCode switch
        {
            0x01 => "Wi-Fi 密码错误",
            0x02 => "无线路由器未响应",
            0x03 => "未找到指定 Wi-Fi",
            0x04 => "打印机连接 Wi-Fi 失败",
            _ => $"打印机配网失败（设备错误 0x{errorCode:X2}）"
        };
    }
}

/// <summary>
/// Joins fragmented notifications into one frame that has frame control 0, in the layout the
/// TryParse methods expect.
/// </summary>
public sealed class Tina2cBlufiNotificationAssembler
{
    private const int HeaderLength = 4;
    private const int MaximumPayloadBytes = 0xff;
    private readonly MemoryStream _payload = new();
    /// <summary>
    /// This is a byte, so it wraps from 255 back to 0 along with the sequence byte.
    /// </summary>
    private byte _expectedSequence;
    private byte? _type;
    /// <summary>
    /// This is the total payload length taken from the first fragment. It stays null for a message
    /// that arrives in one unfragmented frame.
    /// </summary>
    private int? _declaredLength;

    /// <summary>
    /// Bad input throws rather than returning false. After a throw, the partly built message and
    /// counter are kept until Reset is called.
    /// </summary>
    public bool TryAppend(ReadOnlySpan<byte> frame, out byte[]? message)
    {
        message = null;
        if (frame.Length < HeaderLength)
        {
            throw new InvalidDataException("BLUFI 通知长度不足。");
        }

        var declaredLength = frame[3];
        if (frame.Length != HeaderLength + declaredLength)
        {
            throw new InvalidDataException("BLUFI 通知声明长度与实际长度不一致。");
        }
        if (frame[2] != _expectedSequence)
        {
            throw new InvalidDataException("BLUFI 通知序列不连续。");
        }
        // The counter moves forward before the later checks, so a frame that throws after this
        // point still uses up its sequence number.
        _expectedSequence++;

        var typeAndSubtype = frame[0];
        var frameControl = frame[1];
        // Bit 0x10 marks a fragment that carries a 2-byte total length before its data. The final
        // fragment has this bit clear.
        var hasFragmentLength = (frameControl & 0x10) != 0;
        var data = frame[HeaderLength..];
        if (_type.HasValue && _type.Value != typeAndSubtype)
        {
            throw new InvalidDataException("BLUFI 分片类型发生变化。");
        }
        _type ??= typeAndSubtype;

        if (hasFragmentLength)
        {
            if (data.Length < 2)
            {
                throw new InvalidDataException("BLUFI 分片缺少总长度字段。");
            }
            // The total is little-endian. For example, 2C 01 gives 300, which is above 255 and is
            // rejected.
            var totalLength = data[0] | (data[1] << 8);
            if (totalLength <= 0 || totalLength > MaximumPayloadBytes)
            {
                throw new InvalidDataException("BLUFI 分片总长度无效。");
            }
            if (_declaredLength.HasValue && _declaredLength.Value != totalLength)
            {
                throw new InvalidDataException("BLUFI 分片总长度发生变化。");
            }
            _declaredLength = totalLength;
            data = data[2..];
        }

        if (_payload.Length + data.Length > MaximumPayloadBytes)
        {
            throw new InvalidDataException("BLUFI 通知超过允许大小。");
        }
        _payload.Write(data);
        // A frame marked as a fragment always waits for more data.
        if (hasFragmentLength)
        {
            return false;
        }

        // The joined payload must match the announced total. An unfragmented single frame has no
        // total to check against.
        if (_declaredLength.HasValue && _payload.Length != _declaredLength.Value)
        {
            throw new InvalidDataException("BLUFI 分片未完整接收。");
        }

        var completedPayload = _payload.ToArray();
        message = new byte[HeaderLength + completedPayload.Length];
        message[0] = typeAndSubtype;
        message[1] = 0;
        // The rebuilt header uses the final fragment's sequence. The checked cast cannot fail
        // because the payload is capped at 255 bytes.
        message[2] = unchecked((byte)(_expectedSequence - 1));
        message[3] = checked((byte)completedPayload.Length);
        completedPayload.CopyTo(message, HeaderLength);
        // This clears only the message buffer; the sequence counter carries on into the next
        // message.
        ResetMessage();
        return true;
    }

    /// <summary>
    /// Clears both the partial message and the sequence counter, so the next frame must have
    /// sequence 0.
    /// </summary>
    public void Reset()
    {
        _expectedSequence = 0;
        ResetMessage();
    }

    private void ResetMessage()
    {
        _payload.SetLength(0);
        _type = null;
        _declaredLength = null;
    }
}
