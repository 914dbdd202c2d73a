/*
 * Computes where a trap fires and which zone it threatens, shared by the simulation's hazards and
 * the client's placement preview so both derive the same shape. Line measures the free path along
 * the aim on the tile grid and returns the axis of a directed shot. Zone turns a trap kind, its
 * stats and that axis into a circle or capsule Hazard. Preview chains the two for a trap being
 * placed, looking its stats up in ContentDb.Traps. Everything here only reads the grid and the
 * content, so running it on each side gives the same result.
 */
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Sim;

/// <summary>
/// Géométrie des pièges : un seul endroit pour calculer où tire un mécanisme et quel danger il pose, que la
/// simulation crée la menace (<see cref="RaidSimulation"/>) et que le client dessine l'aperçu de placement. Sans ça
/// le serveur calculait la portée depuis la grille et le client posait un segment d'un tile — l'aperçu mentait.
/// </summary>
public static class TrapGeometry
{
    /// <summary>
    /// Rayon des plaques (pointes, mâchoire, alarme), aussi la marge ajoutée par <see cref="ZoneRadius"/>.
    /// </summary>
    public static readonly Fix PlateRadius = Fix.Milli(550);

    /// <summary>
    /// Décalage du départ du tir depuis le centre du mécanisme, le long de l'axe.
    /// </summary>
    public static readonly Fix MuzzleOffset = Fix.Milli(600);

    /// <summary>
    /// Axe réel d'un tir dirigé : départ, arrivée, et si le passage libre fait moins d'une case.
    /// Les trois surfaces (aperçu, serveur, menace) dérivent de cette forme.
    /// </summary>
    public static (FixVec2 Start, FixVec2 End, bool Blocked) Line(TileGrid grid, ElementKind kind, Fix range, FixVec2 center, FixVec2 aim)
    {
        // The blade's cradle spans both sides of its center: the end goes out along aim by the
        // free distance measured in that direction, the start goes back by the free distance
        // measured the opposite way, and the line is never reported as blocked.
        if (kind == ElementKind.PendulumBlade)
        {
            // Berceau borné par les deux passages libres mesurés à la pose, pure lecture — refait identique des deux côtés.
            var forward = grid.FreeDistance(center, aim, range);
            var backward = grid.FreeDistance(center, -aim, range);
            return (center - aim * backward, center + aim * forward, false);
        }
        var footprint = CastleRules.FootprintRadius;
        // Other shots measure from the edge of the mechanism's footprint, with the range reduced
        // by that radius and floored at zero, so a range shorter than the footprint never asks for
        // a negative length.
        var free = grid.FreeDistance(center + aim * footprint, aim, Fix.Max(Fix.Zero, range - footprint));
        var end = center + aim * (footprint + free);
        // The shot starts at MuzzleOffset along the axis but ends at footprint plus free distance
        // from the center; Blocked is true when that total is under one cell, so a footprint and
        // free path adding up to 0.9 gives a blocked line.
        return (center + aim * MuzzleOffset, end, footprint + free < Fix.One);
    }

    /// <summary>
    /// Rayon d'une zone circulaire : les cases couvertes plus la marge d'une plaque
    /// (lave : rayon 1 + 0,55 = 1,55).
    /// </summary>
    public static Fix ZoneRadius(Fix cells) => cells + PlateRadius;

    /// <summary>
    /// Plates use PlateRadius, lava a fixed one-cell zone, brambles their range rounded down to
    /// whole cells plus the plate margin (range 2.7 gives 2 + 0.55 = 2.55), directed traps a
    /// capsule from start to end, and the rest their stat radius or range; unlisted kinds yield
    /// null. The alarm is never damaging, and only brambles pass the damaging flag on.
    /// </summary>
    public static Hazard? Zone(ElementKind kind, TrapStats stats, FixVec2 center, FixVec2 start, FixVec2 end, HazardPhase phase, int toImpact, bool damaging = true)
    {
        return kind switch
        {
            ElementKind.Spikes => Hazard.Circle(HazardSource.Spikes, phase, center, PlateRadius, toImpact, stats.TelegraphTicks),
            ElementKind.SteelJaw => Hazard.Circle(HazardSource.Jaw, phase, center, PlateRadius, toImpact, stats.TelegraphTicks),
            ElementKind.AlarmPlate => Hazard.Circle(HazardSource.Alarm, phase, center, PlateRadius, toImpact, stats.TelegraphTicks, false),
            ElementKind.LavaFlow => Hazard.Circle(HazardSource.Lava, phase, center, ZoneRadius(Fix.One), toImpact, stats.TelegraphTicks),
            ElementKind.Brambles => Hazard.Circle(HazardSource.Brambles, phase, center, ZoneRadius(Fix.FromInt(stats.Range.FloorToInt())), toImpact, stats.TelegraphTicks, damaging),
            ElementKind.Flamethrower => Hazard.Capsule(HazardSource.Flames, phase, start, end, stats.Radius, toImpact, stats.TelegraphTicks),
            ElementKind.PendulumBlade => Hazard.Capsule(HazardSource.Blade, phase, start, end, stats.Radius, toImpact, stats.TelegraphTicks),
            ElementKind.DartLauncher => Hazard.Capsule(HazardSource.DartAim, phase, start, end, Fix.Milli(250), toImpact, stats.TelegraphTicks),
            ElementKind.FrostTower => Hazard.Circle(HazardSource.Frost, phase, center, stats.Range, toImpact, stats.TelegraphTicks),
            ElementKind.GasVent => Hazard.Circle(HazardSource.Gas, phase, center, stats.Radius, toImpact, stats.TelegraphTicks),
            ElementKind.ExplosiveRune => Hazard.Circle(HazardSource.Rune, phase, center, stats.Radius, toImpact, stats.TelegraphTicks),
            _ => null,
        };
    }

    /// <summary>
    /// Aperçu de placement : la zone que tracerait le mécanisme pointé vers <paramref name="aim"/>.
    /// Renvoie null si le kind ne pose rien. Hors tirs dirigés, la position suffit.
    /// </summary>
    public static Hazard? Preview(TileGrid grid, ElementKind kind, FixVec2 center, FixVec2 aim)
    {
        // Kinds without trap stats produce no preview.
        if (!ContentDb.Traps.TryGetValue(kind, out var stats))
        {
            return null;
        }
        FixVec2 start, end;
        // Only directed traps need the grid, and their Blocked flag is dropped here.
        if (kind is ElementKind.Flamethrower or ElementKind.PendulumBlade or ElementKind.DartLauncher)
        {
            (start, end, _) = Line(grid, kind, stats.Range, center, aim);
        }
        else
        {
            // Circle zones are placed at the center, so start and end simply collapse onto it.
            start = end = center;
        }
        // The preview is shown as active with zero ticks to impact; damaging follows whether the
        // stats deal any damage, which in Zone only changes brambles.
        return Zone(kind, stats, center, start, end, HazardPhase.Active, 0, damaging: stats.Damage > 0);
    }
}
