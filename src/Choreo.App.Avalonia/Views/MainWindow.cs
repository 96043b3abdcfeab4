/*
 * Binds the Gym and Team tabs to the loaded routine and runs a group editor whose athlete picker
 * is kept in step with the floor control's performer selection. The Refresh methods copy model
 * values into named controls, and the LostFocus and SelectionChanged handlers write edits back and
 * call MarkDirty. Picked athletes become performer ids through the keys of
 * _routine.PerformerAthleteMap. The floor's selection is read and written only through reflection
 * by member name, and the first candidate that works wins. While _suppressGroupUi is set,
 * programmatic picker changes do not reach GroupAthletePicker_SelectionChanged;
 * _suppressFloorSelectionSync is set while the floor selection is being written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Choreo.App.Avalonia.Controls;
using Choreo.Core;

namespace Choreo.App.Avalonia.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Does nothing unless all four controls are found, so the tab is never half refreshed. Null
    /// model strings are shown as empty text.
    /// </summary>
    private void RefreshGymTab()
    {
        if (_routine?.Gym == null) return;
        var gymName = this.FindControl<TextBox>("GymNameBox");
        var gymLocation = this.FindControl<TextBox>("GymLocationBox");
        var gymNotes = this.FindControl<TextBox>("GymNotesBox");
        var floorSetupBox = this.FindControl<ComboBox>("FloorSetupBox");
        if (gymName == null || gymLocation == null || gymNotes == null || floorSetupBox == null) return;
        gymName.Text = _routine.Gym.Name ?? "";
        gymLocation.Text = _routine.Gym.Location ?? "";
        gymNotes.Text = _routine.Gym.Notes ?? "";
        // Picks the first ComboBoxItem whose content text equals FloorSetup, with null on either
        // side compared as "". If no item matches, the combo keeps whatever it already had
        // selected.
        foreach (var item in floorSetupBox.Items)
        {
            if (item is ComboBoxItem cbi && (cbi.Content?.ToString() ?? "") == (_routine.Gym.FloorSetup ?? ""))
            {
                floorSetupBox.SelectedItem = item;
                break;
            }
        }
    }

    /// <summary>
    /// Edits are committed when the box loses focus, not on each keystroke. MarkDirty runs even if
    /// the text did not change; the other Gym and Team LostFocus handlers below work the same way
    /// on their own field.
    /// </summary>
    private void GymNameBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (_routine?.Gym == null) return;
        var gymName = this.FindControl<TextBox>("GymNameBox");
        if (gymName == null) return;
        _routine.Gym.Name = gymName.Text ?? "";
        MarkDirty();
    }

    private void GymLocationBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (_routine?.Gym == null) return;
        var gymLocation = this.FindControl<TextBox>("GymLocationBox");
        if (gymLocation == null) return;
        _routine.Gym.Location = gymLocation.Text ?? "";
        MarkDirty();
    }

    private void GymNotesBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (_routine?.Gym == null) return;
        var gymNotes = this.FindControl<TextBox>("GymNotesBox");
        if (gymNotes == null) return;
        _routine.Gym.Notes = gymNotes.Text ?? "";
        MarkDirty();
    }

    /// <summary>
    /// A selection that is not a ComboBoxItem, such as a cleared one, leaves FloorSetup unchanged
    /// but still calls MarkDirty.
    /// </summary>
    private void FloorSetupBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_routine?.Gym == null) return;
        var combo = this.FindControl<ComboBox>("FloorSetupBox");
        if (combo?.SelectedItem is ComboBoxItem cbi)
        {
            _routine.Gym.FloorSetup = cbi.Content?.ToString() ?? "";
        }
        MarkDirty();
    }

    /// <summary>
    /// Same all-or-nothing rule as RefreshGymTab: if any of the five boxes is missing, no field is
    /// refreshed.
    /// </summary>
    private void RefreshTeamTab()
    {
        if (_routine?.Team == null) return;
        var teamName = this.FindControl<TextBox>("TeamNameBox");
        var teamLevel = this.FindControl<TextBox>("TeamLevelBox");
        var teamSeason = this.FindControl<TextBox>("TeamSeasonBox");
        var teamCoaches = this.FindControl<TextBox>("TeamCoachesBox");
        var teamNotes = this.FindControl<TextBox>("TeamNotesBox");
        if (teamName == null || teamLevel == null || teamSeason == null || teamCoaches == null || teamNotes == null) return;
        teamName.Text = _routine.Team.Name ?? "";
        teamLevel.Text = _routine.Team.Level ?? "";
        teamSeason.Text = _routine.Team.Season ?? "";
        teamCoaches.Text = _routine.Team.Coaches ?? "";
        teamNotes.Text = _routine.Team.Notes ?? "";
    }

    private void TeamNameBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (_routine?.Team == null) return;
        var teamName = this.FindControl<TextBox>("TeamNameBox");
        if (teamName == null) return;
        _routine.Team.Name = teamName.Text ?? "";
        MarkDirty();
    }

    private void TeamLevelBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (_routine?.Team == null) return;
        var teamLevel = this.FindControl<TextBox>("TeamLevelBox");
        if (teamLevel == null) return;
        _routine.Team.Level = teamLevel.Text ?? "";
        MarkDirty();
    }

    private void TeamSeasonBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (_routine?.Team == null) return;
        var teamSeason = this.FindControl<TextBox>("TeamSeasonBox");
        if (teamSeason == null) return;
        _routine.Team.Season = teamSeason.Text ?? "";
        MarkDirty();
    }

    private void TeamCoachesBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (_routine?.Team == null) return;
        var teamCoaches = this.FindControl<TextBox>("TeamCoachesBox");
        if (teamCoaches == null) return;
        _routine.Team.Coaches = teamCoaches.Text ?? "";
        MarkDirty();
    }

    private void TeamNotesBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (_routine?.Team == null) return;
        var teamNotes = this.FindControl<TextBox>("TeamNotesBox");
        if (teamNotes == null) return;
        _routine.Team.Notes = teamNotes.Text ?? "";
        MarkDirty();
    }

    /// <summary>
    /// Removing each handler before adding it means repeated calls still leave exactly one
    /// subscription. The formation combo is filled only while its ItemsSource is null, so a second
    /// call keeps the existing list and selection.
    /// </summary>
    private void HookGroupsUi()
    {
        var picker = GetGroupAthletePicker();
        if (picker != null)
        {
            picker.SelectionChanged -= GroupAthletePicker_SelectionChanged;
            picker.SelectionChanged += GroupAthletePicker_SelectionChanged;
        }

        var list = GetGroupList();
        if (list != null)
        {
            list.SelectionChanged -= GroupList_SelectionChanged;
            list.SelectionChanged += GroupList_SelectionChanged;
        }

        var formationBox = GetGroupFormationTypeBox();
        if (formationBox != null && formationBox.ItemsSource == null)
        {
            formationBox.ItemsSource = Enum.GetValues(typeof(GroupFormationType)).Cast<GroupFormationType>().ToList();
            formationBox.SelectedItem = GroupFormationType.Line;
        }

        UpdateGroupRotationLabel();
    }

    /// <summary>
    /// Creates empty Groups and Athletes lists when they are null, so the later Contains and Where
    /// calls and the picker binding never see null.
    /// </summary>
    private void RefreshGroupsUi()
    {
        if (_routine == null) return;

        _routine.Groups ??= new List<GroupInfo>();
        _routine.Athletes ??= new List<AthleteInfo>();

        var picker = GetGroupAthletePicker();
        if (picker != null)
        {
            // Setting ItemsSource to null first forces the picker to rebind even when the same
            // Athletes list instance is assigned again.
            picker.ItemsSource = null;
            picker.ItemsSource = _routine.Athletes;
        }

        var list = GetGroupList();
        if (list != null)
        {
            // The group list is rebuilt under the suppression flag so that handlers which check it
            // can ignore the programmatic reset and reselection.
            _suppressGroupUi = true;
            try
            {
                list.ItemsSource = null;
                // The list shows a copy made by ToList, so groups added to or removed from
                // _routine.Groups appear only after the next refresh.
                list.ItemsSource = _routine.Groups.ToList();
                // The previous selection is restored only while that group is still in Groups; a
                // deleted group leaves the list with no selection.
                list.SelectedItem = _selectedGroup != null && _routine.Groups.Contains(_selectedGroup)
                    ? _selectedGroup
                    : null;
            }
            finally
            {
                _suppressGroupUi = false;
            }
        }

        var formationBox = GetGroupFormationTypeBox();
        if (formationBox != null && formationBox.ItemsSource == null)
        {
            formationBox.ItemsSource = Enum.GetValues(typeof(GroupFormationType)).Cast<GroupFormationType>().ToList();
        }

        if (_selectedGroup != null && _routine.Groups.Contains(_selectedGroup))
        {
            PopulateGroupEditor(_selectedGroup);
        }
        else
        {
            // With no surviving group selected, the editor falls back to new-group defaults: the
            // name "New Group", Line formation, rotation 0 and no athletes picked.
            _selectedGroup = null;
            _groupRotationDeg = 0;

            var nameBox = GetGroupNameBox();
            if (nameBox != null)
            {
                nameBox.Text = "New Group";
            }

            if (formationBox != null)
            {
                formationBox.SelectedItem = GroupFormationType.Line;
            }

            ClearGroupAthletePickerSelection();
            UpdateGroupRotationLabel();
        }

        // Runs after either branch so the Arrange button and the count always match the picker's
        // final selection.
        UpdateArrangeGroupButtonState();
        UpdateGroupSelectionCountText();
    }

    /// <summary>
    /// Loads a group into the editor under _suppressGroupUi, so the picker handler does not push
    /// every added athlete to the floor; the floor is synced once at the end instead. _routine must
    /// be non-null. Athletes are reselected in _routine.Athletes order, and ids in AthleteIds with
    /// no matching athlete are silently skipped.
    /// </summary>
    private void PopulateGroupEditor(GroupInfo group)
    {
        _suppressGroupUi = true;
        try
        {
            var nameBox = GetGroupNameBox();
            if (nameBox != null)
            {
                nameBox.Text = group.Name ?? "";
            }

            var formationBox = GetGroupFormationTypeBox();
            if (formationBox != null)
            {
                formationBox.SelectedItem = group.FormationType;
            }

            _groupRotationDeg = group.RotationDeg;
            UpdateGroupRotationLabel();

            var picker = GetGroupAthletePicker();
            if (picker?.SelectedItems != null)
            {
                picker.SelectedItems.Clear();

                foreach (var athlete in _routine!.Athletes.Where(a => group.AthleteIds.Contains(a.Id)))
                {
                    picker.SelectedItems.Add(athlete);
                }
            }
        }
        finally
        {
            _suppressGroupUi = false;
        }

        SyncGroupSelectionToFloor(group);
    }

    /// <summary>
    /// Not suppressed, so when this clears a non-empty selection the picker handler can also run
    /// and clear the floor selection unless _suppressGroupUi is set at that moment.
    /// </summary>
    private void ClearGroupAthletePickerSelection()
    {
        var picker = GetGroupAthletePicker();
        if (picker?.SelectedItems != null)
        {
            picker.SelectedItems.Clear();
        }
    }

    private void UpdateGroupSelectionCountText()
    {
        var countText = GetGroupSelectionCountText();
        var count = GetGroupAthletePicker()?.SelectedItems?.Count ?? 0;
        if (countText != null)
        {
            // For example, 0 gives "0 athletes selected", 1 gives "1 athlete selected" and 3 gives
            // "3 athletes selected".
            countText.Text = count == 1 ? "1 athlete selected" : $"{count} athletes selected";
        }
    }

    /// <summary>
    /// Reads the floor's current selection through reflection: the properties SelectedIds and
    /// SelectedPerformerIds are tried first, then fields. The first member holding any IEnumerable
    /// wins, even if it contains no Guids, and the result is then empty rather than falling through
    /// to the next name. Non-Guid elements are dropped and duplicates removed. An empty list is
    /// returned if there is no floor or no member matches.
    /// </summary>
    private List<Guid> GetFloorSelectedPerformerIds()
    {
        var floor = GetFloor();
        if (floor == null)
        {
            return new List<Guid>();
        }

        var type = floor.GetType();

        foreach (var propName in new[] { "SelectedIds", "SelectedPerformerIds" })
        {
            var prop = type.GetProperty(propName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (prop?.GetValue(floor) is System.Collections.IEnumerable selection)
            {
                return selection.OfType<Guid>().Distinct().ToList();
            }
        }

        foreach (var fieldName in new[] { "_selectedIds", "_selectedPerformerIds", "SelectedIds" })
        {
            var field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field?.GetValue(floor) is System.Collections.IEnumerable selection)
            {
                return selection.OfType<Guid>().Distinct().ToList();
            }
        }

        return new List<Guid>();
    }

    /// <summary>
    /// Puts the editor into new-group mode: it clears _selectedGroup and rotation but keeps an
    /// already chosen formation. The picker is then seeded from the athletes behind the performers
    /// currently selected on the floor.
    /// </summary>
    private void StartNewGroupFromCurrentSelection()
    {
        _selectedGroup = null;
        _groupRotationDeg = 0;

        var nameBox = GetGroupNameBox();
        if (nameBox != null)
        {
            nameBox.Text = "New Group";
        }

        var formationBox = GetGroupFormationTypeBox();
        if (formationBox != null && formationBox.SelectedItem == null)
        {
            formationBox.SelectedItem = GroupFormationType.Line;
        }

        var floorIds = GetFloorSelectedPerformerIds();
        var athleteIds = GetAthleteIdsForPerformers(floorIds).ToHashSet();
        SyncGroupPickerFromFloorSelection(athleteIds);
        UpdateGroupRotationLabel();
        UpdateGroupSelectionCountText();
    }

    private void GroupUseCurrentSelection_Click(object? sender, RoutedEventArgs e)
    {
        StartNewGroupFromCurrentSelection();
    }

    /// <summary>
    /// Needs both an enumerable ItemsSource and a SelectedItems collection. Items are added under
    /// suppression so the picker handler does not fire once per item. Afterward its three steps
    /// (button, count, floor sync) run once by hand.
    /// </summary>
    private void GroupSelectAll_Click(object? sender, RoutedEventArgs e)
    {
        var picker = GetGroupAthletePicker();
        if (picker?.ItemsSource is not System.Collections.IEnumerable items || picker.SelectedItems == null) return;

        _suppressGroupUi = true;
        try
        {
            picker.SelectedItems.Clear();
            foreach (var item in items.OfType<object>())
            {
                picker.SelectedItems.Add(item);
            }
        }
        finally
        {
            _suppressGroupUi = false;
        }

        UpdateArrangeGroupButtonState();
        UpdateGroupSelectionCountText();
        SyncGroupAthletePickerSelectionToFloor();
    }

    /// <summary>
    /// The floor is cleared explicitly because clearing the picker may be a no-op when it was
    /// already empty, and then the picker handler would not sync the floor. The list selection is
    /// cleared last, after the editor state is already reset.
    /// </summary>
    private void GroupClearSelection_Click(object? sender, RoutedEventArgs e)
    {
        _selectedGroup = null;
        ClearGroupAthletePickerSelection();
        SyncGroupSelectionToFloor(null);

        UpdateArrangeGroupButtonState();
        UpdateGroupSelectionCountText();

        var list = GetGroupList();
        if (list != null)
        {
            list.SelectedItem = null;
        }
    }

    /// <summary>
    /// A null group gives an empty id list, which clears the floor selection. Every performer
    /// mapped to a group athlete is selected: with map {P1→A, P2→A, P3→B} and group athletes {A},
    /// the floor gets [P1, P2].
    /// </summary>
    private void SyncGroupSelectionToFloor(GroupInfo? group)
    {
        if (_routine == null)
        {
            return;
        }

        var athleteIds = group?.AthleteIds?.Distinct().ToList() ?? new List<Guid>();

        var performerIds = _routine.PerformerAthleteMap
            .Where(kv => athleteIds.Contains(kv.Value))
            .Select(kv => kv.Key)
            .Distinct()
            .ToList();

        SetFloorSelectedIds(performerIds);
    }

    /// <summary>
    /// Removes duplicate ids before writing. The suppression flag is reset in finally even when the
    /// reflective write throws, so the floor's own selection sync is never left switched off.
    /// </summary>
    private void SetFloorSelectedIds(IReadOnlyList<Guid>? performerIds)
    {
        var floor = GetFloor();
        if (floor == null)
        {
            return;
        }

        var ids = performerIds?.Distinct().ToList() ?? new List<Guid>();

        try
        {
            _suppressFloorSelectionSync = true;
            TryApplyFloorSelection(floor, ids);
        }
        catch
        {
            // keep UI resilient
        }
        finally
        {
            _suppressFloorSelectionSync = false;
        }

        // Focus and redraw happen even if the write failed. The posted Background-priority
        // invalidate runs again after pending layout and selection work on the UI thread.
        floor.Focus(NavigationMethod.Unspecified);
        floor.InvalidateVisual();

        // refresh after pending layout/selection updates
        Dispatcher.UIThread.Post(() =>
        {
            floor.InvalidateVisual();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Tries four stages and returns on the first write that succeeds: named single-parameter
    /// methods, the SelectedIds property, named fields, then any property or field whose name
    /// contains "select". If nothing fits, the floor is left unchanged and no error is raised.
    /// Reflection exceptions, such as AmbiguousMatchException from GetMethod when a name is
    /// overloaded, propagate to SetFloorSelectedIds.
    /// </summary>
    private static void TryApplyFloorSelection(object floor, List<Guid> ids)
    {
        var type = floor.GetType();

        // 1) explicit method candidates first
        foreach (var methodName in new[]
        {
        "SetSelectedIds",
        "SetSelection",
        "ReplaceSelection",
        "SelectIds",
        "SelectPerformers"
    })
        {
            var method = type.GetMethod(methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (method == null)
            {
                continue;
            }

            var parameters = method.GetParameters();
            if (parameters.Length != 1)
            {
                continue;
            }

            // A method whose parameter type BuildSelectionValue cannot produce is skipped, and the
            // search moves on to the next name.
            var arg = BuildSelectionValue(parameters[0].ParameterType, ids);
            if (arg != null)
            {
                method.Invoke(floor, new object[] { arg });
                return;
            }
        }

        // 2) explicit property: SelectedIds
        var selectedIdsProp = type.GetProperty("SelectedIds",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        if (selectedIdsProp != null)
        {
            // try writable property first
            if (selectedIdsProp.CanWrite)
            {
                // A setter is preferred because it replaces the collection outright. A read-only
                // or unbuildable property falls back to clearing and refilling the collection it
                // returns. A null value from the getter makes the mutation fail, and the search
                // continues with fields.
                var arg = BuildSelectionValue(selectedIdsProp.PropertyType, ids);
                if (arg != null)
                {
                    selectedIdsProp.SetValue(floor, arg);
                    return;
                }
            }

            // try mutating returned collection in place
            var existing = selectedIdsProp.GetValue(floor);
            if (TryMutateGuidCollection(existing, ids))
            {
                return;
            }
        }

        // 3) explicit field candidates
        foreach (var fieldName in new[]
        {
        "_selectedIds",
        "SelectedIds",
        "selectedIds",
        "_selection",
        "_selectedPerformerIds"
    })
        {
            var field = type.GetField(fieldName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (field == null)
            {
                continue;
            }

            // Unlike the property stage, fields are assigned a fresh collection first, and
            // existing contents are mutated only when no value can be built for the field type.
            var arg = BuildSelectionValue(field.FieldType, ids);
            if (arg != null)
            {
                field.SetValue(floor, arg);
                return;
            }

            var existing = field.GetValue(floor);
            if (TryMutateGuidCollection(existing, ids))
            {
                return;
            }
        }

        // 4) any plausible member containing "select"
        foreach (var member in type.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            // The name test is case-insensitive, so members such as SelectedItems or _selection
            // qualify. Methods and events that match are ignored, and the order of attempts
            // follows GetMembers. Here a property's existing collection is mutated before any
            // setter is tried.
            if (member.Name.IndexOf("select", StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            if (member is PropertyInfo prop)
            {
                var existing = prop.GetValue(floor);
                if (TryMutateGuidCollection(existing, ids))
                {
                    return;
                }

                if (!prop.CanWrite)
                {
                    continue;
                }

                var arg = BuildSelectionValue(prop.PropertyType, ids);
                if (arg != null)
                {
                    prop.SetValue(floor, arg);
                    return;
                }
            }
            else if (member is FieldInfo field)
            {
                var existing = field.GetValue(floor);
                if (TryMutateGuidCollection(existing, ids))
                {
                    return;
                }

                var arg = BuildSelectionValue(field.FieldType, ids);
                if (arg != null)
                {
                    field.SetValue(floor, arg);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Returns a new collection of the requested type filled with ids, or null when none fits;
    /// callers treat null as "try the next candidate". Exact matches come first. Any IList type
    /// with a parameterless constructor is then created and filled, so
    /// ObservableCollection&lt;Guid&gt; works. List&lt;string&gt; throws on Add and is skipped by
    /// the catch. Last come broader assignability checks: IReadOnlyCollection&lt;Guid&gt; or object
    /// both receive a List&lt;Guid&gt;.
    /// </summary>
    private static object? BuildSelectionValue(Type targetType, List<Guid> ids)
    {
        if (targetType == typeof(List<Guid>) ||
            targetType == typeof(IReadOnlyList<Guid>) ||
            targetType == typeof(IEnumerable<Guid>) ||
            targetType == typeof(ICollection<Guid>) ||
            targetType == typeof(IList<Guid>))
        {
            return ids.ToList();
        }

        if (targetType == typeof(Guid[]))
        {
            return ids.ToArray();
        }

        if (targetType == typeof(HashSet<Guid>) ||
            targetType == typeof(ISet<Guid>))
        {
            return new HashSet<Guid>(ids);
        }

        if (typeof(System.Collections.IList).IsAssignableFrom(targetType))
        {
            try
            {
                if (Activator.CreateInstance(targetType) is System.Collections.IList list)
                {
                    foreach (var id in ids)
                    {
                        list.Add(id);
                    }

                    return list;
                }
            }
            catch
            {
                // fall through
            }
        }

        if (targetType.IsAssignableFrom(typeof(List<Guid>)))
        {
            return ids.ToList();
        }

        if (targetType.IsAssignableFrom(typeof(Guid[])))
        {
            return ids.ToArray();
        }

        if (targetType.IsAssignableFrom(typeof(HashSet<Guid>)))
        {
            return new HashSet<Guid>(ids);
        }

        return null;
    }

    /// <summary>
    /// Refills an existing collection in place and reports whether that was possible. A non-generic
    /// IList is cleared and refilled directly. Otherwise Clear() and Add(Guid) are looked up by
    /// reflection, which covers a HashSet&lt;Guid&gt; because its Add is found despite returning
    /// bool. Null, or a type without both methods, returns false.
    /// </summary>
    private static bool TryMutateGuidCollection(object? target, List<Guid> ids)
    {
        if (target == null)
        {
            return false;
        }

        if (target is System.Collections.IList list)
        {
            list.Clear();
            foreach (var id in ids)
            {
                list.Add(id);
            }
            return true;
        }

        var type = target.GetType();

        var clearMethod = type.GetMethod(
            "Clear",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null,
            Type.EmptyTypes,
            null);

        var addMethod = type.GetMethod(
            "Add",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null,
            new[] { typeof(Guid) },
            null);

        if (clearMethod != null && addMethod != null)
        {
            clearMethod.Invoke(target, null);
            foreach (var id in ids)
            {
                addMethod.Invoke(target, new object[] { id });
            }
            return true;
        }

        return false;
    }

    private void UpdateArrangeGroupButtonState()
    {
        var arrangeBtn = GetArrangeGroupButton();
        var picker = GetGroupAthletePicker();
        if (arrangeBtn != null)
        {
            // Enabled only when at least one athlete is picked; a missing picker counts as zero.
            arrangeBtn.IsEnabled = (picker?.SelectedItems?.Count ?? 0) > 0;
        }
    }

    private void GroupAthletePicker_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Programmatic picker changes made under _suppressGroupUi are ignored here, and the code
        // that made them runs any needed updates itself.
        if (_suppressGroupUi) return;
        UpdateArrangeGroupButtonState();
        UpdateGroupSelectionCountText();
        SyncGroupAthletePickerSelectionToFloor();
    }

    /// <summary>
    /// Same athlete-to-performer mapping as SyncGroupSelectionToFloor, but taken from the picker's
    /// live selection instead of a saved group. Items that are not AthleteInfo are skipped, and an
    /// empty selection clears the floor.
    /// </summary>
    private void SyncGroupAthletePickerSelectionToFloor()
    {
        if (_routine == null)
        {
            return;
        }

        var athleteIds = GetGroupAthletePicker()?.SelectedItems?
            .OfType<AthleteInfo>()
            .Select(a => a.Id)
            .Distinct()
            .ToList()
            ?? new List<Guid>();

        var performerIds = _routine.PerformerAthleteMap
            .Where(kv => athleteIds.Contains(kv.Value))
            .Select(kv => kv.Key)
            .Distinct()
            .ToList();

        SetFloorSelectedIds(performerIds);
    }
}
