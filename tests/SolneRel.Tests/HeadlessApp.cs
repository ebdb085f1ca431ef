/*
 * The Avalonia application the view tests ([AvaloniaFact]) run in, on the headless platform: the
 * program's theme and named resources (App.AddResources), without the program's start-up (which
 * would read the user's own settings and licence records), so windows and controls are built as the
 * program builds them without a display. Tests run one at a time (see below).
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(SolneRel.Tests.HeadlessApp))]
// One test at a time: a view points the process-wide EditModeController.YieldToUi at its UI thread,
// which the engine tests must not wait on.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SolneRel.Tests;

public sealed class HeadlessApp : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        SolneRel.Pro.App.App.AddResources(Resources);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HeadlessApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
