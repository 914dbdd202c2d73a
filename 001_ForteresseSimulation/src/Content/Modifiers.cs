/*
 * Turns Effets sheets into mutable bonus totals: From copies each bonus field (but not Cible), Add
 * sums another set into this one in place, and Clamped and Scaled return new instances so the
 * accumulated total is left untouched. Percent multiplies by (100 + percent) / 100 in long
 * arithmetic, truncating toward zero: Percent(20, 50) = 30 and Percent(7, -50) = 3, so Scaled(0)
 * leaves every field as it is and Scaled(-100) zeroes all fields but Sight, which it copies. Ticks
 * floors that result at 1, so Ticks(1, -50) gives 1 instead of 0. Clamped bounds the five percent
 * fields to the caller's range, Potions to 0..5, FuryPerHit to 0..20 and Sight to
 * −10..MaxSightBonus.
 */
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Content;


/// <summary>
/// Un boost et sa cible.
/// </summary>
public sealed record TargetedEffect(string? Target, Modifiers Mods);

/// <summary>
/// Un emplacement d'équipement.
/// </summary>
public sealed record ItemSlot(string Id, string Name);

/// <summary>
/// Une rareté d'objet.
/// </summary>
public sealed record Rarity(string Id, string Name, string Color, int Rank, int DropWeight, int RecycleValue, IReadOnlyList<int> SocketWeights);

/// <summary>
/// Comment deux boosts se combinent : à plat et en pourcents.
/// </summary>
public sealed class Modifiers
{
    /// <summary>
    /// As the wording in Describe shows, Hp through Cost are percentage points, while Potions,
    /// FuryPerHit and Sight are flat counts; all start at zero, which IsEmpty reads as no bonus.
    /// </summary>
    public int Hp, Damage, Speed, Cooldown, Cost, Potions, FuryPerHit, Sight;

    /// <summary>
    /// Le bonus de vue maximal.
    /// </summary>
    public const int MaxSightBonus = 10;

    /// <summary>
    /// Lit le boost d'une fiche d'effets.
    /// </summary>
    public static Modifiers From(Effets e) => new() { Hp = e.PointsDeViePourcent, Damage = e.DegatsPourcent, Speed = e.VitessePourcent, Cooldown = e.RechargePourcent, Cost = e.CoutPourcent, Potions = e.Potions, FuryPerHit = e.FureurParCoup, Sight = e.Vue };

    /// <summary>
    /// Combinaison sans boost.
    /// </summary>
    public bool IsEmpty => Hp == 0 && Damage == 0 && Speed == 0 && Cooldown == 0 && Cost == 0 && Potions == 0 && FuryPerHit == 0 && Sight == 0;

    /// <summary>
    /// Combine deux boosts.
    /// </summary>
    /// <param name="m"></param>
    public void Add(Modifiers m)
    {
        // Mutates this instance and leaves m unchanged, so summing into an object shared elsewhere
        // changes it for every holder; the sums stay uncapped until Clamped is called.
        Hp += m.Hp;
        Damage += m.Damage;
        Speed += m.Speed;
        Cooldown += m.Cooldown;
        Cost += m.Cost;
        Potions += m.Potions;
        FuryPerHit += m.FuryPerHit;
        Sight += m.Sight;
    }

    /// <summary>
    /// Plafonne la combinaison : les pourcents entre <paramref name="min"/> et
    /// <paramref name="max"/>, les potions, la Fureur et la vue à leurs bornes propres.
    /// </summary>
    public Modifiers Clamped(int min, int max) => new() { Hp = Math.Clamp(Hp, min, max), Damage = Math.Clamp(Damage, min, max), Speed = Math.Clamp(Speed, min, max), Cooldown = Math.Clamp(Cooldown, min, max), Cost = Math.Clamp(Cost, min, max), Potions = Math.Clamp(Potions, 0, 5), FuryPerHit = Math.Clamp(FuryPerHit, 0, 20), Sight = Math.Clamp(Sight, -10, MaxSightBonus) };

    /// <summary>
    /// Échelle la combinaison par un percent, sauf la vue.
    /// </summary>
    public Modifiers Scaled(int percent) => new() { Hp = Percent(Hp, percent), Damage = Percent(Damage, percent), Speed = Percent(Speed, percent), Cooldown = Percent(Cooldown, percent), Cost = Percent(Cost, percent), Potions = Percent(Potions, percent), FuryPerHit = Percent(FuryPerHit, percent), Sight = Sight };

    /// <summary>
    /// Applique un pourcent à une valeur entière.
    /// </summary>
    public static int Percent(int value, int percent) => (int)((long)value * (100 + percent) / 100);


    /// <summary>
    /// Applique un pourcent à une valeur. 
    /// </summary>
    public static Fix Percent(Fix value, int percent) => value * Fix.Ratio(100 + percent, 100);

    /// <summary>
    /// Applique un percent à des ticks, jamais moins d'un tick.
    /// </summary>
    public static int Ticks(int ticks, int percent) => Math.Max(1, Percent(ticks, percent));

    /// <summary>
    /// Décrit la boost avec une petite entrée
    /// </summary>
    /// <param name="hero"></param>
    /// <returns></returns>
    public IEnumerable<string> Describe(bool hero = false)
    {
        // Each non-zero field yields one line, in the fixed order below; an all-zero set yields
        // nothing, and since the sequence is lazy it is rebuilt on each enumeration.
        if (Hp != 0)
        {
            yield return $"{Signed(Hp)} % points de vie";
        }

        if (Damage != 0)
        {
            yield return $"{Signed(Damage)} % dégâts";
        }

        if (Speed != 0)
        {
            yield return $"{Signed(Speed)} % vitesse";
        }

        if (Cooldown != 0)
        {
            // With hero set, the cooldown line names the dodge and the charge; otherwise it is a
            // plain recharge line.
            yield return hero ? $"{Signed(Cooldown)} % recharge de l'esquive et de la charge" : $"{Signed(Cooldown)} % recharge";
        }

        if (Cost != 0)
        {
            yield return $"{Signed(Cost)} % coût en BM";
        }

        if (Potions != 0)
        {
            // The plural applies only beyond one in absolute value: Potions = 2 gives "+2 potions"
            // and Potions = -1 gives "−1 potion", with Signed printing negatives using the Unicode
            // minus sign.
            yield return $"{Signed(Potions)} potion" + (Math.Abs(Potions) > 1 ? "s" : "");
        }

        if (FuryPerHit != 0)
        {
            yield return $"{Signed(FuryPerHit)} Fureur par coup";
        }

        if (Sight != 0)
        {
            // Sight follows the same plural rule, so 3 gives "+3 cases de vue".
            yield return $"{Signed(Sight)} case" + (Math.Abs(Sight) > 1 ? "s" : "") + " de vue";
        }
    }

    /// <summary>
    /// Ajoute un +/- avant la valeur.
    /// </summary>
    internal static string Signed(int v) => v > 0 ? $"+{v}" : $"−{(-v)}";
}
