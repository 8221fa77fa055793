/*
 * Packs strings, dates and small numbers into fixed-size byte fields and reads them back from a
 * given offset. It also computes 32-bit multiply-and-XOR hashes over bytes or text. The decoders
 * share a ref flag that they only ever set to true, so a caller can chain several decodes and
 * check the flag once at the end.
 */
using System;
using System.Diagnostics;

internal static class BinaryCodec {

    const int BaseYear = 2000;
    
    [DebuggerNonUserCode]
    public static byte[] StringToBytes(string text, int maxLength) {
        byte[] buffer = new byte[maxLength];

        if (string.IsNullOrEmpty(text))
            return buffer;

        var count = Math.Min(maxLength, text.Length);
        
        for (var i = 0; i < count; i++)
        {
            buffer[i] = (byte)text[i];
        }
        
        return buffer;
    }

    [DebuggerNonUserCode]
    public static byte[] EncodeDate(DateTime date)
    {
        // The three bytes are years after 2000, month and day, so 2024-03-15 gives {24, 3, 15}.
        // Dates before 2000 become all zeros, which DecodeDate reads back as DateTime.MinValue.
        var buffer = new byte[3];

        if (date.Year < 2000)
        {
            buffer[0] = 0;
            buffer[1] = 0;
            buffer[2] = 0;
        }
        else
        {
            buffer[0] = (byte)(date.Year - 2000);
            buffer[1] = (byte)date.Month;
            buffer[2] = (byte)date.Day;
        }

        return buffer;
    }

    [DebuggerNonUserCode]
    public static byte[] EncodeNumber(int number) {
        var buffer = new byte[2];

        if (number < 0)
            return buffer;

        // Stores two base-100 digits, so 1234 gives {12, 34}. Negative input leaves the buffer as
        // {0, 0}.
        buffer[0] = (byte)(number / 100);
        buffer[1] = (byte)(number % 100);
        return buffer;
    }

    [DebuggerNonUserCode]
    public static DateTime DecodeDate(byte[] buffer, int startIndex, bool includeMax, ref bool goOut)
    {
        if (buffer.Length <= startIndex + 2) {
            goOut = true;
            return DateTime.MinValue;
        }

        // A zero year byte is the marker EncodeDate writes for pre-2000 dates, so it yields
        // MinValue without setting goOut.
        if (buffer[startIndex] == 0)
            return DateTime.MinValue;

        int year = buffer[startIndex];

        if (year < 0 || year > 100)
        {
            goOut = true;
            return DateTime.MinValue;
        }

        int month = buffer[startIndex + 1];

        if (month < 1 || month > 12)
        {
            goOut = true;
            return DateTime.MinValue;
        }

        int day = buffer[startIndex + 2];

        // This check ignores month length, so day 31 in a 30-day month passes here and the
        // DateTime constructor then throws ArgumentOutOfRangeException.
        if (day < 1 || day > 31)
        {
            goOut = true;
            return DateTime.MinValue;
        }


        year += 2000;
        
        // With includeMax, the time is set to 23:59:59, so the result covers the whole day.
        if (includeMax)
            return new DateTime(year, month, day, 23, 59, 59);
        else
            return new DateTime(year, month, day);
    }

    [DebuggerNonUserCode]
    public static int DecodeNumber(byte[] buffer, int startIndex, ref bool goOut)
    {
        if (buffer.Length <= startIndex + 1) {
            goOut = true;
            return -1;
        }
        
        // Reverses EncodeNumber: {12, 34} gives 12 * 100 + 34 = 1234.
        return buffer[startIndex] * 100 + buffer[startIndex + 1];
    }

    [DebuggerNonUserCode]
    public static string DecodeString(byte[] buffer, int startIndex, int length, ref bool goOut)
    {
        if (buffer.Length < startIndex + length) {
            goOut = true;
            return null;
        }

        var text = "";
        
        var l = (char)0;
        
        // Reading stops at the first zero byte, so the padding written by StringToBytes is dropped
        // and round-tripped text comes back at its own length.
        for (var i = 0; i < length; i++)
        {
            l = (char)buffer[startIndex + i];
            
            if (l == 0)
                break;
            
            text += l;
        }
        
        return text;
    }

    [DebuggerNonUserCode]
    public static int ComputeHash(byte[] bytes)
    {
        int hash = 5381;
        
        for (var i = 0; i < bytes.Length; i++)
        {
            // Addition binds tighter than XOR, so each step is (hash * 33) ^ byte, wrapping on
            // overflow. A single byte 1 gives 177573 ^ 1 = 177572.
            hash = (hash << 5) + hash ^ bytes[i];
        }
        
        return hash;
    }

    [DebuggerNonUserCode]
    public static int ComputeHash(string text)
    {
        int hash = 5381;

        foreach (int c in text)
            hash = (hash << 5) + hash ^ c;
        
        return hash;
    }

    [DebuggerNonUserCode]
    public static int ComputeHash(string[] ss)
    {
        int hash = 5381;

        // The chars of all strings feed one running hash with no separator, so {"ab", "c"} hashes
        // the same as "abc".
        foreach (string s in ss)
        {
            foreach (int c in s)
                hash = (hash << 5) + hash ^ c;
        }

        return hash;
    }
    
}
