/*
 * Exposes the hero's base combat values, meaning life, movement, attack, dodge, fury and potions,
 * as static read-only properties. Each property reads through to the hero sheet held by the
 * current game content.
 */
namespace Forteresse.Simulation.Content;

using Forteresse.Simulation.Maths;

/// <summary>Accès pratique à la fiche du héros (valeurs de base, avant talents/objets)
/// — lues dans les données du jeu.</summary>
public static class HeroDef
{
    /// <summary>
    /// This is evaluated on every access rather than cached. If GameContent.Current is replaced,
    /// every property below then reports the new sheet's values.
    /// </summary>
    private static HeroStats H => GameContent.Current.Hero;

    public static string ClassName => H.Name;
    public static int MaxHp => H.MaxHp;
    public static Fix Radius => H.Radius;
    public static Fix Speed => H.Speed;
    public static int AttackDamage => H.AttackDamage;
    public static int AttackCooldownTicks => H.AttackCooldownTicks;
    public static int AttackAnimTicks => H.AttackAnimTicks;
    public static Fix AttackRange => H.AttackRange;
    public static Fix AttackArcCos => H.AttackArcCos;
    public static int DodgeTicks => H.DodgeTicks;
    public static int DodgeCooldownTicks => H.DodgeCooldownTicks;
    public static Fix DodgeSpeed => H.DodgeSpeed;

    /// <summary>
    /// These are raw base values. Loadout.Apply adjusts a cloned HeroStats and never reads or
    /// writes through this class.
    /// </summary>
    public static int MaxFury => H.MaxFury;
    public static int FuryPerHit => H.FuryPerHit;
    public static int FuryWhenHurt => H.FuryWhenHurt;
    public static int PotionCharges => H.PotionCharges;
    public static int PotionHealPercent => H.PotionHealPercent;
    public static int PotionCooldownTicks => H.PotionCooldownTicks;
}
