/*
 * Drives the Routine tab's length controls and phrase-marker list through the headless window and
 * checks the routine and labels they change. The tests click the length presets, apply a typed
 * number of eight-counts, and add, jump to and delete a phrase marker.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;

namespace Choreo.App.Avalonia.Tests;

public class RoutineTabTests
{
    [AvaloniaFact]
    public void Routine_length_buttons_and_a_custom_number_of_eight_counts_set_the_length()
    {
        var window = Ui.Open();
        var tab = window.Tab("Routine");
        window.Get<Slider>("CountSlider").Value = 37;

        tab.Click("30 x 8");
        Assert.Equal(240, window.Routine().TotalCounts);
        // After the length changes, the current count sits on the last count, 239 of 240.
        Assert.Equal(239, window.Floor().CurrentCount);
        Assert.Equal("Routine Length: 30 x 8 (240 counts)", window.Get<TextBlock>("RoutineCountsSummaryText").Text);
        tab.Click("46 x 8");
        Assert.Equal(368, window.Routine().TotalCounts);
        tab.Click("38 x 8");
        Assert.Equal(304, window.Routine().TotalCounts);

        window.Get<TextBox>("CustomCountsBox").Text = "12";
        tab.Click("Apply");
        // The typed 12 is a number of eight-counts, so the length becomes 12 × 8 = 96.
        Assert.Equal(96, window.Routine().TotalCounts);
        window.Get<TextBox>("CustomCountsBox").Text = "twelve";
        tab.Click("Apply");
        // Text that is not a number leaves the length at 96.
        Assert.Equal(96, window.Routine().TotalCounts);
        Assert.Equal("8-Count: 12/12   Count: 8/8", window.Get<TextBlock>("CountLabel").Text);
    }

    [AvaloniaFact]
    public void Phrases_are_added_on_the_current_eight_count_jumped_to_and_deleted()
    {
        var window = Ui.Open();
        var tab = window.Tab("Routine");
        var list = window.Get<ListBox>("PhraseList");
        window.Click("+8 ⏭");

        tab.Click("Add at current");
        window.Get<TextBox>("PhraseLabelBox").Text = "Stunt";
        // A second add on the same eight relabels its marker rather than adding another, so only
        // one entry remains.
        tab.Click("Add at current");
        // The list shows eight index 1 as "02", counting eights from one.
        Assert.Equal(["02: Stunt"], list.Items.Select(i => i!.ToString()));
        Assert.Equal((1, "Stunt"), (window.Routine().PhraseMarkers.Single().EightIndex, window.Routine().PhraseMarkers.Single().Label));
        Assert.StartsWith("* ", window.Title);

        window.Click("⏮ -8");
        list.SelectedIndex = 0;
        tab.Click("Jump");
        // Jump moves to the marker's first count: eight index 1 × 8 = count 8.
        Assert.Equal(8, window.Floor().CurrentCount);

        tab.Click("Delete");
        Assert.Empty(list.Items);
        Assert.Empty(window.Routine().PhraseMarkers);
    }
}
