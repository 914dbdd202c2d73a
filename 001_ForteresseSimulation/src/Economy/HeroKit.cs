/*
 * Reads and edits a class's combat kit stored on the profile: four spell keys, one passive, and a
 * power tree paid in power stones. Each pick is keyed by class id. The setters refuse picks that
 * are locked or unknown. The Valid* readers return only what counts in a raid, dropping picks the
 * hero cannot use, without removing them from the save. Power-tree edits keep PowerStones in step
 * with what the learned talents cost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Forteresse.Simulation.Content;

namespace Forteresse.Simulation.Economy;

/// <summary>
/// The class FIGHTING KIT — spells + passive + power tree — read off the PROFILE with
/// the same carried-invalid rule as gear/runes/talents: a pick the hero can not use
/// stays saved but does not count (<see cref="ValidSpells"/>). The pick is the CLASS's
/// (keyed by class id), so one hero's set never leaks into another's.
/// </summary>
public static class HeroKit
{
    /// <summary>
    /// Every saved or returned spell list has exactly this many entries, with "" for an empty key.
    /// </summary>
    private const int SpellSlots = 4;

    private static GameContent C => GameContent.Current;

    public static ClassKit? Kit(string classId) => C.Kits.TryGetValue(classId, out var k) ? k : null;

    /// <summary>The class's POWER-TREE — key by class; null for a class without one.</summary>
    public static TalentTree? PowerTree(string classId) =>
        C.PowerTrees.TryGetValue(classId, out var t) ? t : null;

    /// <summary>The raw saved pick, padded to <see cref="SpellSlots"/> slots.</summary>
    public static List<string> Chosen(PlayerProfile p, string classId)
    {
        // A saved list is padded or cut to four: ["a","b"] becomes ["a","b","",""]. Longer lists
        // are cut to their first four.
        if (p.Spells.TryGetValue(classId, out var saved))
            return saved.Concat(Enumerable.Repeat("", SpellSlots)).Take(SpellSlots).ToList();
        var kit = Kit(classId);
        return (kit?.DefaultSpells ?? Array.Empty<string>())
            .Concat(Enumerable.Repeat("", SpellSlots)).Take(SpellSlots).ToList();
    }

    /// <summary>
    /// An unsaved class falls back to the kit's default passive, and to "" when there is no kit or
    /// no default.
    /// </summary>
    public static string ChosenPassive(PlayerProfile p, string classId) =>
        p.Passives.TryGetValue(classId, out var saved) ? saved : Kit(classId)?.DefaultPassive ?? "";

    /// <summary>Why a spell can NOT be used at this level, or null if it can be.</summary>
    public static string? CanUse(PlayerProfile p, string classId, string spellId)
    {
        // Checks run in order: unknown spell, then level, then whether the spell is implemented. A
        // spell can exist and be unlocked but still be refused.
        var def = Kit(classId)?.Spell(spellId);
        if (def == null) return "sort inconnu";
        if (def.Level > p.Raider.Level) return $"se débloque au niveau {def.Level}";
        return def.Implemented ? null : "pas encore programmé"; // the USABLE check, not mere existence
    }

    /// <summary>Equip a spell HONESTLY — refuse a locked one, save only what the level allows.</summary>
    public static string? SetSpell(PlayerProfile p, string classId, int slot, string spellId)
    {
        if (Kit(classId) == null) return "classe sans sorts";
        if (slot < 0 || slot >= SpellSlots) return $"touche de 1 à {SpellSlots}";
        // An empty id clears the slot and skips the usability check.
        if (spellId.Length > 0 && CanUse(p, classId, spellId) is { } why) return why;
        var slots = Chosen(p, classId);
        int dup = spellId.Length > 0 ? slots.IndexOf(spellId) : -1; // one spell, one key
        // If the spell is already on another key, that key takes this slot's old spell, so the two
        // are swapped. Putting spell X on key 0 while X is on key 2 and Y is on key 0 leaves Y on
        // key 2.
        if (dup >= 0) slots[dup] = slots[slot];
        slots[slot] = spellId;
        // The whole padded list is saved, so a class with no saved pick gets its defaults written
        // along with the change.
        p.Spells[classId] = slots;
        return null;
    }

    public static string? SetPassive(PlayerProfile p, string classId, string passiveId)
    {
        // Looks up the passive in the class kit, so an unknown class and an unknown passive give
        // the same refusal.
        var def = Kit(classId)?.Passive(passiveId);
        if (def == null) return "passif inconnu";
        if (def.Level > p.Raider.Level) return $"se débloque au niveau {def.Level}";
        p.Passives[classId] = passiveId;
        return null;
    }

    /// <summary>The equipped set: a SPELL it can not use DROPS out per slot; the same spell on two keys voids the whole set.</summary>
    public static List<string> ValidSpells(PlayerProfile p)
    {
        // Each key that is empty or fails CanUse at the current level becomes "", per slot.
        var slots = Chosen(p, p.HeroClass).Select(id => id.Length > 0 && CanUse(p, p.HeroClass, id) == null ? id : "").ToList();
        // If any non-empty id appears twice, every key is emptied: ["a","a","b",""] gives four
        // empty keys. The list always stays four long.
        return slots.Distinct().Count(id => id.Length > 0) == slots.Count(id => id.Length > 0)
            ? slots
            : slots.Select(_ => "").ToList();
    }

    /// <summary>
    /// The saved passive counts only if the kit still defines it and the raider's level reaches its
    /// unlock level; otherwise it is "".
    /// </summary>
    public static string ValidPassive(PlayerProfile p)
    {
        var kit = Kit(p.HeroClass);
        var def = kit?.Passive(ChosenPassive(p, p.HeroClass));
        return def != null && def.Level <= p.Raider.Level ? def.Id : "";
    }

    /// <summary>
    /// The class POWER-TREE pick — a progression TREE kept apart from combat spells.
    /// The UNLOCK level applies first (below it the tree is locked), then the shared
    /// <see cref="TalentTree.CanLearn"/> rule, paid in power stones.
    /// </summary>
    public static List<string> LearnedPower(PlayerProfile p, string classId)
    {
        // Reading creates and stores an empty list for the class, and the caller gets the live
        // list, so adding to it edits the save.
        if (!p.PowerTalents.TryGetValue(classId, out var list))
        {
            list = new List<string>();
            p.PowerTalents[classId] = list;
        }
        return list;
    }

    public static string? CanLearnPower(PlayerProfile p, string classId, string talentId)
    {
        var tree = PowerTree(classId);
        if (tree == null) return "classe sans arbre de pouvoir";
        if (p.Raider.Level < C.Progression.PowerTreeLevel)
            return $"l'arbre de pouvoir s'ouvre au niveau {C.Progression.PowerTreeLevel}";
        var learned = LearnedPower(p, classId);
        // The budget given to the tree is the stones in hand plus what the learned picks already
        // cost, so CanLearn gets a total budget. The tree's "point(s)" wording is shown as
        // "pierre(s)".
        return tree.CanLearn(learned, p.PowerStones + tree.Spent(learned), talentId)?.Replace("point(s)", "pierre(s)");
    }

    public static string? LearnPower(PlayerProfile p, string classId, string talentId)
    {
        var why = CanLearnPower(p, classId, talentId);
        if (why != null) return why;
        // Only reached when CanLearnPower returned null, so the tree exists and Get finds the
        // talent whose cost is taken.
        LearnedPower(p, classId).Add(talentId);   // cost paid in POWER STONES
        p.PowerStones -= PowerTree(classId)!.Get(talentId).Cost;
        return null;
    }

    public static string? ForgetPower(PlayerProfile p, string classId, string talentId)
    {
        var tree = PowerTree(classId);
        if (tree == null) return "classe sans arbre de pouvoir";
        var learned = LearnedPower(p, classId);
        // Spent is measured before and after, so the refund equals the cost of whatever Forget
        // removed, however many picks that was.
        int before = tree.Spent(learned);
        tree.Forget(learned, talentId);
        p.PowerStones += before - tree.Spent(learned);   // refund only what this forget dropped
        return null;
    }

    /// <summary>Reset the whole POWER TREE — every stone spent comes back.</summary>
    public static string? ResetPower(PlayerProfile p, string classId)
    {
        var tree = PowerTree(classId);
        if (tree == null) return "classe sans arbre de pouvoir";
        var learned = LearnedPower(p, classId);
        // Every stone spent on the tree is refunded before the list is emptied.
        p.PowerStones += tree.Spent(learned);
        learned.Clear();
        return null;
    }

    /// <summary>
    /// The power picks that actually count at the model — carried-invalid. Below the
    /// unlock level the whole tree is OFF; otherwise the picks count only if they
    /// validate as a whole.
    /// </summary>
    public static List<string> ValidPowerTalents(PlayerProfile p)
    {
        var tree = PowerTree(p.HeroClass);
        if (tree == null || p.Raider.Level < C.Progression.PowerTreeLevel ||
            !p.PowerTalents.TryGetValue(p.HeroClass, out var taken)) return new List<string>();
        // Validation gets an unlimited budget, so only the structure of the tree decides, not the
        // stones. The set counts whole or not at all, and a copy is returned.
        return tree.Validate(taken, int.MaxValue, "").Count == 0 ? new List<string>(taken) : new List<string>();
    }
}
