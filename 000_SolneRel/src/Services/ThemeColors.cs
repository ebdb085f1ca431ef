/*
 * Looks up the named brushes the application puts in its resources (Uv_* colours) for the theme in
 * use, so code-built views colour themselves the same way markup does with DynamicResource.
 */
using Avalonia;
using Avalonia.Media;

namespace SolneRel.Services;

/// <summary>アプリの資源にある名前付きの色。</summary>
public static class ThemeColors
{
    /// <summary>本文の色（"Uv_Text"）。アプリが置いていなければ null（受け継いだ色のまま）。</summary>
    public static IBrush? Text => Find("Uv_Text");

    /// <summary>名前の色。無ければ fallback。</summary>
    public static IBrush Get(string key, IBrush fallback) => Find(key) ?? fallback;

    private static IBrush? Find(string key) =>
        Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out var value) && value is IBrush brush
            ? brush
            : null;
}
