/*
 * HexDir lists the six cell directions so that adding 3 modulo 6 gives the opposite: East 0 to
 * West 3. Side names doorway sides.
 */
namespace Forteresse.Simulation.Castle;

/// <summary>
/// Hex direction. Ordered so that <c>(Dir + 3) % 6</c> is the opposite.
/// </summary>
public enum HexDir
{
    East,
    SouthEast,
    SouthWest,
    West,
    NorthWest,
    NorthEast,
}

/// <summary>A doorway's side of the room it opens onto, in world terms.</summary>
public enum Side
{
    North,
    NorthEast,
    SouthEast,
    South,
    SouthWest,
    NorthWest,
}
