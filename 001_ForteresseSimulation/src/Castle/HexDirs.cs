/*
 * Converts the six world directions to axial offsets, half-turn opposites, clockwise rotations and
 * the text ids sent to the server, and parses those ids back. Rotation and opposite both work on
 * the enum's integer value modulo 6, so they follow the numbering of HexDir itself.
 */
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Castle;

/// <summary>Les six directions « pointues en haut » — c'est le repère du monde.</summary>
public static class HexDirs
{
    public static readonly HexDir[] All =
        [ HexDir.East, HexDir.SouthEast, HexDir.SouthWest,
          HexDir.West, HexDir.NorthWest, HexDir.NorthEast ];

    /// <summary>Le décalage correspondant à la direction.</summary>
    public static (int, int) Delta(this HexDir d) => d switch
    {
        HexDir.East => (1, 0),
        HexDir.SouthEast => (0, 1),
        HexDir.SouthWest => (-1, 1),
        HexDir.West => (-1, 0),
        HexDir.NorthWest => (0, -1),
        _ => (1, -1),
    };

    public static Hex Offset(this HexDir d) { var (q, r) = d.Delta(); return new Hex(q, r); }

    /// <summary>
    /// Half a turn is three clockwise steps. The double modulo in Rotate keeps negative step counts
    /// in range: value 0 turned by −1 gives ((−1 % 6) + 6) % 6 = 5.
    /// </summary>
    public static HexDir Opposite(this HexDir d) => d.Rotate(3);

    /// <summary>Tourne la direction de <paramref name="steps"/> crans dans le sens horaire.</summary>
    public static HexDir Rotate(this HexDir d, int steps)
        => (HexDir)((((int)d + steps) % 6 + 6) % 6);

    /// <summary>La direction suivante, dans le sens horaire.</summary>
    public static HexDir Next(this HexDir d) => d.Rotate(1);

    /// <summary>L'identifiant stable d'une direction, tel qu'on l'envoie au serveur.</summary>
    public static string Id(this HexDir d) => d switch
    {
        HexDir.East => "est",
        HexDir.SouthEast => "sud-est",
        HexDir.SouthWest => "sud-ouest",
        HexDir.West => "ouest",
        HexDir.NorthWest => "nord-ouest",
        _ => "nord-est",
    };

    /// <summary>
    /// Reconnaît un identifiant de direction. Les anciens noms
    /// (« droite », « gauche »…) sont encore acceptés, pour retrouver
    /// facilement d'anciennes actions.
    /// </summary>
    public static bool TryParse(string id, out HexDir dir)
    {
        // Current ids are tried first, and none of the legacy words below clashes with them.
        foreach (var d in All)
            if (d.Id() == id) { dir = d; return true; }

        // Only four legacy words exist, so South-West and North-East have no old name.
        switch (id)
        {
            case "droite": dir = HexDir.East; return true;
            case "gauche": dir = HexDir.West; return true;
            case "bas": dir = HexDir.SouthEast; return true;
            case "haut": dir = HexDir.NorthWest; return true;
            // On failure the out value is East, and it carries no meaning.
            default: dir = HexDir.East; return false;
        }
    }
}
