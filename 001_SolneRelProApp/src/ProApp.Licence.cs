/*
 * The settings the window's parts share, loaded once. (Added by the licence area, which needs it
 * for the licence service; it stands here until the GUI area's part of ProApp holds it.)
 */
using SolneRel.Services;

namespace SolneRel.Pro.App;

public static partial class ProApp
{
    /// <summary>読み込んだ設定（保存は <see cref="AppSettings.Save"/>）。</summary>
    public static AppSettings Settings { get; } = AppSettings.Load();
}
