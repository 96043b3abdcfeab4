using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Choreo.App.Avalonia.Controls;
using Choreo.App.Avalonia.Views;
using Choreo.Core;

namespace Choreo.App.Avalonia.Tests;

/// <summary>Drives the real window the way a user does: its buttons, boxes, keys and the mouse on the mat.</summary>
public static class Ui
{
    public static MainWindow Open()
    {
        TestStorage.Register();
        // NextPath is static, so a path left by an earlier test would otherwise answer this test's
        // first picker.
        TestStorage.NextPath = null;
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    public static FloorCanvasControl Floor(this Window window) => window.FindControl<FloorCanvasControl>("FloorCanvas")!;

    public static Routine Routine(this Window window) => window.Floor().Routine!;

    public static T Get<T>(this Window window, string name) where T : Control => window.FindControl<T>(name)!;

    /// <summary>Opens the left panel's tab, as a click on its header does, and gives its page.</summary>
    public static Control Tab(this Window window, string header)
    {
        // Single throws unless exactly one tab has this header.
        var tab = window.GetLogicalDescendants().OfType<TabItem>().Single(t => (string?)t.Header == header);
        tab.IsSelected = true;
        Pump();
        return (Control)tab.Content!;
    }

    public static void Click(this ILogical root, string content)
    {
        var button = root.GetLogicalDescendants().OfType<Button>().Single(b => (b.Content as string) == content);
        // Raises the click event directly, without pointer input, so disabled or hidden buttons
        // are still found and clicked.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Pump();
    }

    /// <summary>Clicks a button of the dialog the window has open (Save / Don't Save / Cancel, or an error's OK).</summary>
    public static async Task Answer(this Window window, string content)
    {
        await WaitUntil(() => window.OwnedWindows.Count > 0);
        window.OwnedWindows[0].Click(content);
        await WaitUntil(() => window.OwnedWindows.Count == 0);
        // The short delay gives the window's code that runs after the dialog closes time to
        // finish.
        await Task.Delay(50);
    }

    public static void Type(this Window window, string boxName, string text)
    {
        var box = window.Get<TextBox>(boxName);
        box.Focus();
        box.Text = text;
        // Moving focus to the floor afterwards gives the box the same loss of focus that a user's
        // next click would.
        window.Floor().Focus();
        Pump();
    }

    public static string TempFile(string name) => Path.Combine(Path.GetTempPath(), $"cheersketch-{Guid.NewGuid():N}-{name}");

    public static Pose PoseOf(this Window window, Guid performerId)
        => window.Routine().GetOrCreateFormation(window.Floor().CurrentCount).PosesByPerformerId[performerId];

    public static List<(double X, double Y)> Places(this Window window, params string[] names)
        => names.Select(n => window.PoseOf(window.Performer(n))).Select(p => (p.X, p.Y)).ToList();

    public static Guid Performer(this Window window, string name) => window.Routine().Cast.Single(p => p.Name == name).Id;

    public static Point OnMat(this Window window, double xFeet, double yFeet)
    {
        var floor = window.Floor();
        // Inverts the floor's screen-to-world mapping by sampling it at local (0,0) and (1,1),
        // which assumes each axis scales linearly without rotation. For example, if the origin is
        // at (−2, −1) feet and the unit is 0.05 feet, then 18 feet across becomes (18 + 2) / 0.05
        // = 400 pixels.
        var origin = floor.GetWorldPointFromScreen(default);
        var unit = floor.GetWorldPointFromScreen(new Point(1, 1)) - origin;
        var local = new Point((xFeet - origin.X) / unit.X, (yFeet - origin.Y) / unit.Y);
        return floor.TranslatePoint(local, window)!.Value;
    }

    public static void ClickMat(this Window window, double xFeet, double yFeet, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        var point = window.OnMat(xFeet, yFeet);
        window.MouseDown(point, MouseButton.Left, modifiers);
        window.MouseUp(point, MouseButton.Left, modifiers);
        Pump();
    }

    public static void Drag(this Window window, Point from, Point to, MouseButton button = MouseButton.Left, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        window.MouseMove(from, modifiers);
        window.MouseDown(from, button, modifiers);
        // The midpoint move gives the control at least one drag step between press and release.
        window.MouseMove(new Point((from.X + to.X) / 2, (from.Y + to.Y) / 2), modifiers);
        window.MouseMove(to, modifiers);
        window.MouseUp(to, button, modifiers);
        Pump();
    }

    public static void Press(this Window window, Key key, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        window.KeyPress(key, modifiers, PhysicalKey.None, null);
        window.KeyRelease(key, modifiers, PhysicalKey.None, null);
        Pump();
    }

    public static void Pump() => Dispatcher.UIThread.RunJobs();

    /// <summary>Lets the window's dispatcher run, its timers included, until the condition holds.</summary>
    public static async Task WaitUntil(Func<bool> condition, int milliseconds = 5000)
    {
        // Polls every 10 ms and throws a TimeoutException once the limit, 5 seconds by default,
        // has passed.
        var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
            {
                throw new TimeoutException("The window did not get there in time.");
            }

            await Task.Delay(10);
        }
    }
}
