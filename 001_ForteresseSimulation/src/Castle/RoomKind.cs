/*
 * Room types in two forms: fixed string ids and a four-value enum listing the same kinds in the
 * same order. Nothing here maps one form to the other.
 */
namespace Forteresse.Simulation.Castle;

/// <summary>
/// The room types, by their stable language ids.
/// </summary>
public static class RoomTypes
{
    /// <summary>Ordinary room.</summary>
    public const string DefaultRoom = "salle";

    /// <summary>The exit room.</summary>
    public const string Exit = "salle-de-sortie";

    /// <summary>The entrance room.</summary>
    public const string Entrance = "entree";

    /// <summary>The vault.</summary>
    public const string Vault = "salle-des-coffres";
}

/// <summary>
/// What kind of room a room is.
/// </summary>
public enum RoomKind
{
    Room,
    Exit,
    Entrance,
    Vault,
}
