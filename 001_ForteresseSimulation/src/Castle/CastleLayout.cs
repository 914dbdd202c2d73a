/*
 * Room counts and the layout of a castle's defenders. MinRooms and MaxRooms read the build rules
 * of the content; MaxRoomsCap is the bound no castle passes, whatever the rules or the level.
 * PostedMonsters lists every monster a castle posts, guardian included, at its world position;
 * Pulls and PullGroup give the monsters a spotter drags into the fight, the same test the raid
 * uses.
 */
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Castle;

/// <summary>Le nombre de salles d'un château et la disposition de ses gardes.</summary>
public static class CastleLayout
{
    /// <summary>Le plus de salles qu'un château compte jamais (entrée et salle des coffres non comprises).</summary>
    public const int MaxRoomsCap = 30;

    /// <summary>Le moins de salles d'un château, salle de sortie comprise.</summary>
    public static int MinRooms => GameContent.Current.Build.MinRooms;

    /// <summary>Le plus de salles au niveau du château, borné par <see cref="MaxRoomsCap"/>.</summary>
    public static int MaxRooms(CastleData castle) => Math.Min(MaxRoomsCap, GameContent.Current.Build.MaxRooms(castle.Level));

    /// <summary>Le type d'une salle ; un indice au-delà des salles désigne l'entrée.</summary>
    public static RoomType TypeOf(CastleData castle, int area) =>
        RoomType.Get(area >= castle.RoomCount ? "entree" : castle.Rooms[area].Type);

    /// <summary>La place du Gardien dans la salle de sortie, en coordonnées de la salle.</summary>
    public static FixVec2 GuardianLocal(CastleData castle) =>
        castle.Rooms[castle.ExitRoomIndex].GuardianPost?.Pos
        ?? HexGeometry.Center(TypeOf(castle, castle.ExitRoomIndex).GuardianCell);

    /// <summary>Chaque monstre posé (mini-boss compris) à sa position dans le monde, puis le Gardien.</summary>
    public static List<PostedMonster> PostedMonsters(CastleData castle, CastleMap map)
    {
        var posted = new List<PostedMonster>();
        for (var r = 0; r < castle.RoomCount; r++)
            foreach (var e in castle.Rooms[r].Elements)
                if (ContentDb.StatsOf(e) is { } stats)
                    posted.Add(new PostedMonster(r, e, map.PositionOf(r, e), stats.Radius));
        if (map.RoomCount > 0)
            posted.Add(new PostedMonster(map.ExitRoom, null!, map.GuardianPos, ContentDb.GuardianFor(castle).Stats.Radius));
        return posted;
    }

    /// <summary>
    /// Whether a monster that spots the hero drags another along: the other's body lies within the
    /// pull radius and in line of sight.
    /// </summary>
    public static bool Pulls(TileGrid grid, FixVec2 spotter, FixVec2 other, Fix radius)
    {
        var reach = ContentDb.Raid.PullRadius + radius;
        return FixVec2.DistanceSquared(spotter, other) <= reach * reach && grid.HasLineOfSight(spotter, other);
    }

    /// <summary>Les monstres posés qu'entraîne <paramref name="spotter"/>, lui excepté.</summary>
    public static List<PostedMonster> PullGroup(IEnumerable<PostedMonster> layout, TileGrid grid, PostedMonster spotter) =>
        layout.Where(p => !ReferenceEquals(p, spotter) && Pulls(grid, spotter.Pos, p.Pos, p.Radius)).ToList();
}
