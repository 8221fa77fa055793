/*
 * Parses the text lines of OBJ and material files one at a time from a TextReader, and one
 * instance is reused across lines. Each Read or ReadWithKeyword call joins backslash-continued
 * lines, finds the first whitespace-delimited word and sets Kind from it. Geometry keywords are
 * matched character by character, and material keywords by a lowercase string comparison. The
 * words after the keyword are split into Token spans only on the first TokenCount or GetXxx call,
 * and the number getters parse directly from the shared char array. The next read overwrites all
 * per-line state, so values must be fetched before reading on.
 */
using System.Numerics;
using Telrabex.SharpEngine.Common;

internal class ObjLineParser
{
    /// <summary>
    /// Spans of the data words after the keyword; the list is empty until ReadToEnd runs and is
    /// cleared at the start of every read.
    /// </summary>
    private readonly List<Token> _parts;
    /// <summary>
    /// Length of the first word (the keyword); _textOffset plus this value is where the data
    /// begins.
    /// </summary>
    private int _actualLength;
    
    /// <summary>
    /// Index of the first non-whitespace character, so lines may start with spaces or tabs.
    /// </summary>
    private int _textOffset;

    private bool _isValid;
    private bool _lineIsComment;

    /// <summary>
    /// First character of the keyword; a '#' here marks the line as a comment.
    /// </summary>
    private char _firstChar;

    /// <summary>
    /// Character copy of _lineText that the Token spans index into and NumberParser reads from; it
    /// is null when there was no line or the line was empty.
    /// </summary>
    private char[] _chars;
    private string _lineText;
    
    public string Line => _lineText;
    
    public LineKind Kind { get; private set; }
    
    public bool IsValid
    {
        get { return _isValid; }
        private set { _isValid = value; }
    }

    public bool IsComment
    {
        get { return _lineIsComment; }
        private set { _lineIsComment = value; }
    }
    
    /// <summary>
    /// Returns 0 for invalid or comment lines; otherwise it forces the split, e.g. "v 1 2 3" gives
    /// 3.
    /// </summary>
    public int TokenCount
    {
        get
        {
            if (!IsValid || IsComment)
                return 0;

            if (_parts.Count == 0)
                ReadToEnd();

            return _parts.Count;
        }
    }

    public ObjLineParser()
    {
        _parts = new List<Token>(6);
    }
    
    /// <summary>
    /// Sets Kind from the geometry keywords through FirstSeparate; lineCount is advanced once for
    /// every physical line consumed, continuation lines included.
    /// </summary>
    public void Read(TextReader objReader, ref int lineCount)
    {
        ReadLineText(objReader, ref lineCount);            
        FirstSeparate();
    }
    
    /// <summary>
    /// Reads the line the same way as Read, but sets Kind from the material keywords through
    /// SecondSeparate.
    /// </summary>
    public void ReadWithKeyword(TextReader objReader, ref int lineCount)
    {
        ReadLineText(objReader, ref lineCount);
        SecondSeparate();
    }
    
    private void ReadLineText(TextReader objReader, ref int lineCount)
    {
        // Per-line state is reset first so that nothing from the previous line survives, even when
        // this read reaches the end of input.
        IsComment = false;
        _parts.Clear();

        _lineText = objReader.ReadLine();
        lineCount++;

        // ReadLine returns null at the end of input; lineCount has already been incremented.
        if (_lineText == null)
        {
            _chars = null;
            IsValid = false;
            return;
        }

        // line can continue on the next line
        // because of this we need to read more lines if line ends with "\"
        while (LineEndsWith(_lineText, '\\'))
        {
            // remove '\' character at the end of the line
            _lineText = _lineText.Substring(0, _lineText.Length - 1);
            
            // Continuation example: "f 1 2 \" followed by "3" becomes "f 1 2 3". No space is
            // inserted, so "f 1\" followed by "2" becomes "f 12". At the end of input nothing is
            // appended, and the loop ends once no trailing backslash remains.
            string nextLine = objReader.ReadLine();
            lineCount++;
            
            if (nextLine != null)
                _lineText += nextLine;
        }
        

        int lineLen = _lineText.Length;
        // An empty line is invalid, and Kind is not updated by either separate method.
        if (lineLen == 0)
        {
            IsValid = false;
            _chars = null;
            return;
        }
        
        
        
        _chars = _lineText.ToCharArray();
        IsValid = true;

        _actualLength = 0;

        // Finds the first word by skipping leading spaces and tabs and stopping at the first
        // whitespace after the word. For example, "  vn 0 1 0" gives _textOffset 2, _actualLength
        // 2 and _firstChar 'v'.
        for (int i = 0; i < lineLen; i++)
        {
            char c = _chars[i];

            if (c == ' ' || c == '\t')
            {
                if (_actualLength > 0)
                    break;
            }
            else
            {
                if (_actualLength == 0)
                {
                    _textOffset = i;

                    _actualLength = 1;

                    // prvi znak linije
                    _firstChar = c;
                }
                else
                {
                    _actualLength++;
                }
            }
        }


        // The line held only whitespace, so no word was found and the line is invalid.
        if (_actualLength == 0)
            IsValid = false;

        // A comment is decided by the first non-whitespace character, so both "#foo" and "  # x"
        // are comments.
        if (_firstChar == '#')
            IsComment = true;
    }

    /// <summary>
    /// Matches the keyword case-sensitively by its first character and its length. For example,
    /// "vt" becomes TextureCoordinate, while "vp" or "vertex" stays None. Invalid and comment lines
    /// return before Kind is assigned, so Kind keeps the value set for the previous line.
    /// </summary>
    private void FirstSeparate()
    {
        if (!IsValid || IsComment || _chars == null)
            return;

        Kind = LineKind.None;

        switch (_firstChar)
        {
            case 'v':
                // Only "v", "vn" and "vt" map here; for length 2 the second character decides the
                // kind.
                switch (_actualLength)
                {
                    case 1:
                        Kind = LineKind.Vertex;   // V..
                        return;
                    case 2:
                        char c = _chars[_textOffset + 1];
                        switch (c)
                        {
                            case 'n':
                                Kind = LineKind.Normal; // vn
                                return;
                            case 't':
                                Kind = LineKind.TextureCoordinate; // vt
                                return;
                        }
                        break;
                }

                break;
            case 'f':
                if (_actualLength == 1)
                    Kind = LineKind.Face; // F..

                break;

            case 'l':
                if (_actualLength == 1)
                    Kind = LineKind.Line; // L..

                break;

            case 'o':
                if (_actualLength == 1)
                    Kind = LineKind.Object; // O..

                break;

            case 'g':
                if (_actualLength == 1)
                    Kind = LineKind.Group; // G..

                break;

            case 's':
                if (_actualLength == 1)
                    Kind = LineKind.Smoothing; // S..

                break;

            case 'm':
                // The length-6 check keeps the five indexed reads inside the word.
                if (_actualLength == 6)
                    if (_chars[_textOffset + 1] == 't' && _chars[_textOffset + 2] == 'l' && _chars[_textOffset + 3] == 'l' && _chars[_textOffset + 4] == 'i' && _chars[_textOffset + 5] == 'b')
                        Kind = LineKind.MaterialLibrary; // mtllib

                break;

            case 'u':
                if (_actualLength == 6)
                    if (_chars[_textOffset + 1] == 's' && _chars[_textOffset + 2] == 'e' && _chars[_textOffset + 3] == 'm' && _chars[_textOffset + 4] == 't' && _chars[_textOffset + 5] == 'l')
                        Kind = LineKind.UseMaterial; // usemtl

                break;
        }
    }

    /// <summary>
    /// Lowercases the first word, so matching here is case-insensitive. It narrows the word by its
    /// length and one distinguishing character, then compares the whole word to a keyword string
    /// returned by ResourceStringDecryptor.Decrypt. Any mismatch falls through to None.
    /// </summary>
    private void SecondSeparate()
    {
        if (!IsValid || IsComment || _lineText == null)
            return;

        string word = _lineText.Substring(_textOffset, _actualLength).ToLower();

        switch (word.Length)
        {
            case 6:
                switch (word[5])
                {
                    case 'l':
                        if (word == ResourceStringDecryptor.Decrypt("", 58655))
                        {
                            Kind = LineKind.NewMaterial;
                            return;
                        }
                        break;

                    case 'd':
                        if (word == ResourceStringDecryptor.Decrypt("", 58659))
                        {
                            Kind = LineKind.Alpha;
                            return;
                        }
                        break;

                    case 's':
                        if (word == ResourceStringDecryptor.Decrypt("", 61718))
                        {
                            Kind = LineKind.AmbientColor;
                            return;
                        }
                        break;

                    case 'a':
                        if (word == ResourceStringDecryptor.Decrypt("", 59497))
                        {
                            Kind = LineKind.Transparency;
                            return;
                        }
                        break;
                }

                break;

            case 2:
                switch (word[1])
                {
                    case 'd':
                        if (word == ResourceStringDecryptor.Decrypt("", 60004))
                        {
                            Kind = LineKind.MaterialName;
                            return;
                        }
                        break;

                    case 's':
                        if (word == ResourceStringDecryptor.Decrypt("", 62866))
                        {
                            Kind = LineKind.SpecularPower;
                            return;
                        }

                        if (word == ResourceStringDecryptor.Decrypt("", 62366))
                        {
                            Kind = LineKind.DiffuseColor;
                            return;
                        }
                        break;

                    case 'e':
                        if (word == ResourceStringDecryptor.Decrypt("", 59008))
                        {
                            Kind = LineKind.SpecularColor;
                            return;
                        }
                        break;

                    case 'i':
                        if (word == ResourceStringDecryptor.Decrypt("", 61867))
                        {
                            Kind = LineKind.Sharpness;
                            return;
                        }
                        break;

                    case 'r':
                        if (word == ResourceStringDecryptor.Decrypt("", 63379))
                        {
                            Kind = LineKind.Ambient;
                            return;
                        }
                        break;

                    case 'f':
                        if (word == ResourceStringDecryptor.Decrypt("", 58596))
                        {
                            Kind = LineKind.Dissolve;
                            return;
                        }
                        break;

                    case 'a':
                        if (word == ResourceStringDecryptor.Decrypt("", 57629))
                        {
                            Kind = LineKind.OpticalDensity;
                            return;
                        }
                        break;
                }

                break;

            case 5:
                switch (word[0])
                {
                    case 'i':
                        if (word == ResourceStringDecryptor.Decrypt("", 59036))
                        {
                            Kind = LineKind.DiffuseTexture;
                            return;
                        }
                        break;

                    case 'm':
                        if (word == ResourceStringDecryptor.Decrypt("", 60015))
                        {
                            Kind = LineKind.Illumination;
                            return;
                        }
                        break;
                }

                break;

            case 8:
                switch (word[4])
                {
                    case 'b':
                        if (word == ResourceStringDecryptor.Decrypt("", 62157))
                        {
                            Kind = LineKind.SpecularTexture;
                            return;
                        }
                        break;

                    case 'r':
                        if (word == ResourceStringDecryptor.Decrypt("", 57693))
                        {
                            Kind = LineKind.BumpTexture;
                            return;
                        }
                        break;
                }

                break;

            case 1:
                if (word == ResourceStringDecryptor.Decrypt("", 60243))
                {
                    Kind = LineKind.EmissiveColor;
                    return;
                }

                break;

            case 4:
                if (word == ResourceStringDecryptor.Decrypt("", 63655))
                {
                    Kind = LineKind.SpecularTexture;
                    return;
                }

                break;
        }

        // Reached only when no keyword matched.
        Kind = LineKind.None;
    }

    /// <summary>
    /// Splits everything after the keyword into whitespace-separated Token spans. For example, "v 1
    /// 2.5 3" gives (2,1), (4,3) and (8,1). A line with no data leaves _parts empty, so each later
    /// call scans again and still finds nothing.
    /// </summary>
    private void ReadToEnd()
    {
        if (!IsValid || IsComment || _chars == null)
            return;

        int maxIndex = _chars.Length;

        // data begins after the first word
        int partIndex = _textOffset + _actualLength;

        // separate all data
        int stringLength = 0;
        int partStart = partIndex;

        for (; partIndex < maxIndex; partIndex++)
        {
            char c = _chars[partIndex];

            if (c == ' ' || c == '\t')
            {
                if (stringLength > 0)
                {
                    _parts.Add(new Token(partStart, stringLength));
                    stringLength = 0;
                }
            }
            else
            {
                // first char
                if (stringLength == 0)
                {
                    partStart = partIndex;
                    stringLength = 1;
                }
                else
                    stringLength++;
            }
        }

        // Adds the final word, which has no trailing whitespace to end it.
        if (stringLength > 0)
            _parts.Add(new Token(partStart, stringLength));
    }

    private bool LineEndsWith(string text, char c)
    {
        if (string.IsNullOrEmpty(text))
            return false;

        return text[text.Length - 1] == c;
    }

    /// <summary>
    /// Returns the raw text after the keyword with its ends trimmed, keeping inner spaces such as
    /// those in a name; unlike GetString, it does not use the tokens.
    /// </summary>
    public string GetRest()
    {
        if (_lineText == null)
            return null;

        return _lineText.Substring(_textOffset + _actualLength).Trim();
    }

    /// <summary>
    /// Always reads token 0; it does not advance between calls.
    /// </summary>
    public float NextFloat()
    {
        return GetFloat(0);
    }

    /// <summary>
    /// An index past the last token throws from the List indexer; a line without chars yields 0.
    /// </summary>
    public float GetFloat(int index)
    {
        if (_chars == null)
            return 0;

        if (_parts.Count == 0)
            ReadToEnd();

        return NumberParser.ParseFloat(_chars, _parts[index].Start, _parts[index].Length);
    }

    /// <summary>
    /// Returns defaultValue only when the line has fewer tokens than index + 1.
    /// </summary>
    public float GetFloatOrDefault(int index, float defaultValue)
    {
        if (_chars == null)
            return 0;

        if (_parts.Count == 0)
            ReadToEnd();

        if (index >= _parts.Count)
            return defaultValue;

        return NumberParser.ParseFloat(_chars, _parts[index].Start, _parts[index].Length);
    }

    public int GetInt(int index)
    {
        if (_chars == null)
            return 0;

        if (_parts.Count == 0)
            ReadToEnd();

        return NumberParser.ParseInt(_chars, _parts[index].Start, _parts[index].Length);
    }

    public Vector3 ReadVector3()
    {
        return new Vector3(GetFloat(0), GetFloat(1), GetFloat(2));
    }

    public Vector3 ReadNormal()
    {
        return ReadVector3();
    }

    public Vector2 ReadVector2()
    {
        return new Vector2(GetFloat(0), GetFloat(1));
    }

    public Color3 ReadColor3()
    {
        return new Color3(GetFloat(0), GetFloat(1), GetFloat(2));
    }

    /// <summary>
    /// The fourth component defaults to 1 when only three values are given.
    /// </summary>
    public Color4 ReadColor4()
    {
        return new Color4(GetFloat(0), GetFloat(1), GetFloat(2), GetFloatOrDefault(3, 1));
    }

    public string GetString(int index)
    {
        if (_lineText == null)
            return "";

        if (_parts.Count == 0)
            ReadToEnd();

        return _lineText.Substring(_parts[index].Start, _parts[index].Length);
    }

    /// <summary>
    /// Splits one token at '/' into at most three ints. For example, "3//7" gives [3,
    /// Int32.MinValue, 7] with count 3, and "5" gives [5] with count 1. An empty field before a
    /// slash becomes Int32.MinValue, while an empty field at the end is not written. outputValues
    /// needs room for three values. This method reads _parts directly, so the tokens must already
    /// have been split by TokenCount or a GetXxx call.
    /// </summary>
    public int ReadIndices(int index, int[] outputValues)
    {
        if (_chars == null)
            return 0;

        int count = 0;
        
        int startIndex = _parts[index].Start;
        int maxIndex = startIndex + _parts[index].Length;
        
        int realLength = 0;

        for (int i = startIndex; i < maxIndex; i++)
        {
            if (_chars[i] == '/')
            {
                if (realLength > 0)
                    outputValues[count] = NumberParser.ParseInt(_chars, startIndex, realLength);
                else
                    outputValues[count] = Int32.MinValue;
                
                count++;
                startIndex = i + 1;
                realLength = 0;

                // Stops after three slash-ended fields; realLength is 0 at this point, so the
                // final step writes nothing more.
                if (count >= 3)
                    break;
            }
            else
                realLength++;
        }
        
        // last
        if (realLength > 0)
        {
            outputValues[count] = NumberParser.ParseInt(_chars, startIndex, realLength);
            count++;
        }
  
        return count;
    }

    public override string ToString()
    {
        return _lineText ?? "";
    }

    /// <summary>
    /// Read assigns the geometry kinds and ReadWithKeyword the material kinds; None means no
    /// keyword matched.
    /// </summary>
    public enum LineKind
    {
        None,
        Blank,
        Comment,
        Object,
        Vertex,
        TextureCoordinate,
        Normal,
        Group,
        Smoothing,
        Line,
        Face,
        MaterialLibrary,
        UseMaterial,
        NewMaterial,
        MaterialName,
        Alpha,
        SpecularPower,
        AmbientColor,
        DiffuseColor,
        SpecularColor,
        EmissiveColor,
        DiffuseTexture,
        SpecularTexture,
        BumpTexture,
        Illumination,
        Transparency,
        OpticalDensity,
        Sharpness,
        Ambient,
        Dissolve,
    }
    
    /// <summary>
    /// Span of one data word; its indices fit both _chars and _lineText because the array is built
    /// from the string with ToCharArray.
    /// </summary>
    private struct Token
    {
        public int Start;
        public int Length;

        public Token(int start, int len)
        {
            Start = start;
            Length = len;
        }
    }
}
