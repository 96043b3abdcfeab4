using Choreo.Core;

namespace Choreo.App.Avalonia.Views;

/// <summary>A row of the Phrases list: the routine's phrase marker on an 8-count.</summary>
public sealed class PhraseItem : PhraseMarker
{
}
