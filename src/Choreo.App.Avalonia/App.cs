/*
 * Sets up the Avalonia application: a dark Fluent theme, then, on desktop lifetimes, a MainWindow
 * whose DataContext is a new MainViewModel.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Choreo.App.Avalonia.ViewModels;
using Choreo.App.Avalonia.Views;

namespace Choreo.App.Avalonia;

public sealed class App : Application
{
    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Under any other lifetime no main window is made here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow { DataContext = new MainViewModel() };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
