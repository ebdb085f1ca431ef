/*
 * Saves and exports editor content by writing to "<target>.tmp" and moving it over the target only
 * once writing has finished; on any failure the temporary file is deleted. SaveAsUwvzAsync
 * rebuilds a .uwvz from the session's current content with SidecarBuilder and keeps the old file's
 * metadata. Both ExportTextAsync overloads pass byte chunks to WriteAllAsync. Those chunks come
 * either from the stored original through ReadRange or from the edited document. WriteAllAsync can
 * re-encode UTF-8 through Utf8Restorer and asks the caller before keeping output with
 * unrepresentable characters.
 */
using SolneRel.Core;
using SolneRel.Pro.Core;
using Utf8Restorer = SolneRel.Pro.Core.Utf8Restorer;

namespace SolneRel.Editor.Core;

/// <summary>保存・書き出し。巨大ファイルでもメモリに載せず、一時ファイル経由で原子的に差し替える。</summary>
public static class EditorIo
{
    /// <summary>
    /// 4 &lt;&lt; 20 is 4 MiB, used both as the FileStream buffer and as the chunk size for reads.
    /// </summary>
    private const int StreamBufferSize = 4 << 20;

    /// <summary>
    /// 編集済みの内容を .uwvz として保存する。本文は現ピースを順に書き出し、
    /// インデックスは新本文で再構築する。既存 .uwvz のメタデータは引き継ぐ。
    /// 進捗・中断は <see cref="SidecarBuilder.BuildAsync"/> に委ねる。
    /// </summary>
    public static async Task<SidecarBuildResult> SaveAsUwvzAsync(
        EditSession session,
        string outPath,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // Building beside the target leaves outPath untouched until the final move.
        var tmp = outPath + ".tmp";
        try
        {
            // Metadata is carried over only when the session has a .uwvz path that still exists;
            // otherwise null is passed.
            var old = session.UwvzPath is { } p && File.Exists(p)
                ? SidecarMetadata.Read(p)
                : null;

            var editDoc = new EditDocumentByteSource(session.Document);
            // Encoding and newline are detected from the edited bytes, so the rebuilt index
            // follows the current content rather than the old file.
            var detected = EncodingDetector.Detect(editDoc, DocumentSession.DetectBytes);
            var newline = EncodingDetector.DetectNewline(editDoc, 65_536);

            var result = await SidecarBuilder.BuildAsync(
                new EditDocumentBlockSource(session.Document),
                tmp, 0, detected.BomLength, newline,
                progress: progress, carriedMetadata: old, ct: ct);

            // A cancellation that arrives after the build still stops before the move, so the
            // catch removes tmp and the target is unchanged.
            ct.ThrowIfCancellationRequested();
            File.Move(tmp, outPath, overwrite: true);
            // 保存先が編集中の本体なら、同じ .uwvz から再オープンして編集状態を破棄する。
            if (session.UwvzPath is { } cur && PathEquals(cur, outPath))
            {
                await session.ResetToSavedUwvzAsync(outPath);
            }
            else
            {
                session.MarkSaved();
            }

            return result;
        }
        catch
        {
            // Every failure, including cancellation, deletes the temporary file, and `throw;`
            // rethrows the original exception with its stack trace.
            TryDelete(tmp);
            throw;
        }
    }

    /// <summary>
    /// 原文テキストを書き出す（通常のテキストとして自由に読める）。
    /// </summary>
    /// <para>
    /// <paramref name="applyEdits"/> == false なら .uwvz の原文をそのまま写す。
    /// true なら編集セッションを開き、保存済みの編集を含めて書き出す。
    /// UTF-8 本文は保存時エンコードへ復元する（<see cref="Utf8Restorer"/>）。
    /// </para>
    public static async Task ExportTextAsync(
        string uwvzPath,
        string outTextPath,
        bool applyEdits,
        IProgress<double>? progress = null,
        CancellationToken ct = default,
        Func<long, Task<bool>>? confirmUnrepresentable = null)
    {
        // Looked up before branching so that both paths restore the same encoding; a null result
        // makes WriteAllAsync copy the bytes unchanged.
        var restore = Utf8Restorer.EncodingOf(uwvzPath);

        if (!applyEdits)
        {
            await using var src = UwvzOriginalSource.TryOpen(uwvzPath)
                                  ?? throw new InvalidDataException($".uwvz を開けません: {uwvzPath}");
            await WriteAllAsync(outTextPath, ReadRange(src, src.Length), src.Length, progress, ct, restore, confirmUnrepresentable);
            return;
        }

        // This session exists only for the export and is disposed when the method returns.
        await using var session = EditSession.Open(uwvzPath);
        var doc = session.Document;
        await WriteAllAsync(outTextPath, doc.ReadSequential(StreamBufferSize), doc.TotalLength, progress, ct, restore, confirmUnrepresentable);
    }

    /// <summary>開いている編集セッションの現状（保存前の編集を含む本文）を書き出す。</summary>
    public static Task ExportTextAsync(
        EditSession session,
        string outTextPath,
        IProgress<double>? progress = null,
        CancellationToken ct = default,
        Func<long, Task<bool>>? confirmUnrepresentable = null)
    {
        // Uses the caller's live session without disposing it, so unsaved edits are written too.
        return WriteAllAsync(outTextPath, session.Document.ReadSequential(StreamBufferSize),
                             session.Document.TotalLength, progress, ct,
                             Utf8Restorer.EncodingOf(session.UwvzPath), confirmUnrepresentable);
    }

    private static IEnumerable<ReadOnlyMemory<byte>> ReadRange(IByteRangeSource src, long length)
    {
        var buffer = new byte[StreamBufferSize];
        long at = 0;
        while (at < length)
        {
            // Each chunk is capped by the bytes left: a 10 MiB source gives chunks of 4, 4 and 2
            // MiB, and the int cast cannot overflow.
            var n = (int)Math.Min(buffer.Length, length - at);
            var got = src.Read(at, buffer.AsSpan(0, n));
            // Ending on a zero read stops the loop from spinning; in that case the output is
            // shorter than totalLength.
            if (got <= 0) yield break; // 読めなくなったら打ち切る
            // The same buffer is yielded every time, so each chunk is only valid until the next
            // one is requested. WriteAllAsync meets this by awaiting each write before moving on.
            yield return buffer.AsMemory(0, got);
            // Advancing by got rather than n lets short reads resume at the right position.
            at += got;
        }
    }

    private static async Task WriteAllAsync(
        string outPath,
        IEnumerable<ReadOnlyMemory<byte>> chunks,
        long totalLength,
        IProgress<double>? progress,
        CancellationToken ct,
        SourceEncoding? restore = null,
        Func<long, Task<bool>>? confirmUnrepresentable = null)
    {
        // UTF-8 本文を保存時エンコードへ復元する。
        var restorer = restore is { } r ? new Utf8Restorer(r) : null;
        var tmp = outPath + ".tmp";
        try
        {
            await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None,
                                                 StreamBufferSize, useAsync: true))
            {
                long written = 0;
                if (restorer is not null)
                    await fs.WriteAsync(restorer.Bom, ct); // BOM を先頭へ
                foreach (var chunk in chunks)
                {
                    ct.ThrowIfCancellationRequested();
                    await fs.WriteAsync(restorer is null ? chunk : restorer.Restore(chunk.Span), ct);
                    // Progress counts input bytes, not restored output: 6 MiB of a 12 MiB source
                    // reports 0.5.
                    written += chunk.Length;
                    // Skipping an empty document avoids reporting 0/0 as NaN.
                    if (totalLength > 0) progress?.Report((double)written / totalLength);
                }
                if (restorer is not null)
                    await fs.WriteAsync(restorer.Restore(ReadOnlySpan<byte>.Empty, final: true), ct);
            }

            // The stream has been disposed by now, so a cancellation here still discards a
            // complete tmp file.
            ct.ThrowIfCancellationRequested();
            // 復元できなかった文字があれば確認し、拒否されたら書き出しを中止する（<see cref="Utf8Restorer"/>）。
            if (restorer is not null && restorer.Unrepresentable > 0 && confirmUnrepresentable is not null
                && !await confirmUnrepresentable(restorer.Unrepresentable))
                throw new OperationCanceledException();
            // Reached when no character was unrepresentable, no callback was given, or the
            // callback agreed. A refusal throws OperationCanceledException, and the catch then
            // deletes tmp.
            File.Move(tmp, outPath, overwrite: true);
            // Reported explicitly because the loop never reports for an empty document and stops
            // short after an early end.
            progress?.Report(1.0);
        }
        catch
        {
            TryDelete(tmp);
            throw;
        }
    }

    private static void TryDelete(string path)
    {
        // Only IOException is swallowed; other exceptions from deleting still propagate.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { /* 掃除は最善努力。残っても次回は上書きされる */ }
    }

    /// <summary>
    /// Full paths make relative and absolute forms match. The comparison ignores case except on
    /// Linux, so "C:\A.uwvz" equals "c:\a.uwvz" on Windows.
    /// </summary>
    private static bool PathEquals(string a, string b)
        => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
                         OperatingSystem.IsLinux()
                             ? StringComparison.Ordinal
                             : StringComparison.OrdinalIgnoreCase);
}
