/*
 * The font families the views name: Ja for Japanese and English UI text, Mono for commands, paths
 * and other text that lines up by column. Each is a list of installed families tried in order
 * (Windows, macOS, Linux); when none is installed the platform default is used.
 */
using Avalonia.Media;

namespace SolneRel.Services;

/// <summary>UI で使う書体。</summary>
public static class AppFonts
{
    /// <summary>日本語も英語も読める UI の書体。</summary>
    public static FontFamily Ja { get; } = new("Yu Gothic UI, Meiryo UI, Hiragino Sans, Noto Sans CJK JP, Noto Sans JP");

    /// <summary>等幅（コマンド・パス）。</summary>
    public static FontFamily Mono { get; } = new("Cascadia Mono, Consolas, Menlo, DejaVu Sans Mono, Noto Sans Mono, monospace");
}
