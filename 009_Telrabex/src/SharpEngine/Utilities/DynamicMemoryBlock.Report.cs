using System.Text;

namespace Telrabex.SharpEngine.Utilities;

public partial class DynamicMemoryBlock<T>
{
    /// <summary>
    /// Returns a text with the block's name, type, capacity and used count; with dumpUsageTable a row of
    /// '#' (used) and '.' (free) per 64 items, with listUsedIndexes the used indexes.
    /// </summary>
    public string GetReportString(bool dumpUsageTable, bool listUsedIndexes)
    {
        var sb = new StringBuilder();
        sb.Append($"{MemoryBlockTypeString} '{_name}': {_count} / {Capacity} used, item size: {_sizeOfT} bytes, memory: {MemorySize} bytes");
        if (_isFull)
            sb.Append(" (full)");
        sb.AppendLine();

        if (dumpUsageTable)
        {
            for (int i = 0; i < Capacity; i++)
            {
                sb.Append(IsIndexFree(i) ? '.' : '#');
                if (i % 64 == 63 || i == Capacity - 1)
                    sb.AppendLine();
            }
        }

        if (listUsedIndexes && _count > 0)
        {
            sb.Append("Used indexes: ");
            bool isFirst = true;
            for (int i = 0; i < Capacity; i++)
            {
                if (IsIndexFree(i))
                    continue;
                if (!isFirst)
                    sb.Append(", ");
                sb.Append(i);
                isFirst = false;
            }
            sb.AppendLine();
        }

        return sb.ToString();
    }
}
