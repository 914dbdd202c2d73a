/*
 * Builds the views of a castle that an opponent's client may receive. Mask keeps the rooms and
 * their layout but empties every room's elements and events and clears the guardian settings.
 * MonsterCounts gives one count per room index, zero included. Content hands out one room's
 * elements and events, with the guardian settings only for the room at ExitRoomIndex. Known lists
 * the rooms revealed or pending reveal in a simulation, ascending and each once.
 */
using System.Linq;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Sim;

namespace Forteresse.Simulation.Online;

/// <summary>
/// What a player's client must not know about another player's castle, and the projections of
/// <see cref="CastleData"/> that may be shown instead.
/// </summary>
public static class Concealment
{
    /// <summary>
    /// A copy of <paramref name="castle"/> with its room contents, room events and the guardian's settings removed.
    /// What remains is the castle's rooms and how they are laid out.
    /// </summary>
    public static CastleData Mask(CastleData castle)
    {
        var masked = castle.Clone();
        // Guardian behaviour and guard radius are cleared, but the guardian id itself stays.
        masked.GuardianBehavior = null;
        masked.GuardianGuardRadius = null;
        foreach (var room in masked.Rooms)
        {
            // Rooms keep their type and position; only what is in them is emptied.
            room.Elements = [];
            room.Events = [];
        }

        return masked;
    }

    /// <summary>The number of monsters placed in each room, by room index.</summary>
    public static Dictionary<int, int> MonsterCounts(CastleData castle) =>
        castle.Rooms.Select((r, i) => (i, Count: r.Elements.Count(e =>
            ContentDb.Get(e.Kind).Category == ElementCategory.Monster)))
            .ToDictionary(x => x.i, x => x.Count);

    /// <summary>
    /// A copy of what <paramref name="room"/> holds: its elements and events. Only the exit room carries the
    /// guardian settings.
    /// </summary>
    public static RoomContent Content(CastleData castle, int room) => new()
    {
        Room = room,
        Elements = castle.Rooms[room].Elements
            .Select(e => e.Clone()).ToList(),
        Events = castle.Rooms[room].Events
            .Select(e => e.Clone()).ToList(),
        GuardianBehavior = room == castle.ExitRoomIndex ? castle.GuardianBehavior : null,
        GuardianGuardRadius = room == castle.ExitRoomIndex ? castle.GuardianGuardRadius : null,
    };

    /// <summary>
    /// The rooms <paramref name="sim"/> shows its client: the rooms already revealed, plus the rooms about to be.
    /// </summary>
    public static IEnumerable<int> Known(RaidSimulation sim) =>
        Enumerable.Range(0, sim.RoomCount)
            .Where(r => sim.IsRevealed(r) || sim.PendingReveals.Contains(r));
}
