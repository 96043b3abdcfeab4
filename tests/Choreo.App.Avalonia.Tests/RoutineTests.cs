/*
 * Checks the core routine model without a window: JSON round trips, refusal of JSON that holds no
 * routine, and how GetOrCreateFormation seeds, orders and reuses formations.
 */
using Choreo.Core;
using Xunit;

namespace Choreo.App.Avalonia.Tests;

public class RoutineTests
{
    [Fact]
    public void A_routine_round_trips_through_its_json()
    {
        var performer = new Performer(Guid.NewGuid(), "P1");
        var athlete = new AthleteInfo { Name = "Jamie", NumberOrLabel = "P1", Role = "Flyer" };
        var routine = new Routine
        {
            Title = "Worlds",
            TotalCounts = 240,
            Cast = [performer],
            Athletes = [athlete],
            PerformerAthleteMap = { [performer.Id] = athlete.Id },
            Groups = [new GroupInfo { Name = "Pyramid", AthleteIds = [athlete.Id], RotationDeg = 45, FormationType = GroupFormationType.Stunt5 }],
            PhraseMarkers = [new PhraseMarker { EightIndex = 3, Label = "Tumbling" }],
            Gym = new GymInfo { Name = "Spirit Gym" },
            Team = new TeamInfo { Name = "Stars" }
        };
        // The pose at count 8 gives only X and Y, so the round trip must also keep the defaults of
        // the pose's other values.
        routine.GetOrCreateFormation(0).PosesByPerformerId[performer.Id] = new Pose(18, 10, 90, "front");
        routine.GetOrCreateFormation(8).PosesByPerformerId[performer.Id] = new Pose(20.5, 12);

        var json = RoutineIo.ToJson(routine);
        var back = RoutineIo.FromJson(json);

        // Serializing the read-back routine again and getting identical text shows that nothing
        // was dropped or altered on the way through.
        Assert.Equal(json, RoutineIo.ToJson(back));
        Assert.Equal(new Pose(18, 10, 90, "front"), back.Formations[0].PosesByPerformerId[performer.Id]);
        Assert.Equal(new Pose(20.5, 12), back.Formations[1].PosesByPerformerId[performer.Id]);
        Assert.Equal(athlete.Id, back.GetAthleteIdForPerformer(performer.Id));
        Assert.Equal(GroupFormationType.Stunt5, back.Groups.Single().FormationType);
    }

    [Fact]
    public void Json_that_holds_no_routine_is_refused()
    {
        // The JSON literal null parses fine but yields no object, which FromJson turns into an
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => RoutineIo.FromJson("null"));
    }

    [Fact]
    public void A_new_count_starts_from_the_latest_earlier_count_and_then_goes_its_own_way()
    {
        var id = Guid.NewGuid();
        var routine = new Routine();
        routine.GetOrCreateFormation(0).PosesByPerformerId[id] = new Pose(1, 1);
        routine.GetOrCreateFormation(16).PosesByPerformerId[id] = new Pose(9, 9);
        // Formations are created out of order, at 0, 16 and then 4.
        routine.GetOrCreateFormation(4).PosesByPerformerId[id] = new Pose(2, 2);

        var eight = routine.GetOrCreateFormation(8);
        // Count 8 takes its poses from count 4, the latest earlier formation, not from 16.
        Assert.Equal(new Pose(2, 2), eight.PosesByPerformerId[id]);
        // Formations stay sorted by count whatever order they were created in.
        Assert.Equal([0, 4, 8, 16], routine.Formations.Select(f => f.CountIndex));

        eight.PosesByPerformerId[id] = new Pose(3, 3);
        // Editing count 8 leaves count 4 unchanged, so the seeded poses belong to the new
        // formation alone.
        Assert.Equal(new Pose(2, 2), routine.GetOrCreateFormation(4).PosesByPerformerId[id]);
        Assert.Same(eight, routine.GetOrCreateFormation(8));
    }
}
