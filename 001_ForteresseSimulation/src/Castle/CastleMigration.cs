/*
 * Upgrades older castle saves in place. FromSquareRooms fixes room types and the entrance, turns
 * the exit room with OrientExit, and then rebuilds a CastleMap so that each old pixel position can
 * be snapped by Nearest into a cell in its room's own unrotated frame. FromCells only copies the
 * legacy cell and direction fields into the current ones and clears them. Both methods change the
 * given CastleData and return nothing.
 */
using System.Linq;
using Forteresse.Simulation.Content;

namespace Forteresse.Simulation.Castle;

/// <summary>
/// Lifts a castle saved before the hexagonal rework onto the current model.
///
/// Rooms get their default types and a place on the plateau. An entrance is
/// added next to the first room and the exit room is turned. Each element's old
/// pixel position becomes a hexagonal cell of its room. Elements that land on
/// an invalid or already used cell are dropped.
/// </summary>
public static class CastleMigration
{
    /// <summary>Old map centre, so the castles are centred again.</summary>
    private const double OldCenterX = 8.0;
    private const double OldCenterY = 5.0;

    /// <summary>Correction of the old drawing scale.</summary>
    private const double Scale = 20.0 / 15.0;

    /// <summary>
    /// Converts a castle that has rooms but no cell coordinates. The rooms lose
    /// the square geometry and gain their place on the plateau.
    /// </summary>
    public static void FromSquareRooms(CastleData castle)
    {
        RoomData.PlaceUnplaced(castle.Rooms);
        // The option list saved under the old key moves to the exit-room key. This runs before the
        // empty-castle return, so castles with no rooms are renamed too.
        if (castle.Customization.Remove("salle-du-coeur", out var heart))
            castle.Customization["salle-de-sortie"] = heart;

        // With no rooms there is no first room to stand beside and no exit to turn, so only a
        // default entrance is guaranteed.
        if (castle.Rooms.Count == 0)
        {
            castle.Entrance ??= new EntranceData();
            return;
        }

        foreach (var (room, index) in castle.Rooms.Select((r, i) => (r, i)))
        {
            // The last room by index becomes the exit and every other room becomes a plain room.
            // All rotations are reset to 0, so OrientExit and the CastleMap start from an unturned
            // layout.
            room.Type = index == castle.Rooms.Count - 1 ? "salle-de-sortie" : "salle";
            room.Rotation = 0;
        }
        var taken = castle.Rooms.Select(r => r.Position).ToHashSet();
        if (castle.Entrance is null)
        {
            var first = castle.Rooms[0].Position;
            var side = new[] { Side.NorthWest, Side.SouthWest, Side.North, Side.South, Side.NorthEast, Side.SouthEast }
                .FirstOrDefault(s => !taken.Contains(first.Neighbor(s)), Side.NorthWest);
            var entrance = RoomType.Get("entree");
            // The entrance's first passage is turned towards the first room.
            var back = Sides.Opposite(side);
            var forward = entrance.Passages.Count > 0 ? entrance.Passages[0] : default(Side);
            castle.Entrance = new EntranceData
            {
                Position = first.Neighbor(side),
                Rotation = (((int)back - (int)forward) % 6 + 6) % 6,
            };
        }
        // The entrance cell counts as occupied, so OrientExit scores it like a room.
        taken.Add(castle.Entrance.Position);

        OrientExit(castle, taken);
        var map = new CastleMap(castle);
        for (var i = 0; i < castle.Rooms.Count; i++)
        {
            var room = castle.Rooms[i];
            var type = map.Type(i);
            var kept = new List<PlacedElement>();
            var usedCells = new HashSet<Hex>();
            foreach (var element in room.Elements)
            {
                var world = Nearest((element.X - OldCenterX) * 0.75 * Scale,
                                    (element.Y - OldCenterY) * 0.95 * Scale);
                // The world cell and the legacy direction are rotated back by the room's map
                // rotation, so they are stored relative to the unturned room.
                var cell = world.Rotate(-map.Rotation(i));
                element.LegacyQ = cell.Q;
                element.LegacyR = cell.R;
                element.LegacyDir = HexDirs.Rotate(element.LegacyDir.GetValueOrDefault(), -map.Rotation(i));
                element.X = 0;
                element.Y = 0;
                // An element is kept only when its cell passes CellIssue and is the first use of
                // that cell in this room. A later element on the same cell is dropped.
                if (CastleRules.CellIssue(type, cell) is null && usedCells.Add(cell))
                    kept.Add(element);
            }
            room.Elements = kept;
        }
    }

    /// <summary>
    /// Reads the cell coordinates of a hexagonal castle whose elements were
    /// saved before the offset axes. Everything else is already current.
    /// </summary>
    public static void FromCells(CastleData castle)
    {
        foreach (var room in castle.Rooms)
        {
            foreach (var element in room.Elements)
            {
                // A missing legacy coordinate or direction becomes 0.
                element.Cell = new Hex(element.LegacyQ ?? 0, element.LegacyR ?? 0);
                element.Dir = element.LegacyDir.GetValueOrDefault();
                element.LegacyQ = null;
                element.LegacyR = null;
                element.LegacyDir = null;
            }
            if (room.GuardianPost is { } post)
            {
                // The guardian post's position becomes the centre point of its legacy cell.
                post.Pos = HexGeometry.Center(new Hex(post.LegacyQ ?? 0, post.LegacyR ?? 0));
                post.LegacyQ = null;
                post.LegacyR = null;
            }
        }
    }

    /// <summary>
    /// Scores all six turns of the exit room. Facing the exit side onto an occupied cell costs 100.
    /// Each passage that opens onto an occupied cell adds 1. The score is then doubled, and 1 is
    /// added when the exit faces south-east. Because the comparison is strict, the earliest step
    /// wins a full tie. For example, a free exit with two connected passages scores 4, or 5 if it
    /// faces south-east, while a blocked exit with three connected passages scores (-100 + 3) * 2 =
    /// -194.
    /// </summary>
    private static void OrientExit(CastleData castle, HashSet<Hex> taken)
    {
        var exit = castle.Rooms[^1];
        var type = RoomType.Get("salle-de-sortie");
        var best = 0;
        var bestScore = int.MinValue;
        for (var step = 0; step < 6; step++)
        {
            var outside = Sides.Rotate(type.ExitSide, step);
            var score = taken.Contains(exit.Position.Neighbor(outside)) ? -100 : 0;
            score += type.Passages.Count(p => taken.Contains(exit.Position.Neighbor(Sides.Rotate(p, step))));
            // Ties prefer an exit facing south-east.
            score = score * 2 + (outside == Side.SouthEast ? 1 : 0);
            if (score > bestScore) { bestScore = score; best = step; }
        }
        exit.Rotation = best;
    }

    /// <summary>The hexagon whose centre is nearest a world point.</summary>
    private static Hex Nearest(double x, double y)
    {
        // This converts the world point to fractional axial q and r. The third cube axis s is -q -
        // r.
        var r = y / 0.8660254037844386;
        var q = x - r / 2;
        var s = -q - r;
        var rq = (int)Math.Round(q);
        var rr = (int)Math.Round(r);
        var rs = (int)Math.Round(s);
        var dq = Math.Abs(rq - q);
        var dr = Math.Abs(rr - r);
        var ds = Math.Abs(rs - s);
        // Rounding each axis on its own can break q + r + s = 0. The axis with the largest
        // rounding error is therefore rebuilt from the other two.
        if (dq > dr && dq > ds) rq = -rr - rs;
        else if (dr > ds) rr = -rq - rs;
        return new Hex(rq, rr);
    }
}
