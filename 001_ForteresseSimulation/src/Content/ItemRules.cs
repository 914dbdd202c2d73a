/*
 * Holds the fixed cap on how many gems one element may carry.
 */
namespace Forteresse.Simulation.Content;

public static class ItemRules
{
    /// <summary>
    /// Hard cap on gems per element.
    /// </summary>
    public const int MaxSockets = 5;
}
