using System;

internal static class NumberParser
{
    public static int ParseInt(ref string s, int index, int length)
    {
        //check for negative
        bool negative;
        if (s[index] == '-')
        {
            negative = true;
            index++;
            length--;
        }
        else
        {
            negative = false;
        }

        int end = index + length;

        int result = 0;
        for (int i = index; i < end; i++)
            result = result * 10 + (s[i] - '0');

        if (negative)
            result = -result;

        return result;
    }
    public static int ParseInt(char[] s, int index, int length)
    {
        //check for negative
        bool negative;
        if (s[index] == '-')
        {
            negative = true;
            index++;
            length--;
        }
        else
        {
            negative = false;
        }

        int end = index + length;

        int result = 0;
        for (int i = index; i < end; i++)
            result = result * 10 + (s[i] - '0');

        if (negative)
            result = -result;

        return result;
    }

    /// <summary>
    /// Converts a substring to a single floating-point number.
    /// When the fast conversion fails, float.Parse with invariant culture is used.
    /// </summary>
    public static float ParseFloat(ref string s, int index, int length)
    {
        try
        {
            return ParseFloatFast(s.ToCharArray(), index, length);
        }
        catch (Exception)
        {
            return float.Parse(s.Substring(index, length), System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Converts a substring to a single floating-point number.
    /// When the fast conversion fails, float.Parse with invariant culture is used.
    /// </summary>
    public static float ParseFloat(char[] s, int index, int length)
    {
        try
        {
            return ParseFloatFast(s, index, length);
        }
        catch (Exception)
        {
            return float.Parse(new string(s).Substring(index, length), System.Globalization.CultureInfo.InvariantCulture);
        }
    }


    /// <summary>
    /// Converts a substring to a single floating-point number.
    /// Allowed forms are for example:
    /// 1
    /// 12
    /// -12
    /// 01.5
    /// .5
    /// -.5
    /// Minus sign is accepted only at the start. Numbers with exponent are parsed with float.Parse.
    /// </summary>
    static float ParseFloatFast(char[] s, int index, int length)
    {
        var endIndex = index + length - 1;
        var commaIndex = endIndex + 1; //init with value out of range

        for (var i = length - 1 + index; i >= index; i--)
        {
            char c = s[i];
            if (c == '.') //find to the end of the number and break
            {
                commaIndex = i;
                break;
            }
            if (c == 'e' || c == 'E')
            {
                var lineString = new string(s);
                return float.Parse(lineString.Substring(index, length), System.Globalization.CultureInfo.InvariantCulture); //fallback
            }
        }

        var numDigitsAfter = endIndex - commaIndex;

        bool signNeg;
        //accept minus sign at the start
        if (s[index] == '-')
        {
            signNeg = true;
            ++index;
        }
        else
        {
            signNeg = false;
        }

        //convert all numbers but digits after comma
        int result = 0;
        for (int i = index; i < commaIndex; i++)
            result = result * 10 + (s[i] - '0');

        float withoutComma;

        if (numDigitsAfter > 0)
        {
            if (numDigitsAfter < 9)
            {
                int afterComma = 0;
                int divider = 1;
                //convert digits after comma
                for (var i = (commaIndex + 1); i <= endIndex; i++)
                {
                    afterComma = afterComma * 10 + (s[i] - '0');
                    divider = divider * 10;
                }

                withoutComma = result + (((float)afterComma) / ((float)divider));
            }
            else
            {
                var afterComma = 0.0f;
                //convert digits after comma
                float divider = 0.1f;
                for (var i = (commaIndex + 1); i <= endIndex; i++)
                {
                    afterComma += (s[i] - '0') * divider;
                    divider *= 0.1f;
                }

                withoutComma = result + afterComma;
            }
        }
        else
        {
            withoutComma = result;
        }


        if (signNeg)
        {
            withoutComma = -withoutComma;
        }

        return withoutComma;
    }
}
