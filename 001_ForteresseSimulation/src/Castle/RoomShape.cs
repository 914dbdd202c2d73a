/*
 * Holds the geometry every room shares: a radius-9 hexagon whose outer ring is wall, a radius-8
 * interior laid out as 17 plan rows, and a four-cell door on each face. Door cells and interior
 * cells are computed once by static initialisers. CenterOf spaces room centres in world cells so
 * that the rings of neighbouring rooms sit side by side.
 */
namespace Forteresse.Simulation.Castle;

/// <summary>
/// La forme commune à toutes les salles : un hexagone intérieur entouré
/// d'un anneau de murs, percé d'une porte sur chaque face.
/// </summary>
public static class RoomShape
{
    public const int Radius = 9;
    public const int InteriorRadius = 8;
    public const int DoorWidth = 4;
    public const int PlanRows = 17;
    public const int EntryDepth = 2;

    /// <summary>
    /// These two steps must stay declared above Doors. Static initialisers run in textual order,
    /// and BuildDoors calls CenterOf, which would otherwise see zero steps.
    /// </summary>
    private static readonly Hex StepSouthEast = new(9, 10);
    private static readonly Hex StepSouth = new(-10, 19);
    private static readonly Hex[][] Doors = BuildDoors();

    /// <summary>Toutes les cases de l'intérieur, rangée par rangée.</summary>
    public static readonly IReadOnlyList<Hex> InteriorCells = BuildInterior();

    /// <summary>Le centre, dans le monde, de la salle posée sur la case donnée du château.</summary>
    public static Hex CenterOf(Hex roomCell) => StepSouthEast * roomCell.Q + StepSouth * roomCell.R;

    public static bool IsInterior(Hex local) => local.Length <= InteriorRadius;

    public static bool IsRing(Hex local) => local.Length == Radius;

    public static bool Contains(Hex local) => local.Length <= Radius;

    /// <summary>Les cases de l'anneau qui forment la porte d'une face.</summary>
    public static IReadOnlyList<Hex> DoorCells(Side side) => Doors[(int)side];

    /// <summary>Le nombre de cases de la rangée <paramref name="r"/> du plan.</summary>
    public static int RowLength(int r) => PlanRows - Math.Abs(r);

    /// <summary>La première colonne de la rangée <paramref name="r"/> du plan.</summary>
    public static int RowStart(int r) => Math.Max(-InteriorRadius, -InteriorRadius - r);

    private static Hex[][] BuildDoors()
    {
        // Les cases de l'anneau qui touchent la salle voisine au nord ;
        // la porte en prend le milieu, puis on la fait tourner pour chaque face.
        var other = CenterOf(Side.North.Offset());
        var facing = HexGeometry.Ring(Radius)
            .Where(c => HexDirs.All.Any(d => (c.Neighbor(d) - other).Length <= Radius))
            .OrderBy(c => c.Q)
            .ToList();
        // This centres the door along the facing cells. For example, 10 facing cells give a skip
        // of 3, and the door takes cells 3 to 6 in Q order. An odd surplus leaves the extra cell
        // on the high-Q end.
        var skip = (facing.Count - DoorWidth) / 2;
        var north = facing.Skip(skip).Take(DoorWidth).ToArray();
        // Each face's door is the north door rotated by that face's integer value, so the Side
        // numbering and Hex.Rotate must turn the same way.
        return Sides.All.Select(s => north.Select(c => c.Rotate((int)s)).ToArray()).ToArray();
    }

    private static List<Hex> BuildInterior()
    {
        var cells = new List<Hex>();
        // r runs from −8 to 8. Row −8 starts at q 0 with 9 cells, row 0 starts at q −8 with 17
        // cells, and row 8 starts at q −8 with 9 cells. This matches the text rows that ParsePlan
        // reads.
        for (int r = -InteriorRadius; r <= InteriorRadius; r++)
            for (int x = 0; x < RowLength(r); x++)
                cells.Add(new Hex(RowStart(r) + x, r));
        return cells;
    }
}
