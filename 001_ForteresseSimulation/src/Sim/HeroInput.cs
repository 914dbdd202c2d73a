/*
 * Hero body states and one-byte input flags; each button owns one bit, so held buttons combine
 * freely.
 */
namespace Forteresse.Simulation.Sim;

/// <summary>What the hero's body is doing.</summary>
public enum HeroState
{
    Normal = 0,
    Dodging = 1,
    Dashing = 2,
}

/// <summary>The buttons held in one tick's input.</summary>
[System.Flags]
public enum InputButtons : byte
{
    None = 0,
    Attack = 1,
    Spell1 = 2,
    Dodge = 4,
    Spell2 = 8,
    Potion = 16,
    Abandon = 32,
    Spell3 = 64,
    Spell4 = 128,
}
