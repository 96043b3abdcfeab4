/*
 * Headless UI tests of the Gym, Team, Athletes and Groups tabs. Typed fields must reach the
 * routine and survive a save and reopen; athlete edits must show both in the list and on the mat,
 * with selection following either way; and groups must be created, reselected, arranged on the
 * mat, undone and deleted.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Choreo.App.Avalonia.Views;
using Choreo.Core;
using Xunit;

namespace Choreo.App.Avalonia.Tests;

public class InfoTabTests
{
    [AvaloniaFact]
    public async Task Gym_and_team_fields_are_kept_in_the_routine_file()
    {
        var window = Ui.Open();
        window.Tab("Gym");
        window.Type("GymNameBox", "Spirit Gym");
        window.Type("GymLocationBox", "Austin");
        window.Type("GymNotesBox", "Sprung floor");
        // Index 1 is expected to read "Spring Floor".
        window.Get<ComboBox>("FloorSetupBox").SelectedIndex = 1;
        window.Tab("Team");
        window.Type("TeamNameBox", "Stars");
        window.Type("TeamLevelBox", "L4");
        window.Type("TeamSeasonBox", "2027");
        window.Type("TeamCoachesBox", "Kim");
        window.Type("TeamNotesBox", "Senior");
        var gym = window.Routine().Gym;
        var team = window.Routine().Team;
        Assert.Equal(("Spirit Gym", "Austin", "Sprung floor", "Spring Floor"), (gym.Name, gym.Location, gym.Notes, gym.FloorSetup));
        Assert.Equal(("Stars", "L4", "2027", "Kim", "Senior"), (team.Name, team.Level, team.Season, team.Coaches, team.Notes));

        var path = Ui.TempFile("gym.json");
        TestStorage.NextPath = path;
        window.Click("Save As...");
        // The "* " leaving the title marks the save as done.
        await Ui.WaitUntil(() => !window.Title!.StartsWith("*"));
        window.Click("New Routine");
        Assert.Equal("", window.Get<TextBox>("TeamNameBox").Text);

        // NextPath still holds the saved file, so this reopens it.
        window.Click("Open Routine (.json)");
        await Ui.WaitUntil(() => window.Get<TextBox>("TeamNameBox").Text == "Stars");
        Assert.Equal("Spirit Gym", window.Get<TextBox>("GymNameBox").Text);
        Assert.Equal("Spring Floor", ((ComboBoxItem)window.Get<ComboBox>("FloorSetupBox").SelectedItem!).Content);
    }

    [AvaloniaFact]
    public void Athletes_are_added_edited_and_removed_with_the_list_and_the_mat_following_each_other()
    {
        var window = Ui.Open();
        var tab = window.Tab("Athletes");
        var list = window.Get<ListBox>("AthleteList");

        tab.Click("Add Athlete");
        // The added athlete takes the next label, P17, appears at (24, 24) and becomes the
        // selection in the list and on the mat.
        var added = window.Performer("P17");
        Assert.Equal(17, list.ItemCount);
        Assert.Equal("P17 — P17", ((AthleteRow)list.SelectedItem!).Display);
        Assert.Equal([added], window.Floor().SelectedIds);
        Assert.Equal([(24.0, 24.0)], window.Places("P17"));

        window.Type("AthleteNameBox", "Jamie");
        // Role index 0 is expected to be "Flyer".
        window.Get<ComboBox>("AthleteRoleBox").SelectedIndex = 0;
        tab.Click("Save Athlete");
        var athlete = window.Routine().Athletes.Single(a => a.Id == added);
        Assert.Equal(("Jamie", "Flyer"), (athlete.Name, athlete.Role));
        Assert.Equal("P17 — Jamie", ((AthleteRow)list.SelectedItem!).Display);

        // (24, 10) is P2's starter place; a click on the mat moves the list selection to it.
        window.ClickMat(24, 10);
        Assert.Equal("P2", ((AthleteRow)list.SelectedItem!).NumberOrLabel);
        Assert.Equal([window.Performer("P2")], window.Floor().SelectedIds);

        // Selecting in the list sets the mat selection in turn.
        list.SelectedItem = list.Items.OfType<AthleteRow>().Single(r => r.NumberOrLabel == "P17");
        Assert.Equal([added], window.Floor().SelectedIds);
        tab.Click("Remove Athlete");
        Assert.Equal(16, list.ItemCount);
        // Removal drops the athlete from both Cast and Athletes.
        Assert.DoesNotContain(window.Routine().Cast, p => p.Id == added);
        Assert.DoesNotContain(window.Routine().Athletes, a => a.Id == added);
    }

    [AvaloniaFact]
    public void A_group_is_made_chosen_again_arranged_on_the_mat_and_deleted()
    {
        var window = Ui.Open();
        window.Tab("Athletes").Click("Add Athlete");
        var groups = window.Tab("Groups");
        var picker = window.Get<ListBox>("GroupAthletePicker");
        var groupList = window.Get<ListBox>("GroupList");
        groups.Click("Select All");
        Assert.Equal("17 athletes selected", window.Get<TextBlock>("GroupSelectionCountText").Text);
        Assert.Equal(17, window.Floor().SelectedIds.Count);
        groups.Click("Clear");
        Assert.Empty(window.Floor().SelectedIds);
        // (18, 10) is P1 and (24, 24) the added P17; Shift adds to the selection.
        window.ClickMat(18, 10);
        window.ClickMat(24, 24, RawInputModifiers.Shift);
        groups.Click("Use Current Mat Selection");
        Assert.Equal("2 athletes selected", window.Get<TextBlock>("GroupSelectionCountText").Text);
        Assert.Equal(2, picker.SelectedItems!.Count);

        window.Type("GroupNameBox", "Front pair");
        window.Get<ComboBox>("GroupFormationTypeBox").SelectedItem = GroupFormationType.Block;
        groups.Click("Rotate +45°");
        // Two 45° steps give 90°.
        groups.Click("Rotate +45°");
        Assert.Equal("90°", window.Get<TextBlock>("GroupRotationLabel").Text);
        // With no group selected, this creates the routine's only group and selects it.
        groups.Click("Create / Update");
        var group = window.Routine().Groups.Single();
        Assert.Equal(("Front pair", GroupFormationType.Block, 90.0, 2), (group.Name, group.FormationType, group.RotationDeg, group.AthleteIds.Count));
        Assert.Same(group, groupList.SelectedItem);
        Assert.StartsWith("* ", window.Title);

        groups.Click("Clear");
        Assert.Null(groupList.SelectedItem);
        // Reselecting fills the picker and rotation label back from the group.
        groupList.SelectedItem = group;
        Assert.Equal(2, picker.SelectedItems.Count);
        Assert.Equal("90°", window.Get<TextBlock>("GroupRotationLabel").Text);
        // Changing the type writes straight into the selected group.
        window.Get<ComboBox>("GroupFormationTypeBox").SelectedItem = GroupFormationType.Line;
        Assert.Equal(GroupFormationType.Line, group.FormationType);

        var before = window.Places("P1", "P17");
        groups.Click("Arrange group on mat");
        // Centre (21, 17) from (18, 10) and (24, 24); Line offsets (0, 0) and (6, 0), centred to
        // ∓3 and turned 90°, give (21, 14) and (21, 20).
        Assert.Equal([(21.0, 14.0), (21.0, 20.0)], window.Places("P1", "P17"));
        window.Press(Key.Z, RawInputModifiers.Control);
        Assert.Equal(before, window.Places("P1", "P17"));

        // Delete empties the list, resets the editor name and disables Arrange.
        groups.Click("Delete");
        Assert.Empty(window.Routine().Groups);
        Assert.Empty(groupList.GetRealizedContainers());
        Assert.Equal("New Group", window.Get<TextBox>("GroupNameBox").Text);
        Assert.False(window.Get<Button>("ArrangeGroupButton").IsEnabled);
    }

    [AvaloniaFact]
    public void Each_group_formation_type_gives_its_own_places_on_the_mat()
    {
        var window = Ui.Open();
        var groups = window.Tab("Groups");
        // Five starter athletes, arranged once per formation type.
        string[] names = ["P1", "P2", "P5", "P6", "P10"];
        foreach (var name in names)
        {
            window.Get<ListBox>("GroupAthletePicker").SelectedItems!.Add(window.Routine().Athletes.Single(a => a.NumberOrLabel == name));
        }

        var shapes = new List<string>();
        foreach (var type in Enum.GetValues<GroupFormationType>())
        {
            window.Get<ComboBox>("GroupFormationTypeBox").SelectedItem = type;
            groups.Click("Arrange group on mat");
            var places = window.Places(names);
            // Every shape must stay within the 54 × 42 ft mat.
            Assert.All(places, p => Assert.True(p.X is >= 0 and <= 54 && p.Y is >= 0 and <= 42, $"{type} {p}"));
            shapes.Add(string.Join(" ", places));
            // Each shape is undone so the next starts from the same places.
            window.Press(Key.Z, RawInputModifiers.Control);
        }

        // The test expects nine distinct place lists across all the enum's values.
        Assert.Equal(9, shapes.Distinct().Count());
    }
}
