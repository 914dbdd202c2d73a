/*
 * Keeps the hero's items on the profile: the bag (Inventory, by uid) and what is worn (Equipped,
 * slot id to uid). Add puts a found item in the bag with its drop level and rolled socket colours;
 * a full bag recycles it at once for its rarity's Éclats, which the returned ItemGain tells.
 * Equip refuses an item the hero cannot use; Recycle destroys an item, gems included, for Éclats.
 * The Equipped* readers follow the carried-invalid rule: a worn item the hero can no longer use
 * stays saved but does not count, so HeroLoadout.Of never hands Loadout.Resolve an invalid pick.
 * Preview resolves a loadout the way the raid does, for the hero and inventory screens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Economy;

/// <summary>Un objet trouvé : <see cref="Owned"/> l'objet rangé dans la sacoche, ou null si la
/// sacoche pleine l'a recyclé contre <see cref="Eclats"/>.</summary>
public sealed record ItemGain(ItemDef Def, OwnedItem? Owned, int Eclats = 0);

/// <summary>L'armurerie : sacoche, objets portés, recyclage et aperçu des statistiques.</summary>
public static class Armory
{
    private static GameContent C => GameContent.Current;

    /// <summary>L'objet de ce numéro dans la sacoche, null s'il n'y est pas.</summary>
    public static OwnedItem? Find(PlayerProfile p, int uid) => p.Inventory.FirstOrDefault(i => i.Uid == uid);

    /// <summary>La définition d'un objet possédé, null si le contenu ne la connaît plus.</summary>
    public static ItemDef? Def(OwnedItem item) => C.Items.TryGetValue(item.ItemId, out var def) ? def : null;

    /// <summary>Le niveau de l'objet : celui de sa trouvaille, jamais sous son niveau requis.</summary>
    public static int ItemLevel(OwnedItem item) => Math.Max(Math.Max(1, item.Level), Def(item)?.RequiredLevel ?? 1);

    /// <summary>L'objet porté à cet emplacement, null si l'emplacement est vide.</summary>
    public static OwnedItem? EquippedIn(PlayerProfile p, string slotId) =>
        p.Equipped.TryGetValue(slotId, out var uid) ? Find(p, uid) : null;

    public static bool IsEquipped(PlayerProfile p, OwnedItem item) => p.Equipped.ContainsValue(item.Uid);

    /// <summary>Pourquoi le héros ne peut pas porter cet objet, null s'il le peut.</summary>
    public static string? CanEquip(PlayerProfile p, ItemDef def)
    {
        if (def.RequiredLevel > p.Raider.Level) return $"niveau {def.RequiredLevel} requis";
        // An item with no class is for every class, as in Forge.Roll.
        if (!string.IsNullOrEmpty(def.ClassId) && def.ClassId != p.HeroClass)
            return $"réservé à la classe {C.Classes.FirstOrDefault(k => k.Id == def.ClassId)?.Name ?? def.ClassId}";
        return null;
    }

    /// <summary>Porte l'objet à son emplacement, à la place de celui qui s'y trouvait.</summary>
    public static string? Equip(PlayerProfile p, int uid)
    {
        var item = Find(p, uid);
        if (item is null) return "objet introuvable";
        if (Def(item) is not { } def) return "objet inconnu du contenu";
        if (CanEquip(p, def) is { } refusal) return refusal;
        p.Equipped[def.Slot] = uid;
        return null;
    }

    /// <summary>Vide un emplacement ; faux s'il l'était déjà.</summary>
    public static bool Unequip(PlayerProfile p, string slotId) => p.Equipped.Remove(slotId);

    /// <summary>Détruit un objet, et les gemmes qu'il porte, contre les Éclats de sa rareté.
    /// Retourne les Éclats gagnés.</summary>
    public static int Recycle(PlayerProfile p, int uid)
    {
        var item = Find(p, uid);
        if (item is null) return 0;
        foreach (var slot in p.Equipped.Where(kv => kv.Value == uid).Select(kv => kv.Key).ToList())
            p.Equipped.Remove(slot);
        p.Inventory.Remove(item);
        // An item whose definition is gone is worth nothing.
        int eclats = Def(item) is { } def ? C.Inventory.RarityOf(def.Rarity).RecycleValue : 0;
        p.Eclats += eclats;
        return eclats;
    }

    /// <summary>Range un objet trouvé dans la sacoche ; pleine, elle le recycle aussitôt.</summary>
    public static ItemGain Add(PlayerProfile p, ItemDef def, DateTime nowUtc, int sockets, int level)
    {
        if (p.Inventory.Count >= C.Inventory.Capacity)
        {
            int eclats = C.Inventory.RarityOf(def.Rarity).RecycleValue;
            p.Eclats += eclats;
            return new ItemGain(def, null, eclats);
        }
        var item = new OwnedItem
        {
            Uid = p.NextItemUid++, ItemId = def.Id, ObtainedUtc = nowUtc, Level = level,
            Sockets = Math.Clamp(sockets, 1, ItemRules.MaxSockets),
        };
        // The colours are rolled from the uid and the time obtained, so they are set once both are.
        Forge.ColorSockets(item);
        p.Inventory.Add(item);
        return new ItemGain(def, item);
    }

    /// <summary>Donne les objets de départ, une fois par profil, et les porte où l'emplacement est libre.</summary>
    public static void EnsureStarterItems(PlayerProfile p, DateTime nowUtc)
    {
        if (p.StarterItemsGranted) return;
        p.StarterItemsGranted = true;
        foreach (var id in C.Inventory.StarterItems)
        {
            if (!C.Items.TryGetValue(id, out var def)) continue;
            var owned = Add(p, def, nowUtc, 1, def.RequiredLevel).Owned;
            if (owned is not null && !p.Equipped.ContainsKey(def.Slot) && CanEquip(p, def) is null)
                p.Equipped[def.Slot] = owned.Uid;
        }
    }

    /// <summary>Les gemmes qui comptent sur un objet : connues, dans un emplacement qui existe
    /// et les accepte.</summary>
    public static List<string> ActiveRunes(OwnedItem item) =>
        Enumerable.Range(0, Math.Min(item.Sockets, ItemRules.MaxSockets))
            .Where(i => C.Runes.TryGetValue(item.RuneAt(i), out var rune) && Forge.CanSocket(item, i, rune) is null)
            .Select(item.RuneAt)
            .ToList();

    /// <summary>Les objets portés qui comptent : connus, à leur emplacement et permis au héros.</summary>
    private static List<(OwnedItem Item, ItemDef Def)> Worn(PlayerProfile p) =>
        p.Equipped
            .Select(kv => (Slot: kv.Key, Item: Find(p, kv.Value)))
            .Select(w => (w.Slot, w.Item, Def: w.Item is null ? null : Def(w.Item)))
            .Where(w => w.Def is not null && w.Def.Slot == w.Slot && CanEquip(p, w.Def) is null)
            .Select(w => (w.Item!, w.Def!))
            .ToList();

    public static List<string> EquippedIds(PlayerProfile p) => Worn(p).Select(w => w.Def.Id).ToList();

    /// <summary>Les renforcements des objets portés, par identifiant, bornés au maximum actuel.</summary>
    public static Dictionary<string, int> EquippedUpgrades(PlayerProfile p) =>
        Worn(p).Where(w => w.Item.Upgrade > 0)
            .ToDictionary(w => w.Def.Id, w => Math.Min(w.Item.Upgrade, C.Progression.MaxUpgrade));

    /// <summary>Les gemmes actives des objets portés, sans celles trop hautes pour le héros.</summary>
    public static List<string> EquippedRunes(PlayerProfile p)
    {
        int maxLevel = Math.Clamp(p.Raider.Level, 1, Curves.MaxLevel) + C.Inventory.Drops.LevelsAboveHero;
        return Worn(p).SelectMany(w => ActiveRunes(w.Item)).Where(id => C.Runes[id].RequiredLevel <= maxLevel).ToList();
    }

    /// <summary>Le héros du profil tel que le raid le verra.</summary>
    public static (HeroStats Stats, Modifiers Mods, Fix Multiplier) Preview(PlayerProfile p) =>
        Preview(HeroLoadout.Of(p));

    /// <summary>Le héros d'un équipement : statistiques modifiées, modificateurs et multiplicateur
    /// de niveau (vie et dégâts). Un choix invalide lève <see cref="System.IO.InvalidDataException"/>.</summary>
    public static (HeroStats Stats, Modifiers Mods, Fix Multiplier) Preview(HeroLoadout l)
    {
        var mods = Loadout.Resolve(l.Equipment, l.HeroLevel, l.Talents, l.HeroClass, l.Runes, l.Upgrades,
            l.PowerTalents, l.Passive);
        return (Loadout.Apply(C.Hero, mods), mods, Curves.StatMultiplier(l.HeroLevel));
    }
}
