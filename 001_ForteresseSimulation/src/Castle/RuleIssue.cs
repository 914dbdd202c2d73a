/*
 * A rule issue whose text is prefixed with its one-based room number, unless its index is
 * negative.
 */
namespace Forteresse.Simulation.Castle;

/// <summary>
/// A rule the castle breaks, for one room or (negative index) the whole castle.
/// </summary>
public sealed record RuleIssue(int RoomIndex, string Message)
{
    public override string ToString() => RoomIndex < 0 ? Message : $"Salle {RoomIndex + 1} : {Message}";
}
