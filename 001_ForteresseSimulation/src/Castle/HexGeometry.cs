/*
 * Places hex cells in a continuous plane using fixed-point numbers, so bodies, projectiles and
 * circles can sit between cell centres. Center maps axial coordinates to points, and CellAt maps
 * points back to cells by cube rounding. DistanceToCell and ExactDistanceToCell measure how far a
 * point lies from a cell's hexagon, for collisions against walls. Disc and Ring list the cells
 * around a centre.
 */
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Castle;

/// <summary>
/// Le monde physique : chaque case est un hexagone « pointu en haut »
/// de largeur 1, on peut donc y mettre des positions continues, des rayons
/// d'impact et des cercles.
/// </summary>
public static class HexGeometry
{
    /// <summary>La hauteur d'une rangée de cases.</summary>
    public static readonly Fix RowHeight = Fix.FromRaw(56756); // √3/2
    /// <summary>
    /// Multiplying by this constant lets CellAt avoid dividing by RowHeight.
    /// </summary>
    private static readonly Fix InvRowHeight = Fix.FromRaw(75675); // 2/√3

    /// <summary>Rayon du cercle inscrit : la distance entre un centre et son flanc.</summary>
    public static readonly Fix InnerRadius = Fix.Half;

    /// <summary>Rayon du cercle circonscrit : la distance entre un centre et sa pointe.</summary>
    public static readonly Fix OuterRadius = Fix.FromRaw(37837); // 1/√3

    /// <summary>Écart minimum gardé entre un corps arrondi et le mur.</summary>
    public static readonly Fix PassRadius = Fix.Milli(250);

    /// <summary>
    /// Les trois normales des côtés (elles se suivent de 60°).
    /// </summary>
    private static readonly FixVec2[] Normals =
    [
        new(Fix.One, Fix.Zero),
        new(Fix.Half, RowHeight),
        new(-Fix.Half, RowHeight),
    ];

    /// <summary>Le centre de la case, dans le repère des positions.</summary>
    public static FixVec2 Center(Hex h) => new(
        Fix.FromInt(h.Q) + Fix.FromInt(h.R) / 2,
        RowHeight * h.R
    );

    /// <summary>Le vecteur unitaire d'une direction.</summary>
    public static FixVec2 Direction(HexDir d) => Center(d.Offset());

    /// <summary>L'angle visuel d'une direction, en dixièmes de degré.</summary>
    public static int AngleOf(HexDir d) => (int)d * 600;

    /// <summary>L'angle de rotation d'une salle, en dixièmes de degré.</summary>
    public static int RotationAngle(int steps) => (steps % 6 + 6) % 6 * 600;

    /// <summary>La case qui contient un point (lancer un projectile, viser…).</summary>
    public static Hex CellAt(FixVec2 p)
    {
        // This inverts Center. The row r comes from the height, then q removes the half-cell shift
        // that each row adds. s completes the cube triple so that q + r + s = 0.
        var rf = p.Y * InvRowHeight;
        var qf = p.X - rf / 2;
        var sf = -qf - rf;

        int q = qf.RoundToInt(), r = rf.RoundToInt(), s = sf.RoundToInt();

        // Les trois arrondis ne tombent pas toujours sur une même case :
        // on recalcule l'axe qui s'est le plus écarté.
        var dq = Fix.Abs(Fix.FromInt(q) - qf);
        var dr = Fix.Abs(Fix.FromInt(r) - rf);
        var ds = Fix.Abs(Fix.FromInt(s) - sf);
        // Example: q 0.45, r 0.35 and s −0.8 round to 0, 0 and −1, which do not sum to zero. q
        // drifted most (0.45), so it becomes −r − s = 1, giving cell (1, 0). When s drifts most,
        // nothing changes, since s is not part of the result.
        if (dq > dr && dq > ds) q = -r - s;
        else if (dr > ds) r = -q - s;

        return new Hex(q, r);
    }

    /// <summary>
    /// La distance entre un point et l'hexagone d'une case (négative si le
    /// point est dedans), et le côté contre lequel il butte. On prend le
    /// plus profond des trois côtés.
    /// </summary>
    public static Fix DistanceToCell(FixVec2 p, Hex cell, out FixVec2 normal)
    {
        var local = p - Center(cell);
        var deepest = Fix.FromInt(-1000);
        normal = Normals[0];

        // Opposite sides share a normal, so three axes cover all six sides. The sign of the
        // projection picks which of the two sides is faced.
        foreach (var n in Normals)
        {
            var depth = local.Dot(n);
            var abs = Fix.Abs(depth);
            if (abs > deepest)
            {
                deepest = abs;
                normal = depth < Fix.Zero ? -n : n;
            }
        }

        // The result is the largest projection minus the inner radius. Example: a point 0.7 east
        // of the centre projects 0.7 on (1, 0) and 0.35 on the other two axes, so the method
        // returns 0.2 with normal (1, 0).
        return deepest - InnerRadius;
    }

    public static Fix DistanceToCell(FixVec2 p, Hex cell) => DistanceToCell(p, cell, out _);

    /// <summary>
    /// La distance exacte entre un point et l'hexagone plein de la case
    /// (négative si le point est dedans), ainsi que la normale depuis le
    /// plus proche point du périmètre. Contrairement à
    /// <see cref="DistanceToCell"/>, cette mesure tient compte des coins.
    /// </summary>
    public static Fix ExactDistanceToCell(FixVec2 p, Hex cell, out FixVec2 normal)
    {
        var local = p - Center(cell);
        var signed = DistanceToCell(p, cell, out normal);
        // Inside the hexagon or touching it, the side distance is already exact, so it is returned
        // with its side normal.
        if (signed <= Fix.Zero) return signed;

        // Folding the point into the first quadrant uses the hexagon's mirror symmetry about both
        // axes. The signs are restored on the normal at the end.
        var ax = Fix.Abs(local.X);
        var ay = Fix.Abs(local.Y);
        var folded = new FixVec2(ax, ay);
        var top = new FixVec2(Fix.Zero, OuterRadius);
        var side = new FixVec2(InnerRadius, OuterRadius / 2);
        // There are two candidates in the folded quadrant. One is the nearest point on the
        // vertical east edge, at x = 0.5 with y capped at half the outer radius. The other is the
        // nearest point on the slanted edge from that corner up to the top point.
        var innerCorner = new FixVec2(InnerRadius, Fix.Min(ay, side.Y));
        var onEdge = ClosestOnSegment(folded, side, top);
        var closest = FixVec2.DistanceSquared(folded, innerCorner) <= FixVec2.DistanceSquared(folded, onEdge)
            ? innerCorner
            : onEdge;

        var away = folded - closest;
        var distance = away.Length;
        // A zero length would leave the division below undefined.
        if (distance <= Fix.Zero) return Fix.Zero;
        var n = away / distance;
        normal = new FixVec2(local.X < Fix.Zero ? -n.X : n.X, local.Y < Fix.Zero ? -n.Y : n.Y);
        return distance;
    }

    private static FixVec2 ClosestOnSegment(FixVec2 p, FixVec2 a, FixVec2 b)
    {
        var ab = b - a;
        var t = Fix.Clamp((p - a).Dot(ab) / ab.LengthSquared, Fix.Zero, Fix.One);
        return a + ab * t;
    }

    /// <summary>Toutes les cases d'un disque de rayon donné.</summary>
    public static IEnumerable<Hex> Disc(Hex center, int radius)
    {
        // For each q offset, r is bounded so that the third cube coordinate also stays within the
        // radius. Radius 1 yields 2 + 3 + 2 = 7 cells, and radius 0 yields only the centre.
        for (int q = -radius; q <= radius; q++)
            for (int r = Math.Max(-radius, -q - radius); r <= Math.Min(radius, -q + radius); r++)
                yield return new Hex(center.Q + q, center.R + r);
    }

    /// <summary>Les cases à exactement le rayon donné autour de l'origine.</summary>
    public static IEnumerable<Hex> Ring(int radius)
        => Disc(Hex.Zero, radius).Where(h => h.Length == radius);
}
