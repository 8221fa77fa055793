/*
 * Stores, reads and deletes byte values as generic-password items in the macOS keychain, each
 * keyed by a service and account pair, by calling the Security and CoreFoundation frameworks
 * through P/Invoke. Each public method builds a fresh query dictionary with Query, adds what its
 * Security call needs, and releases the CoreFoundation objects it created in a finally block.
 * Item-not-found is handled separately in each method, and any other non-zero status becomes a
 * CryptographicException through Check.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Brinelor.Desktop.Accounts;

[SupportedOSPlatform("macos")]
public static class DesktopKeychain
{
    private const string Security = "/System/Library/Frameworks/Security.framework/Security";
    private const string Foundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    /// <summary>
    /// Status for no matching item; Read turns it into null, Write into an add, and Delete into
    /// success.
    /// </summary>
    private const int NotFound = -25300;
    /// <summary>
    /// Status for an add that collides with an existing item; Write answers it with one more
    /// update.
    /// </summary>
    private const int Duplicate = -25299;
    /// <summary>
    /// The library handles are used only to look up exported constants; DllImport binds the
    /// functions separately.
    /// </summary>
    private static readonly nint SecurityHandle = NativeLibrary.Load(Security);
    private static readonly nint FoundationHandle = NativeLibrary.Load(Foundation);

    [DllImport(Security, EntryPoint = "SecItemCopyMatching")]
    private static extern int SecItemCopyMatching(nint query, out nint result);

    [DllImport(Security, EntryPoint = "SecItemAdd")]
    private static extern int SecItemAdd(nint attributes, nint result);

    [DllImport(Security, EntryPoint = "SecItemUpdate")]
    private static extern int SecItemUpdate(nint query, nint attributes);

    [DllImport(Security, EntryPoint = "SecItemDelete")]
    private static extern int SecItemDelete(nint query);

    [DllImport(Foundation, EntryPoint = "CFDictionaryCreateMutable")]
    private static extern nint CFDictionaryCreateMutable(nint allocator, nint capacity, nint keyCallbacks,
        nint valueCallbacks);

    [DllImport(Foundation, EntryPoint = "CFDictionarySetValue")]
    private static extern void CFDictionarySetValue(nint dictionary, nint key, nint value);
    [DllImport(Foundation, EntryPoint = "CFDataCreate")]
    private static extern nint CFDataCreate(nint allocator, ref byte bytes, nint length);
    [DllImport(Foundation, EntryPoint = "CFDataGetLength")]
    private static extern nint CFDataGetLength(nint data);
    [DllImport(Foundation, EntryPoint = "CFDataGetBytePtr")]
    private static extern nint CFDataGetBytePtr(nint data);
    [DllImport(Foundation, EntryPoint = "CFStringCreateWithBytes")]
    private static extern nint CFStringCreateWithBytes(nint allocator, byte[] bytes, nint length, uint encoding,
        [MarshalAs(UnmanagedType.I1)] bool externalRepresentation);
    [DllImport(Foundation, EntryPoint = "CFRelease")]
    private static extern void CFRelease(nint value);

    /// <summary>
    /// Returns the item's bytes, or null when no item exists; any other failure, or stored data
    /// that is empty or longer than maximumBytes, throws CryptographicException.
    /// </summary>
    public static byte[]? Read(string service, string account, int maximumBytes)
    {
        var query = Query(service, account);
        nint result = nint.Zero;
        try
        {
            // kSecReturnData set to true asks for the data itself, and kSecMatchLimitOne makes the
            // result a single CFData rather than an array.
            CFDictionarySetValue(query, Symbol("kSecReturnData"),
                Marshal.ReadIntPtr(NativeLibrary.GetExport(FoundationHandle, "kCFBooleanTrue")));
            CFDictionarySetValue(query, Symbol("kSecMatchLimit"), Symbol("kSecMatchLimitOne"));
            var status = SecItemCopyMatching(query, out result);
            if (status == NotFound)
            {
                return null;
            }

            Check(status);
            var length = CFDataGetLength(result);
            if (length <= 0 || length > maximumBytes)
            {
                throw new CryptographicException("系统钥匙串数据无效。");
            }

            // The bytes are copied into managed memory before the finally releases the CFData that
            // owns them.
            var bytes = new byte[(int)length];
            Marshal.Copy(CFDataGetBytePtr(result), bytes, 0, bytes.Length);
            return bytes;
        }
        finally
        {
            if (result != nint.Zero)
            {
                CFRelease(result);
            }

            CFRelease(query);
        }
    }

    /// <summary>
    /// Updates first and adds only when the item is missing. The add reuses query with the data
    /// attached; if another writer added the item in between, Duplicate triggers one more update
    /// with a fresh query, because the original now also carries the data.
    /// </summary>
    public static void Write(string service, string account, ReadOnlySpan<byte> data)
    {
        var query = Query(service, account);
        nint valueData = nint.Zero;
        var attributes = Dictionary();
        try
        {
            valueData = CFDataCreate(nint.Zero, ref MemoryMarshal.GetReference(data), data.Length);
            // The dictionaries hold their own references to valueData, so releasing it in the
            // finally does not invalidate them.
            CFDictionarySetValue(attributes, Symbol("kSecValueData"), valueData);
            var status = SecItemUpdate(query, attributes);
            if (status == NotFound)
            {
                CFDictionarySetValue(query, Symbol("kSecValueData"), valueData);
                status = SecItemAdd(query, nint.Zero);
                if (status == Duplicate)
                {
                    var retryQuery = Query(service, account);
                    try
                    {
                        status = SecItemUpdate(retryQuery, attributes);
                    }
                    finally
                    {
                        CFRelease(retryQuery);
                    }
                }
            }

            Check(status);
        }
        finally
        {
            if (valueData != nint.Zero)
            {
                CFRelease(valueData);
            }

            CFRelease(attributes);
            CFRelease(query);
        }
    }

    /// <summary>
    /// A missing item counts as deleted; the method returns true whenever it does not throw.
    /// </summary>
    public static bool Delete(string service, string account)
    {
        var query = Query(service, account);
        try
        {
            var status = SecItemDelete(query);
            if (status != NotFound)
            {
                Check(status);
            }

            return true;
        }
        finally
        {
            CFRelease(query);
        }
    }

    /// <summary>
    /// service and account must be non-empty or ArgumentException is thrown; the caller owns the
    /// returned dictionary and must release it with CFRelease.
    /// </summary>
    private static nint Query(string service, string account)
    {
        ArgumentException.ThrowIfNullOrEmpty(service);
        ArgumentException.ThrowIfNullOrEmpty(account);
        var query = Dictionary();
        CFDictionarySetValue(query, Symbol("kSecClass"), Symbol("kSecClassGenericPassword"));
        SetString(query, "kSecAttrService", service);
        SetString(query, "kSecAttrAccount", account);
        return query;
    }

    private static nint Dictionary()
    {
        // The CFType callbacks make the dictionary retain its keys and values, which lets
        // SetString release its string straight after inserting it.
        return CFDictionaryCreateMutable(nint.Zero, 0, NativeLibrary.GetExport(FoundationHandle, "kCFTypeDictionaryKeyCallBacks"),
            NativeLibrary.GetExport(FoundationHandle, "kCFTypeDictionaryValueCallBacks"));
    }

    private static nint Symbol(string name)
    {
        // Each export is the address of a global holding the constant, so the pointer stored there
        // is read rather than the address itself being used.
        return Marshal.ReadIntPtr(NativeLibrary.GetExport(SecurityHandle, name));
    }

    private static void SetString(nint dictionary, string key, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // The string is built from the UTF-8 bytes of value; the dictionary keeps its own
        // reference, so this one is released at once.
        var cfValue = CFStringCreateWithBytes(nint.Zero, bytes, bytes.Length, 0x08000100, false);
        try
        {
            CFDictionarySetValue(dictionary, Symbol(key), cfValue);
        }
        finally
        {
            CFRelease(cfValue);
        }
    }

    private static void Check(int status)
    {
        // Any non-zero status throws with a fixed message, and the status code is not included.
        if (status != 0)
        {
            throw new CryptographicException("系统钥匙串未完成凭据操作。");
        }
    }
}
