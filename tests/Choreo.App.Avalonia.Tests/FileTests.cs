/*
 * Headless UI tests of the starter routine, the status bar and the file commands. Edits are made
 * by clicking a length such as "30 x 8", which prefixes the title with "* ". TestStorage.NextPath
 * is set to a temp file before Save As, Open and the save on closing, and saved files are read
 * back with RoutineIo.FromJson.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Choreo.Core;
using Xunit;

namespace Choreo.App.Avalonia.Tests;

public class FileTests
{
    [AvaloniaFact]
    public void Start_shows_the_starter_routine_its_athletes_and_the_status_bar()
    {
        var window = Ui.Open();
        var routine = window.Routine();

        Assert.Equal(Enumerable.Range(1, 16).Select(i => $"P{i}"), routine.Cast.Select(p => p.Name));
        var poses = routine.Formations.Single(f => f.CountIndex == 0).PosesByPerformerId.Values.ToList();
        Assert.Equal(16, poses.Count);
        // Count 0 places the sixteen on a 4 × 4 grid 6 ft apart.
        Assert.Equal([18.0, 24, 30, 36], poses.Select(p => p.X).Distinct().Order());
        Assert.Equal([10.0, 16, 22, 28], poses.Select(p => p.Y).Distinct().Order());
        Assert.Equal(16, window.Get<ListBox>("AthleteList").ItemCount);
        Assert.Equal("CheerSketch 0.3 (Avalonia)", window.Title);
        Assert.Equal("Cheer Mat Routine  |  Mat: 54ft x 42ft", window.Get<TextBlock>("StatusRoutineText").Text);
        Assert.Equal("8-Count: 1/38   Count: 1/8", window.Get<TextBlock>("StatusCountText").Text);
        Assert.StartsWith("0:00 / 0:00   38 8-counts", window.Get<TextBlock>("StatusTimeText").Text);

        // Mouse positions on the mat are shown in feet with two decimals.
        window.MouseMove(window.OnMat(20, 12));
        Assert.Equal("Mouse: X 20.00 ft, Y 12.00 ft", window.Get<TextBlock>("StatusMouseText").Text);
    }

    [AvaloniaFact]
    public async Task New_routine_asks_first_when_there_are_unsaved_changes()
    {
        var window = Ui.Open();
        var edited = window.Routine();
        window.Tab("Routine").Click("30 x 8");
        Assert.Equal("* CheerSketch 0.3 (Avalonia)", window.Title);

        window.Click("New Routine");
        // Cancel keeps the very same routine object.
        await window.Answer("Cancel");
        Assert.Same(edited, window.Routine());

        window.Click("New Routine");
        await window.Answer("Don't Save");
        Assert.NotSame(edited, window.Routine());
        // 304 counts is the starter length, 38 × 8.
        Assert.Equal(304, window.Routine().TotalCounts);
        Assert.Equal("CheerSketch 0.3 (Avalonia)", window.Title);
    }

    [AvaloniaFact]
    public async Task Closing_with_unsaved_changes_can_save_them_first()
    {
        var window = Ui.Open();
        var path = Ui.TempFile("closing.json");
        window.Tab("Routine").Click("30 x 8");

        window.Close();
        // Closing is held back until the prompt is answered.
        Assert.True(window.IsVisible);
        TestStorage.NextPath = path;
        await window.Answer("Save");

        await Ui.WaitUntil(() => !window.IsVisible);
        // 240 counts, i.e. 30 × 8, shows the edit was saved before the window closed.
        Assert.Equal(240, RoutineIo.FromJson(File.ReadAllText(path)).TotalCounts);
    }

    [AvaloniaFact]
    public async Task Save_as_save_and_open_keep_the_routine_in_its_json_file()
    {
        var window = Ui.Open();
        var path = Ui.TempFile("routine.json");
        // After a save or open the title carries the file name and loses the "* ".
        var title = $"CheerSketch 0.3 (Avalonia) — {Path.GetFileName(path)}";
        window.Tab("Routine").Click("46 x 8");

        TestStorage.NextPath = path;
        window.Click("Save As...");
        await Ui.WaitUntil(() => window.Title == title);
        // 368 = 46 × 8.
        Assert.Equal(368, RoutineIo.FromJson(File.ReadAllText(path)).TotalCounts);

        // With no path given, Save writes back to the file Save As chose.
        TestStorage.NextPath = null;
        window.Tab("Routine").Click("30 x 8");
        Assert.Equal("* " + title, window.Title);
        window.Click("Save");
        await Ui.WaitUntil(() => window.Title == title);
        Assert.Equal(240, RoutineIo.FromJson(File.ReadAllText(path)).TotalCounts);

        window.Click("New Routine");
        Assert.Equal(304, window.Routine().TotalCounts);

        TestStorage.NextPath = path;
        window.Click("Open Routine (.json)");
        await Ui.WaitUntil(() => window.Title == title);
        Assert.Equal(240, window.Routine().TotalCounts);
        Assert.Equal(16, window.Routine().Cast.Count);
        // The label follows the opened routine's 30 8-counts.
        Assert.Equal("8-Count: 1/30   Count: 1/8", window.Get<TextBlock>("CountLabel").Text);
    }

    [AvaloniaFact]
    public async Task Opening_a_file_that_is_no_routine_shows_the_error_and_keeps_the_routine()
    {
        var window = Ui.Open();
        var routine = window.Routine();
        var path = Ui.TempFile("empty.json");
        // The JSON literal null holds no routine, so opening it must fail.
        File.WriteAllText(path, "null");

        TestStorage.NextPath = path;
        window.Click("Open Routine (.json)");
        await Ui.WaitUntil(() => window.OwnedWindows.Count > 0);
        Assert.Equal("Open failed", window.OwnedWindows[0].Title);
        await window.Answer("OK");

        // After the error is dismissed the routine shown is unchanged.
        Assert.Same(routine, window.Routine());
    }
}
