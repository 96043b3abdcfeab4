/*
 * Builds the main window's control tree in code, attaching event handlers to controls and
 * registering named controls in a name scope that is set on the window after the tree is built.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using Choreo.App.Avalonia.Controls;

namespace Choreo.App.Avalonia.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The uint is ARGB with alpha in the top byte, so every 0xFF-prefixed colour here is fully
    /// opaque.
    /// </summary>
    private static IBrush LayoutBrush(uint argb) => new ImmutableSolidColorBrush(argb);

    private void InitializeComponent()
    {
        var scope = new NameScope();

        T Named<T>(T control, string name) where T : Control
        {
            control.Name = name;
            scope.Register(name, control);
            return control;
        }

        Button Clicked(Button button, EventHandler<RoutedEventArgs> handler)
        {
            button.Click += handler;
            return button;
        }

        CheckBox Toggled(CheckBox box, EventHandler<RoutedEventArgs> handler)
        {
            box.Checked += handler;
            box.Unchecked += handler;
            return box;
        }

        TextBox LeftFocus(TextBox box, EventHandler<RoutedEventArgs> handler)
        {
            box.LostFocus += handler;
            return box;
        }

        T Selected<T>(T control, EventHandler<SelectionChangedEventArgs> handler) where T : SelectingItemsControl
        {
            control.SelectionChanged += handler;
            return control;
        }

        Slider Slid(Slider slider, EventHandler<RangeBaseValueChangedEventArgs> handler)
        {
            slider.ValueChanged += handler;
            return slider;
        }

        ScrollViewer ScrollPage(Control content) => new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(10),
            Content = content
        };

        var white = LayoutBrush(0xFFFFFFFF);
        var soft = LayoutBrush(0xFFC9D3E6);
        var muted = LayoutBrush(0xFF96A0B5);
        var panelBorder = LayoutBrush(0xFF1F2A3A);
        var barBackground = LayoutBrush(0xFF141A24);
        var cardBackground = LayoutBrush(0xFF0E1420);

        Title = "CheerSketch 0.3";
        WindowState = WindowState.Maximized;
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Choreo.App.Avalonia/Assets/CheerSketch_Tight.ico")));
        Background = LayoutBrush(0xFF0B0E14);

        // ---------- Top toolbar ----------
        var topBar = new Border
        {
            [DockPanel.DockProperty] = Dock.Top,
            Background = barBackground,
            BorderBrush = panelBorder,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(10),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new WrapPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock { Foreground = white, FontWeight = FontWeight.SemiBold, Text = "File", Margin = new Thickness(0, 0, 8, 0) },
                            Clicked(new Button { Content = "New Routine", Margin = new Thickness(0, 0, 6, 0) }, NewRoutine_Click),
                            Clicked(new Button { Content = "Open Routine (.json)", Margin = new Thickness(0, 0, 6, 0) }, OpenJson_Click),
                            Clicked(new Button { Content = "Save", Margin = new Thickness(0, 0, 6, 0) }, SaveJson_Click),
                            Clicked(new Button { Content = "Save As...", Margin = new Thickness(0, 0, 14, 0) }, SaveAsJson_Click),
                            new TextBlock { Foreground = white, FontWeight = FontWeight.SemiBold, Text = "Snap", Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center },
                            Named(new ComboBox
                            {
                                Width = 90,
                                Margin = new Thickness(0, 0, 14, 0),
                                Items =
                                {
                                    new ComboBoxItem { Content = "Off" },
                                    new ComboBoxItem { Content = "0.25" },
                                    new ComboBoxItem { Content = "0.5" },
                                    new ComboBoxItem { Content = "1.0" }
                                },
                                SelectedIndex = 2
                            }, "SnapGridComboBox"),
                            new Separator { Width = 14 },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 6,
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(0),
                                Children =
                                {
                                    Clicked(new Button { Content = "⏮ -8", Width = 60 }, StepBackEightCounts_Click),
                                    Clicked(new Button { Content = "-1", Width = 44 }, StepBackOneCount_Click),
                                    new Border
                                    {
                                        Background = LayoutBrush(0xFF1C2533),
                                        CornerRadius = new CornerRadius(4),
                                        Padding = new Thickness(8, 3, 8, 3),
                                        Child = Named(new TextBlock { Foreground = white, Text = "8-Count: 1/1   Count: 1/8" }, "CountLabel")
                                    },
                                    Clicked(new Button { Content = "+1", Width = 44 }, StepForwardOneCount_Click),
                                    Clicked(new Button { Content = "+8 ⏭", Width = 60 }, StepForwardEightCounts_Click)
                                }
                            },
                            Toggled(Named(new CheckBox
                            {
                                Content = "Ghosts",
                                IsChecked = true,
                                Foreground = white,
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(12, 0, 8, 0)
                            }, "ShowGhostsCheckBox"), OverlayVisibilityCheckBox_Changed),
                            Toggled(Named(new CheckBox
                            {
                                Content = "Paths",
                                IsChecked = true,
                                Foreground = white,
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(0, 0, 8, 0)
                            }, "ShowPathsCheckBox"), OverlayVisibilityCheckBox_Changed),
                            Toggled(Named(new CheckBox
                            {
                                Content = "Legend",
                                IsChecked = true,
                                Foreground = white,
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(0, 0, 8, 0)
                            }, "ShowLegendCheckBox"), OverlayVisibilityCheckBox_Changed),
                            Named(new TextBlock
                            {
                                IsVisible = false,
                                Width = 0,
                                Margin = new Thickness(0),
                                Opacity = 0.85,
                                Foreground = soft,
                                Text = "(unsaved)",
                                TextWrapping = TextWrapping.NoWrap
                            }, "FilePathText")
                        }
                    }
                }
            }
        };

        // ---------- Bottom bar ----------
        var bottomBar = new Border
        {
            [DockPanel.DockProperty] = Dock.Bottom,
            Background = barBackground,
            BorderBrush = panelBorder,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(8),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2*,2*,3*"),
                Children =
                {
                    new TextBlock { [Grid.ColumnProperty] = 0, Foreground = soft, Text = "" },
                    new TextBlock { [Grid.ColumnProperty] = 1, Foreground = soft, Text = "", HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock { [Grid.ColumnProperty] = 2, Foreground = soft, Text = "", HorizontalAlignment = HorizontalAlignment.Right },
                    Slid(Named(new Slider { [Grid.ColumnSpanProperty] = 3 }, "CountSlider"), CountSlider_ValueChanged)
                }
            }
        };

        // ---------- Tools tab ----------
        var toolsTab = new TabItem
        {
            Header = "Tools",
            Content = ScrollPage(new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock { Opacity = 0.9, Foreground = white, FontWeight = FontWeight.SemiBold, Text = "Selection tools" },
                    new TextBlock { Opacity = 0.75, Foreground = soft, Text = "Q / E = Rotate -45° / +45°" },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            Clicked(new Button { Content = "⟲ Rotate -45°" }, RotateLeft_Click),
                            Clicked(new Button { Content = "⟳ Rotate +45°" }, RotateRight_Click)
                        }
                    },
                    new Separator(),
                    new TextBlock { Opacity = 0.9, Foreground = white, FontWeight = FontWeight.SemiBold, Text = "Arrange" },
                    new TextBlock { Opacity = 0.75, Foreground = soft, Text = "Grid / Line tools (undoable)" },
                    new StackPanel
                    {
                        Spacing = 8,
                        Children =
                        {
                            Clicked(new Button { Content = "Arrange Grid" }, ArrangeGrid_Click),
                            Clicked(new Button { Content = "Arrange Line (H)" }, ArrangeLineH_Click),
                            Clicked(new Button { Content = "Arrange Line (V)" }, ArrangeLineV_Click)
                        }
                    },
                    new Separator(),
                    new TextBlock { Opacity = 0.9, Foreground = white, FontWeight = FontWeight.SemiBold, Text = "Advanced Tools" },
                    new TextBlock { Opacity = 0.75, Foreground = soft, Text = "Align • Distribute • Mirror • Snap" },
                    new TextBlock { Opacity = 0.8, Foreground = soft, Text = "Align" },
                    new StackPanel
                    {
                        Spacing = 8,
                        Children =
                        {
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children =
                                {
                                    Clicked(new Button { Content = "Align Left" }, AlignLeft_Click),
                                    Clicked(new Button { Content = "Align Center X" }, AlignCenterX_Click),
                                    Clicked(new Button { Content = "Align Right" }, AlignRight_Click)
                                }
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children =
                                {
                                    Clicked(new Button { Content = "Align Top" }, AlignTop_Click),
                                    Clicked(new Button { Content = "Align Center Y" }, AlignCenterY_Click),
                                    Clicked(new Button { Content = "Align Bottom" }, AlignBottom_Click)
                                }
                            }
                        }
                    },
                    new Separator(),
                    new TextBlock { Opacity = 0.8, Foreground = soft, Text = "Distribute" },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            Clicked(new Button { Content = "Distribute H" }, DistributeH_Click),
                            Clicked(new Button { Content = "Distribute V" }, DistributeV_Click)
                        }
                    },
                    new Separator(),
                    new TextBlock { Opacity = 0.8, Foreground = soft, Text = "Mirror" },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            Clicked(new Button { Content = "Mirror H" }, MirrorH_Click),
                            Clicked(new Button { Content = "Mirror V" }, MirrorV_Click)
                        }
                    },
                    new Separator(),
                    new TextBlock { Opacity = 0.8, Foreground = soft, Text = "Snap" },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            Clicked(new Button { Content = "Snap 1.0" }, Snap1_Click),
                            Clicked(new Button { Content = "Snap 0.5" }, Snap05_Click)
                        }
                    }
                }
            })
        };

        // ---------- Routine tab ----------
        var routineTab = new TabItem
        {
            Header = "Routine",
            Content = ScrollPage(new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock { Foreground = white, FontWeight = FontWeight.SemiBold, Text = "Music & Timing" },
                    Named(new TextBlock { Foreground = muted, Text = "(no music loaded)", TextWrapping = TextWrapping.Wrap }, "LoadedSongText"),
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            Clicked(new Button { Content = "Load Music..." }, LoadMusic_Click),
                            Clicked(new Button { Content = "Play" }, PlayMusic_Click),
                            Clicked(new Button { Content = "Pause" }, PauseMusic_Click),
                            Clicked(new Button { Content = "Stop" }, StopMusic_Click)
                        }
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,*"),
                        RowDefinitions = new RowDefinitions("Auto,Auto"),
                        Children =
                        {
                            new TextBlock { [Grid.RowProperty] = 0, [Grid.ColumnProperty] = 0, Foreground = soft, Text = "BPM", VerticalAlignment = VerticalAlignment.Center },
                            Named(new TextBox { [Grid.RowProperty] = 0, [Grid.ColumnProperty] = 1, Text = "120", Width = 90 }, "BpmBox"),
                            new TextBlock { [Grid.RowProperty] = 0, [Grid.ColumnProperty] = 2, Foreground = soft, Text = "Offset (ms)", VerticalAlignment = VerticalAlignment.Center },
                            Named(new TextBox { [Grid.RowProperty] = 0, [Grid.ColumnProperty] = 3, Text = "0", Width = 90 }, "OffsetBox"),
                            Named(new CheckBox
                            {
                                [Grid.RowProperty] = 1,
                                [Grid.ColumnProperty] = 0,
                                [Grid.ColumnSpanProperty] = 2,
                                Content = "Follow music position",
                                IsChecked = true,
                                Foreground = white
                            }, "FollowMusicCheck"),
                            new TextBlock { [Grid.RowProperty] = 1, [Grid.ColumnProperty] = 2, Foreground = soft, Text = "Music Pos", VerticalAlignment = VerticalAlignment.Center },
                            Slid(Named(new Slider { [Grid.RowProperty] = 1, [Grid.ColumnProperty] = 3, Minimum = 0, Maximum = 1, Value = 0 }, "MusicPosSlider"), MusicPosSlider_ValueChanged)
                        }
                    },
                    new Separator(),
                    new TextBlock { Foreground = white, FontWeight = FontWeight.SemiBold, Text = "Routine Length" },
                    Named(new TextBlock { Foreground = muted, Text = "Routine Length: 38 x 8 (304 counts)", TextWrapping = TextWrapping.Wrap }, "RoutineCountsSummaryText"),
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            Clicked(new Button { Content = "30 x 8" }, SetRoutine30x8_Click),
                            Clicked(new Button { Content = "38 x 8" }, SetRoutine38x8_Click),
                            Clicked(new Button { Content = "46 x 8" }, SetRoutine46x8_Click)
                        }
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            Named(new TextBox { Width = 90, Watermark = "8-counts" }, "CustomCountsBox"),
                            Clicked(new Button { Content = "Apply" }, ApplyCustomCounts_Click)
                        }
                    },
                    new Separator(),
                    new TextBlock { Foreground = white, FontWeight = FontWeight.SemiBold, Text = "Phrases" },
                    new TextBlock { Foreground = muted, Text = "(Phrase ruler + list will be reintroduced next)", TextWrapping = TextWrapping.Wrap },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                        RowDefinitions = new RowDefinitions("Auto,Auto"),
                        Margin = new Thickness(0, 8, 0, 0),
                        Children =
                        {
                            new TextBlock
                            {
                                [Grid.RowProperty] = 0,
                                [Grid.ColumnProperty] = 0,
                                Foreground = soft,
                                VerticalAlignment = VerticalAlignment.Center,
                                Text = "Label:",
                                Margin = new Thickness(0, 0, 8, 0)
                            },
                            Named(new TextBox { [Grid.RowProperty] = 0, [Grid.ColumnProperty] = 1, Text = "Intro", Margin = new Thickness(0, 0, 8, 0) }, "PhraseLabelBox"),
                            Clicked(Named(new Button { [Grid.RowProperty] = 0, [Grid.ColumnProperty] = 2, Content = "Add at current" }, "PhraseAddButton"), PhraseAddAtCurrent_Click),
                            new StackPanel
                            {
                                [Grid.RowProperty] = 1,
                                [Grid.ColumnProperty] = 0,
                                [Grid.ColumnSpanProperty] = 3,
                                Orientation = Orientation.Horizontal,
                                Margin = new Thickness(0, 8, 0, 0),
                                Children =
                                {
                                    Clicked(Named(new Button { Content = "Jump", IsEnabled = false, Margin = new Thickness(0, 0, 8, 0) }, "PhraseJumpButton"), PhraseJump_Click),
                                    Clicked(Named(new Button { Content = "Delete", IsEnabled = false }, "PhraseDeleteButton"), PhraseDelete_Click)
                                }
                            }
                        }
                    },
                    Named(new ListBox { Height = 180, Margin = new Thickness(0, 8, 0, 0) }, "PhraseList")
                }
            })
        };

        // ---------- Gym tab ----------
        var gymTab = new TabItem
        {
            Header = "Gym",
            Content = ScrollPage(new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock { Opacity = 0.9, Foreground = white, FontWeight = FontWeight.SemiBold, Text = "Gym Info" },
                    new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            new TextBlock { Foreground = white, Text = "Gym Name" },
                            LeftFocus(Named(new TextBox(), "GymNameBox"), GymNameBox_LostFocus)
                        }
                    },
                    new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            new TextBlock { Foreground = white, Text = "Location" },
                            LeftFocus(Named(new TextBox(), "GymLocationBox"), GymLocationBox_LostFocus)
                        }
                    },
                    new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            new TextBlock { Foreground = white, Text = "Floor Setup" },
                            Selected(Named(new ComboBox
                            {
                                Items =
                                {
                                    new ComboBoxItem { Content = "9-panel (6ft x 42ft)" },
                                    new ComboBoxItem { Content = "Spring Floor" },
                                    new ComboBoxItem { Content = "Cheer Mat" }
                                },
                                SelectedIndex = 0
                            }, "FloorSetupBox"), FloorSetupBox_SelectionChanged)
                        }
                    },
                    new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            new TextBlock { Foreground = white, Text = "Notes" },
                            LeftFocus(Named(new TextBox
                            {
                                AcceptsReturn = true,
                                TextWrapping = TextWrapping.Wrap,
                                Height = 120,
                                VerticalContentAlignment = VerticalAlignment.Top
                            }, "GymNotesBox"), GymNotesBox_LostFocus)
                        }
                    }
                }
            })
        };

        // ---------- Team tab ----------
        var teamTab = new TabItem
        {
            Header = "Team",
            Content = ScrollPage(new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock { Opacity = 0.9, Foreground = white, FontWeight = FontWeight.SemiBold, Text = "Team Info" },
                    new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            new TextBlock { Foreground = white, Text = "Team Name" },
                            LeftFocus(Named(new TextBox(), "TeamNameBox"), TeamNameBox_LostFocus)
                        }
                    },
                    new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            new TextBlock { Foreground = white, Text = "Level" },
                            LeftFocus(Named(new TextBox(), "TeamLevelBox"), TeamLevelBox_LostFocus)
                        }
                    },
                    new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            new TextBlock { Foreground = white, Text = "Season" },
                            LeftFocus(Named(new TextBox(), "TeamSeasonBox"), TeamSeasonBox_LostFocus)
                        }
                    },
                    new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            new TextBlock { Foreground = white, Text = "Coaches" },
                            LeftFocus(Named(new TextBox
                            {
                                AcceptsReturn = true,
                                TextWrapping = TextWrapping.Wrap,
                                Height = 100,
                                VerticalContentAlignment = VerticalAlignment.Top
                            }, "TeamCoachesBox"), TeamCoachesBox_LostFocus)
                        }
                    },
                    new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            new TextBlock { Foreground = white, Text = "Notes" },
                            LeftFocus(Named(new TextBox
                            {
                                AcceptsReturn = true,
                                TextWrapping = TextWrapping.Wrap,
                                Height = 120,
                                VerticalContentAlignment = VerticalAlignment.Top
                            }, "TeamNotesBox"), TeamNotesBox_LostFocus)
                        }
                    }
                }
            })
        };

        // ---------- Athletes tab ----------
        var athletesTab = new TabItem
        {
            Header = "Athletes",
            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2*,3*"),
                RowDefinitions = new RowDefinitions("Auto,*"),
                Margin = new Thickness(0),
                Children =
                {
                    new Border
                    {
                        [Grid.RowSpanProperty] = 2,
                        [Grid.ColumnProperty] = 0,
                        Background = cardBackground,
                        BorderBrush = panelBorder,
                        BorderThickness = new Thickness(1),
                        Padding = new Thickness(8),
                        Child = new StackPanel
                        {
                            Spacing = 8,
                            Children =
                            {
                                new TextBlock { Foreground = white, FontWeight = FontWeight.SemiBold, Text = "Athletes" },
                                Clicked(Named(new Button { Content = "Add Athlete", HorizontalAlignment = HorizontalAlignment.Left }, "AddAthleteButton"), AddAthlete_Click),
                                Clicked(Named(new Button { Content = "Remove Athlete", HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = false }, "RemoveAthleteButton"), RemoveAthlete_Click),
                                Named(new ListBox { Height = 420, DisplayMemberBinding = new Binding("Display") }, "AthleteList")
                            }
                        }
                    },
                    new Border
                    {
                        [Grid.ColumnProperty] = 1,
                        Background = cardBackground,
                        BorderBrush = panelBorder,
                        BorderThickness = new Thickness(1),
                        Padding = new Thickness(10),
                        Margin = new Thickness(10, 0, 0, 0),
                        Child = new StackPanel
                        {
                            Spacing = 10,
                            Children =
                            {
                                new TextBlock { Foreground = white, FontWeight = FontWeight.SemiBold, Text = "Athlete Detail" },
                                new StackPanel
                                {
                                    Spacing = 6,
                                    Children =
                                    {
                                        new TextBlock { Foreground = soft, Text = "Name" },
                                        Named(new TextBox { Watermark = "Athlete name..." }, "AthleteNameBox")
                                    }
                                },
                                new StackPanel
                                {
                                    Spacing = 6,
                                    Children =
                                    {
                                        new TextBlock { Foreground = soft, Text = "Number / Lab" },
                                        Named(new TextBox { Watermark = "P1, 12, A..." }, "AthleteNumberBox")
                                    }
                                },
                                new StackPanel
                                {
                                    Spacing = 6,
                                    Children =
                                    {
                                        new TextBlock { Foreground = soft, Text = "Role" },
                                        Named(new ComboBox
                                        {
                                            Items =
                                            {
                                                new ComboBoxItem { Content = "Flyer" },
                                                new ComboBoxItem { Content = "Base" },
                                                new ComboBoxItem { Content = "Backspot" },
                                                new ComboBoxItem { Content = "Spotter" },
                                                new ComboBoxItem { Content = "Other" }
                                            }
                                        }, "AthleteRoleBox")
                                    }
                                },
                                new StackPanel
                                {
                                    Spacing = 6,
                                    Children =
                                    {
                                        new TextBlock { Foreground = soft, Text = "Notes" },
                                        Named(new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 140 }, "AthleteNotesBox")
                                    }
                                },
                                Clicked(Named(new Button { Content = "Save Athlete", HorizontalAlignment = HorizontalAlignment.Left }, "SaveAthleteButton"), SaveAthlete_Click)
                            }
                        }
                    }
                }
            }
        };

        // ---------- Groups tab ----------
        var groupsTab = new TabItem
        {
            Header = "Groups",
            Content = ScrollPage(new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,260,Auto,240,Auto"),
                Children =
                {
                    new TextBlock
                    {
                        Text = "Select athletes (Ctrl/Shift-click), name the group, choose formation, then Arrange.",
                        Margin = new Thickness(0, 0, 0, 6),
                        Foreground = white,
                        TextWrapping = TextWrapping.Wrap
                    },
                    new Grid
                    {
                        [Grid.RowProperty] = 1,
                        RowDefinitions = new RowDefinitions("Auto,Auto,*"),
                        Children =
                        {
                            Named(new TextBlock { [Grid.RowProperty] = 0, Foreground = soft, Text = "0 athletes selected" }, "GroupSelectionCountText"),
                            new StackPanel
                            {
                                [Grid.RowProperty] = 1,
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Margin = new Thickness(0, 6, 0, 6),
                                Children =
                                {
                                    Clicked(new Button { Content = "Use Current Mat Selection" }, GroupUseCurrentSelection_Click),
                                    Clicked(new Button { Content = "Select All" }, GroupSelectAll_Click),
                                    Clicked(new Button { Content = "Clear" }, GroupClearSelection_Click)
                                }
                            },
                            Selected(Named(new ListBox
                            {
                                [Grid.RowProperty] = 2,
                                MinHeight = 180,
                                SelectionMode = SelectionMode.Multiple,
                                ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildGroupAthletePickerItem())
                            }, "GroupAthletePicker"), GroupAthletePicker_SelectionChanged)
                        }
                    },
                    new Grid
                    {
                        [Grid.RowProperty] = 2,
                        Margin = new Thickness(0, 8, 0, 0),
                        RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto"),
                        Children =
                        {
                            new TextBlock { [Grid.RowProperty] = 0, Foreground = white, Text = "Group Name" },
                            Named(new TextBox { [Grid.RowProperty] = 1, Margin = new Thickness(0, 0, 0, 8) }, "GroupNameBox"),
                            new TextBlock { [Grid.RowProperty] = 2, Foreground = white, Text = "Formation Type" },
                            Selected(Named(new ComboBox { [Grid.RowProperty] = 3, Margin = new Thickness(0, 0, 0, 8) }, "GroupFormationTypeBox"), GroupFormationTypeBox_SelectionChanged),
                            new Grid
                            {
                                [Grid.RowProperty] = 4,
                                Margin = new Thickness(0, 4, 0, 0),
                                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        [Grid.ColumnProperty] = 0,
                                        Foreground = white,
                                        Text = "Rotation:",
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Margin = new Thickness(0, 0, 6, 0)
                                    },
                                    Clicked(new Button { [Grid.ColumnProperty] = 1, Content = "Rotate +45°", Padding = new Thickness(10, 2, 10, 2) }, GroupRotate45_Click),
                                    Named(new TextBlock
                                    {
                                        [Grid.ColumnProperty] = 2,
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Margin = new Thickness(8, 0, 0, 0),
                                        Foreground = LayoutBrush(0xFFAAAAAA),
                                        Text = "0°"
                                    }, "GroupRotationLabel")
                                }
                            },
                            new Grid
                            {
                                [Grid.RowProperty] = 5,
                                Margin = new Thickness(0, 8, 0, 0),
                                ColumnDefinitions = new ColumnDefinitions("*,*"),
                                Children =
                                {
                                    Clicked(new Button { [Grid.ColumnProperty] = 0, Content = "Create / Update", Margin = new Thickness(0, 0, 4, 0) }, GroupSave_Click),
                                    Clicked(new Button { [Grid.ColumnProperty] = 1, Content = "Delete", Margin = new Thickness(4, 0, 0, 0) }, GroupDelete_Click)
                                }
                            }
                        }
                    },
                    Selected(Named(new ListBox
                    {
                        [Grid.RowProperty] = 3,
                        MinHeight = 220,
                        Margin = new Thickness(0, 8, 0, 0),
                        ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildGroupListItem())
                    }, "GroupList"), GroupList_SelectionChanged),
                    Clicked(Named(new Button
                    {
                        [Grid.RowProperty] = 4,
                        Content = "Arrange group on mat",
                        Margin = new Thickness(0, 8, 0, 0)
                    }, "ArrangeGroupButton"), GroupArrange_Click)
                }
            })
        };

        var leftTabs = Named(new TabControl
        {
            TabStripPlacement = Dock.Top,
            Styles =
            {
                new Style(x => x.OfType<TabControl>().Template().OfType<TabStrip>())
                {
                    Setters = { new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch) }
                },
                new Style(x => x.OfType<TabItem>())
                {
                    Setters =
                    {
                        new Setter(TemplatedControl.PaddingProperty, new Thickness(4)),
                        new Setter(Layoutable.MarginProperty, new Thickness(0)),
                        new Setter(TemplatedControl.FontSizeProperty, 14d)
                    }
                }
            },
            Items = { toolsTab, routineTab, gymTab, teamTab, athletesTab, groupsTab }
        }, "LeftTabs");

        // ---------- Floor area ----------
        var floorArea = new Border
        {
            [Grid.ColumnProperty] = 1,
            Background = LayoutBrush(0xFF05070B),
            BorderBrush = panelBorder,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(10),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                Children =
                {
                    new Border
                    {
                        [Grid.RowProperty] = 0,
                        Background = cardBackground,
                        Padding = new Thickness(8),
                        Child = new DockPanel
                        {
                            Children =
                            {
                                new TextBlock
                                {
                                    Text = "Floor / Formation",
                                    FontWeight = FontWeight.SemiBold,
                                    Foreground = white,
                                    [DockPanel.DockProperty] = Dock.Left
                                },
                                new TextBlock
                                {
                                    Text = "(Wheel zoom • RMB/MMB pan • Drag to move)",
                                    Foreground = muted,
                                    [DockPanel.DockProperty] = Dock.Right
                                }
                            }
                        }
                    },
                    Named(new FloorCanvasControl { [Grid.RowProperty] = 1 }, "FloorCanvas"),
                    new Border
                    {
                        [Grid.RowProperty] = 2,
                        Background = cardBackground,
                        Padding = new Thickness(8),
                        Child = new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("2.4*,1.8*,1.8*,2.4*"),
                            Children =
                            {
                                Named(new TextBlock { [Grid.ColumnProperty] = 0, Foreground = white, Text = "Cheer Mat Routine  |  Mat: 54ft x 42ft" }, "StatusRoutineText"),
                                Named(new TextBlock
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Foreground = white,
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    Text = "8-Count: 1/1   Count: 1/8"
                                }, "StatusCountText"),
                                Named(new TextBlock
                                {
                                    [Grid.ColumnProperty] = 2,
                                    Foreground = soft,
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    Text = "Mouse: X 0.00 ft, Y 0.00 ft"
                                }, "StatusMouseText"),
                                Named(new TextBlock
                                {
                                    [Grid.ColumnProperty] = 3,
                                    Foreground = LayoutBrush(0xFF9AA7BD),
                                    HorizontalAlignment = HorizontalAlignment.Right,
                                    Text = "00:00 / 00:00   38 8-counts   (~2:32 @ 120 BPM)"
                                }, "StatusTimeText")
                            }
                        }
                    }
                }
            }
        };

        var mainGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("380,*"),
            Children =
            {
                new Border
                {
                    [Grid.ColumnProperty] = 0,
                    Background = LayoutBrush(0xFF111722),
                    BorderBrush = panelBorder,
                    BorderThickness = new Thickness(0, 0, 1, 0),
                    Child = leftTabs
                },
                floorArea
            }
        };

        Content = new DockPanel
        {
            LastChildFill = true,
            Children = { topBar, bottomBar, mainGrid }
        };

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }
}
