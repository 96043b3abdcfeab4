namespace Choreo.Core;

/// <summary>The performers' poses at one count of the routine.</summary>
public sealed class Formation
{
    /// <summary>
    /// Stores the caller's dictionary itself, so later changes to it show here.
    /// </summary>
    public Formation(int countIndex, Dictionary<Guid, Pose> posesByPerformerId)
    {
        CountIndex = countIndex;
        PosesByPerformerId = posesByPerformerId;
    }

    public int CountIndex { get; }

    public Dictionary<Guid, Pose> PosesByPerformerId { get; set; }
}
