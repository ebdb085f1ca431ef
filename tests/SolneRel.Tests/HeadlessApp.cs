/*
 * The Avalonia application the view tests ([AvaloniaFact]) run in: the program's own App (theme and
 * named resources) on the headless platform, so windows and controls are built as the program
 * builds them, without a display.
 */
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(SolneRel.Tests.HeadlessApp))]

namespace SolneRel.Tests;

public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<SolneRel.Pro.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
