/*
 * Stores the edit layer for a target file as a single append-only file. A 104-byte prefix is
 * followed by length-prefixed records: compressed data blocks, journal entries, piece snapshots,
 * block directories and footers. Opening checks the prefix and the target key, then replays
 * records in file order until one fails its check. The unreadable tail is cut off and Recovered is
 * set. Appends write at the end of the file and update the in-memory block list, journal and
 * snapshot. Flush appends a directory and footer and then rewrites the prefix. Public reads and
 * writes take _gate.
 */
using System.Buffers.Binary;
using System.IO.Hashing;
using System.Runtime.InteropServices;
using ZstdSharp;

namespace SolneRel.Editor.Core;

/// <summary>
/// .ewvz — 編集レイヤーの独立ファイル（変更の永続化＋復旧）。
///
///  .ewvz は常に追記のみ、1 レコード = [kind u32][len u32][payload]。各レコードは自分で検証される
///  （binary: xxh3 / journal: 末尾 xxh3 / snapshot: 自前 hash、footer: payload hash）。
///  検証を通らないレコード以降は採用せず、Recovered で復旧が必要だったことを示す。
///
/// ライフサイクル: Create(対象が確定した時点) → 変更ごとに Append*／snapshot
///  → Flush(明示保存・閉じる時) → OpenOrCreate（起動時）。
///  Flush はブロックディレクトリ＋footer＋ヘッダを書いて fsync する。
/// </summary>
public sealed class EwvzFile : IDisposable
{
    /// <summary>
    /// The 8 magic bytes occupy prefix bytes 0–7 and identify the file type on Load.
    /// </summary>
    static ReadOnlySpan<byte> Magic => "UWEWVZ01"u8;
    public const int FormatVersion = 1;

    // --- offsets ---
    const int HeaderSize = 64;
    const int JumpTableSize = 5 * 8;                         // 40
    /// <summary>
    /// The prefix is a 64-byte header plus a 40-byte jump table at bytes 64–103. The table holds
    /// the directory, journal and snapshot positions, the journal count, and a hash of bytes 0–95.
    /// </summary>
    const int PrefixSize = HeaderSize + JumpTableSize;       // 104
    const int RecordHeaderSize = 8;

    // record kinds
    const uint KindEditBlock = 1;
    const uint KindJournal = 2;
    const uint KindBlockDir = 3;
    const uint KindSnapshot = 4;
    const uint KindFooter = 5;

    /// <summary>
    /// Appended data is split into records of at most this many uncompressed bytes. Decompressing
    /// one block therefore never needs more than 4 MiB.
    /// </summary>
    public const int MaxBlockRaw = 4 * 1024 * 1024;          // 1 binary record の上限（メモリ爆発防止）

    // journal のフィールド配置（kind は byte で保持）
    const int JournalPayloadSize = 12 + 8 * 8 + 8;           // 84

    /// <summary>
    /// Holds at most this many decompressed blocks, evicted in insertion order.
    /// </summary>
    const int CacheCapacity = 4;

    readonly FileStream _fs;
    public string Path { get; }
    public EwvzTargetKey TargetKey { get; }

    /// <summary>読み込み時にハッシュ不一致や未 flush の追記があり、復旧が必要だったか。</summary>
    public bool Recovered { get; private set; }

    /// <summary>最新のスナップショット。</summary>
    public PieceSnapshot Snapshot { get; private set; }

    // --- ジャーナル（検証を通った分のみ）---
    readonly List<JournalEntry> _journal = new();
    public IReadOnlyList<JournalEntry> Journal => _journal;
    /// <summary>
    /// Sequence numbers continue from the last entry that passed its check. An empty journal starts
    /// at 1.
    /// </summary>
    public long NextSeq => _journal.Count == 0 ? 1 : _journal[^1].Seq + 1;

    // --- binary ブロック群（論理オフセット順。recordPos は record の位置）---
    readonly List<(long recordPos, int rawLen, long logicalOff)> _blocks = new();
    /// <summary>
    /// Running total of rawLen across _blocks. Each new block's logical offset is this value at the
    /// moment it is added.
    /// </summary>
    long _logicalLength;
    public long LogicalLength => _logicalLength;

    // --- ジャンプテーブル（flush 時にヘッダへ書く）---
    long _blockDirPos, _journalPos, _snapshotPos;
    /// <summary>
    /// Set by every record append and cleared by Flush. It decides whether Flush has to write a new
    /// directory and footer.
    /// </summary>
    bool _dirty;
    readonly object _gate = new();

    // 直近に伸長した binary ブロックのキャッシュ（読み取りの局所性対策）
    readonly Dictionary<int, byte[]> _cache = new();
    /// <summary>
    /// Records cache insertion order. A cache hit does not move an entry, so eviction is
    /// first-in-first-out rather than least-recently-used.
    /// </summary>
    readonly Queue<int> _cacheOrder = new();

    EwvzFile(FileStream fs, string path, EwvzTargetKey key)
    {
        _fs = fs;
        Path = path;
        TargetKey = key;
    }

    // ---------- ライフサイクル ----------

    /// <summary>正本パスに対応する .ewvz のパス。対象ファイルのディレクトリに置く。</summary>
    public static string PathFor(string uwvzPath) => System.IO.Path.ChangeExtension(uwvzPath, ".ewvz");

    /// <summary>新規作成（編集を始める時点＝対象が確定している必要がある）。</summary>
    public static EwvzFile Create(string ewvzPath, EwvzTargetKey key)
    {
        // FileMode.Create truncates any existing file at this path. The prefix is written at once,
        // so even an empty file has a valid header.
        var fs = new FileStream(ewvzPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
        var f = new EwvzFile(fs, ewvzPath, key);
        f.WritePrefix();
        return f;
    }

    /// <summary>既存を開く（無ければ新規作成）。対象キー不一致は throw。</summary>
    public static EwvzFile OpenOrCreate(string ewvzPath, EwvzTargetKey key)
    {
        if (!File.Exists(ewvzPath)) return Create(ewvzPath, key);
        var fs = new FileStream(ewvzPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        var f = new EwvzFile(fs, ewvzPath, key);
        // If Load throws, for example on a key mismatch or a bad version, the stream is closed
        // before the exception propagates.
        try { f.Load(key); return f; }
        catch { fs.Dispose(); throw; }
    }

    /// <summary>
    /// Layout: magic 0–7, version 8, zero 12, target length 16, target mtime ticks 24, target
    /// header hash 32, zeros 40–63. Bytes 64, 72 and 80 hold the directory, journal and snapshot
    /// positions, 88 the journal count, and 96 the xxh3 of bytes 0–95.
    /// </summary>
    void WritePrefix()
    {
        var h = new byte[PrefixSize];
        Magic.CopyTo(h);
        BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(8), FormatVersion);
        BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(12), 0);
        BinaryPrimitives.WriteInt64LittleEndian(h.AsSpan(16), TargetKey.UwvzFileLength);
        BinaryPrimitives.WriteInt64LittleEndian(h.AsSpan(24), TargetKey.UwvzMtimeUtcTicks);
        BinaryPrimitives.WriteUInt64LittleEndian(h.AsSpan(32), TargetKey.UwvzHeaderHash);
        BinaryPrimitives.WriteInt64LittleEndian(h.AsSpan(64), _blockDirPos);
        BinaryPrimitives.WriteInt64LittleEndian(h.AsSpan(72), _journalPos);
        BinaryPrimitives.WriteInt64LittleEndian(h.AsSpan(80), _snapshotPos);
        BinaryPrimitives.WriteInt64LittleEndian(h.AsSpan(88), _journal.Count);
        // The hash covers everything before it, including the jump table, so a prefix torn during
        // a rewrite is detected on Load.
        BinaryPrimitives.WriteUInt64LittleEndian(h.AsSpan(96), XxHash3.HashToUInt64(h.AsSpan(0, 96)));
        _fs.Position = 0;
        _fs.Write(h);
        _fs.Flush();
    }

    void Load(EwvzTargetKey expected)
    {
        // Only a file shorter than the fixed prefix is rejected outright. Shorter damage past the
        // prefix is handled by the record scan.
        if (_fs.Length < PrefixSize) throw new InvalidDataException(".ewvz が短すぎます（破損）");
        var h = new byte[PrefixSize];
        _fs.Position = 0;
        _fs.ReadExactly(h);
        if (!h.AsSpan(0, 8).SequenceEqual(Magic)) throw new InvalidDataException(".ewvz ではありません");
        var version = BinaryPrimitives.ReadInt32LittleEndian(h.AsSpan(8));
        if (version != FormatVersion) throw new InvalidDataException($".ewvz のバージョンが未対応です: {version}");
        var headerHash = BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(96));
        // A bad header hash does not reject the file. It only marks recovery, because the records
        // are validated on their own during the scan.
        if (XxHash3.HashToUInt64(h.AsSpan(0, 96)) != headerHash) Recovered = true;

        var key = new EwvzTargetKey(
            BinaryPrimitives.ReadInt64LittleEndian(h.AsSpan(16)),
            BinaryPrimitives.ReadInt64LittleEndian(h.AsSpan(24)),
            BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(32)));
        // The key is compared even when the header hash failed. Edits recorded against a different
        // version of the target are never applied.
        if (key != expected)
            throw new InvalidDataException("編集データは対象と一致しません（対象の .uwvz が差し替わっています）");

        var headerJournalCount = BinaryPrimitives.ReadInt64LittleEndian(h.AsSpan(88));
        ScanRecords();
        // ヘッダの journal 件数は flush のたびに更新される。一致しなければ未 flush の追記がある＝復旧が必要。
        if (_journal.Count != headerJournalCount) Recovered = true;
    }

    /// <summary>prefix 以後のレコードを検証しながら読む。検証を通らないレコードで打ち切り、
    ///  採用は有効な prefix ぶんだけ。</summary>
    void ScanRecords()
    {
        // Records start right after the prefix. Each is an 8-byte header (kind, payload length)
        // followed by the payload.
        long pos = PrefixSize;
        long end = _fs.Length;
        long footerCount = -1;
        var rh = new byte[RecordHeaderSize];
        while (pos + RecordHeaderSize <= end)
        {
            _fs.Position = pos;
            if (_fs.ReadAtLeast(rh, RecordHeaderSize, throwOnEndOfStream: false) < RecordHeaderSize) { Recovered = true; break; }
            var kind = BinaryPrimitives.ReadUInt32LittleEndian(rh);
            var len = BinaryPrimitives.ReadUInt32LittleEndian(rh.AsSpan(4));
            var recEnd = pos + RecordHeaderSize + len;
            // A length that would run past the end of the file marks a partially written tail. The
            // guard against int.MaxValue keeps the payload allocation within array limits.
            if (len > int.MaxValue - 64 || recEnd > end) { Recovered = true; break; }

            var payload = new byte[len];
            if (len > 0 && _fs.ReadAtLeast(payload, (int)len, throwOnEndOfStream: false) < len) { Recovered = true; break; }

            // Stops at the first record that fails to parse or verify. Records after it are not
            // applied, even if they are intact.
            if (!ApplyRecord(kind, payload, pos, ref footerCount)) { Recovered = true; break; }
            pos = recEnd;
        }
        // If the loop stopped early, or fewer than 8 bytes remain, the tail is unusable. It is cut
        // off, so the next append follows the valid records instead of the unreadable bytes.
        if (pos < end) { Recovered = true; _fs.SetLength(pos); }   // 末尾に読めない痕跡がある
        // footerCount is taken from the last valid footer. Journal entries appended after that
        // flush make the counts differ, which shows unflushed edits.
        if (footerCount >= 0 && footerCount != _journal.Count) Recovered = true;  // journal 件数が footer と一致しない
        // A file with no footer record at all is reported as recovered, including one that was
        // created and reopened without ever flushing.
        if (footerCount < 0) Recovered = true;
    }

    /// <summary>1 レコードを検証し状態へ適用する。呼び出し前にすでに適用済みの状態に依存する場合があるので
    ///  呼び出し順（追記順）を守る。不正なら false。</summary>
    bool ApplyRecord(uint kind, byte[] payload, long recordPos, ref long footerCount)
    {
        switch (kind)
        {
            case KindEditBlock:
                // An edit block payload is storedLen i32, rawLen i32, an xxh3 of the compressed
                // bytes, and then the compressed bytes. Only the compressed bytes are hashed.
                // rawLen is checked against the decompressed size later, in BlockData.
                if (payload.Length < 16) return false;
                var storedLen = BinaryPrimitives.ReadInt32LittleEndian(payload);
                var rawLen = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(4));
                var hash = BinaryPrimitives.ReadUInt64LittleEndian(payload.AsSpan(8));
                if (storedLen < 0 || rawLen <= 0 || 16 + storedLen > payload.Length) return false;
                if (XxHash3.HashToUInt64(payload.AsSpan(16, storedLen)) != hash) return false;
                // Blocks take consecutive logical offsets in file order, so _blocks stays sorted
                // and gap-free for BlockIndexOf.
                _blocks.Add((recordPos, rawLen, _logicalLength));
                _logicalLength += rawLen;
                return true;

            case KindJournal:
                // The journal hash sits in the last 8 bytes and covers all bytes before it. The
                // fields are read at the same offsets AppendJournal writes them.
                if (payload.Length < JournalPayloadSize) return false;
                var jh = BinaryPrimitives.ReadUInt64LittleEndian(payload.AsSpan(payload.Length - 8));
                if (XxHash3.HashToUInt64(payload.AsSpan(0, payload.Length - 8)) != jh) return false;
                var p = payload.AsSpan();
                var e = new JournalEntry(
                    BinaryPrimitives.ReadInt64LittleEndian(p),
                    (JournalOp)p[8],
                    (JournalKind)p[9],
                    BinaryPrimitives.ReadInt64LittleEndian(p[12..]),
                    BinaryPrimitives.ReadInt64LittleEndian(p[20..]),
                    BinaryPrimitives.ReadInt64LittleEndian(p[28..]),
                    BinaryPrimitives.ReadInt64LittleEndian(p[36..]),
                    BinaryPrimitives.ReadInt64LittleEndian(p[44..]),
                    BinaryPrimitives.ReadInt64LittleEndian(p[52..]),
                    BinaryPrimitives.ReadInt64LittleEndian(p[60..]),
                    BinaryPrimitives.ReadInt64LittleEndian(p[68..]));
                _journal.Add(e);
                // _journalPos keeps the position of the first journal record, not the latest one.
                _journalPos = _journalPos == 0 ? recordPos : _journalPos;  // 初回だけ指標にする
                return true;
            case KindBlockDir:
                // Only the position is kept. The block list is rebuilt from the edit block records
                // themselves, so the directory payload is not parsed here.
                _blockDirPos = recordPos;
                return true;

            case KindSnapshot:
                if (payload.Length < 16) return false;
                var sh = BinaryPrimitives.ReadUInt64LittleEndian(payload.AsSpan(payload.Length - 8));
                if (XxHash3.HashToUInt64(payload.AsSpan(0, payload.Length - 8)) != sh) return false;
                var seq = BinaryPrimitives.ReadInt64LittleEndian(payload);
                var count = BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(8));
                // Each piece takes 25 bytes: a source byte plus three longs. Example: count 2
                // needs 16 + 50 + 8 = 74 bytes. A negative or oversized count rejects the record.
                if (count < 0 || 16 + count * 25 + 8 > payload.Length) return false;
                var pieces = new List<Piece>((int)count);
                int o = 16;
                for (long i = 0; i < count; i++)
                {
                    pieces.Add(new Piece((PieceSource)payload[o],
                        BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(o + 1)),
                        BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(o + 9)),
                        BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(o + 17))));
                    o += 25;
                }
                // A later snapshot record replaces an earlier one, so Snapshot ends up as the last
                // valid one in the file.
                Snapshot = new PieceSnapshot(seq, pieces);
                _snapshotPos = recordPos;
                return true;

            case KindFooter:
                if (payload.Length < 16) return false;
                var fh = BinaryPrimitives.ReadUInt64LittleEndian(payload.AsSpan(8));
                // The footer holds the journal count in bytes 0–7 and its xxh3 in bytes 8–15.
                if (XxHash3.HashToUInt64(payload.AsSpan(0, 8)) != fh) return false;
                footerCount = BinaryPrimitives.ReadInt64LittleEndian(payload);
                return true;
            // An unknown record kind is treated like a corrupt record and ends the scan.
            default: return false;
        }
    }

    // ---------- レコード追記（編集途中の書き込み）----------

    long AppendRecord(uint kind, ReadOnlySpan<byte> payload)
    {
        // Records always go at the current end of the file. After a tail truncation in
        // ScanRecords, that is directly after the last valid record.
        var pos = _fs.Length;
        _fs.Position = pos;
        Span<byte> rh = stackalloc byte[RecordHeaderSize];
        BinaryPrimitives.WriteUInt32LittleEndian(rh, kind);
        BinaryPrimitives.WriteUInt32LittleEndian(rh[4..], (uint)payload.Length);
        _fs.Write(rh);
        _fs.Write(payload);
        _dirty = true;
        return pos;
    }

    /// <summary>追記データを書く（元データは一切触れない）。論理オフセットを返す。
    ///  MaxBlockRaw ごとに圧縮した binary レコードに分けて書く。</summary>
    public long AppendData(ReadOnlySpan<byte> data)
    {
        lock (_gate)
        {
            var logicalStart = _logicalLength;
            // Level 1 favours speed, because compression runs on every append while holding the
            // lock.
            using var cmp = new Compressor(level: 1);
            while (!data.IsEmpty)
            {
                // Data is cut into MaxBlockRaw chunks. Example: 10 MiB becomes blocks of 4, 4 and
                // 2 MiB at logical offsets start, start+4Mi and start+8Mi.
                var take = Math.Min(MaxBlockRaw, data.Length);
                var raw = data[..take];
                var stored = cmp.Wrap(raw).ToArray();
                // Builds the same 16-byte head plus compressed payload that ApplyRecord checks
                // when the file is reopened.
                var block = new byte[16 + stored.Length];
                BinaryPrimitives.WriteInt32LittleEndian(block, stored.Length);
                BinaryPrimitives.WriteInt32LittleEndian(block.AsSpan(4), take);
                BinaryPrimitives.WriteUInt64LittleEndian(block.AsSpan(8), XxHash3.HashToUInt64(stored));
                stored.CopyTo(block.AsSpan(16));
                var pos = AppendRecord(KindEditBlock, block);
                _blocks.Add((pos, take, _logicalLength));
                _logicalLength += take;
                data = data[take..];
            }
            // Returns where the written bytes begin in logical space. Empty input writes nothing
            // and returns the current logical length.
            return logicalStart;
        }
    }

    /// <summary>ジャーナルを1件書く。</summary>
    public void AppendJournal(JournalEntry e)
    {
        lock (_gate)
        {
            // Layout: Seq at 0, Op at 8, Kind at 9, bytes 10–11 left zero, eight longs at 12–75,
            // and an xxh3 of bytes 0–75 at 76.
            var p = new byte[JournalPayloadSize];
            var s = p.AsSpan();
            BinaryPrimitives.WriteInt64LittleEndian(s, e.Seq); s[8] = (byte)e.Op; s[9] = (byte)e.Kind;
            BinaryPrimitives.WriteInt64LittleEndian(s[12..], e.TargetSeq);
            BinaryPrimitives.WriteInt64LittleEndian(s[20..], e.Offset);
            BinaryPrimitives.WriteInt64LittleEndian(s[28..], e.Length);
            BinaryPrimitives.WriteInt64LittleEndian(s[36..], e.EditSrcOffset);
            BinaryPrimitives.WriteInt64LittleEndian(s[44..], e.EditLen);
            BinaryPrimitives.WriteInt64LittleEndian(s[52..], e.UndoSrcOffset);
            BinaryPrimitives.WriteInt64LittleEndian(s[60..], e.UndoLen);
            BinaryPrimitives.WriteInt64LittleEndian(s[68..], e.BatchId);
            BinaryPrimitives.WriteUInt64LittleEndian(s[76..], XxHash3.HashToUInt64(s[..76]));
            var pos = AppendRecord(KindJournal, p);
            if (_journalPos == 0) _journalPos = pos;
            // The entry joins the in-memory journal only after its record is written.
            _journal.Add(e);
        }
    }

    /// <summary>スナップショットを書く。自前 hash で完結。</summary>
    public void WriteSnapshot(long seq, IReadOnlyList<Piece> pieces)
    {
        lock (_gate)
        {
            // 16 bytes of seq and count, then 25 bytes per piece, then an 8-byte hash of
            // everything before it.
            var data = new byte[16 + pieces.Count * 25 + 8];
            BinaryPrimitives.WriteInt64LittleEndian(data, seq);
            BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(8), pieces.Count);
            int o = 16;
            foreach (var pc in pieces)
            {
                data[o] = (byte)pc.Src;
                BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(o + 1), pc.SrcOffset);
                BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(o + 9), pc.Length);
                BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(o + 17), pc.LineCount);
                o += 25;
            }
            BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(o), XxHash3.HashToUInt64(data.AsSpan(0, o)));
            _snapshotPos = AppendRecord(KindSnapshot, data);
            Snapshot = new PieceSnapshot(seq, pieces);
        }
    }

    // ---------- flush ----------

    void WriteBlockDirectory()
    {
        // Layout: block count, then 12 bytes per block (record position and rawLen), then an xxh3
        // of the preceding bytes. Logical offsets are left out because they follow from the order
        // of the blocks.
        var data = new byte[4 + _blocks.Count * 12 + 8];
        BinaryPrimitives.WriteInt32LittleEndian(data, _blocks.Count);
        int o = 4;
        foreach (var (recordPos, rawLen, _) in _blocks)
        {
            BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(o), recordPos);
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(o + 8), rawLen);
            o += 12;
        }
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(o), XxHash3.HashToUInt64(data.AsSpan(0, o)));
        _blockDirPos = AppendRecord(KindBlockDir, data);
    }

    void WriteFooter()
    {
        var data = new byte[16];
        // Stores the journal count at flush time. ScanRecords compares it with the entries that
        // pass their checks on reopen.
        BinaryPrimitives.WriteInt64LittleEndian(data, _journal.Count);
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(8), XxHash3.HashToUInt64(data.AsSpan(0, 8)));
        AppendRecord(KindFooter, data);
    }

    /// <summary>ブロックディレクトリ＋footer＋ヘッダを書いて fsync する。</summary>
    public void Flush()
    {
        lock (_gate)
        {
            // When nothing was appended, only an fsync is needed and no new directory or footer is
            // written.
            if (!_dirty) { _fs.Flush(flushToDisk: true); return; }
            // The directory and footer are made durable before the prefix is rewritten. The new
            // journal count and jump table therefore never point at records that are not yet on
            // disk.
            WriteBlockDirectory();
            WriteFooter();
            _fs.Flush(flushToDisk: true);
            WritePrefix();
            _fs.Flush(flushToDisk: true);
            _dirty = false;
            // Everything loaded or appended is now persisted, so the earlier recovery state no
            // longer applies.
            Recovered = false;
        }
    }

    // ---------- 読み取り ----------

    /// <summary>binary ブロックを伸長して返す（キャッシュ付き）。</summary>
    byte[] BlockData(int index)
    {
        // Callers hold _gate, which protects both the cache and the shared stream position.
        if (_cache.TryGetValue(index, out var cached)) return cached;
        var (recordPos, rawLen, _) = _blocks[index];
        // Skips the record header. The first 4 bytes of the 16-byte head give the compressed
        // length to read.
        _fs.Position = recordPos + RecordHeaderSize;
        var head = new byte[16];
        _fs.ReadExactly(head);
        var stored = new byte[BinaryPrimitives.ReadInt32LittleEndian(head)];
        _fs.ReadExactly(stored);
        using var dec = new Decompressor();
        var raw = dec.Unwrap(stored, int.MaxValue).ToArray();
        // Decompressed size must equal the rawLen recorded for the block, or logical offsets after
        // it would be wrong.
        if (raw.Length != rawLen) throw new InvalidDataException(".ewvz の編集ブロックが壊れています");
        _cache[index] = raw;
        _cacheOrder.Enqueue(index);
        // Example: with four blocks cached, loading a fifth evicts the block cached earliest.
        if (_cacheOrder.Count > CacheCapacity) _cache.Remove(_cacheOrder.Dequeue());
        return raw;
    }

    /// <summary>論理オフセットを含むブロックの添字（二分探索）。無ければ -1。</summary>
    int BlockIndexOf(long logicalOffset)
    {
        // Relies on _blocks being sorted and contiguous, so at most one block contains the offset.
        int lo = 0, hi = _blocks.Count - 1;
        while (lo <= hi)
        {
            int m = (lo + hi) >> 1;
            var (_, rawLen, logicalOff) = _blocks[m];
            if (logicalOffset < logicalOff) hi = m - 1;
            else if (logicalOffset >= logicalOff + rawLen) lo = m + 1;
            else return m;
        }
        return -1;
    }

    /// <summary>追記データを論理オフセットから読む。読めたバイト数を返す。</summary>
    public int ReadData(long logicalOffset, Span<byte> buffer)
    {
        lock (_gate)
        {
            // Negative offsets, empty buffers and offsets at or past the end return 0 without
            // reading.
            if (logicalOffset < 0 || buffer.IsEmpty || logicalOffset >= _logicalLength) return 0;
            int done = 0;
            while (done < buffer.Length)
            {
                var at = logicalOffset + done;
                if (at >= _logicalLength) break;
                int idx = BlockIndexOf(at);
                if (idx < 0) break;
                var blk = _blocks[idx];
                var raw = BlockData(idx);
                // Position inside the decompressed block. Example: block at logical 4194304,
                // reading at 4194400 gives within 96.
                int within = (int)(at - blk.logicalOff);
                // Copies up to the end of this block or the buffer, whichever comes first. The
                // loop then continues into the next block.
                int take = Math.Min(raw.Length - within, buffer.Length - done);
                raw.AsSpan(within, take).CopyTo(buffer[done..]);
                done += take;
            }
            return done;
        }
    }

    /// <summary>追記データの区間に含まれる改行（LF）の数。</summary>
    public long CountNewlinesInData(long offset, long length)
    {
        lock (_gate)
        {
            if (length <= 0) return 0;
            long count = 0;
            // Reads in chunks of at most 1 MiB, so memory use does not grow with the length of the
            // range.
            var buf = new byte[(int)Math.Min(1 << 20, length)];
            long pos = offset;
            long end = offset + length;
            while (pos < end)
            {
                int want = (int)Math.Min(buf.Length, end - pos);
                // ReadData takes _gate again. Monitor locks are re-entrant, so the nested call
                // does not block.
                int got = ReadData(pos, buf.AsSpan(0, want));
                // Stops when no data is returned, so a range reaching past the logical end counts
                // only the bytes that exist.
                if (got <= 0) break;
                var span = buf.AsSpan(0, got);
                while (true)
                {
                    // Only LF bytes are counted. A CR LF pair counts once, and a lone CR is not
                    // counted.
                    int i = span.IndexOf((byte)'\n');
                    if (i < 0) break;
                    count++;
                    span = span[(i + 1)..];
                }
                pos += got;
            }
            return count;
        }
    }

    public void Dispose()
    {
        // Flush errors are swallowed so the stream is still closed. Anything not flushed is
        // detected as recovery on the next open.
        try { Flush(); } catch { }
        _fs.Dispose();
    }
}
