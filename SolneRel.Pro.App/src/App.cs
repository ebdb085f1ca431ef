/*
 * The Avalonia application: the Fluent theme, the colour and icon resources that the views look up
 * by name (Uv_* brushes, Icon_* images), and the main window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Themes.Fluent;

namespace SolneRel.Pro.App;

public sealed class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Light;
        AddResources(Resources);
    }

    /// <summary>The named brushes and icons the views look up.</summary>
    public static void AddResources(IResourceDictionary r)
    {
        foreach (var hex in new[] { "888888", "9A6B18", "CCCCCC", "DDDDDD", "EEEEEE", "EEF4FB", "F4F6F8", "F5F5F5", "F7F7F7" })
            r["Uv_" + hex] = new SolidColorBrush(Color.Parse("#" + hex));
        r["Uv_Text"] = new SolidColorBrush(Color.Parse("#222222"));
        r["Uv_Surface"] = new SolidColorBrush(Colors.White);
        // A magnifier drawn as a circle and a handle.
        r["Icon_search"] = new DrawingImage(new GeometryDrawing
        {
            Geometry = Geometry.Parse("M6,1 A5,5 0 1 1 5.99,1 Z M9.5,9.5 L15,15"),
            Pen = new Pen(Brushes.DimGray, 2),
        });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        ProApp.StartLicense();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new Views.MainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
