/*
 * Axial hex coordinates with vector arithmetic, neighbour lookup, hex distance and rotation about
 * the origin in 60° steps.
 */
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Castle;

/// <summary>Axial hex coordinate (pointy-top). Immutable, value equality.</summary>
public readonly record struct Hex(int Q, int R)
{
    public static readonly Hex Zero = new(0, 0);

    public static Hex operator +(Hex a, Hex b) => new(a.Q + b.Q, a.R + b.R);
    public static Hex operator -(Hex a, Hex b) => new(a.Q - b.Q, a.R - b.R);
    public static Hex operator *(Hex a, int k) => new(a.Q * k, a.R * k);

    public Hex Neighbor(HexDir d) => this + HexDirs.Offset(d);
    public Hex Neighbor(Side s) => this + Sides.Offset(s);

    /// <summary>
    /// Half the sum of the three cube-coordinate differences: (0,0) to (2,-1) gives (2+1+1)/2 = 2.
    /// </summary>
    public int DistanceTo(Hex other) =>
        (System.Math.Abs(other.Q - Q) + System.Math.Abs(other.R - R) + System.Math.Abs(other.Q - Q + other.R - R)) / 2;

    /// <summary>
    /// Distance from Zero, by the same formula.
    /// </summary>
    public int Length => (System.Math.Abs(Q) + System.Math.Abs(R) + System.Math.Abs(Q + R)) / 2;

    public Hex Rotate(int steps)
    {
        // 60 degrees clockwise: (q, r) -> (-r, q + r)
        steps = ((steps % 6) + 6) % 6;
        var h = this;
        for (int i = 0; i < steps; i++) h = new Hex(-h.R, h.Q + h.R);
        return h;
    }

    public override string ToString() => $"({Q}, {R})";
}
