namespace SolneRel.Pro.Core;

/// <summary>
/// テスト用ライセンスの口。本番ビルドでは常に無効。
/// コード内に<b>秘密鍵はない</b>。
/// </summary>
public static class UvgTestLicense
{
    /// <summary>常に false。</summary>
    public static bool Enabled => false;

    /// <summary>テストフォルダ差し替え口。</summary>
    internal static string? FolderOverride { get; set; }

    /// <summary>本番ビルドでは共有テスト配置はない。</summary>
    public static bool SharedKeyPresent() => false;
}
