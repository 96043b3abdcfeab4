using Avalonia.Input;
using Avalonia.Headless.XUnit;
using Xunit;

namespace Choreo.App.Avalonia.Tests;

public class MatTests
{
    [AvaloniaFact]
    public void Clicking_and_dragging_an_athlete_moves_it_snapped_and_undoably()
    {
        var window = Ui.Open();
        var p1 = window.Performer("P1");

        window.Drag(window.OnMat(18, 10), window.OnMat(19.8, 10.1));

        Assert.Contains(p1, window.Floor().SelectedIds);
        Assert.Equal((20.0, 10.0), (window.PoseOf(p1).X, window.PoseOf(p1).Y));

        window.Press(Key.Z, RawInputModifiers.Control);
        Assert.Equal((18.0, 10.0), (window.PoseOf(p1).X, window.PoseOf(p1).Y));
    }
}
