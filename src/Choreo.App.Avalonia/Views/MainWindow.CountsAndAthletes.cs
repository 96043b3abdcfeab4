/*
 * Drives the routine's count position and the Athletes panel of the main window. Count changes
 * from buttons, the 8-count slider and seeking all go through one clamp-and-refresh path, which
 * updates the floor canvas, the slider, the count labels and, when follow is on, the audio
 * position. Athlete edits, additions and removals change the routine's cast and formations, then
 * rebuild the list, the detail panel and the floor selection. The routine's Athletes and
 * PerformerAthleteMap properties are reached by reflection, and any failure there is swallowed so
 * the cast-based paths still run. Flags such as _suppressCountSlider and _suppressAthleteDetail
 * mark programmatic writes so that the matching event handlers ignore them.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Linq;
using System.Collections.Generic;
using Choreo.App.Avalonia.Controls;
using Choreo.Core;
using System;
using System.Text.RegularExpressions;

namespace Choreo.App.Avalonia.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Binds the static overload to the window's routine and current count.
    /// </summary>
    private IReadOnlyDictionary<Guid, Pose?> SnapshotPoses(IReadOnlyList<Guid> selectedIds)
    {
        // Snapshot poses at the current formation for the selected performers.
        return SnapshotPoses(_routine, _currentCount, selectedIds);
    }
    /// <summary>
    /// Duplicate ids collapse through Distinct, and an id with no pose in the formation gets a null
    /// value rather than being left out, so the result has one key for every distinct requested id.
    /// </summary>
    private static Dictionary<Guid, Pose?> SnapshotPoses(Routine routine, int count, IReadOnlyList<Guid> ids)
    {
        var result = new Dictionary<Guid, Pose?>();
        var formation = routine.GetOrCreateFormation(count);

        foreach (var id in ids.Distinct())
        {
            result[id] = formation.PosesByPerformerId.TryGetValue(id, out var pose) ? pose : null;
        }

        return result;
    }

    /// <summary>
    /// HasFlag lets Ctrl+Z and Ctrl+Y still match when Shift or Alt is also held, while Q and E
    /// require no modifiers at all and are ignored when the key comes from a TextBox, so typing
    /// those letters still works.
    /// </summary>
    private void MainWindow_KeyDown(object? sender, KeyEventArgs e)
    {
        // Undo: Ctrl+Z
        // Redo: Ctrl+Y
        if (e.Key == Key.Z && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            if (_undo.CanUndo)
            {
                _undo.Undo();
                // Undo changes model data the canvas draws, so the floor is repainted; the
                // null-conditional skips this when no floor control exists.
                GetFloor()?.InvalidateVisual();
            }
            // The key is marked handled even when the undo stack is empty, so Ctrl+Z never falls
            // through to other handlers.
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Y && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            if (_undo.CanRedo)
            {
                _undo.Redo();
                GetFloor()?.InvalidateVisual();
            }
            e.Handled = true;
            return;
        }

        // Rotate -45 / +45: Q / E, unless a text box is being typed into
        if ((e.Key == Key.Q || e.Key == Key.E) && e.KeyModifiers == KeyModifiers.None && e.Source is not TextBox)
        {
            // Reuses the toolbar rotate handlers, passing the key event as their RoutedEventArgs.
            if (e.Key == Key.Q) RotateLeft_Click(sender, e);
            else RotateRight_Click(sender, e);
            e.Handled = true;
        }
    }

    // -----------------------
    // Step counting UI
    // -----------------------
    // Counting convention: one full set is 8 counts.

    private string BuildCountText()
    {
        // Converts the zero-based count into one-based set and beat numbers; for example
        // _currentCount 19 gives eight 3 and c 4, shown as "8-Count: 3/N   Count: 4/8".
        var eightTotal = EightCountTotal();
        var eight = (_currentCount / 8) + 1;
        var c = (_currentCount % 8) + 1;
        return $"8-Count: {eight}/{eightTotal}   Count: {c}/8";
    }

    private void RefreshCountsUi()
    {
        var slider = GetCountSlider();
        var eightTotal = EightCountTotal();
        // Clamps into 0..TotalCounts-1; a null routine is treated as one count, so the range
        // becomes 0..0, and Math.Max keeps the upper bound at 0 when TotalCounts is 0.
        _currentCount = Math.Clamp(_currentCount, 0, Math.Max(0, (_routine?.TotalCounts ?? 1) - 1));

        if (slider is not null)
        {
            // Without this flag, the Value write below would run CountSlider_ValueChanged, which
            // rounds to a whole 8-count, moves the count to that set's first beat and seeks the
            // audio.
            _suppressCountSlider = true;
            try
            {
                slider.Minimum = 0;
                // The slider works in 8-count units, not single counts, so its maximum is the last
                // set index.
                slider.Maximum = Math.Max(0, eightTotal - 1);
                slider.SmallChange = 1;
                slider.LargeChange = 1;
                slider.TickFrequency = 1;
                // The value can be fractional: count 19 sets 2.375, which places the thumb between
                // ticks 2 and 3.
                slider.Value = _currentCount / 8.0;
            }
            finally
            {
                // The finally block clears the flag even if a setter throws, so later user drags
                // are not ignored for good.
                _suppressCountSlider = false;
            }
        }

        // Keep the existing output counter in sync
        var text = BuildCountText();
        if (GetCountLabel() is { } label) label.Text = text;
        if (GetStatusCountText() is { } status) status.Text = text;

        UpdateRoutineCountsSummary();
        UpdateStatusBarUi();
    }

    private void CountSlider_ValueChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        // Skips changes caused by code writing slider.Value.
        if (_suppressCountSlider) return;

        // Math.Round uses banker's rounding by default, so 2.6 gives set 3 (count 24) but 2.5
        // gives set 2 (count 16).
        var eight = (int)Math.Round(e.NewValue);
        SetCurrentCountSafe(eight * 8);

        // Optional: if the user drags the big timeline slider, try to reposition the audio accordingly.
        // This is approximate (assumes consistent BPM + offset), but helps keep audio roughly in sync while scrubbing.
        SeekMusicToCurrentCount();
    }

    private void SeekMusicToCurrentCount()
    {
        // Seeking only happens when follow is enabled and audio is loaded; otherwise moving the
        // count leaves the audio alone.
        if (GetFollowEnabled() && _audio.IsLoaded)
        {
            // The offset in milliseconds becomes seconds and is added to whichever position is
            // computed below.
            var offsetSec = GetOffsetMsValue() / 1000.0;

            // Prefer "true" audio time if possible (works even if BPM is not perfectly dialed yet).
            if (TryGetMusicSeconds(out var duration) && duration > 0.5)
            {
                if (duration > 0.5)
                {
                    // Maps the count's share of the routine onto the track length: count 32 of 128
                    // in a 120 s track gives 30 s, plus the offset, clamped to the player's
                    // duration; Math.Max(1) avoids dividing by zero.
                    var total = Math.Max(1, _routine.TotalCounts);
                    var posSec = (_currentCount / (double)total) * duration;
                    posSec = Math.Clamp(posSec + offsetSec, 0.0, _audio.Duration.TotalSeconds);

                    // The cached seconds and the player position get the same value before the
                    // music slider is updated from the clock.
                    _musicPosSeconds = posSec;
                    _audio.Position = TimeSpan.FromSeconds(posSec);
                    UpdateMusicSliderFromClock();
                    // Returning here skips the BPM fallback once a proportional seek has been
                    // made.
                    return;
                }
            }

            // Fallback: approximate audio position from BPM + offset.
            var bpm = GetBpmValue();
            // A BPM of zero or less means no seek at all; at 120 BPM each count is 0.5 s, so count
            // 16 with a 250 ms offset seeks to 8.25 s.
            if (bpm > 0.0)
            {
                var secPerCount = 60.0 / bpm;
                var desiredSec = (_currentCount * secPerCount) + offsetSec;
                desiredSec = Math.Clamp(desiredSec, 0.0, _audio.Duration.TotalSeconds);

                _musicPosSeconds = desiredSec;
                _audio.Position = TimeSpan.FromSeconds(desiredSec);
                UpdateMusicSliderFromClock();
            }
        }
    }

    /// <summary>
    /// The step buttons pass unclamped values; SetCurrentCountSafe clamps them, so stepping past
    /// either end stops at 0 or at the last count.
    /// </summary>
    private void StepBackEightCounts_Click(object? sender, RoutedEventArgs e) => SetCurrentCountSafe(_currentCount - 8);
    private void StepBackOneCount_Click(object? sender, RoutedEventArgs e) => SetCurrentCountSafe(_currentCount - 1);
    private void StepForwardOneCount_Click(object? sender, RoutedEventArgs e) => SetCurrentCountSafe(_currentCount + 1);
    private void StepForwardEightCounts_Click(object? sender, RoutedEventArgs e) => SetCurrentCountSafe(_currentCount + 8);

    /// <summary>
    /// Main entry for changing the count; it does nothing while no routine is loaded, and unlike
    /// RefreshCountsUi it pushes the count to the floor but leaves the slider range alone.
    /// </summary>
    private void SetCurrentCountSafe(int newCount)
    {
        if (_routine is null) return;

        // With TotalCounts 64, a request of 70 becomes 63 and a request of -3 becomes 0.
        newCount = Math.Clamp(newCount, 0, Math.Max(0, _routine.TotalCounts - 1));
        _currentCount = newCount;

        // Ensure FloorCanvas sees the updated count
        var floor = GetFloor();
        if (floor is not null)
        {
            // The floor holds its own copy of the count, so it must be assigned before the repaint
            // or the canvas draws the old count.
            floor.CurrentCount = _currentCount;
            floor.InvalidateVisual();
        }

        // Keep the "big" slider (8-count) synced
        var slider = GetCountSlider();
        if (slider is not null)
        {
            // The slider write is suppressed for the same reason as in RefreshCountsUi; otherwise
            // the count would snap back to a set boundary.
            _suppressCountSlider = true;
            try { slider.Value = _currentCount / 8.0; }
            finally { _suppressCountSlider = false; }
        }

        // Update the small count readout
        var text = BuildCountText();

        if (GetCountLabel() is { } label) label.Text = text;
        if (GetStatusCountText() is { } status) status.Text = text;
        UpdateRoutineCountsSummary();
        UpdateStatusBarUi();
    }

    // -----------------------
    // Athletes (left panel)
    // -----------------------

    private void HookAthletesUI()
    {
        // Safe to call multiple times; we unsubscribe first.
        var list = GetAthleteList();
        if (list is null) return;

        // Removing the handler before adding it keeps exactly one subscription across repeated
        // calls; removing a handler that is not attached has no effect.
        list.SelectionChanged -= AthleteList_SelectionChanged;
        list.SelectionChanged += AthleteList_SelectionChanged;

        // Initialize detail panel state.
        UpdateAthleteDetailPanel();
    }

    /// <summary>
    /// The detail panel follows every selection change, but the floor sync is skipped while
    /// _suppressAthleteListSelectionSync is set.
    /// </summary>
    private void AthleteList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        UpdateAthleteDetailPanel();

        if (_suppressAthleteListSelectionSync) return;

        SyncAthleteSelectionToFloor();
    }

    /// <summary>Keeps the floor selection aligned with the Athletes list.</summary>
    private void SyncAthleteSelectionToFloor()
    {
        // An empty selection, or an item that is not an AthleteRow, clears the floor selection.
        if (GetAthleteList()?.SelectedItem is not AthleteRow row)
        {
            SetFloorSelectedIds(Array.Empty<Guid>());
            return;
        }

        // Can hold the athlete's own id, when it is in the cast, plus any performers mapped to the
        // athlete.
        var ids = GetPerformerIdsForAthlete(row.Id).ToList();
        SetFloorSelectedIds(ids);
    }

    private void UpdateAthleteDetailPanel()
    {
        var list = GetAthleteList();
        var nameBox = GetAthleteNameBox();
        var numberBox = GetAthleteNumberBox();
        var roleBox = GetAthleteRoleBox();
        var notesBox = GetAthleteNotesBox();
        var saveBtn = GetSaveAthleteButton();
        var removeBtn = GetRemoveAthleteButton();
        // The save and remove buttons are optional, but if any of the four input boxes is missing
        // the panel is left untouched.
        if (list is null || nameBox is null || numberBox is null || roleBox is null || notesBox is null) return;

        if (list.SelectedItem is not AthleteRow r)
        {
            // While this flag is set, SaveAthlete_Click returns early, so filling the boxes from
            // code cannot trigger a save.
            _suppressAthleteDetail = true;
            nameBox.Text = "";
            numberBox.Text = "";
            roleBox.SelectedIndex = -1;
            notesBox.Text = "";
            _suppressAthleteDetail = false;

            // With no selected row there is nothing to save or remove, so both buttons are
            // disabled.
            if (saveBtn is not null) saveBtn.IsEnabled = false;
            if (removeBtn is not null) removeBtn.IsEnabled = false;
            return;
        }

        _suppressAthleteDetail = true;
        nameBox.Text = r.Name;
        numberBox.Text = r.NumberOrLabel;
        notesBox.Text = r.Notes ?? "";

        // Role select
        var desired = (r.Role ?? "").Trim();
        // Role text is trimmed and compared case-insensitively with each item; for example a role
        // of " flyer " selects an item whose content is "Flyer", and items that are neither
        // ComboBoxItem nor string are skipped.
        var idx = -1;

        if (roleBox.Items is { } items)
        {
            var i = 0;
            foreach (var item in items)
            {
                if (item is ComboBoxItem cbi)
                {
                    var label = (cbi.Content?.ToString() ?? "").Trim();
                    if (string.Equals(label, desired, StringComparison.OrdinalIgnoreCase))
                    {
                        idx = i;
                        break;
                    }
                }
                else if (item is string s)
                {
                    if (string.Equals(s.Trim(), desired, StringComparison.OrdinalIgnoreCase))
                    {
                        idx = i;
                        break;
                    }
                }
                // The counter advances for every item, including skipped types, so idx stays equal
                // to the item's position in Items.
                i++;
            }
        }

        // An empty role selects only an item whose trimmed text is empty; otherwise the combo box
        // is cleared.
        roleBox.SelectedIndex = idx; // -1 if not found
        _suppressAthleteDetail = false;

        if (saveBtn is not null) saveBtn.IsEnabled = true;
        if (removeBtn is not null) removeBtn.IsEnabled = true;

    }

    /// <summary>
    /// Reads the trimmed box values and the selected role, writes them to the routine's athlete
    /// record, and renames the cast performer only when no athlete record could be updated. It then
    /// patches the list row and rebuilds the views.
    /// </summary>
    public void SaveAthlete_Click(object? sender, RoutedEventArgs e)
    {
        if (_routine is null) return;
        // Ignores calls made while UpdateAthleteDetailPanel is filling the boxes.
        if (_suppressAthleteDetail) return;

        if (GetAthleteList()?.SelectedItem is not AthleteRow sel) return;

        var nameBox = GetAthleteNameBox();
        var numberBox = GetAthleteNumberBox();
        var roleBox = GetAthleteRoleBox();
        var notesBox = GetAthleteNotesBox();
        if (nameBox is null || numberBox is null || roleBox is null || notesBox is null) return;

        var name = (nameBox.Text ?? "").Trim();
        var number = (numberBox.Text ?? "").Trim();
        var notes = (notesBox.Text ?? "").Trim();

        var role = "";
        // Reads the role back in the same two item shapes that UpdateAthleteDetailPanel matches;
        // with nothing selected the role is empty.
        if (roleBox.SelectedItem is ComboBoxItem cbi)
            role = (cbi.Content?.ToString() ?? "").Trim();
        else if (roleBox.SelectedItem is string s)
            role = s.Trim();

        // --- Update routine athlete model ---
        if (!TryUpdateRoutineAthlete(sel.Id, name, number, role, notes))
        {
            // Back-compat fallback: update cast performer name only
            TryRenameCastPerformer(sel.Id, string.IsNullOrWhiteSpace(number) ? name : number);
        }

        // Update UI row immediately
        sel.Name = string.IsNullOrWhiteSpace(name) ? sel.Name : name;
        // A blank name keeps the row's old Name, but number, role and notes are overwritten even
        // when they are empty.
        sel.NumberOrLabel = number;
        sel.Role = role;
        sel.Notes = notes;

        // Groups are rebuilt first, then the list is rebuilt with the edited athlete kept
        // selected, then the panel is reloaded from that row.
        RefreshGroupsUi();
        RefreshAthletesUi(sel.Id);
        UpdateAthleteDetailPanel();
        MarkDirty();
    }

    /// <summary>
    /// Finds the routine's Athletes property as an IList and matches elements by their Id, either a
    /// Guid or a parseable string. It returns false when the property is missing, is not a list,
    /// has no match, or anything throws. It returns true on the first match, even if none of the
    /// properties could be written.
    /// </summary>
    private bool TryUpdateRoutineAthlete(Guid athleteId, string name, string numberOrLabel, string role, string notes)
    {
        try
        {
            var prop = _routine.GetType().GetProperty("Athletes");
            var obj = prop?.GetValue(_routine);
            if (obj is not System.Collections.IList list) return false;

            for (int i = 0; i < list.Count; i++)
            {
                var a = list[i];
                if (a is null) continue;

                var t = a.GetType();
                var idVal = t.GetProperty("Id")?.GetValue(a);
                if (idVal is not Guid g)
                {
                    // A string Id is accepted when it parses as a Guid; any other Id value skips
                    // the element.
                    if (idVal is string s && Guid.TryParse(s, out var gg)) g = gg;
                    else continue;
                }

                if (g != athleteId) continue;

                SetIfWritable(t, a, "Name", name);
                SetIfWritable(t, a, "NumberOrLabel", numberOrLabel);
                SetIfWritable(t, a, "Role", role);
                SetIfWritable(t, a, "Notes", notes);

                // Both fields blank gives "(unnamed)", and a blank number gives just the name;
                // number "P3" with a blank name gives "P3 — " with an empty name part.
                var display =
                    string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(numberOrLabel)
                    ? "(unnamed)"
                    : (string.IsNullOrWhiteSpace(numberOrLabel) ? name : $"{numberOrLabel} — {name}");
                SetIfWritable(t, a, "DisplayName", display);

                return true;
            }

            return false;
        }
        catch { return false; }
    }


    /// <summary>
    /// Absent or read-only properties are skipped. A property whose type cannot take a string makes
    /// SetValue throw, which the caller's catch turns into a false result.
    /// </summary>
    private static void SetIfWritable(Type t, object obj, string propName, string value)
    {
        var p = t.GetProperty(propName);
        if (p is not null && p.CanWrite) p.SetValue(obj, value);
    }

    /// <summary>
    /// Replaces the matching cast entry with a new instance of the same runtime type. It tries a
    /// (Guid, string) constructor first, then a (string, string) constructor with the id as text.
    /// Only the id and the new name are passed. With no such constructor, or on any exception, the
    /// cast is left unchanged.
    /// </summary>
    private void TryRenameCastPerformer(Guid performerId, string newName)
    {
        try
        {
            var cast = _routine.Cast;
            var idx = -1;
            for (int i = 0; i < cast.Count; i++)
            {
                if (cast[i].Id == performerId) { idx = i; break; }
            }
            if (idx < 0) return;

            // The Performer type may be immutable (records / init-only).
            // Create a new instance and replace in the list.
            var old = cast[idx];
            object? created = null;

            var t = old.GetType();
            var ctorGuidString = t.GetConstructor(new[] { typeof(Guid), typeof(string) });
            if (ctorGuidString != null)
            {
                created = ctorGuidString.Invoke(new object[] { old.Id, newName });
            }
            else
            {
                var ctorStringString = t.GetConstructor(new[] { typeof(string), typeof(string) });
                if (ctorStringString != null)
                {
                    created = ctorStringString.Invoke(new object[] { old.Id.ToString(), newName });
                }
            }

            if (created is null) return;
            cast[idx] = (Performer)created;
        }
        catch
        {
            // ignore
        }
    }


    /// <summary>
    /// Returns the number after a P, case-insensitive and with optional spaces: "P12" gives 12 and
    /// "p 3" gives 3. "P12a", "XP3", "Base" and blank values give int.MaxValue, because the word
    /// boundaries fail or there is no match.
    /// </summary>
    private static int AthleteSortKey(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return int.MaxValue;

        // Pull the number that follows a "P" prefix (P1, P 2, ...)
        var m = System.Text.RegularExpressions.Regex.Match(value, @"(?i)\bP\s*(\d+)\b");
        if (m.Success && int.TryParse(m.Groups[1].Value, out var n)) return n;

        return int.MaxValue;
    }


    /// <summary>
    /// Keeps the requested id or the current selection, rebuilds the rows, reselects the matching
    /// row, or selects the first row only when nothing was selected before, then re-syncs the
    /// floor.
    /// </summary>
    private void RefreshAthletesUi(Guid? keepId = null)
    {
        var list = GetAthleteList();
        if (list is null) return;

        var selected = keepId ?? (list.SelectedItem as AthleteRow)?.Id;

        // The cast fallback applies only when reading Athletes returns null, meaning no property
        // or an exception; an empty Athletes list yields no rows. Fallback rows follow cast order,
        // with label P{i+1}, the performer's name or that label, and empty role and notes.
        var items = TryReadRoutineAthletesRows()
                    ?? _routine.Cast.Select((p, i) =>
                        new AthleteRow(p.Id, string.IsNullOrWhiteSpace(p.Name) ? $"P{i + 1}" : p.Name, $"P{i + 1}", "", "")).ToList();

        list.ItemsSource = items;

        // When the kept id is absent from the new rows, no row is assigned here.
        if (selected is not null)
        {
            var found = items.FirstOrDefault(r => r.Id == selected.Value);
            if (found is not null) list.SelectedItem = found;
        }
        else if (items.Count > 0)
        {
            list.SelectedIndex = 0;
        }

        // Runs even when the list is empty, which clears the floor selection.
        SyncAthleteSelectionToFloor();
    }

    /// <summary>
    /// Needs only IEnumerable, unlike the update and remove paths, which need IList. Missing or
    /// non-string properties read as "", and any exception returns null so the caller falls back to
    /// the cast.
    /// </summary>
    private List<AthleteRow>? TryReadRoutineAthletesRows()
    {
        try
        {
            var prop = _routine.GetType().GetProperty("Athletes");
            var obj = prop?.GetValue(_routine);
            if (obj is not System.Collections.IEnumerable en) return null;

            // Rows are ordered by P-number, then by label and by name case-insensitively, so "P2"
            // comes before "P10" and labels without a P-number come after all numbered ones.
            var rows = new List<AthleteRow>();

            foreach (var a in en)
            {
                if (a is null) continue;

                var t = a.GetType();
                var idVal = t.GetProperty("Id")?.GetValue(a);
                if (idVal is not Guid id)
                {
                    if (idVal is string s && Guid.TryParse(s, out var gg)) id = gg;
                    else continue;
                }

                var name = t.GetProperty("Name")?.GetValue(a) as string ?? "";
                var num = t.GetProperty("NumberOrLabel")?.GetValue(a) as string ?? "";
                var role = t.GetProperty("Role")?.GetValue(a) as string ?? "";
                var notes = t.GetProperty("Notes")?.GetValue(a) as string ?? "";

                rows.Add(new AthleteRow(id, name, num, role, notes));
            }

            // Sort P1..Pn by number first (string sort breaks at 10+)
            return rows
                .OrderBy(r => AthleteSortKey(r.NumberOrLabel))
                .ThenBy(r => r.NumberOrLabel ?? "", StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.Name ?? "", StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch { return null; }
    }

    /// <summary>
    /// The new Guid serves as both the performer id and the athlete id, through
    /// SetAthleteForPerformer(pid, pid), which matches the same-id default in
    /// GetPerformerIdsForAthlete.
    /// </summary>
    private void AddAthlete_Click(object? sender, RoutedEventArgs e)
    {
        if (_routine is null) return;

        // Determine next available P-number (P1..Pn) by looking at the max existing P<number>
        var nextNum = GetNextAthleteNumber();
        // A next number of 5 gives "P5", used as the performer name and as both the athlete's name
        // and label.
        var newName = $"P{nextNum}";

        var pid = Guid.NewGuid();

        // Add a performer to the cast, named with the P-number
        _routine.Cast.Add(new Performer(pid, newName));

        // Ensure Routine.Athletes is updated too (DisplayName/NumberOrLabel/Name fields)
        TryAddRoutineAthlete(pid, newName, newName, role: "", notes: "");
        _routine.SetAthleteForPerformer(pid, pid);

        // Initialize a starting pose for the current formation so the performer can be selected/edited
        var f = _routine.GetOrCreateFormation(_currentCount);
        // Only the formation at the current count gets a starting pose, and an existing pose for
        // this id is never overwritten; the third Pose argument is 0.
        if (!f.PosesByPerformerId.ContainsKey(pid))
        {
            var (cx, cy) = GetNextAvailableNewAthletePosition(f);
            f.PosesByPerformerId[pid] = new Pose(cx, cy, 0);
        }

        RefreshGroupsUi();
        RefreshAthletesUi(keepId: pid);
        MarkDirty();

        // IMPORTANT: FloorCanvasControl caches its Routine reference. If we add performers
        // at runtime, we must re-push the Routine into the floor control.
        var floor = GetFloor();
        if (floor is not null)
        {
            floor.Routine = _routine;
            floor.CurrentCount = _currentCount;
            floor.SnapStep = _activeDragSnapGridSize; // must match the user's current step (toolbar)

            ApplyOverlayVisibilityToFloor();
            floor.InvalidateVisual();
        }

        // Re-clamps the count and rewrites the slider and labels after the model change.
        RefreshCountsUi();
    }

    /// <summary>
    /// Copies the three checkboxes onto the floor. A missing box or a null IsChecked
    /// (indeterminate) counts as shown.
    /// </summary>
    private void OverlayVisibilityCheckChanged(object? sender, RoutedEventArgs e)
    {
        // Use same discovery style as other UI event handlers in this file
        var floor = this.FindControl<Choreo.App.Avalonia.Controls.FloorCanvasControl>("FloorCanvas");
        if (floor is null) return;

        var showGhostsCb = this.FindControl<CheckBox>("ShowGhostsCheckBox");
        var showPathsCb = this.FindControl<CheckBox>("ShowPathsCheckBox");
        var showLegendCb = this.FindControl<CheckBox>("ShowLegendCheckBox");

        floor.ShowGhosts = showGhostsCb?.IsChecked ?? true;
        floor.ShowTransitionLines = showPathsCb?.IsChecked ?? true;
        floor.ShowLegend = showLegendCb?.IsChecked ?? true;

        floor.InvalidateVisual();
    }

    /// <summary>
    /// Works in the opposite direction from ApplyOverlayVisibilityToFloor: the floor's current
    /// flags are copied into the checkboxes, and any missing box is skipped.
    /// </summary>
    private void InitializeOverlayVisibilityUi()
    {
        var floor = this.FindControl<Choreo.App.Avalonia.Controls.FloorCanvasControl>("FloorCanvas");
        if (floor is null) return;

        var showGhostsCb = this.FindControl<CheckBox>("ShowGhostsCheckBox");
        var showPathsCb = this.FindControl<CheckBox>("ShowPathsCheckBox");
        var showLegendCb = this.FindControl<CheckBox>("ShowLegendCheckBox");

        if (showGhostsCb is not null) showGhostsCb.IsChecked = floor.ShowGhosts;
        if (showPathsCb is not null) showPathsCb.IsChecked = floor.ShowTransitionLines;
        if (showLegendCb is not null) showLegendCb.IsChecked = floor.ShowLegend;
    }

    /// <summary>
    /// Same mapping as OverlayVisibilityCheckChanged, so null or missing checkboxes turn the
    /// overlay on.
    /// </summary>
    private void ApplyOverlayVisibilityToFloor()
    {
        var floor = this.FindControl<Choreo.App.Avalonia.Controls.FloorCanvasControl>("FloorCanvas");
        if (floor is null) return;

        var showGhostsCb = this.FindControl<CheckBox>("ShowGhostsCheckBox");
        var showPathsCb = this.FindControl<CheckBox>("ShowPathsCheckBox");
        var showLegendCb = this.FindControl<CheckBox>("ShowLegendCheckBox");

        floor.ShowGhosts = showGhostsCb?.IsChecked ?? true;
        floor.ShowTransitionLines = showPathsCb?.IsChecked ?? true;
        floor.ShowLegend = showLegendCb?.IsChecked ?? true;

        floor.InvalidateVisual();
    }

    private void OverlayVisibilityCheckBox_Changed(object? sender, RoutedEventArgs e)
    {
        ApplyOverlayVisibilityToFloor();
    }

    /// <summary>
    /// Performer ids are gathered before the athlete record and mappings are touched, so the lookup
    /// sees the routine as it was. Those performers are then dropped from the cast and from every
    /// formation's poses.
    /// </summary>
    private void RemoveAthlete_Click(object? sender, RoutedEventArgs e)
    {
        if (_routine is null) return;

        if (GetAthleteList()?.SelectedItem is not AthleteRow sel) return;

        // Collect performers that will be removed (1:1 athlete→performer today; stay aligned with Cast)
        var removeIds = GetPerformerIdsForAthlete(sel.Id);

        // Update Routine.Athletes model
        TryRemoveRoutineAthlete(sel.Id);
        // Receives the ids gathered above, not a fresh lookup.
        TryRemovePerformerAthleteMappings(sel.Id, removeIds);

        // Remove cast members
        if (removeIds.Count > 0)
        {
            // Iterating backwards keeps the remaining indices valid while RemoveAt shifts later
            // elements.
            for (int i = _routine.Cast.Count - 1; i >= 0; i--)
            {
                if (removeIds.Contains(_routine.Cast[i].Id))
                    _routine.Cast.RemoveAt(i);
            }
        }

        // Remove pose entries across any existing formations
        try
        {
            // Poses are removed from every formation, not just the current one; any exception is
            // ignored so the UI refresh below still runs.
            foreach (var form in _routine.Formations)
            {
                if (form?.PosesByPerformerId is null) continue;
                foreach (var rid in removeIds)
                    form.PosesByPerformerId.Remove(rid);
            }
        }
        catch
        {
            // ignore
        }

        RefreshGroupsUi();
        // Called without keepId, so it tries to reselect the list's current row id; the removed
        // athlete no longer has a row in the rebuilt items.
        RefreshAthletesUi();
        UpdateAthleteDetailPanel();
        MarkDirty();

        // IMPORTANT: refresh FloorCanvasControl snapshot (it caches Routine/CurrentCount)
        var floor = GetFloor();
        if (floor is not null)
        {
            floor.Routine = _routine;
            floor.CurrentCount = _currentCount;
            floor.SnapStep = _activeDragSnapGridSize; // must match the user's current step (toolbar)

            ApplyOverlayVisibilityToFloor();
            floor.InvalidateVisual();
        }

        RefreshCountsUi();
    }

    /// <summary>
    /// Walks the list backwards so every element with the matching id is removed, including
    /// duplicates; ids may be Guids or parseable strings.
    /// </summary>
    private void TryRemoveRoutineAthlete(Guid athleteId)
    {
        try
        {
            var prop = _routine.GetType().GetProperty("Athletes");
            var obj = prop?.GetValue(_routine);
            if (obj is not System.Collections.IList list) return;

            for (int i = list.Count - 1; i >= 0; i--)
            {
                var a = list[i];
                if (a is null) continue;
                var t = a.GetType();
                var idVal = t.GetProperty("Id")?.GetValue(a);
                Guid g;
                if (idVal is Guid gg) g = gg;
                else if (idVal is string s && Guid.TryParse(s, out var g2)) g = g2;
                else continue;

                if (g == athleteId)
                    list.RemoveAt(i);
            }
        }
        catch { }
    }

    /// <summary>
    /// Starts with the athlete's own id only if a cast member has it, then adds each
    /// PerformerAthleteMap key whose value equals the athlete id. Those keys are added without
    /// checking the cast.
    /// </summary>
    private HashSet<Guid> GetPerformerIdsForAthlete(Guid athleteId)
    {
        // 1:1 default mapping: same Id
        var s = new HashSet<Guid> { athleteId };
        // If the athlete id is in the cast and no map entry points to it, the set holds just that
        // id; if it is absent and unmapped, the set is empty and removal leaves the cast and poses
        // untouched.
        s.IntersectWith(_routine.Cast.Select(p => p.Id));

        // If routine maintains an athlete->performer alias map (e.g., inner pairs have two pids),
        // include those performers as well.
        try
        {
            var prop = _routine.GetType().GetProperty("PerformerAthleteMap");
            var obj = prop?.GetValue(_routine);
            if (obj is System.Collections.IDictionary dict)
            {
                foreach (System.Collections.DictionaryEntry kv in dict)
                {
                    if (TryReadGuid(kv.Value, out var aid) && aid == athleteId)
                    {
                        if (TryReadGuid(kv.Key, out var pid)) s.Add(pid);
                    }
                }
            }
        }
        catch { }

        return s;
    }

}
