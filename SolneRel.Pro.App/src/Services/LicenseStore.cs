/*
 * The window's access to the licence records in the product's licence folder (the folder the
 * command line and the MCP server read too), through LicenseFileStore. Writes give null when they
 * worked and a message for the user when the record could not be read or written.
 */
using System.Text.Json;
using SolneRel.Pro.Core;

namespace SolneRel.Pro.App.Services;

public static class LicenseStore
{
    public const string ProductId = "SolneRelPro";

    public static string Folder => LicenseFiles.FolderFor(ProductId);

    /// <summary>保存された全キー（読めないときは空）。</summary>
    public static List<LicenseKeyEntry> Load()
    {
        try
        {
            return LicenseFiles.Read(Folder).Entries.Select(LicenseKeyEntry.From).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>同じキーの行を置き換えて書く。</summary>
    public static string? Upsert(LicenseKeyEntry e) => Run(() => LicenseFileStore.Upsert(Folder, e.ToData()));

    /// <summary>記録が書けるかを、内容を変えずに確かめる。</summary>
    public static string? CheckWritable() => Run(() => LicenseFileStore.CheckWritable(Folder));

    /// <summary>キーと activation id が一致する行があるときだけ置き換える。</summary>
    public static (bool Wrote, string? Error) ReplaceIfPresent(LicenseKeyEntry e)
    {
        int replaced = 0;
        string? error = Run(() => replaced = LicenseFileStore.Replace(Folder, [e.ToData()]));
        return (replaced > 0, error);
    }

    /// <summary>キーの行を消す（matchActivation のときは activation id も一致する行だけ）。</summary>
    public static string? Remove(string key, string? activationId, bool matchActivation) =>
        Run(() => LicenseFileStore.Remove(Folder, key, activationId, matchActivation));

    private static string? Run(Action write)
    {
        try
        {
            write();
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return LicenseText.T(
                $"ライセンスの記録（{Path.Combine(Folder, LicenseFileStore.FileName)}）に書けませんでした：{ex.Message}",
                $"Could not write the license record ({Path.Combine(Folder, LicenseFileStore.FileName)}): {ex.Message}");
        }
    }
}
