/*
 * The program's settings, kept as one JSON file (ui_state.json) in the per-user application-data
 * folder named after the product, the same folder that holds the licence records. Load gives the
 * stored settings, or defaults when the file is missing or unreadable; Save writes them back.
 * Each area adds its own slice in another part of this partial class; the licence slice is here.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SolneRel.Core;

namespace SolneRel.Services;

public partial class AppSettings
{
    /// <summary>設定フォルダ名（製品 id）。ライセンスの保存先も同じフォルダ。</summary>
    public const string AppFolder = "SolneRelPro";

    public const string FileName = "ui_state.json";

    private const int MaxBytes = 16 * 1024 * 1024;

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>設定ファイルの場所（読むたびに環境から求める）。</summary>
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        AppFolder, FileName);

    /// <summary>旧形式の単一キーと、初回起動（試用開始）の記録。</summary>
    public LicenseData License { get; set; } = new();

    /// <summary>保存済みの設定。ファイルがない・読めない・壊れているときは既定値。</summary>
    public static AppSettings Load()
    {
        try
        {
            var path = FilePath;
            if (SmallFile.CanRead(path, MaxBytes)
                && JsonSerializer.Deserialize<AppSettings>(SmallFile.ReadText(path, MaxBytes), Options) is { } s)
                return s;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return new AppSettings();
    }

    /// <summary>ファイルへ書く。書けないときは黙って諦める（設定は次の保存で再挑戦）。</summary>
    public void Save()
    {
        try
        {
            SmallFile.WriteText(FilePath, JsonSerializer.Serialize(this, Options), MaxBytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>設定に残る旧形式の単一ライセンスと、初回起動の時刻とその封印。</summary>
public sealed class LicenseData
{
    public string? Key { get; set; }
    public string? ActivationId { get; set; }
    public string? LastStatus { get; set; }
    public long FirstRunUtcTicks { get; set; }
    public string? FirstRunSeal { get; set; }
}
