namespace Choreo.Core;

/// <summary>An athlete's place on the mat at one count, in feet, with the way they face and an optional note.</summary>
public sealed record Pose(double X, double Y, double FacingDeg = 0, string? Note = null);
