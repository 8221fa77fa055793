/// <summary>
/// Folds every character of all the strings, in array order, into one int; an empty array returns
/// the starting value 5381, and overflow simply wraps.
/// </summary>
internal class StringHasher
{
    [System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static int ComputeHash(string[] texts)
    {
        int hash = 5381;

        foreach (string text in texts)
        {
            for (int i = 0; i < text.Length; i++)
            {
                int character = text[i];

                // Shift-and-add multiplies by 33 before XOR with the character code, so order
                // matters; e.g. 5381 then 'a' (97) gives 177573 ^ 97 = 177604.
                hash = ((hash << 5) + hash) ^ character;
            }
        }

        return hash;
    }
}
