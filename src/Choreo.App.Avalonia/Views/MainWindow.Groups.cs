/*
 * Runs the Groups tab of MainWindow. Selecting a group fills the editor, Create / Update writes
 * the editor back into the selected or a new GroupInfo, and Delete removes it. Arrange takes the
 * floor's selected performers and places them in the chosen formation shape through
 * ExecutePoseEdit. _selectedGroup, _groupRotationDeg and _suppressGroupUi are shared by these
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Choreo.Core;

namespace Choreo.App.Avalonia.Views;

public sealed partial class MainWindow : Window
{
    private const double GroupSpacingFeet = 6.0;

    private Control BuildGroupAthletePickerItem()
    {
        return new TextBlock { [!TextBlock.TextProperty] = new Binding(nameof(AthleteInfo.DisplayName)) };
    }

    private Control BuildGroupListItem()
    {
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new MultiBinding
            {
                StringFormat = "{0} ({1}, {2} athletes)",
                Bindings =
                {
                    new Binding(nameof(GroupInfo.Name)),
                    new Binding(nameof(GroupInfo.FormationType)),
                    new Binding("AthleteIds.Count")
                }
            }
        };
    }

    private void UpdateGroupRotationLabel()
    {
        var label = GetGroupRotationLabel();
        if (label != null)
        {
            label.Text = $"{_groupRotationDeg:0}°";
        }
    }

    private void GroupRotate45_Click(object? sender, RoutedEventArgs e)
    {
        // Steps 0, 45, … 315, then wraps back to 0.
        _groupRotationDeg = (_groupRotationDeg + 45) % 360;
        UpdateGroupRotationLabel();
    }

    private void GroupList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressGroupUi) return;

        // A null or non-GroupInfo selection clears _selectedGroup but leaves the editor as it was.
        _selectedGroup = GetGroupList()?.SelectedItem as GroupInfo;
        if (_selectedGroup != null)
        {
            PopulateGroupEditor(_selectedGroup);
        }

        UpdateArrangeGroupButtonState();
        UpdateGroupSelectionCountText();
    }

    private void GroupFormationTypeBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressGroupUi || _selectedGroup == null) return;

        // Written only when the type differs, so picking the same value marks nothing dirty.
        if (GetGroupFormationTypeBox()?.SelectedItem is GroupFormationType type && type != _selectedGroup.FormationType)
        {
            _selectedGroup.FormationType = type;
            MarkDirty();
        }
    }

    private void GroupSave_Click(object? sender, RoutedEventArgs e)
    {
        if (_routine == null) return;

        // With no group selected a new one is made; the Contains check adds only that new one to
        // the routine.
        var group = _selectedGroup ?? new GroupInfo();
        group.Name = GetGroupNameBox()?.Text ?? "";
        group.FormationType = GetGroupFormationTypeBox()?.SelectedItem as GroupFormationType? ?? GroupFormationType.Line;
        group.RotationDeg = _groupRotationDeg;
        // Duplicate ids are dropped; a missing picker or selection gives an empty list.
        group.AthleteIds = GetGroupAthletePicker()?.SelectedItems?
            .OfType<AthleteInfo>()
            .Select(a => a.Id)
            .Distinct()
            .ToList()
            ?? new List<Guid>();

        if (!_routine.Groups.Contains(group))
        {
            _routine.Groups.Add(group);
        }

        _selectedGroup = group;
        RefreshGroupsUi();
        MarkDirty();
    }

    private void GroupDelete_Click(object? sender, RoutedEventArgs e)
    {
        var group = _selectedGroup;
        if (_routine == null || group == null) return;

        // Unselect it while the list still holds it, then drop it from the routine.
        var list = GetGroupList();
        if (list != null)
        {
            list.SelectedItem = null;
        }

        _routine.Groups.Remove(group);
        _selectedGroup = null;
        RefreshGroupsUi();
        MarkDirty();
    }

    private void GroupArrange_Click(object? sender, RoutedEventArgs e)
    {
        if (_routine == null) return;

        SyncGroupAthletePickerSelectionToFloor();
        // The ids are read from the floor selection after the picker has been synced to it; an
        // empty selection arranges nothing.
        var ids = GetFloorSelectedPerformerIds();
        if (ids.Count == 0) return;

        var type = GetGroupFormationTypeBox()?.SelectedItem as GroupFormationType? ?? GroupFormationType.Line;
        ExecutePoseEdit($"Arrange Group ({type})", () => ArrangeGroupPerformers(ids, type));
    }

    /// <summary>Places the performers in the formation's shape around their present centre, turned by the group's rotation.</summary>
    private void ArrangeGroupPerformers(List<Guid> ids, GroupFormationType type)
    {
        var formation = _routine.GetOrCreateFormation(_currentCount);
        // The centre is the mean place of the athletes already posed at this count; with none it
        // is (27, 21), the middle of the 54 x 42 ft area the clamps below use.
        var posed = ids.Where(formation.PosesByPerformerId.ContainsKey).Select(id => formation.PosesByPerformerId[id]).ToList();
        var centerX = posed.Count > 0 ? posed.Average(p => p.X) : 27.0;
        var centerY = posed.Count > 0 ? posed.Average(p => p.Y) : 21.0;

        var offsets = GetGroupFormationOffsets(type, ids.Count, GroupSpacingFeet);
        var meanX = offsets.Average(o => o.X);
        var meanY = offsets.Average(o => o.Y);

        var rad = _groupRotationDeg * Math.PI / 180.0;
        var cos = Math.Cos(rad);
        var sin = Math.Sin(rad);
        var snap = _activeDragSnapGridSize;

        for (var i = 0; i < ids.Count; i++)
        {
            var dx = offsets[i].X - meanX;
            var dy = offsets[i].Y - meanY;
            // Rotation by the standard 2-D matrix, e.g. at 90° cos is 0 and sin is 1, turning an
            // offset (dx, dy) into (-dy, dx); results are clamped to the mat.
            var x = Math.Clamp(centerX + (dx * cos) - (dy * sin), 0.0, 54.0);
            var y = Math.Clamp(centerY + (dx * sin) + (dy * cos), 0.0, 42.0);
            if (snap > 0)
            {
                // Rounds to the nearest snap step, e.g. snap 0.5 takes 18.3 to 18.5.
                x = Math.Round(x / snap) * snap;
                y = Math.Round(y / snap) * snap;
            }

            formation.PosesByPerformerId[ids[i]] = new Pose(x, y, 0.0);
        }
    }

    /// <summary>Each athlete's place in the formation, in feet; the audience is towards +Y.</summary>
    private static List<(double X, double Y)> GetGroupFormationOffsets(GroupFormationType type, int n, double s)
    {
        var offsets = new List<(double X, double Y)>();
        // Block fills rows of ceil(√n) columns, e.g. n = 5 gives a row of 3, then a row of 2.
        var cols = (int)Math.Ceiling(Math.Sqrt(n));
        // A ring circumference of about n·s keeps neighbours near s apart, with radius never under
        // s; n = 5, s = 6 gives 4.77, raised to 6.
        var ringRadius = Math.Max(s, n * s / (2 * Math.PI));
        // A half circle of length (n − 1)·s; n = 5, s = 6 gives a radius of about 7.64.
        var arcRadius = Math.Max(s, (n - 1) * s / Math.PI);
        var diagonal = s / Math.Sqrt(2);

        for (var i = 0; i < n; i++)
        {
            // For V, i = 0 is the point, then odd i go to −x and even i to +x, one arm step per
            // pair: i = 1 at (−s, −s), i = 2 at (s, −s).
            var arm = (i + 1) / 2;
            var side = i % 2 == 1 ? -1 : 1;
            // Arc angles run evenly from 0 to π, placing the first athlete at (−r, 0) and the last
            // at (r, 0); a lone athlete sits at π/2, i.e. (0, r).
            var arcAngle = n > 1 ? Math.PI * i / (n - 1) : Math.PI / 2;

            offsets.Add(type switch
            {
                GroupFormationType.Block => (i % cols * s, i / cols * s),
                GroupFormationType.Circle => (ringRadius * Math.Cos(2 * Math.PI * i / n), ringRadius * Math.Sin(2 * Math.PI * i / n)),
                GroupFormationType.Stunt4 => GetStuntSlot(i, 4, s),
                GroupFormationType.Stunt5 => GetStuntSlot(i, 5, s),
                GroupFormationType.V => (side * arm * s, -arm * s),
                GroupFormationType.DiagonalLeft => (-i * diagonal, i * diagonal),
                GroupFormationType.DiagonalRight => (i * diagonal, i * diagonal),
                GroupFormationType.Arc => (-arcRadius * Math.Cos(arcAngle), arcRadius * Math.Sin(arcAngle)),
                _ => (i * s, 0.0)
            });
        }

        return offsets;
    }

    /// <summary>Flyer in the middle, bases either side, back spot behind, front spot in front; further groups stand beside.</summary>
    private static (double X, double Y) GetStuntSlot(int i, int size, double s)
    {
        (double X, double Y)[] slots = [(0, 0), (-s, 0), (s, 0), (0, -s), (0, s)];
        // Size 4 uses only the first four slots; i / size counts full stunt groups, each shifted
        // 3·s along X, e.g. size 4, i = 5, s = 6 gives (−6 + 18, 0) = (12, 0).
        var slot = slots[i % size];
        return (slot.X + (i / size * 3 * s), slot.Y);
    }
}
