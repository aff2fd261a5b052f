/*
 * Computes a line-level diff of two line lists and returns Modified, Removed and Added changes.
 * Diff first trims every line and drops blank ones. It then builds a sequence of Equal, Delete and
 * Insert operations, using LCS or a plain index-by-index comparison depending on size.
 * BuildSegments groups the operations that fall between Equal ones into changes. Line numbers
 * count only the non-blank lines kept after trimming, not positions in the input lists. Unchanged
 * lines produce no change entries.
 */
using A;

namespace App.Invoices;

/// <summary>
/// Line-level diff: LCS when the table fits within the cell limit,
/// position-by-position comparison otherwise.
/// </summary>
internal static class LineDiff
{
    /// <summary>
    /// Caps the size of the LCS table; 20 million int cells is about 80 MB.
    /// </summary>
    private const int MaxLcsCells = 20_000_000;

    public static IReadOnlyList<DiffChange> Diff(
        IReadOnlyList<string> before,
        IReadOnlyList<string> after)
    {
        var beforeLines = ToLines(before);
        var afterLines = ToLines(after);
        // When only one side is empty, the code goes on and reports every line on the other side
        // as Added or Removed.
        if (beforeLines.Count == 0 && afterLines.Count == 0)
            return Array.Empty<DiffChange>();

        // Multiplies as long to avoid int overflow. For example, 5000 × 5000 = 25,000,000 exceeds
        // the cap, so those inputs use the positional diff.
        var ops = (long)beforeLines.Count * afterLines.Count <= MaxLcsCells
            ? BuildLcsDiff(beforeLines, afterLines)
            : BuildPositionalDiff(beforeLines, afterLines);
        return BuildSegments(ops, beforeLines, afterLines);
    }

    /// <summary>
    /// Because of trimming, indentation changes do not count as differences, and whitespace-only
    /// lines are ignored.
    /// </summary>
    private static List<string> ToLines(IReadOnlyList<string> source)
    {
        return source
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToList();
    }

    private static List<DiffOp> BuildLcsDiff(
        List<string> before,
        List<string> after)
    {
        var beforeCount = before.Count;
        var afterCount = after.Count;

        // dp[i, j] holds the LCS length of before[i..] and after[j..]; the extra last row and
        // column stay 0 as the base case.
        var dp = new int[beforeCount + 1, afterCount + 1];
        for (var i = beforeCount - 1; i >= 0; i--)
        {
            for (var j = afterCount - 1; j >= 0; j--)
            {
                dp[i, j] = string.Equals(before[i], after[j], StringComparison.Ordinal)
                    ? dp[i + 1, j + 1] + 1
                    : Math.Max(dp[i + 1, j], dp[i, j + 1]);
            }
        }

        var ops = new List<DiffOp>();
        int bi = 0, bj = 0;

        while (bi < beforeCount && bj < afterCount)
        {
            if (string.Equals(before[bi], after[bj], StringComparison.Ordinal))
            {
                ops.Add(new DiffOp(DiffOpKind.Equal, bi++, bj++));
                continue;
            }

            // Ties favour Delete, so deletes come before inserts within a changed run. For
            // example, before [a, b] and after [c] give Delete a, Delete b, Insert c, which
            // becomes a→c Modified and b Removed.
            if (dp[bi + 1, bj] >= dp[bi, bj + 1])
                ops.Add(new DiffOp(DiffOpKind.Delete, bi++, -1));
            else
                ops.Add(new DiffOp(DiffOpKind.Insert, -1, bj++));
        }

        // Whatever remains after one side runs out is all deletes or all inserts.
        while (bi < beforeCount)
            ops.Add(new DiffOp(DiffOpKind.Delete, bi++, -1));

        while (bj < afterCount)
            ops.Add(new DiffOp(DiffOpKind.Insert, -1, bj++));

        return ops;
    }

    private static List<DiffOp> BuildPositionalDiff(
        List<string> before,
        List<string> after)
    {
        var ops = new List<DiffOp>();
        // Line i is compared only with line i, so one inserted line near the top shifts every
        // later line and each of them shows as Modified.
        var count = Math.Max(before.Count, after.Count);
        for (var i = 0; i < count; i++)
        {
            var hasBefore = i < before.Count;
            var hasAfter = i < after.Count;
            if (hasBefore && hasAfter)
            {
                if (string.Equals(before[i], after[i], StringComparison.Ordinal))
                {
                    ops.Add(new DiffOp(DiffOpKind.Equal, i, i));
                }
                else
                {
                    // The delete/insert pair is merged into one Modified change by BuildSegments.
                    ops.Add(new DiffOp(DiffOpKind.Delete, i, -1));
                    ops.Add(new DiffOp(DiffOpKind.Insert, -1, i));
                }
            }
            else if (hasBefore)
            {
                // Extra lines on the longer side become plain deletes or inserts.
                ops.Add(new DiffOp(DiffOpKind.Delete, i, -1));
            }
            else
            {
                ops.Add(new DiffOp(DiffOpKind.Insert, -1, i));
            }
        }

        return ops;
    }

    /// <summary>
    /// Each run of deletes and inserts between Equal ops becomes one group. The i-th delete pairs
    /// with the i-th insert as a Modified change, and any extras become Removed or Added. For
    /// example, 3 deletes and 1 insert give 1 Modified and 2 Removed. Line numbers are 1-based.
    /// </summary>
    private static List<DiffChange> BuildSegments(
        List<DiffOp> ops,
        List<string> before,
        List<string> after)
    {
        var result = new List<DiffChange>();
        var pendingDeletes = new List<int>();
        var pendingInserts = new List<int>();

        // An Equal operation closes the current run of deletes and inserts.
        foreach (var op in ops)
        {
            switch (op.Kind)
            {
                case DiffOpKind.Delete:
                    pendingDeletes.Add(op.AIndex);
                    break;
                case DiffOpKind.Insert:
                    pendingInserts.Add(op.BIndex);
                    break;
                default:
                    FlushPending();
                    break;
            }
        }

        // Flushes the run left over after the final Equal operation.
        FlushPending();
        return result;

        void FlushPending()
        {
            // Pairs deletes and inserts in the order they were recorded.
            var replaceCount = Math.Min(pendingDeletes.Count, pendingInserts.Count);
            for (var i = 0; i < replaceCount; i++)
            {
                var oldIndex = pendingDeletes[i];
                var newIndex = pendingInserts[i];
                result.Add(new DiffChange
                {
                    Kind = DiffChangeKind.Modified,
                    OriginalLineNumber = oldIndex + 1,
                    RevisedLineNumber = newIndex + 1,
                    OriginalText = before[oldIndex],
                    RevisedText = after[newIndex],
                });
            }

            for (var i = replaceCount; i < pendingDeletes.Count; i++)
            {
                var oldIndex = pendingDeletes[i];
                result.Add(new DiffChange
                {
                    Kind = DiffChangeKind.Removed,
                    OriginalLineNumber = oldIndex + 1,
                    OriginalText = before[oldIndex],
                });
            }

            for (var i = replaceCount; i < pendingInserts.Count; i++)
            {
                var newIndex = pendingInserts[i];
                result.Add(new DiffChange
                {
                    Kind = DiffChangeKind.Added,
                    RevisedLineNumber = newIndex + 1,
                    RevisedText = after[newIndex],
                });
            }

            // Clears the lists so the next run starts empty.
            pendingDeletes.Clear();
            pendingInserts.Clear();
        }
    }

    /// <summary>
    /// An index of -1 marks the side that has no line; Equal operations carry both indices.
    /// </summary>
    private readonly record struct DiffOp(DiffOpKind Kind, int AIndex, int BIndex);

    private enum DiffOpKind
    {
        Equal,
        Delete,
        Insert,
    }
}
