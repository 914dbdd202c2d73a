/*
 * Computes step distances from one target cell to every cell of a TileGrid by breadth-first search
 * over the six hex directions. Compute must run before the queries. Each run resets the distances.
 * Reached, DistanceAt and NextStep then read the stored values. DirectionFrom turns the next step
 * into a unit vector.
 */
using System;
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Castle;

/// <summary>
/// Breadth-first flow field over a TileGrid. Each cell stores the number of steps
/// to <see cref="Target"/>; monsters simply move one step downhill. Walls and
/// unreachable cells stay at <see cref="Unreachable"/>.
/// </summary>
public sealed class FlowField
{
    /// <summary>
    /// Marks cells with no known path. It is also returned for any cell outside the grid.
    /// </summary>
    public const int Unreachable = int.MaxValue;

    private readonly TileGrid _grid;
    private readonly int[] _dist;
    /// <summary>
    /// Holds cell indices in visit order. Each cell enters at most once, so the grid's cell count
    /// is enough.
    /// </summary>
    private readonly int[] _queue;

    public Hex Target { get; private set; }

    public FlowField(TileGrid grid)
    {
        _grid = grid;
        _dist = new int[grid.Count];
        _queue = new int[grid.Count];
        // Until Compute runs, every cell reads as unreachable.
        Array.Fill(_dist, Unreachable);
    }

    public int DistanceAt(Hex h) => _grid.InBounds(h) ? _dist[_grid.Index(h)] : Unreachable;
    public bool Reached(Hex h) => DistanceAt(h) != Unreachable;

    /// <param name="allowed">Extra walkability predicate for this field (monsters can't
    /// cross element cells). Must be cheap and deterministic; null = walls only.</param>
    public void Compute(Hex target, Func<Hex, bool>? allowed = null)
    {
        Target = target;
        Array.Fill(_dist, Unreachable);
        // A target outside the grid leaves every cell unreachable.
        if (!_grid.InBounds(target)) return;

        int head = 0, tail = 0;
        int ti = _grid.Index(target);
        // Only neighbours face the walls and the allowed test; the target itself is always given
        // distance 0.
        _dist[ti] = 0;
        _queue[tail++] = ti;

        while (head < tail)
        {
            int current = _queue[head++];
            var c = _grid.At(current);
            // Cells leave the queue in order of distance, so the first distance a cell gets is
            // already its shortest, and it is never queued twice.
            int next = _dist[current] + 1;
            foreach (var d in HexDirs.All)
            {
                var nb = c.Neighbor(d);
                if (_grid.IsSolid(nb) || allowed != null && !allowed(nb)) continue;
                int ni = _grid.Index(nb);
                if (next < _dist[ni])
                {
                    _dist[ni] = next;
                    _queue[tail++] = ni;
                }
            }
        }
    }

    /// <summary>Neighbour with the smallest distance. Stays put if no neighbour is closer.</summary>
    public Hex NextStep(Hex from)
    {
        // Only a strictly smaller distance moves, so on a tie the first direction in HexDirs.All
        // order wins. An unreachable cell stays put.
        int best = DistanceAt(from);
        Hex result = from;
        foreach (var d in HexDirs.All)
        {
            var nb = from.Neighbor(d);
            int v = DistanceAt(nb);
            if (v < best) { best = v; result = nb; }
        }
        return result;
    }

    /// <summary>Normalized direction from <paramref name="pos"/> toward the target cell centre.</summary>
    public FixVec2 DirectionFrom(FixVec2 pos)
    {
        var cell = HexGeometry.CellAt(pos);
        var next = NextStep(cell);
        // When no neighbour is closer, either at the target or cut off, it aims at the target
        // cell's centre.
        var toward = HexGeometry.Center(next == cell ? Target : next);
        return (toward - pos).Normalized();
    }
}
