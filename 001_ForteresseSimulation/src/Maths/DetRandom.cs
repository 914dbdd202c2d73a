/*
 * Seeded pseudo-random generator for the simulation and the economy (SplitMix64). The whole state
 * is one ulong, readable so that a raid's checksum can include it; the same seed always gives the
 * same sequence on every machine.
 */
namespace Forteresse.Simulation.Maths;

/// <summary>Générateur pseudo-aléatoire déterministe à graine.</summary>
public sealed class DetRandom
{
    public ulong State { get; private set; }

    public DetRandom(ulong seed) { State = seed; }

    public ulong NextULong()
    {
        var z = State += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    /// <summary>Entier dans [0, max[ ; 0 quand max ≤ 0.</summary>
    public int Next(int max) => max <= 0 ? 0 : (int)(NextULong() % (ulong)max);

    /// <summary>Entier dans [min, max[ ; min quand l'intervalle est vide.</summary>
    public int Range(int min, int max) => max <= min ? min : min + Next(max - min);

    /// <summary>Vrai avec une probabilité de <paramref name="percent"/> %.</summary>
    public bool Chance(int percent) => Next(100) < percent;
}
