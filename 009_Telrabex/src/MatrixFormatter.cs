/*
 * Turns byte arrays, 4x4 matrices, points, bounding boxes and byte counts into text, with most
 * numbers formatted in the invariant culture. The multi-line matrix path turns every element into
 * a string and builds a jagged table of rows. It then hands the table to the general table
 * formatter, which pads each column to its widest cell. MatrixArrayToString formats several
 * matrices this way, each with an optional name line on top. JoinMatricesInNewLines then splits
 * every block on Environment.NewLine and joins the blocks row by row, so the matrices appear side
 * by side. Bounding box text reuses the StringBuilder point overload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;
using Telrabex.SharpEngine.Common;

#pragma warning disable 1591

internal static partial class MatrixFormatter
{
    /// <summary>
    /// A zero indent returns the empty string without allocating. A negative indent makes the
    /// string constructor throw ArgumentOutOfRangeException.
    /// </summary>
    private static string GetSpaces(int indent)
    {
        if (indent == 0)
            return String.Empty;
        else
            return new string(' ', indent);
    }

    /// <summary>
    /// Writes a '#' followed by two uppercase hex digits per byte, so {0x0A, 0xFF} becomes "#0AFF".
    /// An empty array gives just "#", and null gives the text "null".
    /// </summary>
    public static string ByteArrayToString(byte[] ba)
    {
        if (ba == null)
            return "null";

        // One character for the '#' plus two per byte, so the builder never has to grow.
        StringBuilder str = new StringBuilder(1 + ba.Length * 2); // Preset to correct capacity
        str.Append('#'); // Start delimiter

        for (int i = 0; i < ba.Length; i++)
            str.Append(ba[i].ToString("X2"));

        return str.ToString();
    }

    /// <summary>
    /// Writes the four rows on one line, each in brackets with elements separated by spaces. With
    /// the default of 2 decimals, an identity matrix starts "[1.00 0.00 0.00 0.00] [0.00 1.00". A
    /// count of zero or less is reset to 2, so a zero-decimal fixed format cannot be requested.
    /// </summary>
    public static string MatrixToString(Matrix4x4 matrix, int numbersOfdecimalPoints = 2)
    {
        if (numbersOfdecimalPoints <= 0)
            numbersOfdecimalPoints = 2;

        string formatString;
        // int.MaxValue acts as a sentinel: the empty format string gives the default float
        // formatting instead of a fixed number of decimals.
        if (numbersOfdecimalPoints == int.MaxValue)
            formatString = "";
        else
            formatString = "F" + numbersOfdecimalPoints;

        var str = new StringBuilder();

        str.Append("[")
            .Append(matrix.M11.ToString(formatString, CultureInfo.InvariantCulture)).Append(" ").Append(matrix.M12.ToString(formatString, CultureInfo.InvariantCulture)).Append(" ").Append(matrix.M13.ToString(formatString, CultureInfo.InvariantCulture)).Append(" ").Append(matrix.M14.ToString(formatString, CultureInfo.InvariantCulture)).Append("] [")
            .Append(matrix.M21.ToString(formatString, CultureInfo.InvariantCulture)).Append(" ").Append(matrix.M22.ToString(formatString, CultureInfo.InvariantCulture)).Append(" ").Append(matrix.M23.ToString(formatString, CultureInfo.InvariantCulture)).Append(" ").Append(matrix.M24.ToString(formatString, CultureInfo.InvariantCulture)).Append("] [")
            .Append(matrix.M31.ToString(formatString, CultureInfo.InvariantCulture)).Append(" ").Append(matrix.M32.ToString(formatString, CultureInfo.InvariantCulture)).Append(" ").Append(matrix.M33.ToString(formatString, CultureInfo.InvariantCulture)).Append(" ").Append(matrix.M34.ToString(formatString, CultureInfo.InvariantCulture)).Append("] [")
            .Append(matrix.M41.ToString(formatString, CultureInfo.InvariantCulture)).Append(" ").Append(matrix.M42.ToString(formatString, CultureInfo.InvariantCulture)).Append(" ").Append(matrix.M43.ToString(formatString, CultureInfo.InvariantCulture)).Append(" ").Append(matrix.M44.ToString(formatString, CultureInfo.InvariantCulture)).Append("]");

        return str.ToString();
    }

    public static string MatrixToStringInMultipleLines(Matrix4x4 matrix, int numbersOfdecimalPoints = 2)
    {
        // Uses no row prefix and ends every row with Environment.NewLine.
        return MatrixToStringInMultipleLines(matrix, prefix: string.Empty, postFix: Environment.NewLine, numbersOfdecimalPoints: numbersOfdecimalPoints);
    }

    /// <summary>
    /// Uses the same decimal rules as the single-line form, then lays out the 4x4 string table.
    /// maxColumnLength 0 means cells are never truncated. leftAlign true puts the padding before
    /// each cell, so the numbers line up on their right edge. leftAlignLastColumn false drops the
    /// separator after the fourth column, so each row ends in the postfix directly.
    /// </summary>
    public static string MatrixToStringInMultipleLines(Matrix4x4 matrix, string prefix, string postFix, int numbersOfdecimalPoints = 2, string columnSeparator = "  ")
    {
        if (numbersOfdecimalPoints <= 0)
            numbersOfdecimalPoints = 2;

        string formatString;
        if (numbersOfdecimalPoints == int.MaxValue)
            formatString = "";
        else
            formatString = "F" + numbersOfdecimalPoints;

        // Row i holds Mi1 through Mi4, so the table keeps the matrix's row-major layout.
        var values = new string[][]
        {
            [
            matrix.M11.ToString(formatString, CultureInfo.InvariantCulture),
            matrix.M12.ToString(formatString, CultureInfo.InvariantCulture),
            matrix.M13.ToString(formatString, CultureInfo.InvariantCulture),
            matrix.M14.ToString(formatString, CultureInfo.InvariantCulture),
            ],
            [
            matrix.M21.ToString(formatString, CultureInfo.InvariantCulture),
            matrix.M22.ToString(formatString, CultureInfo.InvariantCulture),
            matrix.M23.ToString(formatString, CultureInfo.InvariantCulture),
            matrix.M24.ToString(formatString, CultureInfo.InvariantCulture),
            ],
            [
            matrix.M31.ToString(formatString, CultureInfo.InvariantCulture),
            matrix.M32.ToString(formatString, CultureInfo.InvariantCulture),
            matrix.M33.ToString(formatString, CultureInfo.InvariantCulture),
            matrix.M34.ToString(formatString, CultureInfo.InvariantCulture),
            ],
            [
            matrix.M41.ToString(formatString, CultureInfo.InvariantCulture),
            matrix.M42.ToString(formatString, CultureInfo.InvariantCulture),
            matrix.M43.ToString(formatString, CultureInfo.InvariantCulture),
            matrix.M44.ToString(formatString, CultureInfo.InvariantCulture),
            ],
        };

        return MatrixToString(values, 0, columnSeparator, rowPrefix: prefix, rowSuffix: postFix, leftAlign: true, leftAlignLastColumn: false);
    }

    public static string BoundingBoxToString(BoundingBox boundingBox)
    {
        var stringBuilder = new StringBuilder();
        BoundingBoxToString(boundingBox, stringBuilder); // This methods will add string to existing StringBuilder
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Appends to the caller's builder rather than creating a new one. An undefined box writes only
    /// "Undefined". Otherwise it writes Min, Max and a Size that is Maximum minus Minimum per
    /// component.
    /// </summary>
    public static void BoundingBoxToString(BoundingBox boundingBox, StringBuilder stringBuilder)
    {
        if (boundingBox.IsUndefined)
        {
            stringBuilder.Append("Undefined");
            return;
        }

        stringBuilder.Append("Min: ");
        PointToString(boundingBox.Minimum, stringBuilder);
        stringBuilder.Append(" Max: ");
        PointToString(boundingBox.Maximum, stringBuilder);
        stringBuilder.Append(" Size: ");
        PointToString(boundingBox.Maximum - boundingBox.Minimum, stringBuilder);
    }

    /// <summary>
    /// One precision is picked for all three components. If every absolute value is below 10, two
    /// decimals are used; otherwise one. For example, (1.234, 5, -9.999) gives "[1.23, 5.00,
    /// -10.00]", while (12, 0.5, 0) gives "[12.0, 0.5, 0.0]". A NaN component fails the comparison
    /// and selects the one-decimal form.
    /// </summary>
    public static string PointToString(Vector3 point)
    {
        if (Math.Abs(point.X) < 10 && Math.Abs(point.Y) < 10 && Math.Abs(point.Z) < 10)
            return string.Format(CultureInfo.InvariantCulture, "[{0:0.00}, {1:0.00}, {2:0.00}]", point.X, point.Y, point.Z);
        else
            return string.Format(CultureInfo.InvariantCulture, "[{0:0.0}, {1:0.0}, {2:0.0}]", point.X, point.Y, point.Z); // shorter version
    }

    /// <summary>
    /// Applies the same precision rule as the string overload, but appends to the given builder.
    /// </summary>
    public static void PointToString(Vector3 point, StringBuilder stringBuilder)
    {
        if (Math.Abs(point.X) < 10 && Math.Abs(point.Y) < 10 && Math.Abs(point.Z) < 10)
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "[{0:0.00}, {1:0.00}, {2:0.00}]", point.X, point.Y, point.Z);
        else
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "[{0:0.0}, {1:0.0}, {2:0.0}]", point.X, point.Y, point.Z); // shorter version
    }



    /// <summary>
    /// Matrix 0 starts each row with the caller's prefix (null treated as empty); later matrices
    /// start with "! ". Every row ends with " !" and a line break. When names are given, each block
    /// gets a name line on top. A name wider than its block pushes the next block right by the
    /// overflow, so the next name and rows still start in one column. A null matrices array throws
    /// at matrices.Length.
    /// </summary>
    public static string MatrixArrayToString(Matrix4x4[] matrices, string[] matrixNames = null, string prefix = null, int numbersOfdecimalPoints = 2)
    {
        const string matrixPadderprefix = "! ";
        const string matrixPadderpostfix = " !";

        var matrixStrings = new string[matrices.Length];

        int previousNamePadding = 0;

        for (var i = 0; i < matrices.Length; i++)
        {
            // The ?? binds tighter than ?:, so the null fallback applies only to the caller's
            // prefix for the first matrix.
            string currentprefix = (i == 0) ? prefix ?? string.Empty : matrixPadderprefix; // String padding start sequence

            if (previousNamePadding > 0)
                currentprefix += new string(' ', previousNamePadding);

            var s = MatrixToStringInMultipleLines(matrices[i], currentprefix, matrixPadderpostfix + Environment.NewLine, numbersOfdecimalPoints: numbersOfdecimalPoints);
            if (matrixNames != null && matrixNames.Length > i)
            {
                // Width of the widest formatted row, including the prefix, any extra padding
                // spaces and the " !" postfix.
                int len = MatrixLength(s);

                if (previousNamePadding > 0)
                    currentprefix = matrixPadderprefix; // String padding start sequence

                var content = currentprefix + matrixNames[i];

                // A name line wider than its block is left unpadded, and the excess is remembered
                // for the next matrix. Otherwise the line is padded so the following block's name
                // starts where its rows start.
                if (content.Length > len)
                    previousNamePadding = content.Length - len;
                else
                {
                    content = content.PadRight(len - previousNamePadding);
                    previousNamePadding = 0;
                }

                // The name becomes the first line of the block, so blocks with names have one more
                // line than those without.
                s = content + Environment.NewLine + s;
            }

            matrixStrings[i] = s;
        }

        return JoinMatricesInNewLines(matrixStrings);
    }


    /// <summary>
    /// Null entries are skipped entirely. Splitting with StringSplitOptions.None keeps the empty
    /// piece after a trailing line break, which adds one empty row per block. A block with fewer
    /// lines adds nothing to later rows, so any blocks to its right shift left in those rows.
    /// </summary>
    private static string JoinMatricesInNewLines(params string[] matrixStrings)
    {
        var splitArrays = new string[matrixStrings.Length][];

        int maxNumberOfRows = 0;

        for (var i = 0; i < matrixStrings.Length; i++)
        {
            if (matrixStrings[i] != null)
            {
                splitArrays[i] = matrixStrings[i].Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                if (maxNumberOfRows < splitArrays[i].Length)
                    maxNumberOfRows = splitArrays[i].Length;
            }
        }

        var sb = new StringBuilder();

        // Append a new line in each iteration to show all matrices next to each other
        for (var rowNo = 0; rowNo < maxNumberOfRows; rowNo++)
        {
            for (var arrayNo = 0; arrayNo < matrixStrings.Length; arrayNo++)
            {
                // The split array exists only for non-null strings, so the null test must come
                // first.
                if (matrixStrings[arrayNo] != null && splitArrays[arrayNo].Length > rowNo)
                    sb.Append(splitArrays[arrayNo][rowNo]);
            }

            sb.AppendLine();
        }

        return sb.ToString();
    }

    // MatrixLength assumes the matrix is split by Environment.NewLine
    private static int MatrixLength(string matrixString)
    {
        // RemoveEmptyEntries stops the trailing empty piece from counting. A string that is empty
        // or holds only line breaks leaves Max with no elements, and it throws
        // InvalidOperationException.
        return matrixString.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Max(x => x.Length);
    }

    /// <summary>
    /// Works in two passes. The first finds each column's width as its longest cell; rows may have
    /// different lengths, and a null cell counts as length 0. The second writes every row padded to
    /// those widths. The underline row and its line break are written only when
    /// underscoreAfterHeaders is not '\0'.
    /// </summary>
    internal static string MatrixToString(IList<string[]> values, int maxColumnLength, string columnSeparator = "  ",
                                  char underscoreAfterHeaders = '\0',
                                  string rowPrefix = "", string rowSuffix = "\r\n",
                                  bool leftAlign = false, bool leftAlignLastColumn = true)
    {
        // first find max width of a column in the table
        var columnWidths = new List<int>();
        int rowsCount = values.Count;
        for (int i = 0; i < rowsCount; i++)
        {
            String[] row = values[i];
            int columnsCount = row.Length;
            if (columnsCount > columnWidths.Count)
            {
                while (columnWidths.Count < columnsCount)
                    columnWidths.Add(0);
            }

            for (int j = 0; j < columnsCount; j++)
            {
                var cell = row[j];
                var len = cell?.Length ?? 0;

                if (len > columnWidths[j])
                    columnWidths[j] = len;
            }
        }

        // Only a cap above 3 is applied, and values up to 3 mean no cap. This leaves room for the
        // three-character "..." that replaces the end of a truncated cell.
        if (maxColumnLength > 3)
        {
            for (int j = 0; j < columnWidths.Count; j++)
            {
                if (columnWidths[j] > maxColumnLength)
                    columnWidths[j] = maxColumnLength;
            }
        }

        // pad the strings stored in the width, 
        // this should ensure that when we print out, we will have a nicely alligned table
        var sb = new StringBuilder();

        for (int i = 0; i < rowsCount; i++)
        {
            String[] row = values[i];
            int columnsCount = row.Length;

            if (!String.IsNullOrEmpty(rowPrefix))
                sb.Append(rowPrefix); // Add prefix before the start of each row

            for (var j = 0; j < columnsCount; j++)
            {
                string cell = row[j] ?? "";
                var len = cell.Length;

                var expectedLen = columnWidths[j];
                // A cell is longer than its width only when a cap was applied, so truncation never
                // happens without one. leftAlign true writes the spaces before the cell; false
                // writes them after it.
                if (len < expectedLen)
                {
                    if (leftAlign)
                        sb.Append(' ', expectedLen - len).Append(cell);
                    else
                        sb.Append(cell).Append(' ', expectedLen - len);
                }
                else if (len == expectedLen)
                {
                    sb.Append(cell);
                }
                else
                {
                    // truncate the string because it is too long
                    sb.Append(cell.Substring(0, expectedLen - 3)).Append("...");
                }

                // "Last" is judged per row, so in ragged rows the separator is dropped after each
                // row's own final cell.
                if (j != columnsCount - 1 || leftAlignLastColumn)
                    sb.Append(columnSeparator);
            }

            // The default suffix is "\r\n" on every platform, while the underline row below ends
            // with Environment.NewLine.
            if (!String.IsNullOrEmpty(rowSuffix))
                sb.Append(rowSuffix); // Add suffix after the end of each row

            // the first row is assumed to be the header
            // on the first row, print out "---" as a separator after every column
            if (i == 0 && underscoreAfterHeaders != '\0')
            {
                // The underline covers only as many columns as the first row has, each as wide as
                // its full column width.
                for (int j = 0; j < columnsCount; j++)
                {
                    int columnWidth = columnWidths[j];
                    sb.Append(underscoreAfterHeaders, columnWidth);

                    if (j != columnsCount - 1 || leftAlignLastColumn)
                        sb.Append(columnSeparator);
                }

                sb.AppendLine();
            }
        }

        return sb.ToString();
    }




    /// <summary>
    /// Passes false, so each line's own leading delimiter characters are replaced rather than kept.
    /// </summary>
    internal static string AddDelimiters(string s, char delimiter, int numberOfdelimilters)
    {
        return AddDelimiters(s, delimiter, numberOfdelimilters, false);
    }

    /// <summary>
    /// Passes exactly the same arguments as AddDelimiters, so both methods give identical output.
    /// </summary>
    internal static string AddRowsDelimiters(string s, char delimiter, int numberOfdelimilters)
    {
        return AddDelimiters(s, delimiter, numberOfdelimilters, false);
    }

    /// <summary>
    /// Null or empty input is returned as it is. Each pass writes the delimiter run, skips the
    /// line's own leading delimiters, then copies the rest of that line through its line break.
    /// Where Environment.NewLine is "\r\n", "--ab\r\ncd\r\n" with '-' and a count of 1 becomes
    /// "-ab\r\n-cd\r\n". The variable deleted marks where the next copy starts.
    /// </summary>
    private static string AddDelimiters(string s, char delimiter, int numberOfdelimilters, bool addDelimiterForEveryLine)
    {
        if (string.IsNullOrEmpty(s))
            return s;

        var len = s.Length;

        var sb = new StringBuilder(len + 50);

        var index = 0;
        var deleted = 0;
        while (index < len)
        {
            for (int i = 0; i < numberOfdelimilters; i++)
            {
                sb.Append(delimiter);
            }

            if (!addDelimiterForEveryLine)
            {
                // Skip delimiter characters at line start (normally this will be done).
                while (index < len
                    && s[index] == delimiter)
                {
                    index++;
                    deleted++;
                }
            }

            if (index >= len)
                break;

            // Find next line start.
            index = s.IndexOf(Environment.NewLine, index, StringComparison.Ordinal);
            if (index == -1)
                break;

            index += 2; // Two chars in "\r\n".

            // Copy remaining chars through, but skip delimiters at line start now.
            sb.Append(s.Substring(deleted, index - deleted));
            deleted = index;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Represent a number of bytes (or other enumerated value) in a human readable form.
    /// Very large or very small values are represented using the multiplier prefixes like mega, milli, kilo
    /// </summary>
    /// <param name="numberOfBytes">byte value to represent in human readable form</param>
    /// <param name="round">if false then display the floating number with two, otherwise round the value to largest postfix but without any decimal numbers</param>
    /// <param name="padLeft">If passed then the returned value will be padded to the left to reach passed value</param>
    /// <returns>The human readable form of the byte value eg ("6.7 Mb" vs 6287007 bytes, or "105.0 K" vs 107500))</returns>
    internal static string ByteValueToString(long numberOfBytes, bool round = false, int padLeft = 0)
    {
        string s;

        // Units are chosen by absolute value at 2^30, 2^20 and 2^10, so negative counts get the
        // same units. For example, 6287007 / 1048576 is about 5.996, giving "6.00 Mb", and 107500
        // / 1024 is about 104.98, giving "105.0 K". Below 1024, round picks F0 instead of the
        // default format; both print the whole number without a culture argument. long.MinValue
        // makes Math.Abs throw OverflowException.
        if (Math.Abs(numberOfBytes) >= 1073741824L)
            s = string.Format(CultureInfo.InvariantCulture, "{0:F2} Gb", numberOfBytes / 1073741824.0);
        else if (Math.Abs(numberOfBytes) >= 1048576L)
            s = string.Format(CultureInfo.InvariantCulture, "{0:F2} Mb", numberOfBytes / 1048576.0);
        else if (Math.Abs(numberOfBytes) >= 1024L)
            s = string.Format(CultureInfo.InvariantCulture, "{0:F1} K", numberOfBytes / 1024.0);
        else if (round)
            s = String.Format("{0:F0} b", numberOfBytes);
        else
            s = String.Format("{0} b", numberOfBytes);


        // Padding applies only for a positive padLeft, and a width below the text's length leaves
        // it unchanged.
        if (padLeft > 0)
            s = s.PadLeft(padLeft);

        return s;
    }
}
