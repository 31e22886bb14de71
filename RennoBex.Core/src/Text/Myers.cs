namespace RennoBex.Core.Text;

public readonly record struct EditRun(EditKind Kind, int Count);

// Myers O(ND) diff over sequences of lines (compared via callback).
// Returns the edit script ordered A→B as Equal/Delete(A)/Insert(B) runs,
// or null when the edit distance exceeds maxD.
public static class Myers
{
    public static List<EditRun>? Diff(int n, int m, Func<int, int, bool> equal, int maxD)
    {
        var runs = new List<EditRun>();
        if (n == 0 && m == 0) return runs;
        if (n == 0) { runs.Add(new(EditKind.Insert, m)); return runs; }
        if (m == 0) { runs.Add(new(EditKind.Delete, n)); return runs; }

        // maxD caps the EDIT distance (n+m would also be correct for any input, just
        // the most expensive one); exceeding it is the rare path, not part of the contract.
        int max = Math.Min(n + m, maxD);
        // off shifts diagonal k in [-max-1, max+1] to a non-negative index into v.
        int off = max + 1;
        var v = new int[2 * max + 3];
        var trace = new List<int[]>();  // snapshot per edit depth
        int finalD = -1;
        for (int d = 0; d <= max; d++)
        {
            // Save the frontier *before* this depth extends it. (Snapshotting after means
            // d=2 sees d=1's diagonals at their *new* x — wrong by one step everywhere —
            // and the crossing edit is silently dropped, e.g. 'abc'/'xbd'.)
            trace.Add((int[])v.Clone());
            for (int k = -d; k <= d; k += 2)
            {
                // Step down (insert) from diagonal k+1 at the lower edge or when it reached
                // further; otherwise step right (delete) from k-1.
                int x = (k == -d || (k != d && v[off + k - 1] < v[off + k + 1]))
                    ? v[off + k + 1] : v[off + k - 1] + 1;
                int y = x - k;
                while (x < n && y < m && equal(x, y)) { x++; y++; }
                v[off + k] = x;
                if (x >= n && y >= m) { finalD = d; break; }
            }
            if (finalD >= 0) break;
        }
        if (finalD < 0) return null;

        var ops = new List<EditKind>(n + m);
        int xi = n, yi = m;
        // Backtracks from (n, m) through each saved frontier, emitting operations in reverse
        // order.
        for (int d = finalD; d > 0; d--)
        {
            var vp = trace[d];
            int k = xi - yi;
            // Re-derives the same choice made in the forward pass from the saved frontier, so it
            // must use the same test as the forward loop.
            int prevK = (k == -d || (k != d && vp[off + k - 1] < vp[off + k + 1])) ? k + 1 : k - 1;
            int prevX = vp[off + prevK];
            int prevY = prevX - prevK;
            while (xi > prevX && yi > prevY) { ops.Add(EditKind.Equal); xi--; yi--; }
            // Arriving at prevX means the step came from diagonal k+1, which is an insertion from
            // B.
            if (xi == prevX) { ops.Add(EditKind.Insert); yi--; }
            else { ops.Add(EditKind.Delete); xi--; }
        }
        // Whatever is left at depth 0 is the leading snake of equal items.
        while (xi > 0 && yi > 0) { ops.Add(EditKind.Equal); xi--; yi--; }
        // Operations were collected end to start; after reversal they are merged into runs.
        ops.Reverse();
        foreach (var op in ops)
        {
            if (runs.Count > 0 && runs[^1].Kind == op) runs[^1] = new(op, runs[^1].Count + 1);
            else runs.Add(new(op, 1));
        }
        return runs;
    }

    // Char-level diff with common prefix/suffix trimming; maxD bounds the work per pair,
    // beyond it the middle is reported as one delete plus one insert.
    public static List<EditRun> Chars(string a, string b, int maxD = 2000)
    {
        int p = 0;
        while (p < a.Length && p < b.Length && a[p] == b[p]) p++;
        int s = 0;
        while (s < a.Length - p && s < b.Length - p && a[^(1 + s)] == b[^(1 + s)]) s++;

        var runs = new List<EditRun>();
        if (p > 0) runs.Add(new(EditKind.Equal, p));
        int n = a.Length - p - s; int m = b.Length - p - s;
        var inner = Diff(n, m, (i, j) => a[p + i] == b[p + j], maxD);
        if (inner == null)
        {
            if (n > 0) runs.Add(new(EditKind.Delete, n));
            if (m > 0) runs.Add(new(EditKind.Insert, m));
        }
        else runs.AddRange(inner);
        if (s > 0) runs.Add(new(EditKind.Equal, s));
        return runs;
    }
}
