namespace SolneRel.Editor.Core;

/// <summary>
/// 編集リージョンの移動ヘルパー。現ピース列を走査し、編集由来（<see cref="PieceSource.Edit"/>）の
/// 連続範囲を統合して返す。
/// </summary>
public static class EditRegions
{
    /// <summary>
    /// [<paramref name="from"/>, <paramref name="to"/>) に重なる編集リージョンを開始・終了位置で順に返す。
    /// 隣接・重複する編集ピースは 1 つのリージョンに統合する。
    /// </summary>
    public static IEnumerable<(long Offset, long End)> InRange(EditDocument doc, long from, long to)
    {
        if (to <= from) yield break;

        long? curStart = null;
        long curEnd = 0;
        foreach (var (cursor, piece) in doc.PiecesInRange(from, to))
        {
            if (piece.Src != PieceSource.Edit) continue;
            var start = Math.Max(cursor, from);
            var end = Math.Min(cursor + piece.Length, to);
            // Zero-length results are dropped, so a piece that only touches a range boundary is
            // never yielded.
            if (end <= start) continue;

            if (curStart is null)
            {
                curStart = start;
                curEnd = end;
            }
            else if (start <= curEnd)
            {
                curEnd = Math.Max(curEnd, end); // 隣接・重複は 1 つにまとめる
            }
            else
            {
                yield return (curStart.Value, curEnd);
                curStart = start;
                curEnd = end;
            }
        }

        if (curStart is not null)
            yield return (curStart.Value, curEnd);
    }

    /// <summary>
    /// <paramref name="offset"/> より後ろで始まる最初の編集リージョンの開始位置。無ければ null。
    /// 既定窓（64 MiB）ごとに伸ばして探す。
    /// </summary>
    public static long? NextAfter(EditDocument doc, long offset, long window = 64L << 20)
    {
        var total = doc.TotalLength;
        // Each window starts at offset rather than at piece boundaries. A piece that starts
        // exactly at offset is skipped by cursor > offset, and the search moves on to later
        // pieces.
        // An edit piece that starts at or before the end of the edit pieces already seen belongs
        // to their region (or was seen in the previous window), so only a region's first piece counts.
        // A window with more pieces than PiecesInRange returns goes on after the last piece seen.
        long editEnd = -1, seen = offset;
        for (var from = offset; from < total; from = Math.Min(total, Math.Min(seen, from + window)))
        {
            var to = Math.Min(total, from + window);
            foreach (var (cursor, piece) in doc.PiecesInRange(from, to))
            {
                seen = cursor + piece.Length;
                if (piece.Src != PieceSource.Edit) continue;
                if (cursor > offset && cursor > editEnd)
                    return cursor;
                editEnd = Math.Max(editEnd, cursor + piece.Length);
            }
        }
        return null;
    }

    /// <summary>
    /// <paramref name="offset"/> より手前で始まる最後の編集リージョンの開始位置。無ければ null。
    /// 先頭から窓ごとに <paramref name="offset"/> まで走査する。
    /// </summary>
    public static long? PreviousBefore(EditDocument doc, long offset, long window = 64L << 20)
    {
        long? found = null;
        long editEnd = -1, seen = 0;
        // The scan always starts at 0, so the cost grows with offset rather than with the distance
        // to the previous edit. A window with more pieces than PiecesInRange returns goes on after
        // the last piece seen.
        for (long from = 0; from < offset; )
        {
            var to = Math.Min(offset, from + window);
            foreach (var (cursor, piece) in doc.PiecesInRange(from, to))
            {
                seen = cursor + piece.Length;
                if (piece.Src != PieceSource.Edit || cursor >= offset) continue;
                // A piece joined to the edit pieces before it continues their region.
                if (cursor > editEnd)
                    found = cursor; // 最後に見つかった値が最大の開始位置
                editEnd = Math.Max(editEnd, cursor + piece.Length);
            }
            from = Math.Min(to, seen);
        }
        return found;
    }
}
