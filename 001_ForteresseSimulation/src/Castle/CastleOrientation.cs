/*
 * Picks rotations for a room or for the entrance. An area index at or past RoomCount means the
 * entrance. Each candidate angle is written into the castle, a new CastleMap is built from it and
 * scored, and the original angle is restored afterwards. Connect chains these steps: it orients
 * the placed room, then the exit room, and then tries one neighbour at a time, keeping a
 * neighbour's turn only if no room loses reachability.
 */
namespace Forteresse.Simulation.Castle;

/// <summary>
/// Orientation of rooms and of the entrance, chosen so that as much of the
/// castle as possible stays reachable from the entrance.
/// </summary>
public static class CastleOrientation
{
    /// <summary>
    /// The best angle of this room (or of the entrance) by <see cref="Score"/>;
    /// on a tie the current angle, then the first angle tried, wins.
    /// </summary>
    public static int Best(CastleData castle, int area,
        IReadOnlyDictionary<string, RoomType>? types = null)
    {
        // The castle is changed while the angles are tried and is restored before returning, so
        // callers see no change.
        var current = GetRotation(castle, area);
        var best = current;
        (int Problems, int Reached, int Doors, int Unchanged) bestScore = default;
        var seen = false;
        for (var step = 0; step < 6; step++)
        {
            // Angles are tried starting from the current one. For example, current 4 with step 3
            // gives angle 1.
            var angle = (current + step) % 6;
            SetRotation(castle, area, angle);
            var score = Score(new CastleMap(castle, types), area, step == 0);
            // Tuples compare field by field, so Problems decides first, then Reached, Doors and
            // Unchanged. The strict comparison keeps the earlier angle on a tie. The seen flag
            // makes sure step 0 is always recorded.
            if (!seen || score.CompareTo(bestScore) > 0)
            {
                seen = true;
                bestScore = score;
                best = angle;
            }
        }
        SetRotation(castle, area, current);
        return best;
    }

    /// <summary>
    /// Re-orients the rooms around a freshly placed room: its own angle first,
    /// then the exit room, then, if the room is still not reachable from the
    /// entrance, one neighbour whose new angle connects it without cutting off
    /// any room that was reachable before. Returns the rooms it turned.
    /// </summary>
    public static List<int> Connect(CastleData castle, int area,
        IReadOnlyDictionary<string, RoomType>? types = null)
    {
        var turned = new List<int>();
        if (Orient(castle, area, types)) turned.Add(area);

        var map = new CastleMap(castle, types);
        // The exit room is re-oriented only when the castle has rooms, the placed room is not the
        // exit, and the map reports the vault cell taken. The map is rebuilt because it reads the
        // rotations from the castle.
        if (castle.RoomCount > 0 && area != map.ExitRoom && map.VaultCellTaken
            && Orient(castle, map.ExitRoom, types))
        {
            turned.Add(map.ExitRoom);
            map = new CastleMap(castle, types);
        }

        // ReachableFromEntrance is indexed by room, so this checks the placed room directly.
        if (map.ReachableFromEntrance()[area]) return turned;

        foreach (var side in Sides.All)
        {
            var room = map.Neighbor(area, side);
            // Sides are skipped when there is no room there (negative index), the room is the
            // vault, or the placed room has no passage on that side.
            if (room < 0 || map.IsVault(room) || !map.HasPassage(area, side)) continue;

            var reachedBefore = map.ReachableFromEntrance();
            var currentAngle = GetRotation(castle, room);
            // Best restores the neighbour's angle itself, so the chosen angle must be applied
            // explicitly below.
            var angle = Best(castle, room, types);
            if (angle == currentAngle) continue;

            SetRotation(castle, room, angle);
            var after = new CastleMap(castle, types);
            var reached = after.ReachableFromEntrance();
            // A turn is kept only if every room reached before is still reached, the placed room
            // is now reached, and the neighbour has a door facing back. Otherwise the old angle is
            // restored and the next side is tried.
            if (reachedBefore.Select((r, i) => !r || reached[i]).All(ok => ok)
                && reached[area] && after.HasDoor(room, Sides.Opposite(side)))
            {
                turned.Add(room);
                return turned;
            }
            SetRotation(castle, room, currentAngle);
        }
        return turned;
    }

    /// <summary>
    /// Picks and applies the angle of one room or of the entrance. Returns true
    /// when the angle changed.
    /// </summary>
    public static bool Orient(CastleData castle, int area,
        IReadOnlyDictionary<string, RoomType>? types = null)
    {
        var before = GetRotation(castle, area);
        var angle = Best(castle, area, types);
        SetRotation(castle, area, angle);
        return angle != before;
    }

    /// <summary>
    /// Ranks one angle, higher first: the vault check, then the number of rooms
    /// reached from the entrance, then this room's doors, then staying put.
    /// </summary>
    private static (int Problems, int Reached, int Doors, int Unchanged) Score(CastleMap map, int area, bool current)
    {
        // Problems is 0 when there are rooms and the map reports the vault cell taken, and 1
        // otherwise.
        var problems = map.RoomCount > 0 && map.VaultCellTaken ? 0 : 1;
        var reached = map.ReachableFromEntrance().Count(r => r);
        var doors = map.Doors(area).Count();
        // The current angle gains 1 in the last field, so it wins any full tie.
        return (problems, reached, doors, current ? 1 : 0);
    }

    private static int GetRotation(CastleData castle, int area) =>
        area >= castle.RoomCount
            ? castle.EntranceOrDefault.Rotation
            : castle.Rooms[area].Rotation;

    private static void SetRotation(CastleData castle, int area, int rotation)
    {
        // Any integer is normalised into 0..5. For example, -1 becomes 5 and 7 becomes 1.
        rotation = ((rotation % 6) + 6) % 6;
        if (area >= castle.RoomCount)
            (castle.Entrance ??= new EntranceData()).Rotation = rotation;
        else
            castle.Rooms[area].Rotation = rotation;
    }
}
