/*
 * Headless UI tests of the mat: dragging with snapping and clamping, marquee selection, panning
 * and wheel zoom, overlay check boxes, undo and redo, stepping through counts, the Tools buttons,
 * the snap box and Q / E rotation. Places are in feet on the starter grid, where P1 is at (18, 10)
 * and each step along a row or column is 6 ft.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Choreo.App.Avalonia.Views;
using Xunit;

namespace Choreo.App.Avalonia.Tests;

public class MatTests
{
    /// <summary>
    /// Starter places (18, 10), (24, 10), (24, 16) and (24, 22), the four points
    /// OpenWithFourSelected clicks.
    /// </summary>
    private static readonly string[] Four = ["P1", "P2", "P6", "P10"];

    private static Window OpenWithFourSelected()
    {
        var window = Ui.Open();
        // A plain click selects; Shift-clicks add to the selection.
        window.ClickMat(18, 10);
        window.ClickMat(24, 10, RawInputModifiers.Shift);
        window.ClickMat(24, 16, RawInputModifiers.Shift);
        window.ClickMat(24, 22, RawInputModifiers.Shift);
        return window;
    }

    [AvaloniaFact]
    public void Dragging_an_athlete_snaps_it_and_keeps_it_on_the_mat()
    {
        var window = Ui.Open();
        var p1 = window.Performer("P1");

        // Released at (19.8, 10.1), P1 is expected to snap to (20, 10).
        window.Drag(window.OnMat(18, 10), window.OnMat(19.8, 10.1));
        Assert.Contains(p1, window.Floor().SelectedIds);
        Assert.Equal([(20.0, 10.0)], window.Places("P1"));

        // A drop at X −3 is clamped to the mat edge at 0.
        window.Drag(window.OnMat(20, 10), window.OnMat(-3, 10.1));
        Assert.Equal([(0.0, 10.0)], window.Places("P1"));
    }

    [AvaloniaFact]
    public void Marquee_selects_the_athletes_inside_it_and_the_view_pans_and_zooms()
    {
        var window = Ui.Open();
        var floor = window.Floor();

        // The box from (23, 15) to (31, 23) holds P6, P7, P10 and P11; the list shows the first of
        // them.
        window.Drag(window.OnMat(23, 15), window.OnMat(31, 23));
        Assert.Equal(["P6", "P7", "P10", "P11"], floor.SelectedIds.Select(id => window.Routine().Cast.Single(p => p.Id == id).Name));
        Assert.Equal("P6", ((AthleteRow)window.Get<ListBox>("AthleteList").SelectedItem!).NumberOrLabel);

        var corner = floor.GetWorldPointFromScreen(new Point(100, 100));
        // A right-drag of 5 ft pans the view, so the world X under a fixed screen point drops by
        // 5.
        window.Drag(window.OnMat(5, 5), window.OnMat(10, 5), MouseButton.Right);
        Assert.Equal(corner.X - 5, floor.GetWorldPointFromScreen(new Point(100, 100)).X, 6);

        var anchor = window.OnMat(20, 20);
        // One wheel step zooms about the cursor: the world point under it stays at X 20, and one
        // pixel then spans 1/22 ft.
        window.MouseWheel(anchor, new Vector(0, 1));
        var local = window.TranslatePoint(anchor, floor)!.Value;
        Assert.Equal(20, floor.GetWorldPointFromScreen(local).X, 6);
        Assert.Equal(1 / 22.0, floor.GetWorldPointFromScreen(local + new Point(1, 0)).X - 20, 6);
    }

    [AvaloniaFact]
    public void Ghosts_paths_and_legend_boxes_switch_the_mat_overlays()
    {
        var window = Ui.Open();
        var floor = window.Floor();

        // Each box drives only its own floor flag.
        window.Get<CheckBox>("ShowGhostsCheckBox").IsChecked = false;
        window.Get<CheckBox>("ShowPathsCheckBox").IsChecked = false;
        window.Get<CheckBox>("ShowLegendCheckBox").IsChecked = false;
        Assert.Equal((false, false, false), (floor.ShowGhosts, floor.ShowTransitionLines, floor.ShowLegend));

        window.Get<CheckBox>("ShowPathsCheckBox").IsChecked = true;
        Assert.Equal((false, true, false), (floor.ShowGhosts, floor.ShowTransitionLines, floor.ShowLegend));
    }

    [AvaloniaFact]
    public void Ctrl_z_and_ctrl_y_undo_and_redo_and_a_new_edit_drops_the_redo()
    {
        var window = Ui.Open();
        // Two drags give two undo steps for P1.
        window.Drag(window.OnMat(18, 10), window.OnMat(20, 10));
        window.Drag(window.OnMat(20, 10), window.OnMat(20, 12));

        window.Press(Key.Z, RawInputModifiers.Control);
        Assert.Equal([(20.0, 10.0)], window.Places("P1"));
        window.Press(Key.Z, RawInputModifiers.Control);
        Assert.Equal([(18.0, 10.0)], window.Places("P1"));
        window.Press(Key.Y, RawInputModifiers.Control);
        Assert.Equal([(20.0, 10.0)], window.Places("P1"));

        // This new edit, on P2, clears the leftover redo, so Ctrl+Y leaves P1 at (20, 10).
        window.Drag(window.OnMat(24, 10), window.OnMat(25, 10));
        window.Press(Key.Y, RawInputModifiers.Control);
        Assert.Equal([(20.0, 10.0)], window.Places("P1"));
    }

    [AvaloniaFact]
    public void Eight_count_steps_move_the_count_and_each_count_keeps_its_own_places()
    {
        var window = Ui.Open();
        // Two +8 steps reach count 16, the first count of 8-count 3.
        window.Click("+8 ⏭");
        window.Click("+8 ⏭");
        Assert.Equal(16, window.Floor().CurrentCount);
        Assert.Equal("8-Count: 3/38   Count: 1/8", window.Get<TextBlock>("CountLabel").Text);

        window.Drag(window.OnMat(18, 10), window.OnMat(20, 10));
        // The third step back from 16 stops at 0, where P1 still stands at its starter place; the
        // drag changed count 16 only.
        window.Click("⏮ -8");
        window.Click("⏮ -8");
        window.Click("⏮ -8");
        Assert.Equal(0, window.Floor().CurrentCount);
        Assert.Equal([(18.0, 10.0)], window.Places("P1"));
    }

    [AvaloniaFact]
    public void One_count_steps_move_the_count_by_one()
    {
        var window = Ui.Open();
        window.Click("+1");
        window.Click("+1");
        Assert.Equal(2, window.Floor().CurrentCount);
        // Internal count 2 is shown one-based as Count 3/8.
        Assert.Equal("8-Count: 1/38   Count: 3/8", window.Get<TextBlock>("StatusCountText").Text);

        window.Click("-1");
        Assert.Equal(1, window.Floor().CurrentCount);
    }

    [AvaloniaFact]
    public void The_count_slider_moves_to_an_eight_count()
    {
        var window = Ui.Open();
        // The slider is in 8-counts: value 3 means count 24, shown as 4/38; its maximum is 37 for
        // 38 8-counts.
        window.Get<Slider>("CountSlider").Value = 3;

        Assert.Equal(24, window.Floor().CurrentCount);
        Assert.Equal("8-Count: 4/38   Count: 1/8", window.Get<TextBlock>("CountLabel").Text);
        Assert.Equal(37, window.Get<Slider>("CountSlider").Maximum);
    }

    [AvaloniaFact]
    public void Every_tools_button_moves_the_selection_and_is_undone_by_ctrl_z()
    {
        var window = OpenWithFourSelected();
        var start = window.Places(Four);
        var tools = window.Tab("Tools");

        foreach (var button in new[]
        {
            "⟲ Rotate -45°", "⟳ Rotate +45°", "Arrange Grid", "Arrange Line (H)", "Arrange Line (V)",
            "Align Left", "Align Center X", "Align Right", "Align Top", "Align Center Y", "Align Bottom",
            "Distribute H", "Distribute V", "Mirror H", "Mirror V"
        })
        {
            tools.Click(button);
            // Every tool must move the four, and Ctrl+Z must restore them.
            Assert.True(!start.SequenceEqual(window.Places(Four)), button);
            window.Press(Key.Z, RawInputModifiers.Control);
            Assert.Equal(start, window.Places(Four));
        }

        tools.Click("Align Left");
        // Align Left brings all to X 18, the leftmost of the four.
        Assert.All(window.Places(Four), p => Assert.Equal(18, p.X));
        tools.Click("Distribute V");
        // Distribute V spreads Y evenly between 10 and 22, in steps of 12 / 3 = 4.
        Assert.Equal([10.0, 14, 18, 22], window.Places(Four).Select(p => p.Y).Order());
    }

    [AvaloniaFact]
    public void Snap_buttons_snap_the_selection_and_set_the_snap_box()
    {
        var window = Ui.Open();
        var snapBox = window.Get<ComboBox>("SnapGridComboBox");
        snapBox.SelectedIndex = 1;
        window.Drag(window.OnMat(18, 10), window.OnMat(18.3, 10.6));
        // Index 1 snaps to quarter feet: (18.3, 10.6) becomes (18.25, 10.5).
        Assert.Equal([(18.25, 10.5)], window.Places("P1"));

        window.Tab("Tools").Click("Snap 1.0");
        Assert.Equal([(18.0, 10.0)], window.Places("P1"));
        // A snap button also sets the box, Snap 1.0 to index 3.
        Assert.Equal(3, snapBox.SelectedIndex);

        window.Press(Key.Z, RawInputModifiers.Control);
        window.Tab("Tools").Click("Snap 0.5");
        // From (18.25, 10.5) after undo, Snap 0.5 is expected to give (18.0, 10.5).
        Assert.Equal([(18.0, 10.5)], window.Places("P1"));
        Assert.Equal(2, snapBox.SelectedIndex);
    }

    [AvaloniaFact]
    public void Q_and_e_rotate_the_selection_but_only_type_in_a_text_box()
    {
        var window = OpenWithFourSelected();
        var start = window.Places(Four);

        window.Press(Key.E);
        var turned = window.Places(Four);
        Assert.NotEqual(start, turned);
        window.Press(Key.Z, RawInputModifiers.Control);
        Assert.Equal(start, window.Places(Four));
        window.Press(Key.Q);
        Assert.NotEqual(start, window.Places(Four));
        // Q gives places unlike both the start and E's result.
        Assert.NotEqual(turned, window.Places(Four));
        window.Press(Key.Z, RawInputModifiers.Control);

        window.Tab("Groups");
        var nameBox = window.Get<TextBox>("GroupNameBox");
        nameBox.Text = "";
        nameBox.Focus();
        // With a text box focused, Q is typed as text and the mat is left alone.
        window.KeyPress(Key.Q, RawInputModifiers.None, PhysicalKey.Q, "q");
        window.KeyTextInput("q");
        Assert.Equal("q", nameBox.Text);
        Assert.Equal(start, window.Places(Four));
    }
}
