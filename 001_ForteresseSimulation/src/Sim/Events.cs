/*
 * Defines the event record the simulation emits and an immutable snapshot of one danger area.
 * SimEvent pairs an event type with a position and an integer amount. Hazard describes a circle or
 * a capsule together with its telegraph timing. Contains answers whether a point lies inside the
 * shape widened by a margin, and ClosestPoint gives the shape's nearest point. Both capsule
 * queries go through the shared ClosestOnSegment helper.
 */
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Sim;

/// <summary>
/// Everything observable the simulation produces. Events accumulate on <see cref="RaidSimulation.Events"/>,
/// which <see cref="RaidSimulation.Step"/> clears at its start, so callers read them after each step.
/// <b>Schema is consumed by the bridge using LiteNetLib.Utils NetSerializer:</b> never reorder,
/// rename or retype these fields — append only.
/// </summary>
public readonly record struct SimEvent(SimEventType Type, FixVec2 Pos, int Amount = 0);

/// <summary>One placed hazard in NeuTools terms: a shape + a phase on either side of its impact.
/// <see cref="RaidSimulation.CollectHazards"/> lists these for the hero bot and the client renderer, which maps <see cref="Source"/> to its effect frames.</summary>
public readonly struct Hazard
{
    public readonly HazardShape Shape;
    public readonly HazardSource Source;
    public readonly HazardPhase Phase;
    public readonly FixVec2 A;
    public readonly FixVec2 B;
    public readonly Fix Radius;
    public readonly int TicksToImpact;
    public readonly int TelegraphTotal;
    public readonly bool Damaging;

    /// <summary>
    /// Takes both endpoints even for a circle; the Circle factory passes the centre twice, so B
    /// equals A for circles.
    /// </summary>
    public Hazard(HazardShape shape, HazardSource source, HazardPhase phase,
        FixVec2 a, FixVec2 b, Fix radius,
        int ticksToImpact, int telegraphTotal, bool damaging = true)
    {
        Shape = shape;
        Source = source;
        Phase = phase;
        A = a;
        B = b;
        Radius = radius;
        TicksToImpact = ticksToImpact;
        TelegraphTotal = telegraphTotal;
        Damaging = damaging;
    }

    /// <summary>Ticks since this hazard's telegraph began: 0 at spawn. An active full telegraph
    /// (<see cref="HazardPhase.Active"/>) reads <see cref="TelegraphTotal"/> — the warned window
    /// is elapsed, so FX curves sharing TimeS never read negative.</summary>
    public int ElapsedTicks => Phase == HazardPhase.Active ? TelegraphTotal : TelegraphTotal - TicksToImpact;

    /// <summary>
    /// Passes c as both A and B, the equality that ClosestPoint's circle branch relies on.
    /// </summary>
    public static Hazard Circle(HazardSource src, HazardPhase phase, FixVec2 c, Fix r, int toImpact, int total, bool damaging = true)
        => new(HazardShape.Circle, src, phase, c, c, r, toImpact, total, damaging);

    /// <summary>Segment danger band (capsule): radius 0 = the line itself (a crossbow beam); the
    /// cross-fire beams pass their hitbox width as <paramref name="r"/>.</summary>
    public static Hazard Capsule(HazardSource src, HazardPhase phase, FixVec2 a, FixVec2 b, Fix r, int toImpact, int total)
        => new(HazardShape.Capsule, src, phase, a, b, r, toImpact, total);

    /// <summary>Is <paramref name="p"/> in the danger band (shape expanded by <paramref name="margin"/>)?
    /// Exact fixed-point (Fix) segment distance for capsules. This is the IA's one question — "would stepping
    /// here put me in this hazard?"</summary>
    public bool Contains(FixVec2 p, Fix margin)
    {
        // Both branches compare squared distances against (Radius + margin)², which avoids a
        // square root, and the boundary is inside. For a circle of radius 2 with margin 1, a point
        // at distance 3 gives 9 <= 9, which is inside. A capsule with A == B collapses to the same
        // circle test.
        return Shape switch {
            HazardShape.Circle => FixVec2.DistanceSquared(p, A) <= Square(Radius + margin),
            _ => FixVec2.DistanceSquared(p, ClosestOnSegment(A, B, p)) <= Square(Radius + margin) };
    }

    /// <summary>The shape's nearest point to <paramref name="p"/> (a degenerate segment collapses to A).
    /// The nudge's aim point: closest(danger source ← hero) gives the evasion direction.</summary>
    public FixVec2 ClosestPoint(FixVec2 p) => Shape switch {
        HazardShape.Circle => A, // B == A for a circle (contract above)
        _ => ClosestOnSegment(A, B, p) };

    private static Fix Square(Fix v) => v * v;

    /// <summary>Closest point of segment [a,b] to <paramref name="p"/>; exact fixed-point (Fix).</summary>
    public static FixVec2 ClosestOnSegment(FixVec2 a, FixVec2 b, FixVec2 p)
    {
        FixVec2 ab = b - a;
        Fix denom = ab.LengthSquared;
        // A zero-length segment would divide by zero in the projection below, so a is returned
        // directly.
        if (denom.Raw == 0) return a;
        // t projects p onto the line and is clamped to the segment's ends. For a=(0,0), b=(4,0),
        // p=(6,1): the dot product is 24 and denom is 16, so t=1.5 clamps to 1 and the result is
        // b.
        Fix t = Fix.Clamp((p - a).Dot(ab) / denom, Fix.Zero, Fix.One);
        return a + ab * t;
    }
}
