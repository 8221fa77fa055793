namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The readings of <paramref name="piece"/> from slot <paramref name="index"/> on, that slot's
    /// text starting at <paramref name="position"/>: each occurrence of the next literal ends the
    /// slot once, and the last slot runs up to the closing literal. <paramref name="args"/> is
    /// shared along the recursion, so every reading is yielded as a copy.
    /// </summary>
    private static IEnumerable<string[]> BushingSplitFrom(string piece, string[] literals, int[] slots, string[] args, int index, int position)
    {
        if (index == slots.Length)
        {
            if (position == piece.Length) yield return args.ToArray();
            yield break;
        }
        var next = literals[index + 1];
        if (index == slots.Length - 1)
        {
            var length = piece.Length - next.Length - position;
            if (length < 0) yield break;
            args[slots[index]] = piece.Substring(position, length);
            yield return args.ToArray();
            yield break;
        }
        for (var at = piece.IndexOf(next, position, StringComparison.Ordinal); at >= 0; at = piece.IndexOf(next, at + 1, StringComparison.Ordinal))
        {
            args[slots[index]] = piece.Substring(position, at - position);
            foreach (var split in BushingSplitFrom(piece, literals, slots, args, index + 1, at + next.Length))
                yield return split;
        }
    }
}
