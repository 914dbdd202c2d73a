/*
 * Keeps a room's collision map: a rectangle of cells in axial coordinates, each with a wall flag,
 * plus round obstacles that also mark nearby cells as blocked. Cells outside the rectangle always
 * count as wall. Cell queries serve movement from cell to cell. Point queries, obstacle depth and
 * ray marching serve bodies and projectiles in continuous space. AddObstacle and RemoveObstacle
 * keep the two views in step through per-cell counters.
 */
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Castle;

/// <summary>
/// Un cercle plein posé dans une salle — un brasero, une caisse.
/// <see cref="Obstacle.StopsBolts"/> dit s'il arrête aussi les projectiles.
/// </summary>
public readonly record struct Obstacle(FixVec2 Center, Fix Radius, bool StopsBolts);

/// <summary>
/// Une salle vue comme un plan : les cases murées d'un côté, les cases
/// libres de l'autre, et les cercles pleins qu'y posent les
/// <see cref="Obstacle">obstacles</see>.
/// </summary>
public sealed class TileGrid
{
    private readonly bool[] _walls;
    /// <summary>
    /// Each entry counts the obstacles covering that cell. Overlapping obstacles can then be
    /// removed one at a time without freeing a cell that another obstacle still covers.
    /// </summary>
    private readonly int[] _blocked;

    public int MinQ { get; }
    public int MinR { get; }
    public int Width { get; }
    public int Height { get; }

    public TileGrid(int minQ, int minR, int width, int height)
    {
        MinQ = minQ;
        MinR = minR;
        Width = width;
        Height = height;
        _walls = new bool[width * height];
        _blocked = new int[width * height];
    }

    public int Count => Width * Height;
    public bool InBounds(Hex h) => h.Q >= MinQ && h.R >= MinR && h.Q < MinQ + Width && h.R < MinR + Height;
    /// <summary>
    /// Cells are stored row by row. With MinQ −9, MinR −9 and Width 19, cell (0, 0) has index 9 ×
    /// 19 + 9 = 180. Index does no bounds check itself.
    /// </summary>
    public int Index(Hex h) => (h.R - MinR) * Width + (h.Q - MinQ);
    public Hex At(int index) => new(MinQ + index % Width, MinR + index / Width);

    public bool IsWall(Hex h) => !InBounds(h) || _walls[Index(h)];

    /// <summary>La case est-elle murée, ou bouchée par un obstacle ?</summary>
    public bool IsSolid(Hex h) => !InBounds(h) || _walls[Index(h)] || _blocked[Index(h)] > 0;

    /// <summary>
    /// The point form ignores the blocked counters. It tests the wall of the containing cell and
    /// the exact obstacle circles, so a point in a blocked cell but outside every circle is not
    /// solid.
    /// </summary>
    public bool IsSolid(FixVec2 p) => IsWall(HexGeometry.CellAt(p)) || InObstacle(p, Fix.Zero);
    public void SetWall(Hex h, bool value) => _walls[Index(h)] = value;

    // ------------------------------------------------------------- obstacles

    private readonly List<Obstacle?> _obstacles = [];

    public IEnumerable<Obstacle> Obstacles => _obstacles.Where(o => o.HasValue).Select(o => o!.Value);

    /// <summary>
    /// Pose un obstacle. Les cases qu'il touche deviennent infranchissables.
    /// </summary>
    public int AddObstacle(FixVec2 center, Fix radius, bool stopsBolts = true)
    {
        var obstacle = new Obstacle(center, radius, stopsBolts);
        _obstacles.Add(obstacle);
        // RemoveObstacle recomputes exactly these cells from the same immutable record, so each
        // increment here is matched by one decrement there.
        foreach (var h in BlockedCells(obstacle)) _blocked[Index(h)]++;
        return _obstacles.Count - 1;
    }

    public void RemoveObstacle(int id)
    {
        if (id < 0 || id >= _obstacles.Count || _obstacles[id] is not { } o) return;
        // The slot is set to null rather than removed, so the other ids keep their index. A second
        // removal of the same id is ignored by the check above.
        _obstacles[id] = null;
        foreach (var h in BlockedCells(o)) _blocked[Index(h)]--;
    }

    /// <summary>
    /// Le point heurte-t-il un obstacle ? <paramref name="margin"/> donne au
    /// corps une épaisseur, pour qu'on n'y colle pas. Avec
    /// <paramref name="boltsOnly"/>, seuls comptent les obstacles qui
    /// arrêtent les projectiles.
    /// </summary>
    public bool InObstacle(FixVec2 p, Fix margin, bool boltsOnly = false, int ignore = -1)
    {
        for (int i = 0; i < _obstacles.Count; i++)
        {
            if (i == ignore || _obstacles[i] is not { } o) continue;
            if (boltsOnly && !o.StopsBolts) continue;
            var reach = o.Radius + margin;
            // The comparison is strict, so a point exactly at radius plus margin is outside.
            // Comparing squared distances avoids a square root.
            if (FixVec2.DistanceSquared(p, o.Center) < reach * reach) return true;
        }
        return false;
    }

    /// <summary>
    /// De combien un corps de rayon <paramref name="r"/> s'enfonce-t-il dans
    /// le plus profond obstacle qu'il touche ? <paramref name="normal"/> donne
    /// la direction pour l'en sortir.
    /// </summary>
    public Fix DeepestObstacle(FixVec2 p, Fix r, out FixVec2 normal)
    {
        var deepest = Fix.Zero;
        normal = FixVec2.Right;

        foreach (var obs in _obstacles)
        {
            if (obs is not { } o) continue;
            var reach = o.Radius + r;
            var d = p - o.Center;
            var len2 = d.LengthSquared;
            if (len2 >= reach * reach) continue;

            var len = Fix.Sqrt(len2);
            var depth = reach - len;
            if (depth > deepest)
            {
                deepest = depth;
                // A point on the obstacle's exact centre has no direction away from it, so it is
                // pushed along +X.
                normal = len.Raw == 0 ? FixVec2.Right : d / len;
            }
        }

        return deepest;
    }

    /// <summary>
    /// Jusqu'où une droite peut aller dans la direction donnée sans toucher un
    /// mur ni un obstacle — le trajet des projectiles. On avance par pas d'un
    /// huitième de case.
    /// </summary>
    public Fix FreeDistance(FixVec2 from, FixVec2 dir, Fix max, int ignore = -1)
    {
        var step = Fix.One / 8;
        Fix d = Fix.Zero;

        while (d < max)
        {
            // The last step is clamped to max, so a clear path returns exactly max. Otherwise d is
            // the last free sample, up to one eighth of a cell short of the hit.
            var next = Fix.Min(max, d + step);
            var p = from + dir * next;

            if (IsWall(HexGeometry.CellAt(p)) || InObstacle(p, Fix.Zero, ignore: ignore))
                break;

            d = next;
        }

        return d;
    }

    // --------------------------------------------------------------- le reste

    private IEnumerable<Hex> BlockedCells(Obstacle o)
    {
        // Le cercle, grossi du rayon de passage : les cases dont le centre
        // tombe dans cette enveloppe sont bouchées.
        var clear = o.Radius + HexGeometry.PassRadius;
        // Example: radius 0.5 gives clear 0.75 and reachSq 0.5625 + 0.25 = 0.8125. Cell centres
        // closer than √0.8125 ≈ 0.90 to the obstacle's centre are blocked.
        var reachSq = clear * clear + Fix.One / 4;
        // The disc searched is the envelope's length rounded down, plus two cells, measured around
        // the obstacle's own cell. With reachSq 0.8125 the span is 0 + 2 = 2.
        var span = Fix.Sqrt(reachSq).FloorToInt() + 2;
        var around = HexGeometry.CellAt(o.Center);
        foreach (var h in HexGeometry.Disc(around, span))
            if (InBounds(h) && FixVec2.DistanceSquared(HexGeometry.Center(h), o.Center) < reachSq)
                yield return h;
    }

    /// <summary>
    /// Y a-t-il une ligne de vue entre deux points, sans mur ni obstacle
    /// sur le trajet ?
    /// </summary>
    public bool HasLineOfSight(FixVec2 from, FixVec2 to)
    {
        var d = to - from;
        var length = d.Length;
        // Quatre pas par case.
        var steps = (length * 4).FloorToInt() + 1;

        // Les extrémités elles-mêmes ne comptent pas.
        for (int i = 1; i < steps; i++)
        {
            var p = from + d * Fix.Ratio(i, steps);
            // This uses the point form of IsSolid, which checks every obstacle, so obstacles that
            // let bolts through still block sight.
            if (IsSolid(p)) return false;
        }

        return true;
    }

}
