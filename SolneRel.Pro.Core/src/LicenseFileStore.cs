/*
 * Keeps licence rows as a JSON array in one folder and changes them only while Locked holds an
 * exclusive lease on a lock file. Upsert, Remove and Replace all go through Rewrite, which
 * re-reads the current file, drops rows chosen by a key and activation-id predicate, appends new
 * rows and writes the result through AtomicWrite. SaveAll replaces the whole array instead, and
 * CheckWritable tests saving without changing the content. Node builds every stored row with a
 * protected key and a seal, and KeyOf recovers the key when rows are matched.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SolneRel.Core;

namespace SolneRel.Pro.Core;

// 書き換え（置き換え・削除）は複数プロセスから同時に起きうるため、
// ロックファイルで直列化したうえで
// 毎回「最新を読み直して差し引き」作ります。

public static class LicenseFileStore
{
    public const string FileName = "licenses.json";
    public const string LockName = "licenses.lock";

    // 複数プロセスが直列化するためのリース。
    public static T Locked<T>(string folder, Func<T> f, TimeSpan? wait = null)
    {
        Directory.CreateDirectory(folder);

        var lockPath = Path.Combine(folder, LockName);
        // Deadline for getting the lease; with no wait given, retries run for 10 seconds, about
        // 400 tries at 25 ms each.
        var until = DateTime.UtcNow + (wait ?? TimeSpan.FromSeconds(10));
        FileStream? lease = null;

        while (true)
        {
            try
            {
                // FileShare.None makes this open fail with IOException while another process holds
                // the lock file; the lock file itself is never deleted.
                lease = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                break;
            }
            catch (IOException) when (DateTime.UtcNow < until)
            {
                Thread.Sleep(25);
            }
        }

        // Disposing the stream after f returns or throws releases the lease for the next writer.
        using (lease)
        {
            return f();
        }
    }

    public static void Upsert(string folder, LicenseEntryData e)
    {
        // Drops every row with this key, whatever its activation id, then appends e, so the key
        // ends up with a single row placed last.
        Locked(folder, () => Rewrite(folder,
            drop: (key, _) => key == e.Key,
            add: [e]));
    }

    public static int Remove(string folder, string key, string? activationId = null,
        bool matchActivation = false)
    {
        // With matchActivation false, every row for the key is dropped; the result is the number
        // of rows dropped, 0 when none matched.
        return Locked(folder, () => Rewrite(folder,
            drop: (k, id) => k == key && (!matchActivation || id == activationId),
            add: []));
    }

    // 照合できた行だけを差し替える（キーと ActivationId で照合する）。
    public static int Replace(string folder, IReadOnlyList<LicenseEntryData> updated)
    {
        return Locked(folder, () =>
        {
            // 差し替えるキーが実在するか（取消済みの行を復活させない）を
            // 再読み込みで先に確かめる。
            var present = ReadPairs(folder);
            // Only entries that match both the key and the activation id of a stored row are kept;
            // the others are ignored without error.
            var hit = updated.Where(u => present.Any(p => p.key == u.Key
                                                           && p.activationId == u.ActivationId)).ToList();
            if (hit.Count == 0)
            {
                return 0;
            }

            Rewrite(folder,
                drop: (k, id) => hit.Any(u => u.Key == k && u.ActivationId == id),
                add: hit);
            // Returns the number of matched entries, and each replaced row moves to the end of the
            // array.
            return hit.Count;
        });
    }

    // 保存担当 1 か所へ集約するための一括置き換え。
    public static void SaveAll(string folder, IReadOnlyList<LicenseEntryData> entries)
    {
        Locked(folder, () =>
        {
            var arr = new JsonArray();
            foreach (var e in entries)
            {
                arr.Add(Node(e));
            }
            AtomicWrite(Path.Combine(folder, FileName), arr.ToJsonString(Indented));

            // The value only exists to fit the Func<T> that Locked takes.
            return 0;
        });
    }

    // 保存の可否を確かめる。
    // ファイルが今すでに読める時は、内容を書き戻して通す。
    public static void CheckWritable(string folder)
    {
        Locked(folder, () =>
        {
            var path = Path.Combine(folder, FileName);
            var text = SmallFile.ReadForUpdate(path, 16777216);
            if (text is not null)
            {
                // 今ある内容を書き戻して通す。ファイルがあるのに書けない時は伝える。
                SmallFile.WriteText(path, text, 16777216);
            }
            else
            {
                // ファイルが今存在しない。「書けるか」だけ確かめる。
                var probe = Path.Combine(folder, FileName + ".check-" + Guid.NewGuid().ToString("N"));
                using var _ = new FileStream(probe, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 1, FileOptions.DeleteOnClose);
            }

            return 0;
        });
    }

    private static List<(string key, string? activationId)> ReadPairs(string folder)
    {
        var list = new List<(string key, string? activationId)>();
        var path = Path.Combine(folder, FileName);
        if (!SmallFile.CanRead(path, 16777216))
        {
            return list;
        }

        var doc = JsonNode.Parse(SmallFile.ReadText(path, 16777216));
        if (doc is not JsonArray arr)
        {
            return list;
        }

        foreach (var node in arr)
        {
            list.Add(KeyOf(node));
        }

        return list;
    }

    private static (string key, string? activationId) KeyOf(JsonNode? node)
    {
        // A key that is missing, isn't a string, or can't be recovered by Unprotect becomes an
        // empty string.
        var key = node is JsonObject o && o["Key"] is JsonValue kv && kv.TryGetValue<string>(out var k)
            ? LicenseSeal.Unprotect(k) ?? ""
            : "";
        var id = node is JsonObject o2 && o2["ActivationId"] is JsonValue iv && iv.TryGetValue<string>(out var i)
            ? i
            : null;
        return (key, id);
    }

    // 読み直して、指定キーを差し引き、追加分を足して書く（排他内で行う）。
    // 配列でない内容の時は、空から書き始めることを書き手へ伝える。
    private static int Rewrite(string folder, Func<string, string?, bool> drop,
        IReadOnlyList<LicenseEntryData> add)
    {
        var path = Path.Combine(folder, FileName);
        var arr = new JsonArray();
        var dropped = 0;
        var discarded = false;

        var text = SmallFile.ReadForUpdate(path, 16777216);
        if (text is not null)
        {
            JsonNode? doc;
            try
            {
                doc = JsonNode.Parse(text);
            }
            catch (JsonException)
            {
                doc = null;
            }

            if (doc is not JsonArray old)
            {
                // 形式外の内容。新しい配列として再出発する。
                discarded = true;
            }
            else
            {
                // Loops over a snapshot because each node is detached from old; a JsonNode can
                // have only one parent, so it must leave old before arr.Add takes it.
                foreach (var node in old.ToList())
                {
                    old.Remove(node);
                    var (key, id) = KeyOf(node);
                    // Rows with an empty key never reach drop, so rows whose key can't be read are
                    // kept by every rewrite.
                    if (key.Length > 0 && drop(key, id))
                    {
                        dropped++;
                        continue;
                    }

                    arr.Add(node);
                }
            }
        }

        foreach (var e in add)
        {
            arr.Add(Node(e));
        }

        // discarded goes in as keepAnyway and marks a write that starts from an empty array over
        // content that wasn't a JSON array.
        AtomicWrite(path, arr.ToJsonString(Indented), keepAnyway: discarded);

        return dropped;
    }

    public static void AtomicWrite(string path, string text)
    {
        AtomicWrite(path, text, keepAnyway: false);
    }

    // keepAnyway は形式外の内容を捨てて新規に始める側が使う。
    public static void AtomicWrite(string path, string text, bool keepAnyway)
    {
        SmallFile.WriteJson(path, text, 16777216, keepAnyway);
    }

    /// <summary>
    /// The seal covers the plaintext key, tier, status and both tick values; ActivationId is stored
    /// but not signed.
    /// </summary>
    internal static JsonObject Node(LicenseEntryData e) => new()
    {
        // 平文のキーを書かない。
        ["Key"] = LicenseSeal.Protect(e.Key),
        ["ActivationId"] = e.ActivationId,
        ["Tier"] = (int)e.Tier,
        ["LastStatus"] = e.LastStatus,
        ["ExpiresUtcTicks"] = e.ExpiresUtcTicks,
        ["LastValidatedUtcTicks"] = e.LastValidatedUtcTicks,
        ["Seal"] = LicenseSeal.Sign(e.Key, e.Tier, e.LastStatus, e.ExpiresUtcTicks, e.LastValidatedUtcTicks)
    };

    /// <summary>
    /// Shared options, so every write produces indented JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
}
