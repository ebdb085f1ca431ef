namespace SolneRel.Pro.Core.Investigation;

using System.Buffers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using SolneRel.Core;

/// <summary>The outcome of a replace run.</summary>
public sealed record ReplaceResult(long Replacements, long Lines);

/// <summary>
/// Replaces a pattern while writing every byte the viewer does not understand
/// back exactly as it was — including encodings the viewer cannot decode at all,
/// which a line-by-line rewrite through a decoder would corrupt.
/// </summary>
/// <remarks>
/// The file is processed as a pipeline over chunks of the source: a producer cuts
/// the source at newline boundaries (so no line is ever split), a pool of workers
/// replaces in parallel and a single writer emits the pieces in file order. At most
/// one chunk per worker is ever held, whatever the file size.
/// </remarks>
public static class TextReplace
{
    /// <summary>
    /// 8 MiB per chunk; a chunk ends at the first line start at or after this size, so it may be
    /// larger.
    /// </summary>
    public const int DefaultChunkBytes = 8 << 20;

    /// <summary>The size of each read while looking for the next newline.</summary>
    private const int BoundaryProbeBytes = 64 << 10;

    public static async Task<ReplaceResult> RunAsync(DocumentSession session, GrepStage stage,
        string replacement, Stream output, CancellationToken ct = default,
        int chunkBytes = DefaultChunkBytes)
    {
        var src = ProDocuments.ScanSource(session);
        var plan = Plan.Create(stage, replacement, session.Document.Encoding);
        long start = session.Document.BomLength, length = src.Length;
        // The bounded channel below holds one pending task per worker, so at most this many chunks
        // are buffered at once.
        int workers = Math.Clamp(Environment.ProcessorCount, 1, 16);

        // Linked so a failed write or worker can stop the producer and the other workers too.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = cts.Token;
        // Tasks are queued in file order and awaited in that order, so output order never depends
        // on which worker finishes first.
        var channel = Channel.CreateBounded<Task<Piece>>(workers);

        var producer = Task.Run(async () =>
        {
            try
            {
                long pos = start;
                while (pos < length)
                {
                    // A chunk size below one is raised to one so the loop always advances.
                    long end = NextBoundary(src, pos, Math.Max(1, chunkBytes),
                        length, plan.Newline);
                    // Captured per iteration so the closure sees this chunk's start, not the
                    // advancing position.
                    long from = pos;
                    await channel.Writer.WriteAsync(
                        Task.Run(() => Process(src, from, end, plan), token), token);
                    pos = end;
                }
            }
            finally { channel.Writer.Complete(); }
        }, token);

        long replaced = 0, lines = 0;
        try
        {
            await foreach (var task in channel.Reader.ReadAllAsync(token))
            {
                var piece = await task;
                await output.WriteAsync(piece.Bytes, token);
                replaced += piece.Replacements;
                lines += piece.Lines;
            }
            // Surfaces a producer fault that did not reach the channel.
            await producer;
        }
        catch
        {
            // Cancels pending workers and the producer before the error propagates.
            await cts.CancelAsync();
            throw;
        }
        return new ReplaceResult(replaced, lines);
    }

    /// <summary>
    /// The first position at or after <c>at + size</c> that begins a new line, or the
    /// end of the source when no newline follows.
    /// </summary>
    private static long NextBoundary(IByteSource src, long at, int size, long length, byte[] newline)
    {
        int nlLen = newline.Length;
        // Probing starts on a code-unit boundary relative to the chunk start, e.g. size 10 with a
        // 4-byte newline starts at at+8.
        long probes = at + size - size % nlLen;
        if (probes >= length)
            return length;
        // The window is a whole number of newline units, so each read stays aligned.
        var window = new byte[BoundaryProbeBytes - BoundaryProbeBytes % nlLen];
        while (probes < length)
        {
            int n = src.Read(probes, window);
            if (n <= 0)
                break;
            // A trailing partial unit is dropped so comparisons stay aligned; the next read starts
            // after the last whole unit.
            n -= n % nlLen;
            if (n == 0)
                break;
            var span = window.AsSpan(0, n);
            if (nlLen == 1)
            {
                int i = span.IndexOf((byte)'\n');
                if (i >= 0)
                    return probes + i + 1;
            }
            else
            {
                // Only aligned positions are compared, so a newline byte pattern straddling two
                // units is never mistaken for a line end.
                for (int off = 0; off < n; off += nlLen)
                    if (span.Slice(off, nlLen).SequenceEqual(newline))
                        return probes + off + nlLen;
            }
            probes += n;
        }
        return length;
    }

    private readonly record struct Piece(ReadOnlyMemory<byte> Bytes, long Replacements, long Lines);

    /// <summary>The compiled match, shared by every worker.</summary>
    private sealed record Plan
    {
        public required Encoding Encoding { get; init; }
        public required SearchOptions Options { get; init; }
        public required SearchPlan Search { get; init; }
        public Regex? Regex { get; init; }
        public required string Pattern { get; init; }
        public required string Replacement { get; init; }

        /// <summary>True when <see cref="Replacement"/> carries <c>$n</c>.</summary>
        public bool Substitute { get; init; }

        /// <summary>The pattern as bytes, for the literal byte path. Null for every
        /// other encoding and for any use that needs the regex.</summary>
        public byte[]? Needle { get; init; }
        public required byte[] ReplacementUtf8 { get; init; }

        /// <summary>Whether the text is UTF-8, so lines are matched over raw bytes.</summary>
        public required bool Utf8 { get; init; }
        public required byte[] Newline { get; init; }

        public static Plan Create(GrepStage stage, string replacement, Encoding encoding)
        {
            var options = new SearchOptions(stage.Pattern, stage.Regex, stage.IgnoreCase);
            if (stage.Word)
                options = SearchPatterns.WordMatch(options);
            // Only a case-sensitive, non-regex pattern can be matched as plain bytes.
            bool literal = !options.UseRegex && !options.IgnoreCase;
            bool utf8 = encoding.CodePage == Encoding.UTF8.CodePage;
            var prepared = PreparedSearch.Create(options);
            return new Plan
            {
                Encoding = encoding,
                Options = options,
                Search = prepared.For(encoding),
                Regex = literal ? null : prepared.Regex,
                Pattern = stage.Pattern,
                Replacement = replacement,
                Substitute = stage.Regex && replacement.Contains('$'),
                Needle = literal & utf8 ? Encoding.UTF8.GetBytes(stage.Pattern) : null,
                ReplacementUtf8 = Encoding.UTF8.GetBytes(replacement),
                Utf8 = utf8,
                Newline = encoding.GetBytes("\n"),
            };
        }
    }

    /// <summary>
    /// Replaces within one chunk of bytes. Only matched regions are produced as
    /// strings, in the chunk's own encoding, so every other byte is forwarded
    /// verbatim — and a byte the encoding cannot represent can never be introduced.
    /// </summary>
    private static Piece Process(IByteSource src, long from, long end, Plan plan)
    {
        var raw = new byte[end - from];
        for (int done = 0; done < raw.Length;)
        {
            int n = src.Read(from + done, raw.AsSpan(done));
            if (n <= 0)
                throw new IOException($"could not read the text at byte {from + done:N0}");
            done += n;
        }
        if (plan.Needle != null)
            return ReplaceBytes(raw, plan);

        // Each worker rents its own regex instance and returns it afterwards.
        var regex = plan.Regex == null ? null : plan.Search.Prepared.RentRegex();
        try
        {
            // The plan is copied with the rented regex so shared state is never touched.
            var p = regex == null ? plan : plan with { Regex = regex };
            return plan.Utf8
                ? ReplaceUtf8Lines(raw, p)
                : ReplaceDecoded(raw, p);
        }
        finally
        {
            plan.Search.Prepared.ReturnRegex(regex);
        }
    }

    /// <summary>
    /// The comparer-faithful byte path. Matches are found by ordinal search over the
    /// raw bytes — no decode and no per-line copy — and every byte between them is
    /// forwarded untouched.
    /// </summary>
    private static Piece ReplaceBytes(byte[] input, Plan plan)
    {
        var bytes = input.AsSpan();
        var needle = plan.Needle!;
        int at = bytes.IndexOf(needle);
        // With no match the original buffer is returned unchanged, with no copy.
        if (at < 0)
            return new Piece(input, 0, 0);

        var writer = new ArrayBufferWriter<byte>(input.Length + 4096);
        int copied = 0;
        long replaced = 0, lines = 0;
        // End of the last counted line; a match at or before it lies on an already counted line.
        int counted = -1;
        while (at >= 0)
        {
            writer.Write(bytes[copied..at]);
            writer.Write(plan.ReplacementUtf8);
            replaced++;
            // Count each line once, however many matches it holds.
            if (at > counted)
            {
                lines++;
                int nl = bytes[at..].IndexOf((byte)'\n');
                // With no newline left, the rest of the chunk counts as this one line.
                counted = nl < 0 ? bytes.Length : at + nl;
            }
            copied = at + needle.Length;
            // Searching resumes after the match, so matches never overlap.
            int next = bytes[copied..].IndexOf(needle);
            at = next < 0 ? -1 : copied + next;
        }
        writer.Write(bytes[copied..]);
        return new Piece(writer.WrittenMemory, replaced, lines);
    }

    private static Piece ReplaceUtf8Lines(byte[] input, Plan plan)
    {
        var data = input.AsSpan();
        var finder = plan.Search.NewClueFinder();
        finder?.Reset();
        var line = new StringBuilder();
        char[] text = new char[4096];
        ArrayBufferWriter<byte>? output = null;
        int copied = 0;
        long replaced = 0, lines = 0;
        int pos = 0;
        while (pos < data.Length)
        {
            int start, next;
            if (finder != null)
            {
                // The clue finder skips straight to candidate positions; the enclosing line is
                // then recovered around the hit.
                int hit = finder.IndexOf(data, pos);
                if (hit < 0)
                    break;
                int prior = data[pos..hit].LastIndexOf((byte)'\n');
                start = prior < 0 ? pos : pos + prior + 1;
                int nl = data[hit..].IndexOf((byte)'\n');
                next = nl < 0 ? data.Length : hit + nl;
            }
            else
            {
                start = pos;
                int nl = data[pos..].IndexOf((byte)'\n');
                next = nl < 0 ? data.Length : pos + nl;
            }
            var raw = data[start..next];
            // A trailing \r is left out of the match and kept by the verbatim copy after the line.
            if (raw.Length > 0 && raw[^1] == '\r')
                raw = raw[..^1];
            // The char buffer grows but is never reallocated per line, so memory
            // stays flat whatever the line count.
            if (text.Length < raw.Length)
                text = new char[Math.Max(raw.Length, text.Length * 2)];
            int chars = Encoding.UTF8.GetChars(raw, text);
            var decoded = text.AsSpan(0, chars);
            // A line that cannot match is forwarded as its original bytes — with
            // \r\n, nel and every other byte intact. Only a matching line is
            // re-encoded, and the bytes around it are still copied verbatim.
            if (plan.Regex!.IsMatch(decoded))
            {
                line.Clear();
                replaced += ReplaceInto(decoded, plan, line);
                lines++;
                output ??= new ArrayBufferWriter<byte>(input.Length + 4096);
                output.Write(data[copied..start]);
                output.Write(Encoding.UTF8.GetBytes(line.ToString()));
                // The copy point moves past the line but not its terminator, which the next copy
                // forwards.
                copied = start + raw.Length;
            }
            // Skips the newline; on the final unterminated line this passes the end and ends the
            // loop.
            pos = next + 1;
        }
        if (output == null)
            return new Piece(input, 0, 0);
        output.Write(data[copied..]);
        // The counts are passed in this order, matching the order ReplaceDecoded uses.
        return new Piece(output.WrittenMemory, replaced, lines);
    }

    /// <summary>
    /// The line-by-line path, for text the viewer only decodes rather than writes.
    /// <paramref name="input"/> must splice back byte-for-byte, which decoding it to
    /// UTF-8 would not.
    /// </summary>
    private static Piece ReplaceDecoded(byte[] input, Plan plan)
    {
        // Lines are cut at the encoded newline, compared only at aligned positions as in
        // NextBoundary, and each line is decoded on its own; only a matching line is re-encoded,
        // so every other byte, decodable or not, is copied verbatim.
        var data = input.AsSpan();
        int nlLen = plan.Newline.Length, crLen = plan.Encoding.GetByteCount("\r");
        ArrayBufferWriter<byte>? output = null;
        var replacedLine = new StringBuilder();
        int copied = 0, scan = 0;
        long replaced = 0, lines = 0;
        while (scan < data.Length)
        {
            int end = scan;
            while (end + nlLen <= data.Length && !data.Slice(end, nlLen).SequenceEqual(plan.Newline))
                end += nlLen;
            if (end + nlLen > data.Length)
                end = data.Length;
            string text = plan.Encoding.GetString(data[scan..end]);
            int len = text.Length, bytes = end - scan;
            if (len > 0 && text[len - 1] == '\r')
            {
                len--; // match on the line only, never its terminator
                bytes -= crLen;
            }
            var line = text.AsSpan(0, len);
            if (plan.Regex == null ?
                line.IndexOf(plan.Pattern, StringComparison.Ordinal) >= 0 :
                plan.Regex.IsMatch(line))
            {
                replacedLine.Clear();
                replaced += ReplaceInto(line, plan, replacedLine);
                lines++;
                output ??= new ArrayBufferWriter<byte>(input.Length + 1024);
                output.Write(data[copied..scan]);
                output.Write(plan.Encoding.GetBytes(replacedLine.ToString()));
                // Copying resumes at the line's \r or \n, so terminators pass through untouched.
                copied = scan + bytes;
            }
            scan = end + nlLen;
        }
        // With no matching line the original buffer is returned unchanged, with no copy.
        if (output == null)
            return new Piece(input, 0, 0);
        output.Write(data[copied..]);
        return new Piece(output.WrittenMemory, replaced, lines);
    }

    /// <summary>
    /// Appends <paramref name="line"/> with every match replaced, and returns the
    /// number of matches.
    /// </summary>
    private static int ReplaceInto(ReadOnlySpan<char> line, Plan plan, StringBuilder sb)
    {
        int count = 0, from = 0;
        if (plan.Regex == null)
        {
            int at;
            while ((at = line[from..].IndexOf(plan.Pattern, StringComparison.Ordinal)) >= 0)
            {
                at += from;
                sb.Append(line[from..at]).Append(plan.Replacement);
                from = at + plan.Pattern.Length;
                count++;
            }
        }
        else if (plan.Substitute)
        {
            string s = line.ToString();
            for (var m = plan.Regex.Match(s); m.Success; m = m.NextMatch())
            {
                // Result expands $n references against this match.
                sb.Append(s, from, m.Index - from).Append(m.Result(plan.Replacement));
                from = m.Index + m.Length;
                count++;
            }
        }
        else
        {
            // Without substitution every match takes the same text, so the
            // allocation-free match enumeration is enough.
            foreach (var m in plan.Regex.EnumerateMatches(line))
            {
                sb.Append(line[from..m.Index]).Append(plan.Replacement);
                from = m.Index + m.Length;
                count++;
            }
        }
        sb.Append(line[from..]);
        return count;
    }
}
