/*
 * Gives the six room faces, from North going clockwise, their neighbour offsets, half-turn
 * opposites, rotations, server ids and display names. It also turns an id or a neighbour offset
 * back into a face. The offsets are the axial steps between adjacent room cells of the castle.
 */
using Forteresse.Simulation.Content;

namespace Forteresse.Simulation.Castle;

/// <summary>Les six faces d'une salle.</summary>
public static class Sides
{
    public static readonly Side[] All =
        [ Side.North, Side.NorthEast, Side.SouthEast, Side.South, Side.SouthWest, Side.NorthWest ];

    /// <summary>
    /// North is (0, −1) and the faces follow clockwise. Any value not matched above, including an
    /// out-of-range one, falls to North-West.
    /// </summary>
    public static Hex Offset(this Side s) => s switch
    {
        Side.North => new Hex(0, -1),
        Side.NorthEast => new Hex(1, -1),
        Side.SouthEast => new Hex(1, 0),
        Side.South => new Hex(0, 1),
        Side.SouthWest => new Hex(-1, 1),
        _ => new Hex(-1, 0),
    };

    public static Side Opposite(this Side s) => s.Rotate(3);

    /// <summary>Tourne la face de <paramref name="steps"/> crans dans le sens horaire.</summary>
    public static Side Rotate(this Side s, int steps)
        => (Side)((((int)s + steps) % 6 + 6) % 6);

    /// <summary>L'identifiant stable d'une face, tel qu'on l'envoie au serveur.</summary>
    public static string Id(this Side s) => s switch
    {
        Side.North => "nord",
        Side.NorthEast => "nord-est",
        Side.SouthEast => "sud-est",
        Side.South => "sud",
        Side.SouthWest => "sud-ouest",
        _ => "nord-ouest",
    };

    /// <summary>Le nom d'une face, tel qu'on l'affiche au joueur (« <c>le nord</c> »…).</summary>
    public static string Name(this Side s) => s switch
    {
        Side.North => "le nord",
        Side.NorthEast => "le nord-est",
        Side.SouthEast => "le sud-est",
        Side.South => "le sud",
        Side.SouthWest => "le sud-ouest",
        _ => "le nord-ouest",
    };

    /// <summary>Reconnaît un identifiant de face.</summary>
    public static bool TryParse(string id, out Side side)
    {
        // Only the current ids are accepted here; faces have no legacy names.
        foreach (var s in All)
            if (s.Id() == id) { side = s; return true; }

        // North is only a placeholder when parsing fails.
        side = Side.North;
        return false;
    }

    /// <summary>La face qui porte le décalage donné.</summary>
    public static Side Of(Hex offset)
    {
        // Only the six unit offsets match. Anything farther away, or the zero offset, throws.
        foreach (var s in All)
            if (s.Offset() == offset) return s;

        throw new ArgumentException($"{offset} n'est pas une voisine.");
    }
}
