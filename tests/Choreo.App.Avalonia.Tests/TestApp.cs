/*
 * Points the Avalonia headless test runner at the real App class, run on the headless platform.
 */
using Avalonia;
using Avalonia.Headless;
using Choreo.App.Avalonia;

[assembly: AvaloniaTestApplication(typeof(Choreo.App.Avalonia.Tests.TestApp))]

namespace Choreo.App.Avalonia.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
