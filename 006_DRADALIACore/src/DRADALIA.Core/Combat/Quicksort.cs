using DRADALIA.Core.Rng;

namespace DRADALIA.Core.Combat;

/// <summary>
/// PLS_SORT: a quicksort that pivots on a random element. Ranges of two and three elements are
/// sorted directly. The order ties are left in depends on the random source, so the routine is
/// reproduced rather than replaced.
/// </summary>
public static class Quicksort
{
    public static void Sort<T>(IList<T> list, Comparison<T> compare, IRandom random)
    {
        if (list.Count > 0) Sort(list, 0, list.Count - 1, compare, random);
    }

    private static void Sort<T>(IList<T> a, int lo, int hi, Comparison<T> compare, IRandom random)
    {
        if (lo == hi - 2)
        {
            if (compare(a[lo], a[lo + 1]) == 1) Swap(a, lo, lo + 1);
            if (compare(a[lo + 1], a[lo + 2]) == 1) Swap(a, lo + 1, lo + 2);
            if (compare(a[lo], a[lo + 1]) == 1) Swap(a, lo, lo + 1);
        }
        else if (lo == hi - 1)
        {
            if (compare(a[lo], a[hi]) == 1) Swap(a, lo, hi);
        }
        else if (hi > lo)
        {
            Swap(a, random.Range(lo, hi), lo);
            int rowP = Partition(a, lo, hi, compare);
            Sort(a, lo, rowP, compare, random);
            Sort(a, rowP + 1, hi, compare, random);
        }
        // Less than two elements: nothing is done.
    }

    // The pivot is element lo, to which the caller has moved a randomly chosen element. The left
    // scan passes only elements that compare as -1 against it, the right scan only those that
    // compare as 1, so both stop on an element equal to the pivot.
    private static int Partition<T>(IList<T> a, int lo, int hi, Comparison<T> compare)
    {
        int ip = lo - 1;
        int jp = hi + 1;

        while (true)
        {
            while (true)
            {
                if (ip == hi) break;
                ip++;
                if (compare(a[ip], a[lo]) != -1) break;
            }

            while (true)
            {
                if (jp == 0) break;
                jp--;
                if (compare(a[jp], a[lo]) != 1) break;
            }

            if (jp <= ip) return jp;
            Swap(a, ip, jp);
        }
    }

    private static void Swap<T>(IList<T> a, int i, int j) => (a[i], a[j]) = (a[j], a[i]);
}
