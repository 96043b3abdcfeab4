using Choreo.Core;

namespace Choreo.App.Avalonia.Views;

/// <summary>A row of the Athletes list: the routine's athlete, shown by number and name.</summary>
public sealed class AthleteRow : AthleteInfo
{
    /// <summary>
    /// Copies each value straight onto the inherited properties, so rows built from the routine's
    /// athletes and from the cast fill the same fields.
    /// </summary>
    public AthleteRow(Guid id, string name, string numberOrLabel, string role, string notes)
    {
        Id = id;
        Name = name;
        NumberOrLabel = numberOrLabel;
        Role = role;
        Notes = notes;
    }

    /// <summary>
    /// Display text for the list, taken from the base type's ToString.
    /// </summary>
    public string Display => ToString();
}
