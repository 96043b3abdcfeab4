using Choreo.Core;

namespace Choreo.App.Avalonia.Views;

/// <summary>The poses of the dragged performers when a drag on the mat began, for its undo step.</summary>
public sealed class DragSnapshot
{
    /// <summary>
    /// The count the drag started on; a different count at drag end discards the undo step.
    /// </summary>
    public int Count { get; init; }

    public Guid[] Ids { get; init; } = [];

    public IReadOnlyDictionary<Guid, Pose?> Before { get; set; } = new Dictionary<Guid, Pose?>();
}
