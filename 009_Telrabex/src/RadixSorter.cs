/*
 * Reorders an index array, never the values themselves, so that the keys looked up through each
 * index run ascending or descending. The keys are either floats from an array or the
 * StateSortValue of list items. Each public method first returns early when there is at most one
 * element. It can then make one linear pass to see whether the first count indices are already
 * ordered, and otherwise runs an in-place quicksort over positions 0 to count-1. The return value
 * tells the caller whether the sort ran.
 */
using System.Collections.Generic;

internal class RadixSorter
{
    public static bool SortAscending(float[] sortValues, int[] indices, int count, bool checkOrder)
    {
        // Zero or one index is already ordered, and returning here also keeps indices[0] from
        // being read when count is 0.
        if (count <= 1)
            return false;

        if (checkOrder)
        {
            bool isOrderOk = true;
            // Neighbours with equal keys count as in order, so keys 1, 2, 2, 5 pass the check and
            // skip sorting; the first decrease ends the scan.
            float previousValue = sortValues[indices[0]];

            for (int i = 1; i < count; i++)
            {
                float currentValue = sortValues[indices[i]];

                if (currentValue < previousValue)
                {
                    isOrderOk = false;
                    break;
                }
                else
                {
                    previousValue = currentValue;
                }
            }

            // When ordering is OK, exit without sorting
            if (isOrderOk)
                return false;
        }

        // Sort indices by the sortValue of each point from these indices.
        QuickSortAscending(0, count - 1, sortValues, indices);

        // True whenever the quicksort ran, even if it left the indices as they were.
        return true;
    }

    public static bool SortDescending(float[] sortValues, int[] indices, int count, bool checkOrder)
    {
        if (count <= 1)
            return false;

        if (checkOrder)
        {
            bool isOrderOk = true;
            float previousValue = sortValues[indices[0]];

            for (int i = 1; i < count; i++)
            {
                float currentValue = sortValues[indices[i]];

                // Mirror of the ascending check: only a rise between neighbours forces a sort.
                if (currentValue > previousValue)
                {
                    isOrderOk = false;
                    break;
                }
                else
                {
                    previousValue = currentValue;
                }
            }

            // When ordering is OK, exit without sorting
            if (isOrderOk)
                return false;
        }

        // Sort indices by the sortValue of each point from these indices.
        QuickSortDescending(0, count - 1, sortValues, indices);

        return true;
    }

    public static bool SortAscending(List<Telrabex.SharpEngine.Core.RenderingItem> items, int[] indices, int count, bool checkOrder)
    {
        if (count <= 1)
            return false;

        if (checkOrder)
        {
            bool isOrderOk = true;
            // The uint key is widened to float only for this check; the sort itself compares uint
            // keys.
            float previousValue = (float)items[indices[0]].StateSortValue;

            for (int i = 1; i < count; i++)
            {
                float currentValue = (float)items[indices[i]].StateSortValue;

                if (currentValue < previousValue)
                {
                    isOrderOk = false;
                    break;
                }
                else
                {
                    previousValue = currentValue;
                }
            }

            // When ordering is OK, exit without sorting
            if (isOrderOk)
                return false;
        }

        // Sort indices by the sortValue of each item from these indices.
        QuickSortAscending(0, count - 1, items, indices);

        return true;
    }

    /// <summary>
    /// Sorts the indices using quicksort algorithm.
    /// Requires list of _current sort values, and indices of the items to sort.
    /// </summary>
    private static void QuickSortAscending(int left, int right, float[] sortValues, int[] indices)
    {
        // Hoare-style partitioning around a middle pivot: after each pass the smaller part is
        // sorted by recursion and the larger one by another turn of this loop, keeping recursion
        // depth logarithmic. Example: keys 3, 1, 2 at indices 0, 1, 2 take pivot key 1 and swap
        // the first two indices, then the loop sorts positions 1 to 2 and leaves indices 1, 2, 0,
        // whose keys are 1, 2, 3.
        do
        {
            int a = left;
            int b = right;
            // (b - a) >> 1 finds the middle without forming a + b; for left 0 and right 9 the
            // pivot comes from position 4.
            int item = indices[a + ((b - a) >> 1)];
            float key = sortValues[item];

            do
            {
                // Both scans stop at an element equal to the key at the latest, so they stay
                // inside the segment.
                while (sortValues[indices[a]] < key)
                    a++;

                while (sortValues[indices[b]] > key)
                    b--;

                if (a > b)
                    break;

                // When a equals b that element already equals the key, so no swap is needed, but
                // both still move on so the loop can end.
                if (a < b)
                {
                    int tmp = indices[a];
                    indices[a] = indices[b];
                    indices[b] = tmp;
                }

                a++;
                b--;
            } while (a <= b);

            // Compares the sizes of the left part, left..b, and the right part, a..right, to
            // choose which one to recurse into.
            if ((b - left) <= (right - a))
            {
                if (left < b)
                    QuickSortAscending(left, b, sortValues, indices);

                // Continue the outer loop on the larger, right part instead of recursing.
                left = a;
            }
            else
            {
                if (a < right)
                    QuickSortAscending(a, right, sortValues, indices);

                right = b;
            }
        } while (left < right);
    }

    /// <summary>
    /// Sorts the indices using quicksort algorithm.
    /// Requires list of _current sort values, and indices of the items to sort.
    /// </summary>
    private static void QuickSortDescending(int left, int right, float[] sortValues, int[] indices)
    {
        do
        {
            int a = left;
            int b = right;
            int item = indices[a + ((b - a) >> 1)];
            float key = sortValues[item];

            do
            {
                // Comparisons are reversed from the ascending version, so larger keys gather at
                // the front.
                while (sortValues[indices[a]] > key)
                    a++;

                while (sortValues[indices[b]] < key)
                    b--;

                if (a > b)
                    break;

                if (a < b)
                {
                    int tmp = indices[a];
                    indices[a] = indices[b];
                    indices[b] = tmp;    
                }

                a++;
                b--;
            } while (a <= b);

            if ((b - left) <= (right - a))
            {
                if (left < b)
                    QuickSortDescending(left, b, sortValues, indices);

                left = a;
            }
            else
            {
                if (a < right)
                    QuickSortDescending(a, right, sortValues, indices);

                right = b;
            }
        } while (left < right);
    }

    /// <summary>
    /// Sorts the indices using quicksort algorithm.
    /// Requires list of RenderingItem, and indices of the items to sort.
    /// </summary>
    private static void QuickSortAscending(int left, int right, List<Telrabex.SharpEngine.Core.RenderingItem> items, int[] indices)
    {
        do
        {
            int a = left;
            int b = right;
            int item = indices[a + ((b - a) >> 1)];
            // Keys are compared as uint here, with no float conversion.
            uint key = items[item].StateSortValue;

            do
            {
                while (items[indices[a]].StateSortValue < key)
                    a++;

                while (items[indices[b]].StateSortValue > key)
                    b--;

                if (a > b)
                    break;

                if (a < b)
                {
                    int tmp = indices[a];
                    indices[a] = indices[b];
                    indices[b] = tmp;    
                }

                a++;
                b--;
            } while (a <= b);

            if ((b - left) <= (right - a))
            {
                if (left < b)
                    QuickSortAscending(left, b, items, indices);

                left = a;
            }
            else
            {
                if (a < right)
                    QuickSortAscending(a, right, items, indices);

                right = b;
            }
        } while (left < right);
    }
}
