/*
 * The three categories an element belongs to: structure, monster, trap.
 */
namespace Forteresse.Simulation.Content;

/// <summary>
/// The element categories.
/// </summary>
public enum ElementCategory
{
    Structure,
    Monster,
    Trap,
}
