namespace Choreo.Core;

/// <summary>One member of the routine's cast, drawn on the mat under its name.</summary>
public sealed record Performer(Guid Id, string Name);
