using System.Collections.Generic;

namespace AskaTeleportation
{
    // Sorting and the visible labels of the destination picker. Pure, so it runs without the game.
    internal static class DestinationList
    {
        // In-game order of the picker entries. Digit runs compare by their integer value, so
        // "Portal 10" still follows "Portal 9" once one reaches two digits.
        internal static int CompareNatural(string a, string b)
        {
            // Null and empty names sort before any other name and equal each other.
            bool aEmpty = string.IsNullOrEmpty(a);
            bool bEmpty = string.IsNullOrEmpty(b);
            if (aEmpty && bEmpty) return 0;
            if (aEmpty) return -1;
            if (bEmpty) return 1;

            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                char ca = a[i];
                char cb = b[j];
                bool aDigit = IsDigit(ca);
                bool bDigit = IsDigit(cb);

                if (aDigit && bDigit)
                {
                    int aStart = i, bStart = j;
                    while (i < a.Length && IsDigit(a[i])) i++;
                    while (j < b.Length && IsDigit(b[j])) j++;

                    // Leading zeros are skipped but the last digit of a run is kept, so "000"
                    // counts as the one digit "0" and never as an empty run.
                    int aZeros = aStart; while (aZeros < i - 1 && a[aZeros] == '0') aZeros++;
                    int bZeros = bStart; while (bZeros < j - 1 && b[bZeros] == '0') bZeros++;
                    int aLen = i - aZeros, bLen = j - bZeros;
                    // Once zeros are stripped, a longer run is a larger number: "Portal 9" sorts
                    // before "Portal 10" because 1 digit < 2 digits.
                    if (aLen != bLen) return aLen < bLen ? -1 : 1;

                    // Runs of equal length compare digit by digit, which matches their integer
                    // order without parsing, so runs of any length never overflow.
                    for (int k = 0; k < aLen; k++)
                    {
                        char da = a[aZeros + k], db = b[bZeros + k];
                        if (da != db) return da < db ? -1 : 1;
                    }
                    // Equal values with different zero padding ("7" and "007") are still ordered,
                    // shorter run first, so only identical text compares equal.
                    int aRun = i - aStart, bRun = j - bStart;
                    if (aRun != bRun) return aRun < bRun ? -1 : 1;
                    // Both indices already stand past their digit runs, so the loop goes on
                    // without the step below.
                    continue;
                }

                // Outside digit runs the comparison ignores case: "portal 2" and "Portal 2"
                // compare equal.
                char ua = char.ToUpperInvariant(ca);
                char ub = char.ToUpperInvariant(cb);
                if (ua != ub) return ua < ub ? -1 : 1;
                i++; j++;
            }
            // A string that is a prefix of the other sorts first: "Portal" before "Portal 1".
            if (i < a.Length) return 1;
            if (j < b.Length) return -1;
            return 0;
        }
        // Natural order by name; attunement order breaks a tie.
        static int CompareRecords(PortalRecord x, PortalRecord y)
        {
            int cmp = CompareNatural(x.Name, y.Name);
            return cmp != 0 ? cmp : x.AttunedOrder.CompareTo(y.AttunedOrder);
        }

        private static bool IsDigit(char c) => c >= '0' && c <= '9';

        // The list a picker opens on, from the records and in the order they are drawn.
        internal static List<PortalRecord> Order(IReadOnlyList<PortalRecord> portals)
        {
            var ordered = new List<PortalRecord>();
            if (portals == null) return ordered;
            for (int i = 0; i < portals.Count; i++)
                if (portals[i] != null) ordered.Add(portals[i]);
            // Sort is not stable, so the attunement-order tie break in CompareRecords is what
            // keeps equal names in a fixed order.
            ordered.Sort(CompareRecords);
            return ordered;
        }

        // The texts the picker draws, one per entry. A name another entry shares gets the
        // attunement order appended so the entries can be told apart.
        internal static List<string> Labels(IReadOnlyList<PortalRecord> ordered)
        {
            var labels = new List<string>();
            if (ordered == null) return labels;
            for (int i = 0; i < ordered.Count; i++)
            {
                PortalRecord rec = ordered[i];
                // A null entry still gets a label, so labels stay index-aligned with the list
                // passed in.
                if (rec == null) { labels.Add(string.Empty); continue; }
                string name = rec.Name ?? string.Empty;
                labels.Add(Collides(ordered, i, name) ? name + " " + rec.AttunedOrder : name);
            }
            return labels;
        }

        // A label needs the order appended when any other label in the list compares equal.
        static bool Collides(IReadOnlyList<PortalRecord> ordered, int index, string name)
        {
            // Checks every other entry, which is quadratic in the list length.
            for (int j = 0; j < ordered.Count; j++)
            {
                if (j == index) continue;
                PortalRecord other = ordered[j];
                if (other == null) continue;
                // Uses CompareNatural, so names that differ only by case or zero padding count as
                // a collision too: "Portal 1" and "portal 1" become "Portal 1 3" and "portal 1 5".
                if (CompareNatural(name, other.Name ?? string.Empty) == 0) return true;
            }
            return false;
        }
    }
}
