/*
 * Hosts the routine editor's main window, wiring the floor canvas, a VLC audio engine with a 50 ms
 * UI clock, and the athlete, group and phrase panels around one routine held in _routine. The
 * constructor builds a starter routine, hooks every panel, refreshes them, and then marks the
 * document clean so setup is not counted as an edit. A dirty flag drives the close flow: the first
 * close is cancelled, a modal three-button dialog is awaited, and a second Close call passes
 * through on flags only after a successful save or a discard. Floor selection is mirrored into the
 * athlete list and group picker under suppress flags so their own selection handlers do not echo
 * back. Named controls are looked up on every use and may be null, so each caller checks before
 * touching them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System.Collections.ObjectModel;
using Choreo.Core;
using Choreo.App.Avalonia.Undo;
using Avalonia.Layout;
using Avalonia.Media;
using System.Collections;
using Avalonia.LogicalTree;
using Choreo.App.Avalonia.Controls;
using Choreo.App.Avalonia.Audio;


namespace Choreo.App.Avalonia.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Assigned with the null-forgiving operator here and given a real routine in the constructor
    /// before any panel is bound.
    /// </summary>
    private Routine _routine = null!;
    private int _currentCount;
    private string? _currentFilePath;
    private readonly Choreo.App.Avalonia.Undo.UndoManager _undo = new();
    /// <summary>
    /// The _suppress flags are raised while code sets a control's value, so that control's change
    /// handler can tell a programmatic update from a user edit and skip it.
    /// </summary>
    private bool _suppressCountSlider;
    private DragSnapshot? _pendingDrag;
    private readonly VlcAudioEngine _audio = new VlcAudioEngine();
    private readonly DispatcherTimer _musicTimer;
    private bool _isPlaying;
    private double _activeDragSnapGridSize = 0.5;
    private readonly ObservableCollection<PhraseItem> _phraseItems = new();
    private bool _suppressMusicSlider;
    private string? _musicPath;
    private bool _suppressAthleteDetail;
    private bool _suppressFloorSelectionSync;
    private bool _suppressAthleteListSelectionSync;
    private GroupInfo? _selectedGroup;
    private bool _suppressGroupUi;
    private double _groupRotationDeg;
    private bool _isDirty;
    /// <summary>
    /// Set just before the window closes itself again, so the second Closing event is let through
    /// without another prompt.
    /// </summary>
    private bool _allowCloseWithoutPrompt;
    /// <summary>
    /// True while the unsaved-changes dialog is open, so a Closing event raised during it returns
    /// early instead of opening a second dialog.
    /// </summary>
    private bool _isHandlingClosePrompt;
    private double _musicPosSeconds;

    public MainWindow()
    {
        InitializeComponent();
        UpdateLeftTabHeaderSizing();
        // Tab header font size follows the window width, so it is recomputed on every resize as
        // well as once at startup.
        this.SizeChanged += (_, _) => UpdateLeftTabHeaderSizing();
        InitializeOverlayVisibilityUi();
        ApplyOverlayVisibilityToFloor();
        // A 50 ms interval gives about 20 ticks per second for moving the music slider and timing
        // display during playback.
        _musicTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };

        _musicTimer.Tick += (_, _) => MusicTimerTick();
        // On stop the clock is rewound to zero, so the position shown after playback ends is the
        // start of the track.
        _audio.PlaybackStopped += () =>
        {
            _isPlaying = false;

            // If auto-stop happens at the end, keep UI sensible
            _musicPosSeconds = 0;

            // Control updates are posted to the UI thread rather than run inline, so they run
            // there whichever thread raises the event.
            Dispatcher.UIThread.Post(() =>
            {
                UpdateMusicSliderFromClock();
                RefreshTimingUi();
                RefreshGymTab();
                RefreshTeamTab();
            });
        };

        _routine = CreateStarterRoutine();
        _currentCount = 0;
        _currentFilePath = null;

        BindRoutineToCanvas();
        HookFloorStatusEvents();
        HookFloorUndoEvents();
        InitializeSnapGridUi();
        InitializeOverlayVisibilityUi();
        HookAthletesUI();
        RefreshAthletesUi();
        HookGroupsUi();
        RefreshGroupsUi();
        HookPhrasesUi();
        RefreshPhrasesUi();
        KeyDown += MainWindow_KeyDown;
        Closing += MainWindow_Closing;

        UpdateFilePathUi();
        UpdateMusicLabel();
        RefreshCountsUi();
        UpdateRoutineCountsSummary();
        UpdateStatusBarUi();
        RefreshGymTab();
        RefreshTeamTab();

        // Runs after every refresh so the window opens with no unsaved-changes prompt pending.
        MarkClean();
    }

    private void MarkDirty()
    {
        _isDirty = true;
        // The file path display is refreshed together with the flag, so the dirty state is shown
        // right away.
        UpdateFilePathUi();
    }

    private void MarkClean()
    {
        _isDirty = false;
        UpdateFilePathUi();
    }

    /// <summary>
    /// The handler is async void, so it cannot hold the close open across an await; it cancels
    /// first and later calls Close itself if the user agrees.
    /// </summary>
    private async void MainWindow_Closing(object? sender, WindowClosingEventArgs e)
    {
        if (_allowCloseWithoutPrompt || _isHandlingClosePrompt)
            return;

        if (!_isDirty)
            return;

        // Cancel must be set before the first await, because Avalonia reads it as soon as the
        // handler yields.
        e.Cancel = true;
        _isHandlingClosePrompt = true;

        try
        {
            var result = await ShowUnsavedChangesDialogAsync();

            switch (result)
            {
                case UnsavedChangesResult.Save:
                    // Passes true when no file path is known yet, so the save has to ask for a
                    // destination.
                    var saved = await SaveCurrentRoutineAsync(_currentFilePath is null);
                    if (!saved)
                        return;

                    _allowCloseWithoutPrompt = true;
                    Close();
                    break;

                case UnsavedChangesResult.Discard:
                    _allowCloseWithoutPrompt = true;
                    Close();
                    break;

                case UnsavedChangesResult.Cancel:
                default:
                    return;
            }
        }
        finally
        {
            _isHandlingClosePrompt = false;
        }
    }
    /// <summary>
    /// Returns true when the caller may go on and replace the current routine: when nothing is
    /// dirty, after a successful save, or after Discard.
    /// </summary>
    private async Task<bool> ConfirmDiscardIfDirtyAsync()
    {
        if (!_isDirty)
            return true;

        var result = await ShowUnsavedChangesDialogAsync();

        return result switch
        {
            UnsavedChangesResult.Save => await SaveCurrentRoutineAsync(_currentFilePath is null),
            UnsavedChangesResult.Discard => true,
            _ => false
        };
    }

    /// <summary>
    /// Builds a small modal window in code and returns which of its three buttons was pressed.
    /// </summary>
    private async Task<UnsavedChangesResult> ShowUnsavedChangesDialogAsync()
    {
        var saveButton = new Button
        {
            Content = "Save",
            Width = 110,
            IsDefault = true
        };

        var discardButton = new Button
        {
            Content = "Don't Save",
            Width = 110
        };

        var cancelButton = new Button
        {
            Content = "Cancel",
            Width = 110,
            IsCancel = true
        };

        // Starts as Cancel, so closing the dialog from its title bar without pressing a button
        // counts as Cancel.
        UnsavedChangesResult result = UnsavedChangesResult.Cancel;

        var dlg = new Window
        {
            Title = "Unsaved changes",
            Width = 440,
            Height = 190,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Spacing = 14,
                Children =
            {
                new TextBlock
                {
                    Text = "This routine has unsaved changes. What do you want to do?",
                    TextWrapping = TextWrapping.Wrap
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children =
                    {
                        saveButton,
                        discardButton,
                        cancelButton
                    }
                }
            }
            }
        };

        saveButton.Click += (_, _) =>
        {
            result = UnsavedChangesResult.Save;
            dlg.Close();
        };

        discardButton.Click += (_, _) =>
        {
            result = UnsavedChangesResult.Discard;
            dlg.Close();
        };

        cancelButton.Click += (_, _) =>
        {
            result = UnsavedChangesResult.Cancel;
            dlg.Close();
        };

        // Awaits until the dialog closes; each button handler records its choice before closing
        // it.
        await dlg.ShowDialog(this);
        return result;
    }

    private void UpdateLeftTabHeaderSizing()
    {
        var tabs = GetLeftTabs();
        if (tabs is null)
            return;

        var width = Bounds.Width;

        // Example: a width of 1250 fails the first test and passes the second, giving size 14;
        // 1500 or more gives 16.
        double size =
            width < 1100 ? 13 :
            width < 1300 ? 14 :
            width < 1500 ? 15 : 16;

        // Stored as a resource on the tab control so the header styles that use this key pick up
        // the new size.
        tabs.Resources["LeftTabFontSize"] = size;
    }


    private FloorCanvasControl? GetFloor()
        => this.FindControl<FloorCanvasControl>("FloorCanvas");
    private TabControl? GetLeftTabs()
        => this.FindControl<TabControl>("LeftTabs");
    private Slider? GetCountSlider()
        => this.FindControl<Slider>("CountSlider");
    private TextBlock? GetCountLabel()
        => this.FindControl<TextBlock>("CountLabel");
    private TextBlock? GetStatusRoutineText()
        => this.FindControl<TextBlock>("StatusRoutineText");

    private TextBlock? GetStatusCountText()
        => this.FindControl<TextBlock>("StatusCountText");

    private TextBlock? GetStatusMouseText()
        => this.FindControl<TextBlock>("StatusMouseText");

    private TextBlock? GetStatusTimeText()
        => this.FindControl<TextBlock>("StatusTimeText");
    /// <summary>
    /// Returns the first of these named text blocks that exists, in the order listed.
    /// </summary>
    private TextBlock? GetLoadedSongText()
        => this.FindControl<TextBlock>("LoadedSongText")
            ?? this.FindControl<TextBlock>("MusicTitleText")
            ?? this.FindControl<TextBlock>("TimingStatusText")
            ?? this.FindControl<TextBlock>("TimingInfoText");
    private Slider? GetMusicPosSlider()
        => this.FindControl<Slider>("MusicPosSlider");

    private ComboBox? GetSnapGridComboBox()
        => this.FindControl<ComboBox>("SnapGridComboBox");

    private CheckBox? GetShowGhostsCheckBox()
        => this.FindControl<CheckBox>("ShowGhostsCheckBox");

    private CheckBox? GetShowPathsCheckBox()
        => this.FindControl<CheckBox>("ShowPathsCheckBox");

    private CheckBox? GetShowLegendCheckBox()
        => this.FindControl<CheckBox>("ShowLegendCheckBox");

    private TextBlock? GetRoutineCountsSummaryText()
        => this.FindControl<TextBlock>("RoutineCountsSummaryText");

    private TextBox? GetCustomCountsBox()
        => this.FindControl<TextBox>("CustomCountsBox");

    private void HookFloorStatusEvents()
    {
        var floor = GetFloor();
        if (floor is null)
            return;

        // Removing before adding keeps each handler attached once even if this method runs more
        // than once.
        floor.MouseWorldPositionChanged -= Floor_MouseWorldPositionChanged;
        floor.MouseWorldPositionChanged += Floor_MouseWorldPositionChanged;

        floor.SelectionChanged -= Floor_SelectionChanged;
        floor.SelectionChanged += Floor_SelectionChanged;
    }

    private void Floor_MouseWorldPositionChanged(Vector world)
    {
        var mouseText = GetStatusMouseText();
        if (mouseText is not null)
        {
            mouseText.Text =
                $"Mouse: X {world.X:0.00} ft, Y {world.Y:0.00} ft";
        }
    }

    private void Floor_SelectionChanged(IReadOnlyList<Guid> performerIds)
    {
        // Skips floor selections made by this window's own code and any event raised before a
        // routine exists.
        if (_suppressFloorSelectionSync || _routine is null)
            return;

        // Floor selection is by performer id; it is mapped to athlete ids, and the set is shared
        // by both syncs below.
        var selectedAthleteIds = GetAthleteIdsForPerformers(performerIds).ToHashSet();
        SyncAthleteListFromFloorSelection(selectedAthleteIds);
        SyncGroupPickerFromFloorSelection(selectedAthleteIds);
    }

    private void SyncAthleteListFromFloorSelection(HashSet<Guid> athleteIds)
    {
        var list = GetAthleteList();
        if (list?.ItemsSource is not IEnumerable src)
            return;

        var rows = src.OfType<AthleteRow>().ToList();
        if (rows.Count == 0)
            return;

        // The list selects one row, so only the first matching athlete in list order is shown when
        // several are selected on the floor.
        var firstSelectedRow = rows.FirstOrDefault(r => athleteIds.Contains(r.Id));
        var currentRow = list.SelectedItem as AthleteRow;

        _suppressAthleteListSelectionSync = true;
        try
        {
            if (firstSelectedRow is null)
            {
                // An empty floor selection clears the list selection, but only if something is
                // selected, to avoid a needless change event.
                if (currentRow is not null)
                    list.SelectedItem = null;
                return;
            }

            // The row is assigned only when it differs from the current one, which avoids raising
            // a change for the same athlete.
            if (currentRow?.Id != firstSelectedRow.Id)
                list.SelectedItem = firstSelectedRow;
        }
        finally
        {
            _suppressAthleteListSelectionSync = false;
        }
    }

    private void SyncGroupPickerFromFloorSelection(HashSet<Guid> athleteIds)
    {
        var picker = GetGroupAthletePicker();
        if (picker?.ItemsSource is not IEnumerable src || picker.SelectedItems is null)
            return;

        var rows = src.OfType<AthleteInfo>().ToList();

        _suppressGroupUi = true;
        try
        {
            // The picker is rebuilt from scratch so it matches the floor exactly, dropping
            // athletes no longer selected there.
            picker.SelectedItems.Clear();
            foreach (var row in rows.Where(a => athleteIds.Contains(a.Id)))
                picker.SelectedItems.Add(row);
        }
        finally
        {
            _suppressGroupUi = false;
        }

        // Run after the suppress flag is lowered, so the arrange button and count text reflect the
        // new picker selection.
        UpdateArrangeGroupButtonState();
        UpdateGroupSelectionCountText();
    }
}
