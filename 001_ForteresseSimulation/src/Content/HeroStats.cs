/*
 * Plain data holders for a hero's numbers and a knight charge's numbers, filled from content
 * files, with durations counted in ticks. HeroStats.Clone uses MemberwiseClone, which copies every
 * field. Assigning a field on the copy therefore leaves the loaded stats unchanged.
 */
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Content;

/// <summary>
/// Caractéristiques de la charge d'un chevalier : préparation, durée, recharge, dégâts,
/// vitesse et portées minimale et maximale.
/// </summary>
public sealed class KnightChargeStats
{
    public int WindupTicks;
    public int Ticks;
    public int CooldownTicks;
    public int Damage;
    public Fix Speed;
    public Fix MinRange;
    public Fix MaxRange;
}

/// <summary>
/// Caractéristiques d'un héros. Rien n'y est codé en dur : chaque moteur charge les siennes
/// depuis son fichier de contenu.
/// </summary>
public sealed class HeroStats
{
    public string Name = "";
    public int MaxHp;
    public Fix Radius;
    public Fix Speed;
    public int AttackDamage;
    public int AttackCooldownTicks;
    public int AttackAnimTicks;
    public Fix AttackRange;
    public Fix AttackArcCos;        // demi-arc de frappe (cosinus de l'angle max depuis son axe)
    public int DodgeTicks;
    public int DodgeCooldownTicks;
    public Fix DodgeSpeed;
    public int MaxFury;
    public int FuryPerHit;
    public int FuryWhenHurt;         // furie récupérée à chaque coup reçu
    public int PotionCharges;
    public int PotionHealPercent;
    public int PotionCooldownTicks;

    /// <summary>Copie indépendante — jamais de référence partagée avec le fichier chargé.</summary>
    public HeroStats Clone() => (HeroStats)MemberwiseClone();
}
