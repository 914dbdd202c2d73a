/*
 * Turns a hero's chosen talents, worn items with their upgrade levels, gems, set bonuses and class
 * passive into one Modifiers total, and checks the spell bar. Each choice is validated against
 * GameContent.Current, and the first invalid choice throws InvalidDataException, so a bad loadout
 * is refused whole instead of partly applied. Resolve fixes the order of summing: everything
 * except the power tree is added first, then the inventory bounds are applied, then the power tree
 * is added under its own bounds. The two Apply methods then use that total on the hero's stats and
 * on each spell.
 */
namespace Forteresse.Simulation.Content;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Assemble un <see cref="Modifiers"/> : points de talents + objets (emplacements uniques,
/// niveau requis) + gemmes ; puis l'applique aux statistiques du héros une fois pour toutes.
/// <para>Les valeurs viennent de <see cref="GameContent"/>.</para></summary>
public static class Loadout
{
    /// <summary>L'arbre par défaut — utilisé partout où aucune classe n'est précisée.</summary>
    public const string DefaultClass = "rempart";

    /// <summary>Les pièces d'une série présentes dans l'équipement.</summary>
    public static List<(ItemSetDef Set, int Pieces)> SetPieces(IEnumerable<string> itemIds)
    {
        // Each id is mapped to its item's set name. Only names that are keys of Sets are kept, and
        // GroupBy counts the pieces per set. For example, ids from sets A, A and B give (A,2) and
        // (B,1). A repeated id counts as two pieces.
        var content = GameContent.Current;
        return
        [
            .. itemIds
               .Select(id => content.Items.TryGetValue(id, out var item) ? item.Set : "")
               .Where(s => content.Sets.ContainsKey(s))
               .GroupBy(s => s)
               .Select(g => (content.Sets[g.Key], g.Count())),
        ];
    }

    /// <summary>Les bonus de série acquis par le seul fait de porter les pièces.
    /// Plusieurs paliers atteints comptent : trois pièces d'une série donnent aussi
    /// le bonus de deux.</summary>
    public static Modifiers SetBonuses(IEnumerable<string> itemIds)
    {
        var total = new Modifiers();
        foreach (var (set, pieces) in SetPieces(itemIds))
        {
            // Tiers add up. A set worn with 3 pieces, whose bonuses sit at 2 and 3 pieces, adds
            // both bonuses, and a tier above 3 adds nothing.
            foreach (var bonus in set.Bonuses.Where(b => b.Pieces <= pieces))
            {
                total.Add(bonus.Mods);
            }
        }

        return total;
    }

    /// <summary>
    /// Les stats utiles d'un objet renforcé : chaque palier ajoute le pourcentage du
    /// réglage « UpgradePercentPerLevel » aux valeurs de base.
    /// </summary>
    public static Modifiers ItemMods(ItemDef item, int upgrade) => upgrade <= 0
        ? item.Mods
        : item.Mods.Scaled(upgrade * GameContent.Current.Progression.UpgradePercentPerLevel);

    /// <summary>
    /// Validation runs in a fixed order: talents, items, stray upgrade keys, gems, set bonuses,
    /// then the passive. Then comes the clamp to Inventory.MinPercent and MaxPercent, and last the
    /// power tree. Because the power tree is added after the clamp, its bonus is not cut by the
    /// inventory bounds.
    /// </summary>
    public static Modifiers Resolve(IReadOnlyList<string> itemIds, int heroLevel,
        IReadOnlyList<string>? talentIds = null, string classId = DefaultClass,
        IReadOnlyList<string>? runeIds = null, IReadOnlyDictionary<string, int>? upgrades = null,
        IReadOnlyList<string>? powerTalentIds = null, string? passiveId = null)
    {
        var content = GameContent.Current;
        var mods = new Modifiers();

        // L'arbre de la classe. Sans point dépensé, rien n'est ajouté.
        if (talentIds is { Count: > 0 })
        {
            // The class tree is looked up only when talents are given. A class with no tree passes
            // as long as no talent points are spent.
            if (!content.HeroTalents.TryGetValue(classId, out var tree))
            {
                throw new System.IO.InvalidDataException(
                    $"La classe « {classId} » n'a pas d'arbre de talents.");
            }

            // The point budget comes from the hero's level through PointsFor. Several errors may
            // be found, but only the first one is thrown.
            var pointErrors = tree.Validate(talentIds, tree.PointsFor(heroLevel),
                $"au niveau {heroLevel}");
            if (pointErrors.Count > 0)
            {
                throw new System.IO.InvalidDataException(pointErrors[0]);
            }

            mods.Add(tree.Sum(talentIds));
        }

        // Les emplacements d'objets — définition faisant foi, pas celle du client.
        var slots = new HashSet<string>();
        // The slot set catches two items in one slot. The same id listed twice also fails here,
        // because both copies share a slot.
        foreach (var id in itemIds)
        {
            if (!content.Items.TryGetValue(id, out var item))
            {
                throw new System.IO.InvalidDataException($"Objet « {id} » inconnu dans le contenu.");
            }

            if (!slots.Add(item.Slot))
            {
                throw new System.IO.InvalidDataException($"Deux objets dans l'emplacement « {item.Slot} ».");
            }

            if (item.RequiredLevel > heroLevel)
            {
                throw new System.IO.InvalidDataException(
                    $"{item.Name} requiert le niveau {item.RequiredLevel}.");
            }

            // An item with no upgrade entry counts as upgrade 0. The range is 0 to MaxUpgrade
            // inclusive. With three entries in UpgradeCosts, 3 is accepted and 4 throws.
            var upgrade = upgrades is not null && upgrades.TryGetValue(id, out var u) ? u : 0;
            if (upgrade < 0 || upgrade > content.Progression.MaxUpgrade)
            {
                throw new System.IO.InvalidDataException(
                    $"{item.Name} : renforcement {upgrade} impossible (de 0 à {content.Progression.MaxUpgrade}).");
            }

            mods.Add(ItemMods(item, upgrade));
        }

        // Un renforcement signalé pour un objet qui n'est pas porté : incohérence.
        if (upgrades is not null && upgrades.Keys.Any(k => !itemIds.Contains(k)))
        {
            throw new System.IO.InvalidDataException("Renforcement d'un objet qui n'est pas porté.");
        }

        // Les gemmes.
        if (runeIds is { Count: > 0 })
        {
            // The only gem limit here is five per worn item. Two items allow 10 gems, and with no
            // items any gem throws. Which item holds which gem is not checked.
            if (runeIds.Count > itemIds.Count * ItemRules.MaxSockets)
            {
                throw new System.IO.InvalidDataException("Plus de gemmes que d'emplacements.");
            }

            foreach (var id in runeIds)
            {
                if (!content.Runes.TryGetValue(id, out var rune))
                {
                    throw new System.IO.InvalidDataException($"Gemme « {id} » inconnue dans le contenu.");
                }

                // Gems get a level margin. With heroLevel 10 and LevelsAboveHero 3, a gem with
                // RequiredLevel 13 passes and one with 14 throws.
                if (rune.RequiredLevel > heroLevel + content.Inventory.Drops.LevelsAboveHero)
                {
                    throw new System.IO.InvalidDataException(
                        $"{rune.Name} : trop haute pour un héros de niveau {heroLevel}.");
                }

                mods.Add(rune.Mods);
            }
        }

        // Les bonus de série, acquis pour le seul fait de porter les pièces, avant le plafond.
        mods.Add(SetBonuses(itemIds));

        // Le passif de classe, acquis au niveau voulu pour le seul fait d'être choisi,
        // sous le plafond commun.
        if (!string.IsNullOrEmpty(passiveId))
        {
            // Passive throws for an unknown passive or one above the hero's level. Its mods then
            // join the sum, before the common clamp.
            mods.Add(Passive(classId, passiveId, heroLevel).Mods);
        }

        // From here on, resolved is the clamped total of talents, items, gems, sets and passive.
        // The original mods is not used again.
        var resolved = mods.Clamped(content.Inventory.MinPercent, content.Inventory.MaxPercent);

        // L'arbre de pouvoir — un second, ouvert à un niveau donné. Ses talents s'ajoutent
        // après le plafond commun, sous le plafond propre à cet arbre.
        if (powerTalentIds is { Count: > 0 })
        {
            if (!content.PowerTrees.TryGetValue(classId, out var powerTree))
            {
                throw new System.IO.InvalidDataException(
                    $"La classe « {classId} » n'a pas d'arbre de pouvoir.");
            }

            // The class must have a power tree, and the hero must have reached
            // Progression.PowerTreeLevel. Both checks run only when power talents are given.
            if (heroLevel < content.Progression.PowerTreeLevel)
            {
                throw new System.IO.InvalidDataException(
                    $"L'arbre de pouvoir s'ouvre au niveau {content.Progression.PowerTreeLevel}.");
            }

            // The budget passed is int.MaxValue, so the level places no limit on power points.
            // Only the tree's other Validate rules can reject the list.
            var powerErrors = powerTree.Validate(powerTalentIds, int.MaxValue, "");
            if (powerErrors.Count > 0)
            {
                throw new System.IO.InvalidDataException(powerErrors[0]);
            }

            // The power tree's sum is limited by that tree's own MinPercent and MaxPercent before
            // it is added. The final total can therefore go beyond the inventory bounds.
            resolved.Add(powerTree.Sum(powerTalentIds).Clamped(powerTree.MinPercent, powerTree.MaxPercent));
        }

        return resolved;
    }

    /// <summary>Le passif d'une classe s'il est accessible au niveau donné — sinon une
    /// exception, pour refuser le coffre.</summary>
    public static PassiveDef Passive(string classId, string passiveId, int heroLevel)
    {
        // Kit throws first when the class has no kit. An unknown passive id then throws with the
        // class named in the message.
        var kit = Kit(classId);
        var passive = kit.Passive(passiveId)
            ?? throw new System.IO.InvalidDataException(
                $"Passif « {passiveId} » inconnu pour la classe « {classId} ».");

        if (passive.Level > heroLevel)
        {
            throw new System.IO.InvalidDataException(
                $"{passive.Name} se débloque au niveau {passive.Level}.");
        }

        return passive;
    }

    /// <summary>Le kit d'une classe. <see cref="System.IO.InvalidDataException"/> pour une classe
    /// sans sorts — pas de valeur par défaut.</summary>
    public static ClassKit Kit(string classId)
    {
        if (!GameContent.Current.Kits.TryGetValue(classId, out var kit))
        {
            throw new System.IO.InvalidDataException($"La classe « {classId} » n'a pas de sorts.");
        }

        return kit;
    }

    /// <summary>Les quatre touches de combat : les sorts demandés, ou ceux par défaut de la
    /// classe si aucun ne l'est. Un sort inconnu, trop haut, non programmé ou sur deux
    /// touches fait refuser la liste.</summary>
    public static SpellDef?[] SpellSlots(string classId, int heroLevel, IReadOnlyList<string>? spellIds)
    {
        var kit = Kit(classId);
        // A null or empty list falls back to kit.DefaultSpells. The defaults then go through the
        // same checks and can be refused just like a requested list.
        var slots = spellIds is { Count: > 0 } ? spellIds : kit.DefaultSpells;
        if (slots.Count > Spells.Slots)
        {
            throw new System.IO.InvalidDataException("4 sorts au plus.");
        }

        // The array always has four entries, and positions without a spell stay null. For example,
        // ["a", "", "b"] gives [a, null, b, null].
        var resolved = new SpellDef?[Spells.Slots];
        for (var i = 0; i < slots.Count; i++)
        {
            if (string.IsNullOrEmpty(slots[i]))
            {
                continue;
            }

            var spell = kit.Spell(slots[i])
                ?? throw new System.IO.InvalidDataException(
                    $"Sort « {slots[i]} » inconnu pour la classe « {classId} ».");

            if (spell.Level > heroLevel)
            {
                throw new System.IO.InvalidDataException($"{spell.Name} se débloque au niveau {spell.Level}.");
            }

            // Un sort dont le comportement n'est pas programmé est refusé.
            if (!spell.Implemented)
            {
                throw new System.IO.InvalidDataException($"{spell.Name} : son comportement n'est pas encore programmé.");
            }

            // Each spell is compared only with the slots filled before it. The second slot holding
            // the same spell id makes the whole list fail.
            if (resolved.Any(s => s?.Id == spell.Id))
            {
                throw new System.IO.InvalidDataException($"{spell.Name} est sur deux touches.");
            }

            resolved[i] = spell;
        }

        return resolved;
    }

    /// <summary>Le héros tel que le combat le voit. Les modificateurs touchent la vie, les
    /// dégâts, la vitesse, la recharge de l'esquive, les potions et la fureur par coup.</summary>
    public static HeroStats Apply(HeroStats baseStats, Modifiers m)
    {
        // Even when the modifiers are empty, a clone is returned. Callers always get a separate
        // HeroStats object to work with.
        var stats = baseStats.Clone();
        if (m.IsEmpty)
        {
            return stats;
        }

        // Pourcentages sans plancher, sauf la vie qui garde au moins un point.
        stats.MaxHp = System.Math.Max(1, Modifiers.Percent(stats.MaxHp, m.Hp));
        stats.AttackDamage = Modifiers.Percent(stats.AttackDamage, m.Damage);
        stats.Speed = Modifiers.Percent(stats.Speed, m.Speed);
        stats.DodgeCooldownTicks = Modifiers.Ticks(stats.DodgeCooldownTicks, m.Cooldown);
        stats.PotionCharges += m.Potions;
        stats.FuryPerHit += m.FuryPerHit;

        return stats;
    }

    /// <summary>Les dégâts et la recharge d'un sort tels qu'ils partent, selon les
    /// modificateurs.</summary>
    public static SpellDef Apply(SpellDef spell, Modifiers m)
    {
        // Spells use the same Damage and Cooldown modifiers as the hero's basic attack and dodge.
        // A spell's damage and recharge therefore scale together with the hero.
        var adjusted = spell.Clone();
        adjusted.Damage = Modifiers.Percent(adjusted.Damage, m.Damage);
        adjusted.CooldownTicks = Modifiers.Ticks(adjusted.CooldownTicks, m.Cooldown);
        return adjusted;
    }
}
