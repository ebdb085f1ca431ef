/*
 * Implements the mcp subcommand. Run parses options into permitted folders and output limits,
 * builds a UvgSandbox and a UvgTools instance, and hands them to McpStdioServer, which serves
 * until standard input ends. Bad options and an empty sandbox are reported on stderr with exit
 * code 2 before any protocol traffic. --help prints the help text to stdout and returns 0.
 * PrepareProcess is called first, because it fixes the process-wide regex timeout. FindSamples
 * supplies the bundled samples folder when the caller passes none.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace SolneRel.Pro.Core.Mcp
{
    /// <summary>uvg の MCP サーバー（.uwvz を索引から調べる、AI の道具口）。</summary>
    /// <remarks>
    /// 作りの向き。
    /// ・プロセスに入るのは最初の 1 回だけ。ここでは既定の正規表現の時間切れを決める。
    /// ・ここからは書かない。.uwvz を作る・書く・消す・上書きはしない。
    /// </remarks>
    public static class UvgMcpServer
    {
        /// <summary>
        /// IsMcp matches this word exactly. Run rejects any element that is not an option or option
        /// value, including this word, so Run's argv must begin with the options.
        /// </summary>
        public const string Command = "mcp";
        /// <summary>同梱のサンプルの置き場所を渡す環境変数。</summary>
        public const string SamplesVariable = "UVG_SAMPLES_DIR";

        public const string Help = """
            uvg mcp — AI（MCP クライアント）から .uwvz を調べるためのサーバー（標準入出力で話す）

              uvg mcp --allow <フォルダ> [--allow <フォルダ>…] [--allow-file <ファイル>] [--max-lines N] [--max-bytes N] [--max-hits N]

              --allow <フォルダ>   読んでよいフォルダ（複数可。--allow か --allow-file のどちらかが要る）。その外は読まない・一覧しない（リンクで外へ出るものも断る）
              --allow-file <ファイル>
                                   読んでよいフォルダの一覧（1 行 1 フォルダ・# で始まる行は読まない）。起動のたびに読む。
                                   設定の「MCP」タブが書く物（~/.config/uwvgrep/uvg-mcp-allow）。今は無いフォルダは飛ばし、
                                   1 つも無ければ空のフォルダを許可する（同梱のサンプルだけ調べられる）
              --max-lines N        1 回に返す行数の上限（既定・最大とも 10000）。バイト数の上限（--max-bytes）が別に効き、ふつうはそちらで先に切れる
              --max-bytes N        1 回に返す本文のバイト数の上限（既定 65536。uvg_sources の収録ファイルの一覧にも効く）
              --max-hits N         1 回の検索で覚えておく当たりの数の上限（既定 16,000,000。設定の「検索の最大ヒット数」があればそれ。
                                   uvg の CLI と同じ考え方で、ここまでを取る）。覚えた分は続き（nextCursor → uvg_next）で全部取れる。
                                   当たり 1 件につき 16 バイトほどメモリを使う。直近 2 つの結果を覚えている

            ツール: uvg_sources（.uwvz の一覧）・uvg_search（行を探す・範囲を取り出す）・uvg_count（値ごとの件数）
            調べるのはこの PC の中で、返した抜粋だけが AI に渡ります。.uwvz を作る・書く・消すことはしません。
            ライセンスが無いときは、uvg_sources と同梱のサンプルへの検索・集計だけが使えます。
            """;

        /// <summary>最初の 1 回だけ、プロセスまわりの決まりを済ませる。</summary>
        public static void PrepareProcess()
        {
            // Sets the default match timeout for Regex instances created without an explicit
            // timeout; it has to be set before regular expressions are first used in the process.
            AppDomain.CurrentDomain.SetData("REGEX_DEFAULT_MATCH_TIMEOUT", UvgTools.RegexTimeout);
        }

        public static bool IsMcp(IReadOnlyList<string> argv) => argv.Count > 0 && argv[0] == Command;

        /// <summary>stdin と stdout はファイルではなく標準入出力（MCP の運び）。</summary>
        public static int Run(IReadOnlyList<string> argv, Stream stdin, Stream stdout, TextWriter stderr, Func<LicenseFeatures> license, string version, string? samplesFolder = null)
        {
            var rootArgs = new List<string>();
            var allowFiles = new List<string>();
            var maxLines = UvgTools.DefaultMaxLines;
            var maxBytes = UvgLimits.DefaultMaxBytes;
            // Zero means --max-hits was not given; the real value is chosen after parsing.
            var maxHits = 0;
            for (var i = 0; i < argv.Count; i++)
            {
                switch (argv[i])
                {
                    case "--allow" when i + 1 < argv.Count:
                        while (i + 1 < argv.Count && !argv[i + 1].StartsWith("--", StringComparison.Ordinal)) { rootArgs.Add(argv[++i]); }
                        break;
                    case "--allow-file" when i + 1 < argv.Count:
                        allowFiles.Add(argv[++i]);
                        break;
                    // An out-of-range or non-numeric value makes the guard fail, so the default
                    // case reports it; for example, --max-bytes 512 is below 1024 and exits with
                    // 2.
                    case "--max-lines" when i + 1 < argv.Count && Number(argv[i + 1], 1, UvgLimits.MaxLinesCeiling) is { } lines:
                        maxLines = lines; i++;
                        break;
                    case "--max-bytes" when i + 1 < argv.Count && Number(argv[i + 1], 1024, 256 * 1024 * 1024) is { } bytes:
                        maxBytes = bytes; i++;
                        break;
                    case "--max-hits" when i + 1 < argv.Count && Number(argv[i + 1], 1, int.MaxValue) is { } hits:
                        maxHits = hits; i++;
                        break;
                    case "--help" or "-h":
                        // leaveOpen keeps the caller's stdout usable after the help text; "\n"
                        // line endings are used on every platform.
                        using (var help = new StreamWriter(stdout, new UTF8Encoding(false), 4096, leaveOpen: true) { NewLine = "\n" })
                        {
                            help.WriteLine(Help.ReplaceLineEndings("\n"));
                        }
                        return CliExitCode.Ok;
                    default:
                        stderr.WriteLine($"uvg mcp: 知らない引数か、値が正しくありません: {argv[i]}（uvg mcp --allow <フォルダ> [--allow-file <ファイル>] [--max-lines N] [--max-bytes N] [--max-hits N]）");
                        return CliExitCode.Usage;
                }
            }
            foreach (var file in allowFiles)
            {
                // Folders from allow files are appended after the --allow folders; each folder
                // that is not found is reported through the callback and skipped.
                rootArgs.AddRange(McpAllowFile.Read(file, dir => stderr.WriteLine($"uvg mcp: 許可フォルダが見つからないので飛ばします: {dir}")));
            }
            // Only when allow files were given and none of their folders exist; with no --allow
            // and no file, the Roots check below fails instead.
            if (allowFiles.Count > 0 && rootArgs.Count == 0)
            {
                // Adds the folder from McpAllowFile.EmptyFolder so that startup can continue with
                // only the bundled samples searchable.
                rootArgs.Add(McpAllowFile.EmptyFolder("uwvgrep"));
                stderr.WriteLine("uvg mcp: 許可フォルダがありません（同梱のサンプルだけ調べられます）。UwVGrep の設定の「MCP」タブで足してください");
            }
            UvgSandbox sandbox;
            // Create signals a bad folder list with ArgumentException, which is turned into a
            // usage error.
            try { sandbox = UvgSandbox.Create(rootArgs); }
            catch (ArgumentException e)
            {
                stderr.WriteLine("uvg mcp: " + e.Message);
                return CliExitCode.Usage;
            }
            if (sandbox.Roots.Count == 0)
            {
                stderr.WriteLine("uvg mcp: 許可フォルダがありません。読んでよいフォルダを --allow <フォルダ> で渡してください");
                return CliExitCode.Usage;
            }
            // The stdout stream carries the protocol, so anything other code writes through
            // Console is discarded rather than mixed into the replies; the server writes to the
            // stream passed in.
            Console.SetOut(TextWriter.Null);
            // An explicit --max-hits wins; otherwise the limit comes from the saved search
            // setting.
            var searchHits = maxHits > 0 ? maxHits : SolneRel.Core.Cli.CliSettings.ReadSearchMaxHits("SolneRelPro");
            // A samplesFolder passed by the caller takes precedence over FindSamples; null leaves
            // no samples folder.
            var tools = new UvgTools(sandbox, license, new UvgLimits(maxLines, maxBytes), samplesFolder ?? FindSamples(), searchHits);
            return new McpStdioServer
            {
                Name = "uvg",
                Title = "UwVGrep（uvg）",
                Version = version,
                Instructions = "UwVGrep（uvg）で、大きなログ・テキストを索引（.uwvz）から調べるツールです。調べるのは利用者の PC の中で、返した抜粋だけが AI に渡ります。\n" +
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
                    "  ライセンスが無くても uvg_sources と、同梱のサンプル（sample: true）への uvg_search・uvg_count は使えます。",
                EnvelopeKey = "uvg",
                Tools = tools.Tools,
                Call = tools.Call,
                Summarize = UvgTools.Summarize,
            }.Run(stdin, stdout);
        }

        /// <summary>
        /// NumberStyles.None rejects signs, spaces and group separators, so "+5", " 5" and "1,000"
        /// all return null, as do values that overflow int.
        /// </summary>
        static int? Number(string text, int min, int max)
        {
            // InvariantCulture、整数に限る。
            if (!int.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var value) || value < min || value > max) { return null; }
            return value;
        }

        /// <summary>同梱のサンプルの置き場所。環境変数 → 自分の実体の置き場所の順で探す。</summary>
        public static string? FindSamples()
        {
            var given = Environment.GetEnvironmentVariable(SamplesVariable);
            // A non-empty variable alone decides the result: if its folder does not exist, null is
            // returned without looking beside the executable.
            if (given is { Length: > 0 })
            {
                return Directory.Exists(given) ? given : null;
            }
            var start = Environment.ProcessPath;
            try
            {
                // Follows links to the final target so the samples are found next to the real
                // executable rather than next to a link to it; an IOException keeps the unresolved
                // path.
                if (start is not null && File.ResolveLinkTarget(start, true) is { } target)
                {
                    start = target.FullName;
                }
            }
            catch (IOException) { }
            // The executable's folder is tried before AppContext.BaseDirectory, and a null folder
            // is skipped.
            var folders = new[] { Path.GetDirectoryName(start), AppContext.BaseDirectory };
            foreach (var folder in folders)
            {
                if (string.IsNullOrEmpty(folder)) { continue; }
                // In each folder, samples beside it is checked before ../Resources/samples.
                foreach (var candidate in new[] { Path.Combine(folder, "samples"), Path.Combine(folder, "..", "Resources", "samples") })
                {
                    // GetFullPath removes the ".." segment from the returned path.
                    if (Directory.Exists(candidate)) { return Path.GetFullPath(candidate); }
                }
            }
            return null;
        }

        /// <summary>
        /// Run returns Ok after --help and Usage for every argument or folder error.
        /// </summary>
        static class CliExitCode
        {
            public const int Ok = 0;
            public const int Usage = 2;
        }
    }
}
