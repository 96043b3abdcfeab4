/*
 * Handles the main window's file and editing commands: new, open, save and save-as of a routine as
 * JSON, routine-length presets, the snap-grid picker, the status bar text, and undoable pose edits
 * on the floor canvas. The routine lives in _routine and reaches the canvas through
 * BindRoutineToCanvas, and each load or reset then calls the Refresh methods to redraw the side
 * panels. Saves serialize through RoutineIo and record _currentFilePath, and MarkClean or
 * MarkDirty drive the "*" title prefix. Button edits and mouse drags both take pose snapshots of
 * the selected athletes at _currentCount before and after the change. They push a PoseChangeAction
 * onto _undo only when the two snapshots differ.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace Choreo.App.Avalonia.Views;

public sealed partial class MainWindow
{
    /// <summary>
    /// Fills up to three status text blocks and skips any that are missing. Position and duration
    /// read as 0:00 until audio is loaded.
    /// </summary>
    private void UpdateStatusBarUi()
    {
        var statusRoutineText = GetStatusRoutineText();
        if (statusRoutineText is not null)
        {
            var title = _routine?.Title ?? "Cheer Mat Routine";
            statusRoutineText.Text = $"{title}  |  Mat: 54ft x 42ft";
        }

        var statusCountText = GetStatusCountText();
        if (statusCountText is not null)
        {
            statusCountText.Text = BuildCountText();
        }

        var statusTimeText = GetStatusTimeText();
        if (statusTimeText is not null)
        {
            var position = _audio.IsLoaded ? _audio.Position : TimeSpan.Zero;
            var duration = _audio.IsLoaded ? _audio.Duration : TimeSpan.Zero;
            var eightCounts = EightCountTotal();

            string estimatedText;
            var bpm = GetBpmValue();

            var songSeconds = _audio.IsLoaded ? _audio.Duration.TotalSeconds : 0;
            // A loaded song longer than half a second sets the estimated length. Otherwise the
            // length comes from counts and BPM.
            if (songSeconds > 0.5)
            {
                estimatedText = TimeSpan.FromSeconds(songSeconds).ToString(@"m\:ss");
            }
            else
            {
                // Each count lasts 60/bpm seconds. For example, 240 counts at 144 BPM gives 100 s,
                // shown as "1:40". With no BPM the estimate is 0:00.
                var estSeconds = bpm > 0 ? ((_routine?.TotalCounts ?? 0) * (60.0 / bpm)) : 0;
                estimatedText = TimeSpan.FromSeconds(estSeconds).ToString(@"m\:ss");
            }

            var bpmSuffix = bpm > 0 ? $" @ {bpm:0} BPM" : string.Empty;
            statusTimeText.Text = $"{position:m\\:ss} / {duration:m\\:ss}   {eightCounts} 8-counts   ({estimatedText}{bpmSuffix})";
        }
    }

    /// <summary>
    /// The handler is removed before it is added, so a repeated call keeps one subscription. The
    /// combo's current choice is then pushed to the drag snap size and the floor.
    /// </summary>
    private void InitializeSnapGridUi()
    {
        var combo = GetSnapGridComboBox();
        if (combo is null)
        {
            return;
        }

        combo.SelectionChanged -= SnapGridComboBox_SelectionChanged;
        combo.SelectionChanged += SnapGridComboBox_SelectionChanged;

        _activeDragSnapGridSize = ReadSnapGridSizeFromCombo(combo);
        ApplySnapGridToFloor();
    }

    private void SnapGridComboBox_SelectionChanged(object? sender, global::Avalonia.Controls.SelectionChangedEventArgs e)
    {
        // Falls back to the named lookup when the event arrives from something other than a
        // ComboBox.
        var combo = sender as global::Avalonia.Controls.ComboBox ?? GetSnapGridComboBox();
        if (combo is null)
        {
            return;
        }

        _activeDragSnapGridSize = ReadSnapGridSizeFromCombo(combo);
        ApplySnapGridToFloor();
    }

    /// <summary>
    /// Tries the "FloorCanvas" name first and then "Floor", and does nothing if neither exists.
    /// SnapStep gets the same value that Floor_EditGestureEnded snaps to when a drag ends.
    /// </summary>
    private void ApplySnapGridToFloor()
    {
        var floor = this.FindControl<Choreo.App.Avalonia.Controls.FloorCanvasControl>("FloorCanvas")
                    ?? this.FindControl<Choreo.App.Avalonia.Controls.FloorCanvasControl>("Floor");
        if (floor is null)
        {
            return;
        }

        floor.SnapStep = _activeDragSnapGridSize;
    }

    /// <summary>
    /// Reads the item's displayed text first. "Off" in any case returns 0, which turns drag
    /// snapping off. Numeric text is parsed with the invariant culture, so "0.25" parses the same
    /// in every locale.
    /// </summary>
    private static double ReadSnapGridSizeFromCombo(global::Avalonia.Controls.ComboBox combo)
    {
        var selected = combo.SelectedItem;

        var rawText = selected switch
        {
            global::Avalonia.Controls.ComboBoxItem item => item.Content?.ToString() ?? string.Empty,
            global::Avalonia.Controls.ContentControl content => content.Content?.ToString() ?? string.Empty,
            _ => selected?.ToString() ?? string.Empty
        };

        rawText = rawText.Trim();

        if (string.Equals(rawText, "Off", StringComparison.OrdinalIgnoreCase))
        {
            return 0.0;
        }

        if (double.TryParse(rawText, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            return parsed;
        }

        // This runs only when the text is neither "Off" nor a number. It maps index 0→0, 1→0.25,
        // 2→0.5 and 3→1.0, and any other index, including -1 for no selection, to 0.5. Snap1_Click
        // and Snap05_Click set indexes 3 and 2 to match this table.
        return combo.SelectedIndex switch
        {
            0 => 0.0,
            1 => 0.25,
            2 => 0.5,
            3 => 1.0,
            _ => 0.5
        };
    }

    private double GetDragSnapGridSize()
    {
        return _activeDragSnapGridSize;
    }

    /// <summary>
    /// Each getter below looks up one named control and returns null when that name is not present,
    /// so every caller checks for null.
    /// </summary>
    private global::Avalonia.Controls.ListBox? GetAthleteList()
    {
        return this.FindControl<global::Avalonia.Controls.ListBox>("AthleteList");
    }

    private global::Avalonia.Controls.TextBox? GetAthleteNameBox()
    {
        return this.FindControl<global::Avalonia.Controls.TextBox>("AthleteNameBox");
    }

    private global::Avalonia.Controls.TextBox? GetAthleteNumberBox()
    {
        return this.FindControl<global::Avalonia.Controls.TextBox>("AthleteNumberBox");
    }

    private global::Avalonia.Controls.ComboBox? GetAthleteRoleBox()
    {
        return this.FindControl<global::Avalonia.Controls.ComboBox>("AthleteRoleBox");
    }

    private global::Avalonia.Controls.TextBox? GetAthleteNotesBox()
    {
        return this.FindControl<global::Avalonia.Controls.TextBox>("AthleteNotesBox");
    }

    private global::Avalonia.Controls.Button? GetSaveAthleteButton()
    {
        return this.FindControl<global::Avalonia.Controls.Button>("SaveAthleteButton");
    }

    private global::Avalonia.Controls.Button? GetAddAthleteButton()
    {
        return this.FindControl<global::Avalonia.Controls.Button>("AddAthleteButton");
    }

    private global::Avalonia.Controls.Button? GetRemoveAthleteButton()
    {
        return this.FindControl<global::Avalonia.Controls.Button>("RemoveAthleteButton");
    }

    private global::Avalonia.Controls.ListBox? GetGroupAthletePicker()
    {
        return this.FindControl<global::Avalonia.Controls.ListBox>("GroupAthletePicker");
    }

    private global::Avalonia.Controls.TextBox? GetGroupNameBox()
    {
        return this.FindControl<global::Avalonia.Controls.TextBox>("GroupNameBox");
    }

    private global::Avalonia.Controls.ComboBox? GetGroupFormationTypeBox()
    {
        return this.FindControl<global::Avalonia.Controls.ComboBox>("GroupFormationTypeBox");
    }

    private global::Avalonia.Controls.TextBlock? GetGroupRotationLabel()
    {
        return this.FindControl<global::Avalonia.Controls.TextBlock>("GroupRotationLabel");
    }

    private global::Avalonia.Controls.TextBlock? GetGroupSelectionCountText()
    {
        return this.FindControl<global::Avalonia.Controls.TextBlock>("GroupSelectionCountText");
    }

    private global::Avalonia.Controls.ListBox? GetGroupList()
    {
        return this.FindControl<global::Avalonia.Controls.ListBox>("GroupList");
    }

    private global::Avalonia.Controls.Button? GetArrangeGroupButton()
    {
        return this.FindControl<global::Avalonia.Controls.Button>("ArrangeGroupButton");
    }

    /// <summary>
    /// With no floor this returns before the status bar is updated. Otherwise it hands the floor
    /// the routine, count and snap step, reapplies overlays and redraws. It then re-hooks the floor
    /// events, which matters after New or Open replaces _routine.
    /// </summary>
    private void BindRoutineToCanvas()
    {
        var floor = GetFloor();
        if (floor is null)
        {
            return;
        }

        floor.Routine = _routine;
        floor.CurrentCount = _currentCount;
        floor.SnapStep = _activeDragSnapGridSize;

        ApplyOverlayVisibilityToFloor();
        floor.InvalidateVisual();

        HookFloorStatusEvents();
        HookFloorUndoEvents();
        UpdateStatusBarUi();
    }

    /// <summary>
    /// The text block shows the full path and the window title shows only the file name. The title
    /// gets a "* " prefix while _isDirty is set.
    /// </summary>
    private void UpdateFilePathUi()
    {
        var filePathText = this.FindControl<global::Avalonia.Controls.TextBlock>("FilePathText");
        if (filePathText is not null)
        {
            filePathText.Text = _currentFilePath is null ? "(unsaved)" : _currentFilePath;
        }

        var baseTitle = _currentFilePath is null
            ? "CheerSketch 0.3 (Avalonia)"
            : $"CheerSketch 0.3 (Avalonia) — {System.IO.Path.GetFileName(_currentFilePath)}";

        Title = _isDirty ? $"* {baseTitle}" : baseTitle;
    }

    /// <summary>
    /// Does nothing if the user declines to discard changes. The undo history is cleared because
    /// its actions hold a reference to the routine being replaced.
    /// </summary>
    private async void NewRoutine_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!await ConfirmDiscardIfDirtyAsync())
        {
            return;
        }

        _routine = CreateStarterRoutine();
        _currentCount = 0;
        _currentFilePath = null;
        _undo.Clear();
        // Any failure while stopping audio is swallowed so the reset still completes.
        try { _audio.Stop(); } catch { }
        _isPlaying = false;
        _musicPosSeconds = 0.0;
        _musicPath = null;

        BindRoutineToCanvas();
        RefreshAthletesUi();
        UpdateAthleteDetailPanel();
        RefreshGroupsUi();
        RefreshPhrasesUi();
        UpdateFilePathUi();
        UpdateMusicLabel();
        RefreshCountsUi();
        RefreshTimingUi();
        RefreshGymTab();
        RefreshTeamTab();
        // Marking clean last leaves the fresh starter routine unmodified once all the panels are
        // refreshed.
        MarkClean();
    }

    /// <summary>
    /// Takes the length in eight-counts, not counts. Values below 1 become 1, so 0 or -5 gives an
    /// 8-count routine.
    /// </summary>
    private void ApplyRoutineLengthInEightCounts(int eightCounts)
    {
        if (_routine is null)
        {
            return;
        }

        eightCounts = Math.Max(1, eightCounts);
        _routine.TotalCounts = eightCounts * 8;

        // Keeps the playhead inside the new range. For example, count 300 with a switch to 30x8
        // (240 counts) moves it to 239.
        _currentCount = Math.Clamp(_currentCount, 0, Math.Max(0, _routine.TotalCounts - 1));

        // With a song loaded, the BPM box is rewritten so the new count total spans the song's
        // length.
        RecalculateBpmFromSongLengthIfAvailable();

        MarkDirty();

        RefreshCountsUi();
        RefreshTimingUi();
        RefreshGymTab();
        RefreshTeamTab();

        var floor = GetFloor();
        if (floor is not null)
        {
            floor.CurrentCount = _currentCount;
            floor.InvalidateVisual();
        }
    }

    private void SetRoutine30x8_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        ApplyRoutineLengthInEightCounts(30);
    }

    private void SetRoutine38x8_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        ApplyRoutineLengthInEightCounts(38);
    }

    private void SetRoutine46x8_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        ApplyRoutineLengthInEightCounts(46);
    }

    private void ApplyCustomCounts_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        var box = GetCustomCountsBox();
        if (box is null)
        {
            return;
        }

        // Text that is not an integer is silently ignored. The number means eight-counts, so "30"
        // yields 240 counts.
        if (!int.TryParse(box.Text, out var value))
        {
            return;
        }

        ApplyRoutineLengthInEightCounts(value);
    }

    /// <summary>
    /// Rounds up to whole eight-counts, so 250 counts shows "32 x 8 (250 counts)". A total of 0
    /// counts is shown as 1 count.
    /// </summary>
    private void UpdateRoutineCountsSummary()
    {
        var text = GetRoutineCountsSummaryText();
        if (text is null || _routine is null)
        {
            return;
        }

        var total = Math.Max(1, _routine.TotalCounts);
        var eight = (int)Math.Ceiling(total / 8.0);

        text.Text = $"Routine Length: {eight} x 8 ({total} counts)";
    }

    /// <summary>
    /// Needs both a routine and loaded audio longer than 0.01 s. It only writes the BPM box and
    /// does not store the value elsewhere.
    /// </summary>
    private void RecalculateBpmFromSongLengthIfAvailable()
    {
        if (_routine is null || !_audio.IsLoaded)
        {
            return;
        }

        var songSeconds = _audio.Duration.TotalSeconds;
        if (songSeconds <= 0.01)
        {
            return;
        }

        // For example, 240 counts over a 150 s song gives 96 BPM, written "96". The "0.##" format
        // keeps at most two decimals in the current culture.
        var bpm = (_routine.TotalCounts * 60.0) / songSeconds;

        var bpmBox = this.FindControl<global::Avalonia.Controls.TextBox>("BpmBox");
        if (bpmBox is not null)
        {
            bpmBox.Text = bpm.ToString("0.##");
        }
    }

    /// <summary>
    /// Confirms discarding changes before the picker opens, and a cancelled picker leaves
    /// everything as it was.
    /// </summary>
    private async void OpenJson_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (StorageProvider is null) return;
        if (!await ConfirmDiscardIfDirtyAsync()) return;

        var files = await StorageProvider.OpenFilePickerAsync(new global::Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Open CheerSketch Routine (.json)",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new global::Avalonia.Platform.Storage.FilePickerFileType("CheerSketch Routine")
                {
                    Patterns = new[] { "*.json" },
                    MimeTypes = new[] { "application/json" }
                }
            }
        });

        var file = files.FirstOrDefault();
        if (file is null)
        {
            return;
        }

        try
        {
            await using var stream = await file.OpenReadAsync();
            using var reader = new System.IO.StreamReader(stream);
            var json = await reader.ReadToEndAsync();

            // FromJson runs before any field is assigned. A parse failure goes to the error dialog
            // with the current routine, path and undo history unchanged.
            _routine = Choreo.Core.RoutineIo.FromJson(json);
            _undo.Clear();
            _currentCount = 0;

            // Prefers the provider's local path and falls back to the URI's LocalPath.
            // SaveCurrentRoutineAsync later writes to this path directly with
            // File.WriteAllTextAsync.
            _currentFilePath = file.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(_currentFilePath) && file.Path is not null)
            {
                _currentFilePath = file.Path.LocalPath;
            }

            BindRoutineToCanvas();
            UpdateFilePathUi();
            RefreshCountsUi();
            UpdateRoutineCountsSummary();
            RefreshAthletesUi();
            RefreshGroupsUi();
            RefreshPhrasesUi();
            TryLoadMusicSidecar();
            RefreshTimingUi();
            RefreshGymTab();
            RefreshTeamTab();
            MarkClean();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync("Open failed", ex.Message);
        }
    }

    private async void SaveJson_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Without a file path, Save acts as Save As.
        await SaveCurrentRoutineAsync(forceSaveAsIfNeeded: _currentFilePath is null);
    }

    /// <summary>
    /// Returns true only after the JSON is written. A cancelled Save As or a write failure returns
    /// false, so callers can tell a completed save from an abandoned one.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> SaveCurrentRoutineAsync(bool forceSaveAsIfNeeded)
    {
        if (forceSaveAsIfNeeded || string.IsNullOrWhiteSpace(_currentFilePath))
        {
            return await SaveAsCurrentRoutineAsync();
        }

        try
        {
            var json = Choreo.Core.RoutineIo.ToJson(_routine);
            // Writes straight to the stored path. The music sidecar is saved only after the JSON
            // write succeeds.
            await System.IO.File.WriteAllTextAsync(_currentFilePath!, json);

            TrySaveMusicSidecar();
            MarkClean();
            return true;
        }
        catch (Exception ex)
        {
            await ShowErrorAsync("Save failed", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Null or blank input uses the fallback. Otherwise the text is trimmed and each character the
    /// platform forbids in file names becomes '-', so "A/B" becomes "A-B" where '/' is invalid.
    /// </summary>
    private static string SanitizeFileNamePart(string? value, string fallback)
    {
        var text = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

        foreach (var invalid in System.IO.Path.GetInvalidFileNameChars())
        {
            text = text.Replace(invalid, '-');
        }

        return string.IsNullOrWhiteSpace(text) ? fallback : text;
    }

    /// <summary>
    /// Joins the parts with dots, using fallbacks for missing names. For example, gym "Star", no
    /// team and season "Fall" gives "Star.Team.Fall.&lt;year&gt;.json". The year is the local
    /// current year at save time.
    /// </summary>
    private string BuildSuggestedRoutineFileName()
    {
        var gym = SanitizeFileNamePart(_routine?.Gym?.Name, "Gym");
        var team = SanitizeFileNamePart(_routine?.Team?.Name, "Team");
        var season = SanitizeFileNamePart(_routine?.Team?.Season, "Season");
        var year = DateTime.Now.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);

        return $"{gym}.{team}.{season}.{year}.json";
    }

    private async void SaveAsJson_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        await SaveAsCurrentRoutineAsync();
    }

    /// <summary>
    /// A missing storage provider or a cancelled picker returns false and changes no state.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> SaveAsCurrentRoutineAsync()
    {
        if (StorageProvider is null) return false;

        var file = await StorageProvider.SaveFilePickerAsync(new global::Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = "Save CheerSketch Routine As",
            SuggestedFileName = BuildSuggestedRoutineFileName(),
            FileTypeChoices = new[]
            {
                new global::Avalonia.Platform.Storage.FilePickerFileType("CheerSketch Routine")
                {
                    Patterns = new[] { "*.json" },
                    MimeTypes = new[] { "application/json" }
                }
            }
        });

        if (file is null) return false;

        try
        {
            // The routine is serialized before the target stream is opened, so a serialization
            // error never opens the file for writing.
            var json = Choreo.Core.RoutineIo.ToJson(_routine);

            await using var stream = await file.OpenWriteAsync();
            using var writer = new System.IO.StreamWriter(stream);
            await writer.WriteAsync(json);
            // The flush comes before the writer and stream are disposed, so the text is written
            // out before the path is recorded and the routine is marked clean.
            await writer.FlushAsync();

            // Same path resolution as Open, so later plain saves go to the file chosen here.
            _currentFilePath = file.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(_currentFilePath) && file.Path is not null)
            {
                _currentFilePath = file.Path.LocalPath;
            }

            TrySaveMusicSidecar();
            MarkClean();
            return true;
        }
        catch (Exception ex)
        {
            await ShowErrorAsync("Save failed", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Builds a small modal window in code. OK is the default button, so Enter closes it. The await
    /// makes callers wait until the dialog is dismissed.
    /// </summary>
    private async System.Threading.Tasks.Task ShowErrorAsync(string title, string message)
    {
        var dlg = new global::Avalonia.Controls.Window
        {
            Title = title,
            Width = 520,
            Height = 220
        };

        var ok = new global::Avalonia.Controls.Button
        {
            Content = "OK",
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
            Width = 90,
            IsDefault = true
        };
        ok.Click += (_, _) => dlg.Close();

        dlg.Content = new global::Avalonia.Controls.StackPanel
        {
            Margin = new global::Avalonia.Thickness(16),
            Spacing = 12,
            Children =
            {
                new global::Avalonia.Controls.TextBlock { Text = message, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap },
                ok
            }
        };

        await dlg.ShowDialog(this);
    }

    /// <summary>
    /// Runs a floor edit on the current selection as one undo step. With no floor or an empty
    /// selection the edit is not run at all.
    /// </summary>
    private void ExecutePoseEdit(string actionName, Action edit)
    {
        var floor = GetFloor();
        if (floor is null)
        {
            return;
        }

        // The selected ids are copied first, so both snapshots cover the same athletes even if the
        // edit changes the selection.
        var selectedIds = (floor.SelectedIds ?? Array.Empty<System.Guid>()).ToArray();
        if (selectedIds.Length == 0)
        {
            return;
        }
        var before = SnapshotPoses(selectedIds);
        edit();
        var after = SnapshotPoses(selectedIds);

        // An edit that moves nothing adds no undo entry and leaves the dirty flag alone.
        if (Choreo.App.Avalonia.Undo.PoseChangeAction.AreEqual(before, after))
        {
            return;
        }

        // The action records the routine and count, so undo restores poses at the count where the
        // edit happened.
        _undo.Push(new Choreo.App.Avalonia.Undo.PoseChangeAction(
            _routine,
            _currentCount,
            before,
            after,
            actionName));

        MarkDirty();
        floor.InvalidateVisual();
    }

    private void RotateLeft_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) =>
        ExecutePoseEdit("Rotate CCW 45", () => GetFloor()?.RotateSelectionCCW45());

    private void RotateRight_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) =>
        ExecutePoseEdit("Rotate CW 45", () => GetFloor()?.RotateSelectionCW45());

    private void ArrangeGrid_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) =>
        ExecutePoseEdit("Arrange Grid", () => GetFloor()?.ArrangeSelectionGrid(spacingFeet: 6.0));

    private void ArrangeLineH_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) =>
        ExecutePoseEdit("Arrange Line (H)", () => GetFloor()?.ArrangeSelectionLineHorizontal(spacingFeet: 6.0));

    private void ArrangeLineV_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) =>
        ExecutePoseEdit("Arrange Line (V)", () => GetFloor()?.ArrangeSelectionLineVertical(spacingFeet: 6.0));

    /// <summary>
    /// When the index actually changes, setting SelectedIndex fires SelectionChanged, and the
    /// handler re-reads the size from the combo and pushes it to the floor. The direct assignment
    /// covers a combo that is missing or already on index 3. The selection itself snaps to 1.0
    /// whatever the combo reads.
    /// </summary>
    private void Snap1_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        _activeDragSnapGridSize = 1.0;

        var combo = GetSnapGridComboBox();
        if (combo is not null)
        {
            combo.SelectedIndex = 3;
        }

        ExecutePoseEdit("Snap Grid 1.0", () => GetFloor()?.SnapSelectionToGrid(1.0));
    }

    /// <summary>
    /// Same pattern as Snap1_Click, with index 2 and a step of 0.5.
    /// </summary>
    private void Snap05_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        _activeDragSnapGridSize = 0.5;

        var combo = GetSnapGridComboBox();
        if (combo is not null)
        {
            combo.SelectedIndex = 2;
        }

        ExecutePoseEdit("Snap Grid 0.5", () => GetFloor()?.SnapSelectionToGrid(0.5));
    }

    private void MirrorV_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) =>
        ExecutePoseEdit("Mirror Vertical", () => GetFloor()?.MirrorSelectionVertical());

    private void MirrorH_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) =>
        ExecutePoseEdit("Mirror Horizontal", () => GetFloor()?.MirrorSelectionHorizontal());

    private void DistributeV_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) =>
        ExecutePoseEdit("Distribute V", () => GetFloor()?.DistributeSelectionVertically());

    private void DistributeH_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) =>
        ExecutePoseEdit("Distribute H", () => GetFloor()?.DistributeSelectionHorizontally());

    private void AlignBottom_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) =>
        ExecutePoseEdit("Align Bottom", () => GetFloor()?.AlignSelectionBottom());

    private void AlignCenterY_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) =>
        ExecutePoseEdit("Align Center Y", () => GetFloor()?.AlignSelectionCenterY());

    private void AlignTop_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) =>
        ExecutePoseEdit("Align Top", () => GetFloor()?.AlignSelectionTop());

    private void AlignRight_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) =>
        ExecutePoseEdit("Align Right", () => GetFloor()?.AlignSelectionRight());

    private void AlignCenterX_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) =>
        ExecutePoseEdit("Align Center X", () => GetFloor()?.AlignSelectionCenterX());

    private void AlignLeft_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) =>
        ExecutePoseEdit("Align Left", () => GetFloor()?.AlignSelectionLeft());

    /// <summary>
    /// Removing before adding keeps exactly one subscription to each gesture event, even though
    /// BindRoutineToCanvas calls this on every New and Open.
    /// </summary>
    private void HookFloorUndoEvents()
    {
        var floor = GetFloor();
        if (floor is null)
        {
            return;
        }

        floor.EditGestureBegan -= Floor_EditGestureBegan;
        floor.EditGestureEnded -= Floor_EditGestureEnded;

        floor.EditGestureBegan += Floor_EditGestureBegan;
        floor.EditGestureEnded += Floor_EditGestureEnded;
    }

    /// <summary>
    /// A null or empty id list starts no pending drag, so the matching end event does nothing.
    /// Duplicate ids are dropped, and the before-poses are captured at the count where the gesture
    /// started.
    /// </summary>
    private void Floor_EditGestureBegan(System.Collections.Generic.IReadOnlyList<System.Guid>? ids)
    {
        if (ids is null || ids.Count == 0)
        {
            return;
        }

        _pendingDrag = new DragSnapshot
        {
            Count = _currentCount,
            Ids = ids.Distinct().ToArray()
        };

        _pendingDrag.Before = SnapshotPoses(_routine, _currentCount, ids);
    }

    private void Floor_EditGestureEnded(System.Collections.Generic.IReadOnlyList<System.Guid>? ids)
    {
        if (_pendingDrag is null) return;
        // If the count changed during the gesture, the before-snapshot belongs to another count,
        // so the drag is discarded without an undo entry.
        if (_pendingDrag.Count != _currentCount)
        {
            _pendingDrag = null;
            return;
        }

        var floor = GetFloor();
        var snapSize = GetDragSnapGridSize();
        // Snapping happens before the after-snapshot, so the drag and its snap undo together as
        // one "Drag Move". A snap size of 0 ("Off") leaves the drop position as is.
        if (floor is not null && snapSize > 0.0)
        {
            floor.SnapSelectionToGrid(snapSize);
        }

        var after = SnapshotPoses(_routine, _currentCount, _pendingDrag.Ids);
        if (!Choreo.App.Avalonia.Undo.PoseChangeAction.AreEqual(_pendingDrag.Before, after))
        {
            _undo.Push(new Choreo.App.Avalonia.Undo.PoseChangeAction(
                _routine,
                _currentCount,
                _pendingDrag.Before,
                after,
                "Drag Move"));

            MarkDirty();
        }

        // Cleared on every path, so a stray end event without a new begin does nothing.
        _pendingDrag = null;
    }
}
