/*
 * Serves the uvg tools of an MCP server for reading .uwvz logs. The constructor builds the tool
 * schemas once, and Call sends a tool name to Sources, SearchAsync, CountAsync or a cursor
 * continuation. Search and count follow the same path: resolve the source through the sandbox,
 * check the license unless the source is a sample, parse stages and mask, open the .uwvz
 * read-only, run the investigation engine and render a capped JSON envelope under a line and byte
 * Budget. Engine results are kept in a small most-recently-used list keyed by the source file's
 * identity and the query, so cursor pages reuse them. Call turns every exception into a refusal
 * envelope instead of letting it escape.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SolneRel.Core;
using SolneRel.Pro.Core.Investigation;
using SolneRel.Pro.Core.Skeleton;

namespace SolneRel.Pro.Core.Mcp;

/// <summary>
/// uvg: the tools AI assistants call to investigate .uwvz logs. The investigation
/// runs here, inside the configured root folders; only the capped lines come back.
///
/// Nothing here creates, changes or deletes a file: no indexing, no materialize,
/// no convert, no bookmark/session/sidecar/history writes. .uwvz are materialized
/// with SkipCreate, so a missing .uwvg is never created.
/// </summary>
public sealed class UvgTools
{
    /// <summary>Marks the structured result inside the tool text.</summary>
    public const string EnvelopeKey = "uvg";

    /// <summary>
    /// Hit cap handed to the investigation engine when the constructor gets a maxHits of zero or
    /// less. The same value enters every cache key and the hit-limit notice text.
    /// </summary>
    public const int DefaultMaxHits = 16_000_000;

    /// <summary>
    /// Line cap used when no UvgLimits is given. uvg_search's limit and uvg_count's top are both
    /// clamped to the configured MaxLines, whatever the caller asks for.
    /// </summary>
    public const int DefaultMaxLines = 10_000;
    /// <summary>
    /// Number of .uwvz entries per uvg_sources page. Collect stops scanning working folders once
    /// offset + MaxSources entries are found. The offset argument's upper bound subtracts this
    /// value, so offset + MaxSources cannot overflow int.
    /// </summary>
    public const int MaxSources = 200;

    /// <summary>
    /// File entries allowed in one uvg_sources answer. The count is shared by every .uwvz on the
    /// page through a single FileBudget, not granted per .uwvz.
    /// </summary>
    public const int MaxFiles = 1000;

    /// <summary>Cap on the context lines per hit.</summary>
    const int MaxContext = 50;

    readonly UvgSandbox _sandbox;
    readonly Func<LicenseFeatures> _license;
    readonly UvgLimits _limits;
    /// <summary>
    /// Real path of the samples folder, or null when none was given or the folder did not exist at
    /// construction. Null turns off every sample branch: IsSample, the sample listing and the extra
    /// allowed folder in IsNewer.
    /// </summary>
    readonly string? _samples;
    /// <summary>
    /// Hit cap actually in force. It is always positive after the constructor runs.
    /// </summary>
    readonly int _maxHits;

    /// <summary>
    /// Continuation tool for every paged result here.
    /// </summary>
    public const string NextTool = "uvg_next";

    /// <summary>How uvg is introduced to a client that reads the instructions block.</summary>
    public const string Instructions =
        "UwVGrep（uvg）で、大きなログ・テキストを索引（.uwvz）から調べるツールです。調べるのは利用者の PC の中で、返した抜粋だけが AI に渡ります。\n" +
        "どのツールを使うか:\n" +
        "- どの .uwvz があるか・中に何のファイルが入っているか → uvg_sources（最初に呼ぶ。同梱のサンプルも出る。\n" +
        "  収録ファイルが多い .uwvz は files を一部だけ返す。fileCount・fileBytes・fileLines は全部の値）\n" +
        "- **決まった語の件数**（「ERROR は何件・WARN は何件」のように、数える語が分かっている）→ 語ごとに uvg_search を呼び、total を使う\n" +
        "  （limit: 0 にすると行を返さず件数だけが返る。行の中身〔メールアドレスなど〕が AI に渡らず、速い）。uvg_count より速い。uvg_count は、値を取り出して種類ごとに数えるとき（どんな値があるか分からないとき）に使う\n" +
        "- 行を探す・前後を見る・「開始〜終了」の範囲を取り出す → uvg_search\n" +
        "- 「どの値が何件か」「上位 N 件」「最初に出た所」 → uvg_count（件数は AI が数えず、このツールの値を使う）\n" +
        "決まり:\n" +
        "- 読めるのは許可フォルダの中の .uwvz と同梱のサンプルだけです。.uwvz を作る・更新する・消す・ファイルに書くことはしません\n" +
        "  （.uwvz が無い・古いときは、利用者に UwVGrep の画面か uvg convert で作ってもらってください。stale: true は元ファイルの方が新しい印）。\n" +
        "- 返す量には上限があります（既定 1 万行・64 KiB。ふつうはバイト数の方で先に切れます）。続きがあるときは応答に nextCursor が付きます。それをそのまま uvg_next に渡すと続きが返ります\n" +
        "  （nextCursor が無くなれば最後まで取り終わっています。uvg_search は nextOffset を offset に入れて呼び直しても同じです）。\n" +
        "  検索・集計の結果はサーバーが覚えているので、続きは検索をやり直さずに返ります（cached: true）。\n" +
        "  total・distinct・matches と、uvg_sources の fileCount・fileBytes・fileLines は、全部の件数・合計です（返した分だけの数ではありません）。\n" +
        "  resultStatus が searchTruncated のときは検索そのものが途中で打ち切られているので、件数を「全部」と言わないでください。\n" +
        "- 行番号（line）は収録ファイル（file）の中の 1 始まりの行番号です。\n" +
        "- IP アドレスやメールアドレスなどを AI に渡したくないときは mask を付けてください（返す文字にだけ効く。検索の判定は元の文字で行う）。\n" +
        "- 正規表現は .NET の書き方です。1 行の一致に 2 秒より長くかかる式は打ち切ります。\n" +
        "- license_required が返ったら、UwVGrep のライセンス（試用を含む）が要ることと、UwVGrep の設定の「ライセンス」から登録できることを伝えてください。\n" +
        "  ライセンスが無くても uvg_sources と、同梱のサンプル（sample: true）への uvg_search・uvg_count は使えます。";

    /// <summary>mask の組み込みの式。</summary>
    const string Ipv4 = @"(?<![0-9.])(?:[0-9]{1,3}\.){3}[0-9]{1,3}(?![0-9.])";

    /// <summary>
    /// Built-in ipv6 mask. The outer lookbehind and lookahead refuse a match that touches further
    /// hex digits or colons, so a piece of a longer token is not masked. The three alternatives
    /// cover a full eight-group address, a form with "::" after one to seven groups, and a form
    /// that starts with "::".
    /// </summary>
    const string Ipv6 =
        @"(?<![0-9A-Fa-f:.])" +
        @"(?:(?:[0-9A-Fa-f]{1,4}:){7}[0-9A-Fa-f]{1,4}" +
        @"|(?:[0-9A-Fa-f]{1,4}:){1,7}:(?:[0-9A-Fa-f]{1,4}(?::[0-9A-Fa-f]{1,4}){0,6})?" +
        @"|::[0-9A-Fa-f]{1,4}(?::[0-9A-Fa-f]{1,4}){0,6})" +
        @"(?![0-9A-Fa-f:])";

    /// <summary>
    /// Built-in email mask: a local part, "@", and a domain with at least one dot-separated label
    /// after the first.
    /// </summary>
    const string Email = @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9\-]+(?:\.[A-Za-z0-9\-]+)+";

    public UvgTools(UvgSandbox sandbox, Func<LicenseFeatures> license,
        UvgLimits? limits = null, string? samplesFolder = null, int maxHits = 0)
    {
        _sandbox = sandbox;
        _license = license;
        // Limits without an explicit value use DefaultMaxLines together with
        // UvgLimits.DefaultMaxBytes.
        _limits = limits ?? new UvgLimits(DefaultMaxLines, UvgLimits.DefaultMaxBytes);
        // The samples folder is resolved to its real path once, so later IsUnder checks compare
        // resolved paths. A folder that does not exist is treated as no samples at all.
        _samples = samplesFolder != null && Directory.Exists(samplesFolder)
            ? UvgSandbox.RealPath(Path.GetFullPath(samplesFolder))
            : null;
        // Any non-positive maxHits, including the default 0, falls back to DefaultMaxHits.
        _maxHits = maxHits > 0 ? maxHits : DefaultMaxHits;
        // Tools are built from the final limits, so the defaults and caps written into the
        // descriptions match the configured MaxLines and MaxBytes.
        Tools = BuildTools(_limits);
    }

    public IReadOnlyList<McpTool> Tools { get; }

    /// <summary>
    /// Builds the JSON Schema input definitions for the tools. The local helpers produce schema
    /// fragments for strings, booleans, string arrays, stage lists and masks. The class-level
    /// Integer and Tool helpers add minimum values and the required list. The continuation tool
    /// comes from McpCursor.Tool, keyed by the envelope name.
    /// </summary>
    static IReadOnlyList<McpTool> BuildTools(UvgLimits limits)
    {
        static JsonObject Str(string d) => new()
        {
            ["type"] = "string",
            ["description"] = d,
        };

        static JsonObject Bool(string d) => new()
        {
            ["type"] = "boolean",
            ["description"] = d,
        };

        static JsonObject StrList(string d) => new()
        {
            ["type"] = "array",
            ["items"] = new JsonObject { ["type"] = "string" },
            ["description"] = d,
        };

        // Each stage item may carry any stage key, and the schema has no rule that exactly one of
        // grep, seq, head or tail appears. ParseStages enforces that rule and rejects the
        // misplaced modifiers.
        static JsonObject Stages(string d) => new()
        {
            ["type"] = "array",
            ["minItems"] = 1,
            ["description"] = d,
            ["items"] = new JsonObject
            {
                ["type"] = "object",
                ["description"] = "段を 1 つ。grep・seq・head・tail のどれか 1 つだけを書く",
                ["properties"] = new JsonObject
                {
                    ["grep"] = Str("探す語（regex: true なら正規表現）。2 段目以降は前の段の結果の中から探す"),
                    ["regex"] = Bool("grep を正規表現として扱う"),
                    ["ignoreCase"] = Bool("grep の大文字・小文字を区別しない"),
                    ["invert"] = Bool("grep に当たらない行を残す"),
                    ["word"] = Bool("grep を語として探す（語の一部には当てない）"),
                    ["seq"] = StrList("この順に現れる語（2 つ以上）。例 [\"job start\", \"job end\"]"),
                    ["range"] = Bool("seq の最初の語の行から最後の語の行までを 1 つのブロックとして取り出す"),
                    ["maxLines"] = Integer("range のブロックの最大行数（大きいブロックを取り出さない）", 1),
                    ["head"] = Integer("先頭から最大 N 件", 1),
                    ["tail"] = Integer("末尾から最大 N 件", 1),
                },
                ["additionalProperties"] = false,
            },
        };

        // A mask item is either one of the three built-in names or a {pattern, replace} object
        // with pattern required. ParseMask accepts exactly these two forms.
        static JsonObject Mask()
        {
            // The same three names are matched in ParseMask's switch, which maps each one to its
            // built-in expression.
            var order = new[] { "ipv4", "ipv6", "email" };
            return new JsonObject
            {
                ["type"] = "array",
                ["description"] = "返す文字の中で伏せるもの。名前（\"ipv4\"・\"ipv6\"・\"email\"）か、" +
                    "{ \"pattern\": 正規表現, \"replace\": 置き換える文字 }。検索の判定は伏せる前の文字で行う",
                ["items"] = new JsonObject
                {
                    ["anyOf"] = new JsonArray
                    {
                        new JsonObject
                        {
                            ["type"] = "string",
                            ["enum"] = McpStdioServer.Strings(order),
                        },
                        new JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JsonObject
                            {
                                ["pattern"] = Str("伏せる所の正規表現"),
                                ["replace"] = Str("置き換える文字（既定 ***。$1 で式の ( ) を使える）"),
                            },
                            ["required"] = McpStdioServer.Strings(new[] { "pattern" }),
                            ["additionalProperties"] = false,
                        },
                    },
                },
            };
        }

        // Shared descriptions for the source and files parameters of uvg_search and uvg_count.
        const string SourceDoc = ".uwvz のパス（uvg_sources の path。許可フォルダの中か同梱のサンプル）";
        const string FilesDoc = "収録ファイルの絞り込み（uvg_sources の files の name。省くと全部）";

        // Tool order here is the order clients see. uvg_sources comes first, matching the
        // instructions that tell clients to call it first.
        McpTool[] tools =
        [
            new McpTool("uvg_sources", "調べられる .uwvz の一覧",
                $"許可フォルダの中（と同梱のサンプル）にある .uwvz を一覧する。.uwvz ごとに、パス・" +
                "収録ファイル（名前・大きさ・行数）・作成日時・stale（元ファイルの方が新しい。元ファイルが" +
                "許可フォルダの外か見つからないなら null＝調べていない）・sample（同梱のサンプル）を返す。" +
                "使うとき: 最初に、何を調べられるかを知るため／uvg_search・uvg_count に渡す source を決めるため。" +
                "使わないとき: 行の中身を見たいとき（uvg_search）。" +
                $"読むだけ・ライセンスが無くても使える。" +
                $"収録ファイル（files）は 1 回に {MaxFiles:N0} 本・バイト数の上限（既定 64 KiB）まで。fileCount・fileBytes・fileLines は全部の収録ファイルの値で、" +
                "filesTruncated: true なら返したのは一部（filesReturned 本）。続きは nextCursor を uvg_next に渡す。",
                Tool(new JsonObject
                {
                    ["folder"] = Str("探すフォルダ（許可フォルダの中。省くと許可フォルダ全部）"),
                    ["offset"] = Integer($"何個目の .uwvz から返すか（0 始まり。1 回に {MaxSources} 個まで。続きは nextCursor を uvg_next に）", 0),
                    ["fileOffset"] = Integer("返す .uwvz の収録ファイルの何個目から返すか（0 始まり。続きは nextCursor を uvg_next に）", 0),
                }), true),

            new McpTool("uvg_search", "行を探す・範囲を取り出す",
                ".uwvz の中から行を探して返す。stages を書いた順に当てる（grep で絞る → さらに grep で絞る → head で先頭だけ、など）。" +
                "seq と range: true で「開始の語の行から終了の語の行まで」をブロックとして取り出せる。" +
                "context で前後の行も返す。" +
                "使うとき: エラーの行を見たい・ある処理の開始から終了までを見たい・ある語を含む行の前後を見たいとき。" +
                "使わないとき: 値ごとの件数の上位を知りたいとき（uvg_count）。ある語を含む行の件数だけが要るときは、limit: 0 で呼んで total を使う（行を返さない。速く、行の中身が渡らない）。" +
                "total は当たった全部の件数。返す量には上限があり、続きがあれば nextCursor が付く（uvg_next に渡す。nextOffset を offset に入れても同じ）。読むだけ。",
                Tool(new JsonObject
                {
                    ["source"] = Str(SourceDoc),
                    ["files"] = StrList(FilesDoc),
                    ["stages"] = Stages("順に当てる段。例 [{\"grep\":\" 503 \"},{\"grep\":\"retry\",\"ignoreCase\":true},{\"head\":20}]"),
                    ["context"] = Integer($"当たった行の前後 N 行も返す（0〜{MaxContext}。range のブロックには付かない）", 0),
                    ["mask"] = Mask(),
                    ["limit"] = Integer($"返す最大行数（0 なら行を返さず件数だけ。既定 {limits.MaxLines:N0}・上限 {limits.MaxLines:N0}）"),
                    ["maxBytes"] = Integer($"返す本文の最大バイト数（既定 {limits.MaxBytes:N0}・上限 {limits.MaxBytes:N0}。足りないときは nextCursor で続きを取る）", 1024),
                    ["offset"] = Integer("先頭から何件を飛ばすか（既定 0。続きは nextCursor を uvg_next に渡す。nextOffset を offset に入れても同じ）", 0),
                }, "source", "stages"), true),

            new McpTool("uvg_count", "値ごとの件数（上位）",
                "stages で絞った行に key（正規表現）を当て、最初の ( ) の中身（( ) が無ければ当たった所全体）ごとに" +
                "行数を数えて、上位を返す。1 行に同じ値が何回出ても 1 回と数える。値ごとに、最初に出た所（file・" +
                "line）も返す。" +
                "使うとき: 「503 を出した処理の上位 5 件」「どの IP が多いか」「レベルごとの件数」など、" +
                "件数・順位・最初の発生箇所を知りたいとき。" +
                "使わないとき: 行そのものを読みたいとき（uvg_search）。数える語が決まっているとき（ERROR・WARN・INFO の件数など）は、語ごとに uvg_search を呼んで total を使う方が速い（limit: 0 で件数だけ）。件数は AI が数えずツールの値を使う。" +
                "distinct は値の種類の数・matches は値が取れた行数（どちらも全部の数）。上位の続きがあれば nextCursor が付く（uvg_next に渡す）。読むだけ。",
                Tool(new JsonObject
                {
                    ["source"] = Str(SourceDoc),
                    ["files"] = StrList(FilesDoc),
                    ["stages"] = Stages("数える前に絞る段（uvg_search と同じ書き方。1 つ以上）。例 [{\"grep\":\" 503 \"}]"),
                    ["key"] = Str("数える値を取り出す正規表現。例 path=(\\S+)・job=(\\w+)・(ERROR|WARN|INFO)"),
                    ["top"] = Integer("上位何件を返すか（既定 20。distinct は全部の種類の数）", 1),
                    ["offset"] = Integer("順位で何件飛ばすか（既定 0。続きは nextCursor を uvg_next に渡す。nextOffset を offset に入れても同じ）", 0),
                    ["sort"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = McpStdioServer.Strings(new[] { "count", "value" }),
                        ["description"] = "並び。count＝件数の多い順（既定）・value＝値の順",
                    },
                    ["mask"] = Mask(),
                }, required: ["source", "stages", "key"]), true),

            McpCursor.Tool(NextTool, EnvelopeKey),
        ];

        return tools;
    }

    /// <summary>
    /// Single entry point for every tool call. The async search and count run on the thread pool
    /// and are blocked on, so callers get a finished JsonObject. Any exception, including ones
    /// wrapped by the blocking wait, is turned into an envelope by Failure.
    /// </summary>
    public JsonObject Call(string name, JsonObject arguments)
    {
        try
        {
            // The continuation tool hands the cursor to McpCursor.Follow with the Pageable list
            // and this same Call method. A null result means the cursor could not be read and
            // becomes an invalid_input refusal.
            return name switch
            {
                "uvg_sources" => Sources(arguments),
                "uvg_search" => Task.Run(() => SearchAsync(arguments)).GetAwaiter().GetResult(),
                "uvg_count" => Task.Run(() => CountAsync(arguments)).GetAwaiter().GetResult(),
                NextTool => McpCursor.Follow(arguments, Pageable, Call)
                    ?? Refused(name, "invalid_input",
                        "cursor が読めません。前の応答の nextCursor をそのまま渡してください", null),
                _ => Refused(name, "invalid_input", $"知らないツールです: {name}", null),
            };
        }
        catch (Exception e)
        {
            // Exceptions end here, so a failed tool still returns a well-formed envelope carrying
            // the tool name and a status.
            return Failure(name, e);
        }
    }

    /// <summary>Tools a cursor may continue.</summary>
    static readonly string[] Pageable = ["uvg_sources", "uvg_search", "uvg_count"];

    // ---- the structured result inside the tool text ("uvg": {...}) ----

    static JsonObject Envelope(string tool, string status) => new()
    {
        [EnvelopeKey] = "1",
        ["tool"] = tool,
        ["status"] = status,
    };

    /// <summary>
    /// A refusal. The text leads with the reason and the next step, so a client that
    /// only shows content[0].text still tells the model what to do.
    /// </summary>
    static JsonObject Refused(string tool, string status, string message,
        IReadOnlyList<string>? missing = null)
    {
        // The error text and the optional missing list sit beside the standard envelope keys.
        // Summarize reads error back by status.
        var result = Envelope(tool, status);
        result["error"] = message;
        if (missing != null)
            result["missing"] = McpStdioServer.Strings(missing);
        return result;
    }

    /// <summary>
    /// Per-line regex match limit, as reported to the caller.
    /// </summary>
    public static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Maps an exception to a refusal envelope. Refusals carry their own status and missing list.
    /// Regex timeouts and running out of memory get advice in the message. File and format errors
    /// pass their message through. Anything else is reported with its type name.
    /// </summary>
    static JsonObject Failure(string tool, Exception e)
    {
        // An AggregateException can wrap the real failure; unwrap it so things that
        // would otherwise be a generic "failed" come back as invalid_input.
        if (e is AggregateException ag && ag.InnerExceptions is [{ } inner, ..])
            return Failure(tool, inner);

        // Arms are tested top to bottom, so an exception matching an earlier arm never reaches a
        // later one. A pattern rejected as an ArgumentException during the call becomes
        // invalid_input, not failed.
        return e switch
        {
            ToolRefusedException refused =>
                Refused(tool, refused.Status, refused.Message, refused.Missing),
            RegexMatchTimeoutException =>
                Refused(tool, "failed",
                    $"正規表現の一致に時間がかかりすぎたので打ち切りました（1 行の一致に {RegexTimeout.TotalSeconds:0} 秒まで）。" +
                    $"式を簡単にしてください"),
            ArgumentException ae =>
                Refused(tool, "invalid_input", ae.Message),
            OutOfMemoryException =>
                Refused(tool, "failed",
                    "当たる行が多すぎてメモリに収まりません。stages で絞るか head を付けてください"),
            IOException or InvalidDataException or NotSupportedException or UnauthorizedAccessException =>
                Refused(tool, "failed", e.Message),
            _ => Refused(tool, "failed", $"{e.GetType().Name}: {e.Message}"),
        };
    }

    /// <summary>The mask of one uvg_search, passed by reference while lines are written.</summary>
    struct HitMask
    {
        /// <summary>
        /// Null means no mask was given. TransformText then returns the text unchanged.
        /// </summary>
        public OutputMasker? masker;
    }

    /// <summary>
    /// Checks the resolved path against the samples folder. It is false whenever there is no
    /// samples folder.
    /// </summary>
    bool IsSample(string realPath) => _samples != null && UvgSandbox.IsUnder(realPath, _samples);

    /// <summary>The existing .uwvz behind a source argument. UvgSandbox.Resolve owns the storage-boundary checks.</summary>
    (string Path, bool Sample) Source(ToolArgs a)
    {
        // Resolves the source argument, letting the samples folder count as allowed. The extension
        // and existence checks run on the resolved path, not on the text the caller passed. The
        // returned sample flag decides whether a license is needed.
        string requested = a.Required("source");
        string path = _sandbox.Resolve(requested, _samples)
            ?? throw a.Invalid(_sandbox.Refusal(requested));
        if (!path.EndsWith(".uwvz", StringComparison.OrdinalIgnoreCase))
        {
            throw a.Invalid("source は .uwvz を渡してください（uvg_sources の path）: " + requested +
                "。.uwvz が無いときは、利用者に UwVGrep の画面か uvg convert で作ってもらってください");
        }
        if (!File.Exists(path))
            throw a.Invalid(".uwvz がありません: " + requested);
        return (path, IsSample(path));
    }

    /// <summary>
    /// Sample sources never need a license. Otherwise the license delegate is read on each call, so
    /// a license registered while the server runs applies from the next call.
    /// </summary>
    void RequireLicense(bool sample)
    {
        if (sample || _license().CanView)
            return;
        throw new ToolRefusedException("license_required",
            "この操作には UwVGrep のライセンスが必要です（試用中も可）。" +
            UvgLicenseIds.HowToGetViewJa +
            "ライセンスが無くても、uvg_sources と、同梱のサンプル（sample: true）への uvg_search・uvg_count は使えます", null);
    }

    /// <summary>
    /// The stages of a pipeline from the arguments. Shape rules are the engine's
    /// (PipelineRules.Validate); this only makes sure every entry names exactly
    /// one stage.
    /// </summary>
    internal static List<PipelineStage> ParseStages(ToolArgs a)
    {
        // A missing stages argument is reported as missing_parameters with the name listed. A
        // present but empty array is invalid_input.
        var array = a.Array("stages")
            ?? throw new ToolRefusedException("missing_parameters", "stages が要ります（段を 1 つ以上）", ["stages"]);
        if (array.Count == 0)
            throw a.Invalid("stages に段を 1 つ以上書いてください（例 [{\"grep\":\"ERROR\"}]）");

        const string names = "grep・seq・head・tail";
        var stages = new List<PipelineStage>();
        for (int i = 0; i < array.Count; i++)
        {
            if (array[i] is not JsonObject stageObject)
                throw a.Invalid($"stages の {i + 1} 番目はオブジェクトで渡してください");

            // Each stage object gets its own ToolArgs, carrying a label naming its 1-based
            // position and the full list of stage keys. Errors from it point at that stage.
            var stage = new ToolArgs(stageObject, $"stages の {i + 1} 番目",
                "grep", "regex", "ignoreCase", "invert", "word", "seq", "range", "maxLines", "head", "tail");
            // Counts how many of the four stage-kind keys are present. For example
            // {"grep":"a","head":5} gives 2 and is refused.
            var used = new[] { "grep", "seq", "head", "tail" }.Where(stage.Has).ToList();
            if (used.Count != 1)
                throw stage.Invalid(names + " のどれか 1 つだけを書いてください");

            if (stage.Has("grep"))
            {
                // range and maxLines only make sense on a seq block.
                if (stage.Has("range") || stage.Has("maxLines"))
                    throw stage.Invalid("range・maxLines は seq の段に書いてください");
                // An empty or missing grep string is refused rather than passed to the engine as a
                // match-everything pattern.
                string pattern = stage.Str("grep") is { Length: > 0 } g ? g
                    : throw stage.Invalid("grep の語が空です");
                bool regex = stage.Bool("regex");
                // The regex is compiled only to validate it here. The engine receives the pattern
                // text, not the compiled object.
                if (regex)
                    CheckRegex(stage, "grep", pattern);
                // One GrepStage carries all four grep modifiers. Each modifier reads as false when
                // it is absent.
                stages.Add(new GrepStage(pattern,
                    IgnoreCase: stage.Bool("ignoreCase"),
                    Regex: regex,
                    Word: stage.Bool("word"),
                    Invert: stage.Bool("invert")));
            }
            else
            {
                if (stage.Has("regex") || stage.Has("ignoreCase") || stage.Has("invert") || stage.Has("word"))
                    throw stage.Invalid("regex・ignoreCase・invert・word は grep の段に書いてください");
                if (stage.Has("seq"))
                {
                    var words = stage.Strings("seq");
                    if (words.Count < 2)
                        throw stage.Invalid("seq には語を 2 つ以上並べてください（例 [\"start\",\"end\"]）");
                    // A seq with range: true becomes two pipeline stages, a SeqStage followed by a
                    // RangeStage. maxLines falls back to RangeStage.DefaultMaxLines and is refused
                    // on a seq without range.
                    stages.Add(new SeqStage(words));
                    if (stage.Bool("range"))
                        stages.Add(new RangeStage(stage.Int("maxLines", 1, int.MaxValue) ?? RangeStage.DefaultMaxLines));
                    else if (stage.Has("maxLines"))
                        throw stage.Invalid("maxLines は range: true のときだけ書けます");
                }
                else
                {
                    if (stage.Has("range") || stage.Has("maxLines"))
                        throw stage.Invalid("range・maxLines は seq の段に書いてください");
                    // The exactly-one check above guarantees that head or tail is present in this
                    // branch, and the null-forgiving Value relies on that. Both must be at least
                    // 1.
                    stages.Add(stage.Has("head")
                        ? new HeadStage(stage.Int("head", 1, int.MaxValue)!.Value)
                        : new TailStage(stage.Int("tail", 1, int.MaxValue)!.Value));
                }
            }
        }
        return stages;
    }

    /// <summary>
    /// Compiles the pattern after RegexDialect.Normalize with culture-invariant options, the same
    /// normalization the pattern gets before use. A parse error becomes an invalid-input refusal
    /// that quotes the pattern and the parser's message.
    /// </summary>
    static void CheckRegex(ToolArgs a, string what, string pattern)
    {
        try
        {
            _ = new Regex(RegexDialect.Normalize(pattern), RegexOptions.CultureInvariant);
        }
        catch (ArgumentException e)
        {
            throw a.Invalid($"{what} の式が正規表現として正しくありません: {pattern}（{e.Message}）");
        }
    }

    /// <summary>
    /// The mask argument: built-in names or { pattern, replace } entries.
    /// A pattern that OutputMasker.Check rejects refuses the call.
    /// </summary>
    static OutputMasker? ParseMask(ToolArgs a)
    {
        // A missing or empty mask array gives no masker, so texts are returned unchanged and the
        // envelope reports masked: false.
        var array = a.Array("mask");
        if (array == null || array.Count <= 0)
            return null;

        var stages = new List<MaskStage>();
        for (int i = 0; i < array.Count; i++)
        {
            // A JSON string item is taken as a built-in name. Anything that is neither a string
            // nor an object is refused and named by its 1-based position.
            if (array[i] is JsonValue v && v.TryGetValue<string>(out var name))
            {
                // Entries are applied in the order given. Built-in names replace a match with a
                // tag naming the kind.
                stages.Add(name switch
                {
                    "ipv4" => new MaskStage(Ipv4, "<ipv4>"),
                    "ipv6" => new MaskStage(Ipv6, "<ipv6>"),
                    "email" => new MaskStage(Email, "<email>"),
                    _ => throw a.Invalid("mask の名前は ipv4・ipv6・email のどれかです: " + name),
                });
                continue;
            }
            if (array[i] is not JsonObject m)
                throw a.Invalid($"mask の {i + 1} 番目は名前か {{ pattern, replace }} で渡してください");
            var entry = new ToolArgs(m, $"mask の {i + 1} 番目", "pattern", "replace");
            string pattern = entry.Str("pattern") is { Length: > 0 } p ? p : throw entry.Invalid("pattern が要ります");
            // OutputMasker.Check returns null for an acceptable pattern. Otherwise the first tuple
            // item is the refusal message.
            if (OutputMasker.Check(pattern) is { } rejected)
                throw entry.Invalid(rejected.Item1);
            // An entry without replace is replaced by "***".
            stages.Add(new MaskStage(pattern, entry.Str("replace") ?? "***"));
        }
        return new OutputMasker(stages);
    }

    // ---- shared ----

    /// <summary>Opens a current .uwvz for reading without creating anything beside it.</summary>
    static Task<Opened> OpenAsync(string path, CancellationToken ct)
    {
        // The version check runs before anything is opened, so an old or damaged .uwvz is refused
        // with advice to rebuild it.
        if (!UwvzLayout.IsCurrentVersion(path))
            throw new InvalidDataException("この .uwvz は古い形式か壊れていて読めません: " + path +
                "。利用者に UwVGrep の画面か uvg convert で作り直してもらってください");
        ct.ThrowIfCancellationRequested();
        // Set before every open, so opening never creates a missing companion section.
        ExtraSections.SkipCreate = true;
        var input = InvestigationIo.OpenUwvzOnly(path);
        try
        {
            // The name used for a .uwvz without a file map comes from the sidecar's primary source
            // when it has one, else from the .uwvz file name.
            string singleName = SidecarMetadata.Read(path)?.PrimarySource?.Name is { Length: > 0 } primary
                ? primary : Path.GetFileName(path);
            // The work is synchronous. A completed task is returned only to fit the async callers.
            return Task.FromResult(new Opened(input, singleName));
        }
        catch
        {
            // If the sidecar read throws, the session is disposed before rethrowing so the opened
            // input does not stay open. Once Opened is returned, it owns the session.
            input.Session.DisposeAsync().AsTask().GetAwaiter().GetResult();
            throw;
        }
    }

    /// <summary>
    /// The lines to skip for a files argument; null when every file is selected.
    /// A name matches an inner file by its full name or its file name.
    /// </summary>
    static Func<long, bool>? SkipFor(ToolArgs a, Opened opened)
    {
        // Builds a per-line skip predicate from the files argument. Each wanted name selects every
        // inner file whose full name or bare file name equals it (ordinal), so "x.log" selects
        // both "a/x.log" and "b/x.log". A name matching nothing refuses the call and lists up to
        // 20 inner names.
        var wanted = a.Strings("files");
        if (wanted == null || wanted.Count <= 0)
            return null;

        var names = opened.Names;
        var selected = new bool[names.Count];
        foreach (string name in wanted)
        {
            int matched = 0;
            for (int i = 0; i < names.Count; i++)
            {
                if (string.Equals(names[i], name, StringComparison.Ordinal)
                    || string.Equals(Path.GetFileName(names[i]), name, StringComparison.Ordinal))
                {
                    selected[i] = true;
                    matched++;
                }
            }
            if (matched == 0)
            {
                throw a.Invalid("files の " + name + " は、この .uwvz の収録ファイルにありません（収録: " +
                    string.Join("・", names.Take(20)) +
                    (names.Count > 20 ? $" ほか {names.Count - 20} 本" : "") + "）");
            }
        }
        // Selecting every file is the same as no filter, so the engine scans without a predicate.
        if (selected.All(x => x))
            return null;
        // Without a file map there is a single inner file, and no per-line filter is applied.
        if (opened.Input.Map is not { } map)
            return null;
        // The predicate returns true, meaning skip, for each document line whose file was not
        // selected.
        return line => !selected[map.IndexOf(line)];
    }

    /// <summary>The texts of the given lines, in the given order.</summary>
    static string[] ReadLines(BulkLineReader reader, IReadOnlyList<long> lines, CancellationToken ct)
    {
        // Lines are first turned into byte offsets and then read in chunks. The output keeps the
        // order of the input list, so callers can pair texts with their line numbers by index.
        if (lines.Count == 0)
            return [];
        long[] offsets = reader.LinesToOffsets(lines, null, ct);
        var texts = new List<string>(lines.Count);
        foreach (string[] chunk in reader.ReadLines(offsets, null, ct))
            texts.AddRange(chunk);
        return texts.ToArray();
    }

    /// <summary>
    /// Wraps an opened input and translates the document's 0-based global line numbers into a file
    /// name and a 1-based line within that file. Disposing it disposes the session.
    /// </summary>
    sealed class Opened(OpenedInput input, string singleName) : IAsyncDisposable
    {
        public OpenedInput Input { get; } = input;
        public DocumentSession Session => Input.Session;
        /// <summary>
        /// An unknown line count reads as 0. Bounds then gives (0, -1) for a .uwvz without a map.
        /// </summary>
        public long TotalLines { get; } = input.Session.Document.TotalLines ?? 0L;

        /// <summary>File names of this .uwvz.</summary>
        public IReadOnlyList<string> Names => Input.Map?.Names ?? [singleName];

        /// <summary>File name and the line number inside that file (1-based).</summary>
        public (string Name, long Line) Locate(long line)
        {
            if (Input.Map is not { } map)
                return (singleName, line + 1);
            var (name, n) = map.Locate(line);
            return (name, n + 1);
        }

        /// <summary>First and last line of the file that holds <paramref name="line"/>.</summary>
        public (long First, long Last) Bounds(long line)
        {
            if (Input.Map is not { } map)
                return (0, TotalLines - 1);
            int index = map.IndexOf(line);
            long first = map.FirstLineOf(index);
            long last = index + 1 < map.Count ? map.FirstLineOf(index + 1) - 1 : TotalLines - 1;
            return (first, Math.Max(first, last));
        }

        public ValueTask DisposeAsync() => Session.DisposeAsync();
    }

    /// <summary>What is left for file entries in one uvg_sources answer.</summary>
    sealed class FileBudget(int files, int bytes)
    {
        /// <summary>
        /// Remaining file entries and bytes. Forced takes can drive both below zero.
        /// </summary>
        public int Files = files;
        public long Bytes = bytes;

        /// <summary>
        /// Charges the UTF-8 size of the serialized entry plus one byte for its separator. With
        /// force set, the entry is taken even if it overruns the budget, which lets a page always
        /// carry at least one file.
        /// </summary>
        public bool Take(JsonObject file, bool force)
        {
            int size = Encoding.UTF8.GetByteCount(McpStdioServer.Serialize(file)) + 1;
            if (!force && (Files <= 0 || size > Bytes))
                return false;
            Files--;
            Bytes -= size;
            return true;
        }
    }


    /// <summary>
    /// Lists the .uwvz under the chosen roots, then the samples, and describes one page of them.
    /// Files of a single .uwvz can span pages, so the cursor carries both a source offset and a
    /// file offset within the first .uwvz of the next page.
    /// </summary>
    JsonObject Sources(JsonObject arguments)
    {
        var a = new ToolArgs(arguments, "uvg_sources", "folder", "offset", "fileOffset");
        // The bound keeps offset + MaxSources inside int.
        int offset = a.Int("offset", 0, int.MaxValue - MaxSources) ?? 0;
        int fileOffset = a.Int("fileOffset", 0, int.MaxValue) ?? 0;
        var roots = new List<string>();
        if (a.Str("folder") is { Length: > 0 } folder)
        {
            // The folder argument is resolved without the samples allowance, so it can only name a
            // place inside the working roots.
            string folderPath = _sandbox.Resolve(folder, null)
                ?? throw a.Invalid(_sandbox.Refusal(folder));
            if (!Directory.Exists(folderPath))
                throw a.Invalid("フォルダがありません: " + folder);
            roots.Add(folderPath);
        }
        else
        {
            // With no folder given, every configured root is scanned.
            roots.AddRange(_sandbox.Roots);
        }

        var found = new List<(string Path, bool Sample)>();
        bool moreSources = false;
        foreach (var root in roots)
            moreSources |= !Collect(root, found, sample: false, offset + MaxSources);
        // Samples are listed only when no folder narrows the search. They are collected without a
        // cap.
        if (_samples != null && a.Str("folder") is not { Length: > 0 })
            Collect(_samples, found, sample: true, int.MaxValue);
        // Working folders before samples.
        var working = new List<(string, bool)>();
        // Working .uwvz are placed before samples whatever order the roots produced, and sample
        // entries are appended after the working ones.
        working.AddRange(found.Where(f => !f.Sample));
        working.AddRange(found.Where(f => f.Sample));
        found = working;
        // More entries than fit after offset also means another page.
        moreSources |= found.Count > offset + MaxSources;
        var page = found.Skip(offset).Take(MaxSources).ToList();

        var budget = new FileBudget(MaxFiles, _limits.MaxBytes);
        var items = new JsonArray();
        (int Offset, int FileOffset)? next = null;
        bool fileTrimmed = false;
        for (int i = 0; i < page.Count; i++)
        {
            // Only the first .uwvz of the page resumes at fileOffset. Later ones start at their
            // first file.
            int skip = i == 0 ? fileOffset : 0;
            // Only the first item is forced to take a file, so a page always moves forward even
            // when one file entry alone is over the byte budget.
            var (item, returned, truncated) = Describe(
                page[i].Path, page[i].Sample, skip, budget, mustTakeOne: items.Count == 0);
            // A later .uwvz that could not fit even one file entry is left out entirely, and the
            // next page starts at it from file 0.
            if (truncated && returned == 0 && items.Count > 0)
            {
                next = (offset + i, 0);
                fileTrimmed = true;
                break;
            }
            items.Add(item);
            // A .uwvz cut after some files is kept, and the next page resumes inside it. For
            // example, with fileOffset 0 and 1000 files returned, next becomes (offset + i, 1000).
            if (truncated)
            {
                next = (offset + i, skip + returned);
                fileTrimmed = true;
                break;
            }
        }
        // Without a file cut, the next page begins right after the returned items when more
        // sources exist.
        next ??= moreSources ? (offset + items.Count, 0) : null;

        var result = Envelope("uvg_sources", "ok");
        result["allowedFolders"] = McpStdioServer.Strings(_sandbox.Roots);
        result["licensed"] = _license().CanView;
        result["sources"] = items;
        result["offset"] = offset;
        if (fileOffset > 0)
            result["fileOffset"] = fileOffset;
        result["returned"] = items.Count;
        result["outputTruncated"] = next != null;
        if (next != null)
        {
            result["nextOffset"] = next.Value.Offset;
            if (next.Value.FileOffset > 0)
                result["nextFileOffset"] = next.Value.FileOffset;
            // The continuation reuses the caller's arguments with offset replaced. fileOffset is
            // dropped and written back only when non-zero, so a resumed page does not inherit the
            // old file offset.
            var nextArgs = (JsonObject)arguments.DeepClone();
            nextArgs.Remove("fileOffset");
            nextArgs["offset"] = next.Value.Offset;
            if (next.Value.FileOffset > 0)
                nextArgs["fileOffset"] = next.Value.FileOffset;
            result["nextCursor"] = McpCursor.Encode("uvg_sources", nextArgs);
            // The notice tells apart a cut inside one .uwvz's file list from a cut in the list of
            // .uwvz.
            result["notice"] = fileTrimmed
                ? $"収録ファイルが多いので、1 回に {MaxFiles:N0} 本・{_limits.MaxBytes:N0} バイトまでを返します（fileCount・fileBytes・fileLines は全部の値）。" +
                  "続きは nextCursor を uvg_next に渡してください（nextOffset を offset に・nextFileOffset を fileOffset に入れても同じ）"
                : $".uwvz が多いので {MaxSources} 個ずつ返します。続きは nextCursor を uvg_next に渡してください（folder で絞ることもできます）";
        }
        return result;
    }

    /// <summary>Every .uwvz under <paramref name="root"/>, symlinks staying inside their root.</summary>
    bool Collect(string root, List<(string Path, bool Sample)> found, bool sample, int max)
    {
        // Walks the tree depth-first with an explicit stack. Entries are sorted by ordinal name,
        // and sub-folders are pushed in reverse so they are popped in ascending order. The files
        // of a folder come before its sub-folders. Symlinked folders and dot-folders are not
        // entered. Returns false only when a new working .uwvz turns up after max entries were
        // already found.
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            string directory = pending.Pop();
            IEnumerable<FileSystemInfo> entries;
            try
            {
                entries = new DirectoryInfo(directory).EnumerateFileSystemInfos()
                    .OrderBy(x => x.Name, StringComparer.Ordinal).ToList();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A folder that cannot be listed is skipped without failing the whole listing.
                continue;
            }

            // List the whole directory BEFORE descending into it, so the files of one
            // folder come before those of its sub-folders.
            var subdirectories = new List<string>();
            foreach (var entry in entries)
            {
                if (entry is DirectoryInfo sub)
                {
                    // Hidden folders (.git and the like) are skipped.
                    if (sub.LinkTarget == null && !sub.Name.StartsWith('.'))
                        subdirectories.Add(sub.FullName);
                    continue;
                }
                if (!entry.Name.EndsWith(".uwvz", StringComparison.OrdinalIgnoreCase))
                    continue;
                // A symlinked .uwvz is listed only if the sandbox resolves it. The samples folder
                // counts as allowed only while collecting samples.
                if (entry.LinkTarget != null && _sandbox.Resolve(entry.FullName, sample ? _samples : null) == null)
                    continue;
                // A path already found through another root is not added twice.
                if (!found.Any(f => f.Path == entry.FullName))
                {
                    // The cap is checked only when one more new entry appears. Exactly max entries
                    // with none left still returns true, so false always means at least one more
                    // exists.
                    if (!sample && found.Count >= max)
                        return false;
                    found.Add((entry.FullName, sample));
                }
            }

            // Reverse push order makes the first sub-folder by name the next one popped.
            for (int i = subdirectories.Count - 1; i >= 0; i--)
                pending.Push(subdirectories[i]);
        }
        return true;
    }

    /// <summary>One .uwvz: size, what is in it, and whether its source is still intact.</summary>
    (JsonObject Item, int Returned, bool FilesTruncated) Describe(string path, bool sample,
        int fileOffset, FileBudget budget, bool mustTakeOne)
    {
        // Builds one uvg_sources entry: size, readability, creation time, per-file names, sizes
        // and line counts within the budget, totals over all files, and a tri-state stale flag.
        var item = new JsonObject { ["path"] = path, ["sample"] = sample };
        var file = new FileInfo(path);
        item["bytes"] = file.Length;

        // A sidecar is read only from a readable .uwvz. Read errors are swallowed, leaving sidecar
        // null, which later makes stale null instead of false.
        bool readable = UwvzLayout.IsCurrentVersion(path);
        SidecarMetadata? sidecar = null;
        try { sidecar = readable ? SidecarMetadata.Read(path) : null; }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException) { }
        item["readable"] = readable;
        if (!readable)
            item["notice"] = "古い形式か壊れていて読めません（利用者に作り直してもらってください）";
        // Falls back to the .uwvz's last write time when the sidecar has no creation time.
        item["createdAt"] = sidecar?.CreatedAt is { Length: > 0 } created
            ? created : SidecarSource.Iso(file.LastWriteTimeUtc);

        var sources = sidecar?.Sources ?? [];
        // Line counts are computed only for readable files. A null result leaves lines and
        // fileLines out.
        var lineCounts = readable ? LineCounts(path, sources) : null;
        var files = new JsonArray();
        bool anyNewer = false, anyUnchecked = false, filesTrimmed = false;
        long totalBytes = 0;
        var realDirs = new Dictionary<string, string?>(StringComparer.Ordinal);
        int returned = 0;
        for (int i = 0; i < sources.Count; i++)
        {
            var source = sources[i];
            // The logical length is preferred when it is positive. Otherwise the expanded length
            // is used.
            long size = source.LogicalLength > 0 ? source.LogicalLength : source.ExpandedLength;
            totalBytes += size;

            // Once one entry did not fit, later files are no longer added, but every file still
            // adds to totalBytes and the freshness check.
            if (i >= fileOffset && !filesTrimmed)
            {
                var entry = new JsonObject { ["name"] = source.Name, ["bytes"] = size };
                // counts is indexed like sources. A shorter array leaves lines off the files
                // beyond its end.
                if (lineCounts is { } counts && i < counts.Length)
                    entry["lines"] = counts[i];
                // Forcing applies only to the first file of the page's first item, through
                // mustTakeOne and returned == 0.
                if (budget.Take(entry, mustTakeOne && returned == 0))
                {
                    files.Add(entry);
                    returned++;
                }
                else
                {
                    filesTrimmed = true;
                }
            }

            // The freshness check stops after the first newer source. An unchecked result seen
            // earlier still stands.
            if (!anyNewer)
            {
                bool? newer = IsNewer(source, path, file.LastWriteTimeUtc, sample, realDirs);
                if (newer == true) anyNewer = true;
                else if (newer == null) anyUnchecked = true;
            }
        }
        item["fileCount"] = sources.Count;
        item["fileBytes"] = totalBytes;
        // fileLines is summed only when there is a count for every source. A single-file .uwvz
        // with one sidecar source gets its one total.
        if (lineCounts is { } allLines && allLines.Length == sources.Count)
            item["fileLines"] = allLines.Sum();
        if (fileOffset > 0)
            item["fileOffset"] = fileOffset;
        item["filesReturned"] = returned;
        item["filesTruncated"] = filesTrimmed;
        item["files"] = files;
        // Without readable metadata nothing was checked, which is not "fresh".
        item["stale"] = anyNewer ? true : anyUnchecked || sidecar == null ? null : false;
        if (!anyNewer && anyUnchecked)
            item["staleNote"] = "元ファイルが許可フォルダの外にあるか見つからないので、.uwvz より新しいかは調べていません";
        return (item, returned, filesTrimmed);
    }

    /// <summary>
    /// The line count of each inner file; one count for a .uwvz that holds a single
    /// file. null when the .uwvz cannot be opened that way or is not indexed.
    /// </summary>
    static long[]? LineCounts(string path, IReadOnlyList<SidecarSource> sources)
    {
        // For a mapped .uwvz, each count is the distance between consecutive file starts, with the
        // last file ending at the total. Starts 0, 40 and 90 with 100 lines give [40, 50, 10].
        // UTF-32 content, no session, no index or an unknown total give null. No map gives
        // [total].
        try
        {
            if (Utf32Guard.UwvzIsUtf32(path))
                return null;
            var session = ProDocuments.OpenUwvzOnly(path);
            if (session == null)
                return null;
            try
            {
                if (!session.IsIndexed || session.Document.TotalLines is not { } total)
                    return null;
                var map = MergedSourceMap.For(session, path, sources);
                if (map == null)
                    return [total];
                var lines = new long[map.Count];
                for (int i = 0; i < lines.Length; i++)
                    lines[i] = (i + 1 < lines.Length ? map.FirstLineOf(i + 1) : total) - map.FirstLineOf(i);
                return lines;
            }
            finally
            {
                // The session opened only for counting is disposed on every path, including early
                // returns.
                session.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether a source file has changed since the .uwvz was written.
    /// null when the source is on no allowed folder or cannot be seen (a file that no
    /// longer exists included). Never raised: one unreadable source does not fail
    /// uvg_sources.
    /// </summary>
    bool? IsNewer(SidecarSource source, string uwvzPath, DateTime uwvzTimeUtc, bool sample,
        Dictionary<string, string?> realDirs)
    {
        // Checks whether the source behind one inner file was written after the .uwvz. The name is
        // resolved against the .uwvz folder, checked as text against the allowed roots, resolved
        // to a real path and checked again, then the write times are compared. Any failure is
        // null, not an exception.
        try
        {
            // Only the part before '!' names a file on disk.
            string name = source.Name;
            // split > 0 leaves a name that starts with '!' whole.
            int split = name.IndexOf('!');
            if (split > 0)
                name = name[..split];
            // Empty names and names containing NUL are rejected before they reach path APIs.
            if (name.Length == 0 || name.Contains('\0'))
                return null;

            // Relative names are resolved against the folder holding the .uwvz.
            string candidate = Path.GetFullPath(Path.IsPathRooted(name)
                ? name : Path.Combine(Path.GetDirectoryName(uwvzPath)!, name));
            // The samples folder counts as allowed only for a sample .uwvz.
            string? alsoAllowed = sample ? _samples : null;
            // The text check runs before any file-system access, so a source outside every allowed
            // folder is never touched.
            if (!_sandbox.Roots.Any(root => UvgSandbox.IsUnder(candidate, root))
                && (alsoAllowed == null || !UvgSandbox.IsUnder(candidate, alsoAllowed)))
                return null;

            string directory = Path.GetDirectoryName(candidate) ?? candidate;
            // realDirs caches each directory's real path across the sources of one .uwvz, so a
            // folder with many sources is resolved once.
            if (!realDirs.TryGetValue(directory, out var realDir))
                realDirs[directory] = realDir = UvgSandbox.RealPath(directory);

            string? real = realDir == null ? null : UvgSandbox.RealChild(realDir, Path.GetFileName(candidate));
            if (real == null)
                return null;
            // The check is repeated on the resolved path because a link inside an allowed folder
            // can point outside it.
            if (!_sandbox.Roots.Any(root => UvgSandbox.IsUnder(real, root))
                && (alsoAllowed == null || !UvgSandbox.IsUnder(real, alsoAllowed)))
                return null;
            if (!File.Exists(real))
                return null;
            // Only a strictly later write time counts as newer. Equal times are fresh.
            return File.GetLastWriteTimeUtc(real) > uwvzTimeUtc;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException)
        {
            return null;
        }
    }

    // ---- uvg_search ----

    async Task<JsonObject> SearchAsync(JsonObject arguments)
    {
        // The order matters: the source is resolved and the license checked before stages or masks
        // are parsed. An unlicensed caller is refused for the license even when the other
        // arguments are also wrong.
        var a = new ToolArgs(arguments, "uvg_search", "source", "files", "stages", "context", "mask", "limit", "maxBytes", "offset");
        var (uwvzPath, sample) = Source(a);
        RequireLicense(sample);
        var stages = ParseStages(a);
        // Context is 0 to MaxContext lines on each side, and it is not applied to range blocks.
        int context = a.Int("context", 0, MaxContext) ?? 0;
        var mask = new HitMask { masker = ParseMask(a) };
        // An omitted limit means MaxLines. A limit of 0 means count only: total is reported and no
        // lines are returned.
        int limit = Math.Min(a.Int("limit", 0, int.MaxValue) ?? _limits.MaxLines, _limits.MaxLines);
        bool countOnly = limit == 0;
        // The byte budget is at least 1024 and never above the configured MaxBytes.
        int maxBytes = Math.Min(a.Int("maxBytes", 1024, int.MaxValue) ?? _limits.MaxBytes, _limits.MaxBytes);
        int offset = a.Int("offset", 0, int.MaxValue) ?? 0;
        var pipeline = new PipelineSpec(stages);
        // The shape rules belong to the engine. Only their error text is used here.
        if (PipelineRules.Validate(pipeline).Item2 is { } shapeError)
            throw a.Invalid(shapeError);

        var timer = Stopwatch.StartNew();
        // No cancellation source is wired in, so a search runs until the engine finishes or
        // throws.
        var token = CancellationToken.None;
        var opened = await OpenAsync(uwvzPath, token);
        try
        {
            var skip = SkipFor(a, opened);
            var reader = BulkLineReader.For(opened.Session);
            // The key covers source identity, files and stages but not context, mask, limit,
            // maxBytes or offset. Paging or re-rendering with another mask reuses the same engine
            // result.
            string cacheKey = CacheKey("uvg_search", uwvzPath, arguments, "files", "stages");
            var remembered = Remembered<InvestigationResult>(cacheKey);
            bool cached = remembered != null;
            // A miss runs the engine and stores its result. A hit also moves the entry to the
            // front of the cache.
            var result = remembered
                ?? Remember(cacheKey, await InvestigationEngine.RunAsync(
                    opened.Session, pipeline, null, token, _maxHits,
                    false, 512L << 20, null, skip,
                    opened.Input.PartOf()));

            // One budget covers the whole answer. Hit lines count toward the line cap, and every
            // returned text, including context rows, counts toward the byte cap.
            var budget = new Budget(limit, maxBytes);
            var hits = new JsonArray();
            long emitted = 0;

            // A sequence is returned whole or not at all. Its lines use only the byte budget, and
            // the sequence itself takes one line of the line budget.
            if (result.Shape == PipelineShape.Sequences)
            {
                var words = stages.OfType<SeqStage>().Last().Words;
                // Paging starts at offset in the list of sequences.
                for (long i = offset; i < result.Sequences.Count && budget.Lines > 0; i++)
                {
                    long[] numbers = result.Sequences[(int)i];
                    string[] texts = ReadLines(reader, numbers, token);
                    // Only whole sequences go out; the lines of the first one may be cut
                    // to fit the byte budget.
                    var taken = new List<(string Text, bool Cut)>();
                    bool whole = true;
                    foreach (var t in texts)
                    {
                        // Partial text is allowed only while nothing has been emitted yet. A line
                        // of the first sequence that does not fit at all gets an empty cut
                        // placeholder, which keeps taken aligned with numbers by index.
                        if (budget.Take(TransformText(t, ref mask), emitted == 0, countLine: false) is { } tk)
                            taken.Add(tk);
                        else if (emitted == 0)
                            taken.Add(("", true));
                        else
                        {
                            whole = false;
                            break;
                        }
                    }
                    // A later sequence that does not fit is left out entirely. emitted is not
                    // advanced, so the cursor resumes at that sequence.
                    if (!whole)
                        break;
                    budget.Lines--;

                    string firstFile = opened.Locate(numbers[0]).Name;
                    var steps = new JsonArray();
                    for (int s = 0; s < numbers.Length; s++)
                    {
                        var step = new JsonObject
                        {
                            ["line"] = opened.Locate(numbers[s]).Line,
                            ["text"] = taken[s].Text,
                        };
                        // Lines beyond the seq word list carry no word field.
                        if (s < words.Count)
                            step["word"] = words[s];
                        if (taken[s].Cut)
                            step["textTruncated"] = true;
                        steps.Add(step);
                    }
                    hits.Add(new JsonObject
                    {
                        ["file"] = firstFile,
                        ["line"] = opened.Locate(numbers[0]).Line,
                        ["steps"] = steps,
                    });
                    emitted++;
                }
            }
            else if (result.Shape == PipelineShape.Blocks)
            {
                // Blocks are [first, last] global line ranges. Each block line uses a line and
                // bytes from the budget.
                var blocks = result.Blocks;
                for (long b = offset; b < blocks.Count; b++)
                {
                    var (first, last) = blocks[(int)b];
                    if (budget.Lines <= 0)
                        break;
                    long want = last - first + 1;
                    long toRead = Math.Min(want, budget.Lines);
                    var block = new long[toRead];
                    for (long i = 0; i < toRead; i++)
                        block[i] = first + i;
                    var blockLines = ReadLines(reader, block, token);
                    var (blockFile, blockFirstLine) = opened.Locate(first);
                    var lines = new JsonArray();
                    long blockEmitted = 0;
                    for (int i = 0; i < blockLines.Length; i++)
                    {
                        // Only the very first line of the answer may be cut to fit the bytes.
                        // Otherwise the first line that does not fit ends the block.
                        if (budget.Take(TransformText(blockLines[i], ref mask), emitted == 0 && blockEmitted == 0) is not {} tk)
                            break;
                        lines.Add(new JsonObject
                        {
                            ["line"] = blockFirstLine + i,
                            ["text"] = tk.Text,
                        });
                        if (tk.Cut)
                            lines[lines.Count - 1]!["textTruncated"] = true;
                        blockEmitted++;
                    }
                    // A block with no line that fits is not added, and the page ends before it.
                    if (blockEmitted == 0)
                        break;
                    // startLine, endLine and lineCount describe the whole block even when fewer
                    // lines were read, so a client can see how much is missing.
                    var blockJson = new JsonObject
                    {
                        ["startLine"] = blockFirstLine,
                        ["endLine"] = blockFirstLine + want - 1,
                        ["lineCount"] = want,
                        ["lines"] = lines,
                    };
                    if (blockEmitted < want)
                        blockJson["linesTruncated"] = true;
                    hits.Add(new JsonObject
                    {
                        ["file"] = blockFile,
                        ["line"] = blockFirstLine,
                        ["block"] = blockJson,
                    });
                    emitted++;
                    // A cut block ends the page. emitted already counts it, so the continuation
                    // starts at the next block, and the untaken lines are signalled by
                    // linesTruncated and the block notice.
                    if (blockEmitted < want)
                        break;
                }
            }
            else
            {
                // Picks the page's hits. With 50 hits, offset 40 and limit 100 the page has 10. An
                // offset of 60 gives 0 and an empty page.
                int take = (int)Math.Clamp((long)result.Lines.Count - offset, 0L, limit);
                var numbers = new long[take];
                for (int i = 0; i < take; i++)
                    numbers[i] = result.Lines[offset + i];
                // Reuse the texts the engine kept when they cover every hit.
                string[] lineTexts = result.Texts is { } kept && kept.Count == result.Lines.Count
                    ? Enumerable.Range(offset, take).Select(i => kept[i]).ToArray()
                    : ReadLines(reader, numbers, token);

                // Context lines, read once for all hits, each within its hit's own file.
                var contextLines = new Dictionary<long, string>();
                // All context lines of the page are collected into one sorted set and read in a
                // single pass. Hit lines themselves are excluded, and windows that overlap share
                // their reads.
                if (context > 0 && take > 0)
                {
                    var wanted = new SortedSet<long>();
                    foreach (long number in numbers)
                    {
                        // Windows are clipped to the hit's own file. With context 2 and a hit on
                        // the first line of a file, only the two lines after it are taken.
                        var (first, last) = opened.Bounds(number);
                        for (long n = Math.Max(first, number - context);
                            n <= Math.Min(last, number + context); n++)
                            if (n != number)
                                wanted.Add(n);
                    }
                    long[] ordered = wanted.ToArray();
                    var read = ReadLines(reader, ordered, token);
                    for (int i = 0; i < ordered.Length; i++)
                        contextLines[ordered[i]] = read[i];
                }

                for (int i = 0; i < take; i++)
                {
                    long number = numbers[i];
                    // Each hit line counts against the line cap. The first hit of the answer may
                    // be cut to fit the bytes, and a later one that does not fit ends the page.
                    if (budget.Take(TransformText(lineTexts[i], ref mask), emitted == 0, countLine: true) is not {} tk)
                        break;
                    var (file, inFile) = opened.Locate(number);
                    var hit = new JsonObject { ["file"] = file, ["line"] = inFile, ["text"] = tk.Text };
                    if (tk.Cut)
                        hit["textTruncated"] = true;

                    if (context > 0)
                    {
                        var (first, last) = opened.Bounds(number);
                        var before = new JsonArray();
                        var after = new JsonArray();
                        bool trimmed = false;
                        // Atomic: a context row is dropped, not cut — a cut-to-empty row is
                        // a misleading neighbour. Stop at the first one that does not fit.
                        for (long n = Math.Max(first, number - context); !trimmed && n <= Math.Min(last, number + context); n++)
                        {
                            if (n == number)
                                continue;
                            if (budget.Take(TransformText(contextLines[n], ref mask), false, countLine: false) is not {} cc)
                            {
                                trimmed = true;
                                break;
                            }
                            (n < number ? before : after).Add(new JsonObject
                            {
                                ["line"] = opened.Locate(n).Line,
                                ["text"] = cc.Text,
                            });
                        }
                        hit["context"] = new JsonObject { ["before"] = before, ["after"] = after };
                        if (trimmed)
                            hit["contextTruncated"] = true;
                    }

                    hits.Add(hit);
                    emitted++;
                }
            }

            // moreAvailable is false in count-only mode, so those answers never carry a cursor.
            // Otherwise it compares the hits shown so far with the engine's total.
            bool moreAvailable = !countOnly && offset + emitted < result.Count;
            // A cut block is detected only on the last hit, which is the only place the loop can
            // leave one.
            bool outputTrimmed = hits.Count > 0
                && hits[hits.Count - 1]?["block"]?["linesTruncated"] != null;

            var envelope = Envelope("uvg_search", "ok");
            envelope["source"] = uwvzPath;
            envelope["shape"] = result.Shape switch
            {
                PipelineShape.Blocks => "blocks",
                PipelineShape.Sequences => "sequences",
                _ => "lines",
            };
            // total is the engine's full count, not the size of this page.
            envelope["total"] = result.Count;
            envelope["offset"] = offset;
            envelope["returned"] = emitted;
            envelope["hits"] = hits;
            if (countOnly)
                envelope["countOnly"] = true;
            envelope["searchTruncated"] = result.Truncated;
            envelope["outputTruncated"] = moreAvailable || outputTrimmed;
            if (moreAvailable)
            {
                envelope["nextOffset"] = offset + emitted;
                // Full cursor: the continuation is the same query, a page further on.
                McpCursor.Attach(envelope, "uvg_search", arguments,
                    ("offset", offset + emitted));
            }
            // A truncated search outranks a truncated output. complete means neither happened.
            envelope["resultStatus"] = result.Truncated ? "searchTruncated"
                : moreAvailable || outputTrimmed ? "outputTruncated" : "complete";
            var notices = Notices(result, moreAvailable, outputTrimmed);
            if (notices.Count > 0)
                envelope["notices"] = notices;
            envelope["masked"] = mask.masker != null;
            envelope["cached"] = cached;
            envelope["elapsedMs"] = timer.ElapsedMilliseconds;
            return envelope;
        }
        finally
        {
            // The session is disposed on every path, after the response or the exception is ready.
            await opened.DisposeAsync();
        }
    }

    /// <summary>
    /// What uvg_count remembers about one search: the ranking, the totals, the first
    /// line of each value and the notices — not the texts.
    /// </summary>
    sealed record Counted(IReadOnlyList<TallyEntry> Ranking, long Matches, bool Truncated, bool TallyLimit,
        long Lines, IReadOnlyDictionary<string, long> FirstLine, IReadOnlyList<string> EngineNotices,
        bool HitLimitReached);

    // ---- uvg_count ----

    async Task<JsonObject> CountAsync(JsonObject arguments)
    {
        // Same opening order as uvg_search: source and license before the key and stages are
        // parsed.
        var a = new ToolArgs(arguments, "uvg_count", "source", "files", "stages", "key", "top", "sort", "mask", "offset");
        int offset = a.Int("offset", 0, int.MaxValue) ?? 0;
        var (uwvzPath, sample) = Source(a);
        RequireLicense(sample);
        var stages = ParseStages(a);
        string keySource = a.Required("key");
        // The key regex is compiled by Tally itself. A compile error is returned as text and
        // refused along with the key.
        var (compiled, keyError, _) = Tally.TryCompile(keySource, out var key);
        if (!compiled)
            throw a.Invalid($"key: {keyError}（{keySource}）");
        // One page is top rows. Cap at the output line limit so a huge top cannot
        // amplify per-row output beyond UvgLimits.
        int top = Math.Min(a.Int("top", 1, int.MaxValue) ?? 20, _limits.MaxLines);
        string sort = a.Str("sort") ?? "count";
        if (sort is not ("count" or "value"))
            throw a.Invalid("sort は count か value です");
        var masker = ParseMask(a);

        // The stages are first validated alone to learn whether they produce blocks. The line unit
        // and the counting path depend on this.
        var (shape, shapeError, _) = PipelineRules.Validate(new PipelineSpec([.. stages]));
        if (shapeError != null)
            throw a.Invalid(shapeError);
        bool blocks = shape == PipelineShape.Blocks;
        // "First at" is the line where a value was FIRST seen.
        var pipeline = new PipelineSpec([.. stages, new UniqStage(keySource)]);
        // A UniqStage on the key is appended after the caller's stages, and the extended pipeline
        // must pass the engine's rules too.
        if (PipelineRules.Validate(pipeline).Item2 is { } uniqError)
            throw a.Invalid(uniqError);

        var timer = Stopwatch.StartNew();
        var token = CancellationToken.None;
        var opened = await OpenAsync(uwvzPath, token);
        try
        {
            var skip = SkipFor(a, opened);
            var reader = BulkLineReader.For(opened.Session);
            // The key is part of the search: a different key is a different count.
            string cacheKey = CacheKey("uvg_count", uwvzPath, arguments, "files", "stages", "key");
            var cached = Remembered<Counted>(cacheKey);
            bool wasCached = cached != null;
            if (cached == null)
            {
                // Runs with the same cap and skip predicate as uvg_search.
                var result = await InvestigationEngine.RunAsync(
                    opened.Session, pipeline, null, token, _maxHits,
                    false, 512L << 20, null, skip, opened.Input.PartOf());

                // Blocks are counted over their lines; line hits reuse the texts the
                // engine kept when they cover every hit, else they are read again.
                (TallyResult Ranking, IReadOnlyDictionary<string, int> First) counting;
                IReadOnlyList<long> hitLines;
                if (blocks)
                {
                    // Block hits are flattened into their lines, and the flattened line list is
                    // what first-seen indexes refer to.
                    var (flat, blockTexts) = InvestigationEngine.ReadBlockLines(reader, result.Blocks, token);
                    counting = Tally.RunWithFirst(blockTexts, key, Tally.DefaultMaxUnique, token);
                    hitLines = flat;
                }
                else if (result.Texts is { } kept && kept.Count == result.Hits.Count)
                {
                    // Kept texts are used only when there is one per hit, as in uvg_search.
                    counting = Tally.RunWithFirst(kept, key, Tally.DefaultMaxUnique, token);
                    hitLines = result.Lines;
                }
                else
                {
                    // Otherwise texts are read back from the document while counting.
                    counting = Tally.RunWithFirst(reader, result.Hits, key, Tally.DefaultMaxUnique, token);
                    hitLines = result.Lines;
                }
                // first maps a raw value to an index into the counted sequence. hitLines turns
                // that index into a global line, and an index beyond the list is dropped.
                var (tally, first) = counting;
                var firstLine = new Dictionary<string, long>(first.Count, StringComparer.Ordinal);
                foreach (var (value, n) in first)
                    if (n < hitLines.Count)
                        firstLine[value] = hitLines[n];
                // Truncated combines engine truncation with the tally reaching its distinct-value
                // cap. TallyLimit keeps the tally part alone for the notice. Engine notices are
                // stored as text only.
                cached = Remember(cacheKey, new Counted(tally.Top, tally.TotalMatches,
                    result.Truncated || tally.Truncated, tally.Truncated, hitLines.Count,
                    firstLine, [.. result.Notices.Select(n => n.Item1)], result.HitLimitReached));
            }

            var qualified = cached.Ranking;
            long hits = cached.Matches;
            long lines = cached.Lines;
            bool truncated = cached.Truncated;
            bool tallyTruncated = cached.TallyLimit;
            // One row per displayed value: values that mask to the same text are merged.
            var mask = new Dictionary<string, string>(StringComparer.Ordinal);
            var byValue = new List<(string Value, long Count)>();
            // Without a mask the cached ranking is used as it stands.
            if (masker == null)
                byValue.AddRange(qualified.Select(e => (e.Value, e.Count)));
            else
            {
                // Merge equal displayed values before ranking and pagination.
                var displayed = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var e in qualified)
                {
                    var hidden = masker.Apply(e.Value);
                    mask[e.Value] = hidden;
                    if (displayed.TryGetValue(hidden, out int index))
                        byValue[index] = (hidden, byValue[index].Count + e.Count);
                    else
                    {
                        displayed[hidden] = byValue.Count;
                        byValue.Add((hidden, e.Count));
                    }
                }
            }
            // Count sort is descending with ties broken by ordinal value, so the order is stable
            // across pages. offset and top apply after merging.
            var ranking = (sort == "value"
                ? byValue.OrderBy(e => e.Value, StringComparer.Ordinal).ToList()
                : byValue.OrderByDescending(e => e.Count).ThenBy(e => e.Value, StringComparer.Ordinal).ToList())
                .Skip(offset).Take(top).ToList();
            // First-seen is keyed by the RAW value; map to the top row's display form.
            var visibleValues = new HashSet<string>(ranking.Select(e => e.Value), StringComparer.Ordinal);
            var firstSeen = new Dictionary<string, long>(StringComparer.Ordinal);
            // A merged row takes the earliest line among all the raw values that share its shown
            // form. Values not on this page are ignored.
            foreach (var (value, line) in cached.FirstLine)
            {
                var shown = masker == null ? value : mask.GetValueOrDefault(value, value);
                if (visibleValues.Contains(shown)
                    && (!firstSeen.TryGetValue(shown, out long seen) || line < seen))
                    firstSeen[shown] = line;
            }

            // Values share the byte budget (UvgLimits.MaxBytes): the first may be cut,
            // a later one that does not fit ends the list.
            var budget = new Budget(int.MaxValue, _limits.MaxBytes);
            // vTrim marks a value left out for bytes. fTrim marks a value that was cut.
            bool vTrim = false, fTrim = false;
            var items = new JsonArray();
            foreach (var (value, count) in ranking)
            {
                // Values use bytes only. The first may be cut, and a later one that does not fit
                // ends the list, so the next offset points at it.
                if (budget.Take(value, items.Count == 0, countLine: false) is not {} vt)
                {
                    vTrim = true;
                    break;
                }
                var item = new JsonObject { ["value"] = vt.Text, ["count"] = count };
                if (vt.Cut)
                {
                    item["valueTruncated"] = true;
                    // valueBytes reports the uncut length so a client can see how much was
                    // dropped.
                    item["valueBytes"] = Encoding.UTF8.GetByteCount(value);
                    fTrim = true;
                }
                // The lookup uses the full shown value, not the cut text, because firstSeen is
                // keyed by the shown value.
                if (firstSeen.TryGetValue(value, out long line))
                {
                    var (file, within) = opened.Locate(line);
                    item["first"] = new JsonObject { ["file"] = file, ["line"] = within };
                }
                items.Add(item);
            }

            var envelope = Envelope("uvg_count", "ok");
            envelope["source"] = uwvzPath;
            envelope["key"] = keySource;
            envelope["unit"] = blocks ? "blockLines" : "lines";
            envelope["items"] = items;
            // distinct counts rows after mask merging, so it can be smaller than the raw number of
            // values.
            envelope["distinct"] = byValue.Count;
            envelope["counted"] = lines;
            envelope["matches"] = hits;
            envelope["searchTruncated"] = truncated;
            envelope["offset"] = offset;
            envelope["returned"] = items.Count;
            // A next page exists when rows remain after this page, whether the stop came from top
            // or from the byte budget.
            if (offset + items.Count < byValue.Count)
            {
                envelope["nextOffset"] = offset + items.Count;
                McpCursor.Attach(envelope, "uvg_count", arguments,
                    ("offset", offset + items.Count));
            }
            // topOnly means the count covered everything and only a slice of the ranking was
            // returned.
            envelope["resultStatus"] = truncated ? "searchTruncated"
                : offset + items.Count < byValue.Count ? "topOnly" : "complete";
            // outputTruncated reflects byte trimming only. Rows left out by top alone are reported
            // through resultStatus.
            envelope["outputTruncated"] = vTrim || fTrim;
            if (vTrim)
                envelope["outputNote"] = $"値が長いので、上位 {items.Count} 件までを返しました（バイト数の上限 {_limits.MaxBytes}）。key で値を短く取り出してください";
            else if (fTrim)
                envelope["outputNote"] = "長い値を切り詰めました（valueTruncated）。key で値を短く取り出してください";
            // The notices describe the filter stages and the scan as a whole, which are
            // unchanged by top/sort; a client should see them on these results too.
            var countingNotices = Notices(cached.EngineNotices, cached.HitLimitReached, false,
                false, tallyTruncated);
            if (countingNotices.Count > 0)
                envelope["notices"] = countingNotices;
            envelope["masked"] = masker != null;
            envelope["cached"] = wasCached;
            envelope["elapsedMs"] = timer.ElapsedMilliseconds;
            return envelope;
        }
        finally
        {
            await opened.DisposeAsync();
        }
    }

    /// <summary>A short reading of a result envelope, in words for the model.</summary>
    public static string Summarize(JsonObject envelope)
    {
        // Turns an envelope back into one short sentence, reading fields through Text, Number and
        // Flag so that missing or mistyped fields become "", 0 or false.
        string tool = Text(envelope["tool"]);
        string status = Text(envelope["status"]);
        // Any status other than ok is summarized from the error text alone, with a lead chosen by
        // status.
        if (status != "ok")
        {
            return status switch
            {
                "license_required" => "ライセンスが要ります: " + Text(envelope["error"]),
                "missing_parameters" => "引数が足りません（推測で埋めず、利用者に確かめてください）: " + Text(envelope["error"]),
                "invalid_input" => "引数の誤り: " + Text(envelope["error"]),
                _ => "失敗: " + Text(envelope["error"]),
            };
        }

        switch (tool)
        {
            case "uvg_sources":
            {
                var sources = envelope["sources"] as JsonArray ?? new JsonArray();
                int samples = sources.Count(x => Flag(x?["sample"]));
                string summary = $".uwvz {sources.Count - samples} 個（許可フォルダ）・サンプル {samples} 個。";
                // A missing fileOffset reads as 0. fileOffset 1000 with 1000 files returned reads
                // as files 1,001 to 2,000.
                foreach (var source in sources.Where(x => Flag(x?["filesTruncated"])))
                {
                    summary += $"{Path.GetFileName(Text(source?["path"]))} は収録ファイル {Number(source?["fileCount"]):N0} 本のうち " +
                        $"{Number(source?["fileOffset"]) + 1L:N0}〜{Number(source?["fileOffset"]) + Number(source?["filesReturned"]):N0} 本目を返しました。";
                }
                if (envelope["nextCursor"] != null)
                    summary += "続きは nextCursor を uvg_next に。";
                if (!Flag(envelope["licensed"]))
                    summary += "ライセンスが無いので、調べられるのはサンプルだけです。";
                if (sources.Any(x => Flag(x?["stale"])))
                    summary += "stale: true のものは元ファイルの方が新しい（古い中身を調べることになる）。";
                return summary;
            }
            case "uvg_search":
            {
                string unit = Text(envelope["shape"]) switch
                {
                    "blocks" => "ブロック",
                    "sequences" => "流れ",
                    _ => "行",
                };
                long total = Number(envelope["total"]);
                long returned = Number(envelope["returned"]);
                long offset = Number(envelope["offset"]);
                // Checked in order: no hits, count only, a page past the end, then the range
                // returned, where offset 0 with 20 returned shows 1 to 20.
                string summary = total == 0 ? "当たりはありません。"
                    : Flag(envelope["countOnly"]) ? $"{total:N0} {unit}です（limit: 0＝件数だけ。行は返していません）。"
                    : returned == 0 ? $"{total:N0} {unit}です（offset={offset:N0} より後ろはありません）。"
                    : $"{total:N0} {unit}のうち {offset + 1L:N0}〜{offset + returned:N0} 件目を返しました。";
                if (Flag(envelope["searchTruncated"]))
                    summary += "検索は途中で打ち切られています（total は全部の件数ではありません）。";
                if (envelope["nextOffset"] is { } nextOffset)
                    summary += $"続きは offset={Number(nextOffset)}。";
                if (Flag(envelope["masked"]))
                    summary += "伏せ字を当ててあります。";
                return summary;
            }
            case "uvg_count":
            {
                var items = envelope["items"] as JsonArray ?? new JsonArray();
                // Only the first five returned items are named. distinct gives the full number of
                // values.
                string leaders = string.Join("、", items.Take(5)
                    .Select(x => $"{Text(x?["value"])}={Number(x?["count"]):N0}"));
                string summary = $"{Number(envelope["distinct"]):N0} 種類。上位: {leaders}。";
                if (Text(envelope["resultStatus"]) == "topOnly")
                    summary += "全部を数えたうえで上位だけを返しています。";
                if (Flag(envelope["searchTruncated"]))
                    summary += "検索は途中で打ち切られています（件数は全部ではありません）。";
                return summary;
            }
            default:
                // An unknown tool with status ok is summarized as its status.
                return status;
        }
    }

    // ---- small reusables ----

    /// <summary>
    /// How many results are kept for continuations; the most recently used is kept
    /// first and the oldest drops out.
    /// </summary>
    public const int RememberedResults = 2;

    /// <summary>The key covers the source, the pipeline AND the selected files: different selections are different results.</summary>
    string CacheKey(string tool, string path, JsonObject arguments, params string[] names)
    {
        // The .uwvz length and last write time are part of the key, so a rewritten file misses the
        // cache. Named arguments that are absent are stored as null, so leaving one out and
        // passing null give the same key.
        var file = new FileInfo(path);
        var key = new JsonObject
        {
            ["tool"] = tool,
            ["path"] = path,
            ["bytes"] = file.Length,
            ["mtime"] = file.LastWriteTimeUtc.Ticks,
            // A different hit cap gives different counts.
            ["maxHits"] = _maxHits,
        };
        foreach (string name in names)
            key[name] = arguments[name]?.DeepClone();
        // The serialized key object is the cache key, compared as a whole string.
        return McpStdioServer.Serialize(key);
    }

    /// <summary>
    /// Most recently used entries first, at most RememberedResults of them. Every access locks the
    /// list itself.
    /// </summary>
    readonly List<(string Key, object Value)> _remembered = [];

    /// <summary>
    /// A hit moves its entry to the front. An entry stored under the same key with another type
    /// counts as a miss.
    /// </summary>
    T? Remembered<T>(string key) where T : class
    {
        lock (_remembered)
        {
            int found = _remembered.FindIndex(e => e.Key == key);
            if (found < 0 || _remembered[found].Value is not T hit)
                return null;
            var entry = _remembered[found];
            _remembered.RemoveAt(found);
            _remembered.Insert(0, entry);
            return hit;
        }
    }

    /// <summary>
    /// Replaces any entry with the same key, puts the new one first and drops entries beyond the
    /// cap. With [A, B] and a cap of 2, remembering C gives [C, A].
    /// </summary>
    T Remember<T>(string key, T value) where T : class
    {
        lock (_remembered)
        {
            _remembered.RemoveAll(e => e.Key == key);
            _remembered.Insert(0, (key, value));
            if (_remembered.Count > RememberedResults)
                _remembered.RemoveRange(RememberedResults, _remembered.Count - RememberedResults);
        }
        return value;
    }

    /// <summary>Every limit the caller must know about: a missing number reads like a clean "all".</summary>
    JsonArray Notices(InvestigationResult result, bool more, bool blockCut) =>
        Notices([.. result.Notices.Select(n => n.Item1)], result.HitLimitReached, more,
            blockCut, tallyLimit: result.TallyLimitReached);

    /// <summary>
    /// Engine notices come first, followed in fixed order by the hit cap, the distinct-value cap, a
    /// paging notice and a cut-block notice, each only when its flag is set.
    /// </summary>
    JsonArray Notices(IReadOnlyList<string> engineNotices, bool hitLimit, bool more, bool blockCut,
        bool tallyLimit)
    {
        var notices = new List<string>(engineNotices);
        if (hitLimit)
            notices.Add($"検索が当たりの数の上限（{_maxHits:N0} 件）に達したので打ち切りました。件数は全部ではなく、上限より先は続きでも取れません。" +
                "stages で絞るか、uvg mcp を --max-hits を大きくして起動し直してください");
        if (tallyLimit)
            notices.Add($"集計の値の種類が上限（{Tally.DefaultMaxUnique:N0} 種）に達したので打ち切りました。件数は全部ではありません");
        if (more)
            notices.Add("返す量の上限で切りました。続きは nextCursor を uvg_next に渡すと取れます（nextOffset を offset に入れても同じ）");
        if (blockCut)
            notices.Add("ブロックが長いので途中までを返しました（linesTruncated）。maxLines を小さくするか、grep の段で絞ってください");
        return McpStdioServer.Strings(notices);
    }

    /// <summary>The text as it is returned: masked when a mask was given.</summary>
    static string TransformText(string text, ref HitMask state)
    {
        // The mask is applied only to returned text. Matching and counting always use the original
        // lines.
        if (state.masker != null)
            text = state.masker.Apply(text);
        return text;
    }

    /// <summary>
    /// Line and byte allowance of one answer. Take charges both, and may return a cut prefix so the
    /// first item of an answer is never lost to a large line.
    /// </summary>
    sealed class Budget(int lines, int bytes)
    {
        public long Lines = lines;
        public long Bytes = bytes;

        /// <returns>The text as far as the budget goes, whether this line was cut,
        /// or null when nothing of it fits.</returns>
        public (string Text, bool Cut)? Take(string text, bool allowPartial, bool countLine = true)
        {
            // A line-counted item is refused once the line cap is spent, whatever bytes remain.
            if (countLine && Lines <= 0)
                return null;
            int size = Encoding.UTF8.GetByteCount(text);
            // An oversized text is cut only when partial is allowed and bytes remain. With 10
            // bytes left and a 15-byte line it returns a prefix of at most 10 bytes and spends all
            // the bytes.
            if (size > Bytes)
            {
                if (!allowPartial || Bytes <= 0)
                    return null;
                text = CutToBytes(text, (int)Bytes);
                Bytes = 0;
                if (countLine)
                    Lines--;
                return (text, true);
            }
            Bytes -= size;
            if (countLine)
                Lines--;
            return (text, false);
        }

        /// <summary>
        /// Starts from the smaller of the character count and the byte limit, since every UTF-16
        /// unit takes at least one UTF-8 byte, and shrinks until the prefix fits. "日本語" cut to 5
        /// bytes tries 3 characters (9 bytes), then 2 (6), then keeps 1 (3).
        /// </summary>
        private static string CutToBytes(string text, int bytes)
        {
            int n = Math.Min(text.Length, bytes);
            while (n > 0 && Encoding.UTF8.GetByteCount(text.AsSpan(0, n)) > bytes)
                n--;
            // A prefix ending on a high surrogate would split a surrogate pair, so that half is
            // dropped too.
            if (n > 0 && char.IsHighSurrogate(text[n - 1]))
                n--;
            return text[..n];
        }
    }

    // ---- values out of an arguments object ----

    internal static JsonObject Integer(string d, int min = 0) => new()
    {
        ["type"] = "integer",
        ["minimum"] = min,
        ["description"] = d,
    };

    /// <summary>
    /// Object schema with the given required names and no extra properties. uvg_count passes its
    /// required names by name instead of positionally.
    /// </summary>
    internal static JsonObject Tool(JsonObject props, params string[] required) => new()
    {
        ["type"] = "object",
        ["properties"] = props,
        ["required"] = McpStdioServer.Strings(required),
        ["additionalProperties"] = false,
    };

    /// <summary>
    /// Text, Number and Flag read a node leniently: a missing node or another type gives "", 0 or
    /// false. Number tries long first, then int.
    /// </summary>
    internal static string Text(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    internal static long Number(JsonNode? n) => n is JsonValue v && v.TryGetValue<long>(out var l) ? l :
        n is JsonValue v2 && v2.TryGetValue(out int i) ? i : 0;
    internal static bool Flag(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;
}
