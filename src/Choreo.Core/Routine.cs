/*
 * Holds a whole routine in memory: floor size, cast, formations placed at counts, phrase markers,
 * gym, team and athlete details, music timing, and a map linking performers to athletes.
 * GetOrCreateFormation keeps Formations in ascending count order and seeds each new count from the
 * nearest earlier formation. RoutineIo turns the whole object graph into indented JSON and back
 * with System.Text.Json. EnsureInfo can be called afterwards to restore some sections that the
 * JSON may have set to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Choreo.Core;

public sealed class GroupInfo
{
    public string Name { get; set; } = "New Group";
    public List<Guid> AthleteIds { get; set; } = [];

    public double RotationDeg { get; set; }
    public GroupFormationType FormationType { get; set; } = GroupFormationType.Block;
}

public sealed class Routine
{
    public string Title { get; set; } = "New Routine";

    public double FloorWidth { get; set; } = 30;
    public double FloorHeight { get; set; } = 18;

    public List<Performer> Cast { get; set; } = [];
    public List<Formation> Formations { get; set; } = [];

    public List<PhraseMarker> PhraseMarkers { get; set; } = [];
    /// <summary>
    /// 38 eights of 8 counts each, giving 304 counts.
    /// </summary>
    public int TotalCounts { get; set; } = 8 * 38;

    public GymInfo Gym { get; set; } = new();
    public TeamInfo Team { get; set; } = new();
    public List<AthleteInfo> Athletes { get; set; } = [];
    public List<GroupInfo> Groups { get; set; } = [];

    /// <summary>
    /// Keys are performer ids and values are athlete ids. A performer with no entry has no athlete
    /// assigned.
    /// </summary>
    public Dictionary<Guid, Guid> PerformerAthleteMap { get; set; } = new();

    public MusicInfo Music { get; set; } = new();
    public int MaxCount
    {
        get
        {
            // An empty routine reports 0. Otherwise this is the highest CountIndex, found by
            // scanning every formation rather than taking the last one.
            if (Formations.Count == 0) return 0;
            return Formations.Max(f => f.CountIndex);
        }
    }

    /// <summary>
    /// Example: with formations at counts 0 and 16, asking for 8 adds a formation whose poses copy
    /// those at 0. Asking for 16 returns that existing object unchanged.
    /// </summary>
    public Formation GetOrCreateFormation(int count)
    {
        var existing = Formations.FirstOrDefault(f => f.CountIndex == count);
        if (existing != null) return existing;

        // Find the most recent previous formation to copy poses from
        var prev = Formations.Where(x => x.CountIndex < count).OrderByDescending(x => x.CountIndex).FirstOrDefault();

        // The dictionary is new, so adding or removing performers here leaves the source formation
        // untouched. The Pose values are carried over as they are.
        var newPoses = prev != null
            ? prev.PosesByPerformerId.ToDictionary(kvp => kvp.Key, kvp => kvp.Value)
            : new Dictionary<Guid, Pose>();

        var newFormation = new Formation(count, newPoses);
        Formations.Add(newFormation);

        // Keep them sorted by count
        Formations = Formations.OrderBy(x => x.CountIndex).ToList();

        return newFormation;
    }
    public string GymName { get; set; } = "";
    public string GymLocation { get; set; } = "";
    public string GymNotes { get; set; } = "";
    public string FloorSetup { get; set; } = "9-panel (6ft x 42ft)";

    /// <summary>
    /// Restores only these four members. Music, Cast, Formations, Groups and PerformerAthleteMap
    /// are not checked here.
    /// </summary>
    public void EnsureInfo()
    {
        Gym ??= new GymInfo();
        Team ??= new TeamInfo();
        Athletes ??= [];
        PhraseMarkers ??= [];
    }

    public Guid? GetAthleteIdForPerformer(Guid performerId)
        => PerformerAthleteMap.TryGetValue(performerId, out var athleteId) ? athleteId : null;

    public void SetAthleteForPerformer(Guid performerId, Guid? athleteId)
    {
        // Passing null clears the assignment instead of storing a value.
        if (athleteId is null) PerformerAthleteMap.Remove(performerId);
        else PerformerAthleteMap[performerId] = athleteId.Value;
    }
}

public class PhraseMarker
{
    public string Label { get; set; } = "Phrase";
    public int EightIndex { get; set; }
    /// <summary>
    /// EightIndex is zero-based but shown one-based in two digits: index 4 with label "Jump" gives
    /// "05: Jump".
    /// </summary>
    public override string ToString() => $"{EightIndex + 1:00}: {Label}";
}

public class GymInfo
{
    public string Name { get; set; } = "";
    public string Location { get; set; } = "";
    public string FloorSetup { get; set; } = "9-panel (6ft x 42ft)";
    public string Notes { get; set; } = "";
}

public class TeamInfo
{
    public string Name { get; set; } = "";
    public string Level { get; set; } = "";
    public string Season { get; set; } = "";
    public string Coaches { get; set; } = "";
    public string Notes { get; set; } = "";
}

public class AthleteInfo
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string NumberOrLabel { get; set; } = "";
    public string Role { get; set; } = "Base";
    public string Notes { get; set; } = "";
    public override string ToString()
    {
        var hasNumber = !string.IsNullOrWhiteSpace(NumberOrLabel);
        var hasName = !string.IsNullOrWhiteSpace(Name);
        // Example: number "7" and name "Ana" give "7 — Ana". When both are blank, placeholder text
        // is used.
        if (hasNumber && hasName) return NumberOrLabel + " — " + Name;
        if (hasName) return Name;
        if (hasNumber) return NumberOrLabel;
        return "(Unnamed Athlete)";
    }

    /// <summary>
    /// Unlike ToString, this has no placeholder and always shows Name after a non-blank number.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(NumberOrLabel) ? Name : $"{NumberOrLabel} — {Name}";
}

public class MusicInfo
{
    public string? FilePath { get; set; }
    public double Bpm { get; set; } = 120;
    public double OffsetSec { get; set; } = 0;
    public bool FollowMusic { get; set; }
}

public enum GroupFormationType
{
    Line, Block, Circle,
    Stunt4, Stunt5,
    V, DiagonalLeft, DiagonalRight, Arc
}
public static class RoutineIo
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public static string ToJson(Routine routine) => JsonSerializer.Serialize(routine, Options);
    public static Routine FromJson(string json) =>
        JsonSerializer.Deserialize<Routine>(json, Options) ?? throw new InvalidOperationException("Invalid routine JSON.");
}
