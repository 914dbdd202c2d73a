/*
 * Holds a player's gem stock and loot in one static class, reading all tables from the current
 * game content. Socketing, unsocketing and fusing move gems between an item's Runes list and the
 * profile's RuneStash through Stash, so each gem is in exactly one place. Socket colours and loot
 * come from DetRandom seeded from fixed inputs, so the same item or raid seed always gives the
 * same result. PlanDrops fixes every drop before a raid, and Collect later credits only the ones
 * that sim.PickedLoot reports as picked up. Upgrade and Pierce check the cost first and pay power
 * stones only when the action succeeds.
 */
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Maths;
using Forteresse.Simulation.Sim;

namespace Forteresse.Simulation.Economy;

/// <summary>
/// La forge et le butin : pierres runiques, objets trouvés en raid, gemmes à
/// emplacement, renforcement et perçage d'eden. Stock, emplacements et
/// probabilités sont tirés ici.
/// </summary>
public static class Forge
{
    /// <summary>
    /// Fuse consumes this many identical gems to make one gem of the next rank.
    /// </summary>
    public const int RunesToFuse = 3;

    /// <summary>
    /// Read again on every access, so content swapped into GameContent.Current is used by the next
    /// call.
    /// </summary>
    private static GameContent C => GameContent.Current;

    /// <summary>Stock d'une gemme par identifiant (0 s'il n'en reste pas).</summary>
    public static int StashCount(PlayerProfile p, string runeId)
        => p.RuneStash.TryGetValue(runeId, out var n) ? n : 0;

    /// <summary>Ajoute (delta positif) ou retire des gemmes du stock.</summary>
    public static void Stash(PlayerProfile p, string runeId, int delta)
    {
        // A negative delta larger than the stock removes the entry instead of storing a negative
        // count, so the stash never keeps zero or negative counts.
        int next = StashCount(p, runeId) + delta;
        if (next <= 0) p.RuneStash.Remove(runeId);
        else p.RuneStash[runeId] = next;
    }

    /// <summary>Couleur d'emplacement par identifiant, null si inconnue.</summary>
    public static RuneColorDef? Color(string colorId)
        => C.RuneColors.FirstOrDefault(c => c.Id == colorId);

    /// <summary>Raison pour laquelle la gemme ne peut pas se placer dans cet emplacement, null si elle le peut.</summary>
    public static string? CanSocket(OwnedItem item, int socket, RuneDef rune)
    {
        // An unknown or empty socket colour gives a null slot, which rejects every gem.
        var slot = Color(item.SocketColorAt(socket));
        if (slot is null || !slot.Fits(rune.ColorId))
            return $"un emplacement {slot?.Id ?? "sans couleur"} n'accepte pas une {rune.ColorName.ToLowerInvariant()}";
        int level = Armory.ItemLevel(item);
        if (rune.RequiredLevel > level)
            return $"{rune.Name} (niveaux {rune.RequiredLevel} à {rune.TopLevel}) dépasse le niveau de l'objet ({level})";
        return null;
    }

    /// <summary>Place une gemme du stock dans un emplacement libre.</summary>
    public static string? Socket(PlayerProfile p, int uid, int socket, string runeId)
    {
        var item = Armory.Find(p, uid);
        if (item is null) return "objet introuvable";
        if (socket < 0 || socket >= item.Sockets) return "emplacement de gemme inexistant";
        if (!C.Runes.TryGetValue(runeId, out var rune)) return "gemme inconnue";
        if (StashCount(p, runeId) < 1) return "aucune gemme de ce type en réserve";
        // Check order matters: the gem is only taken from the stash after every check has passed.
        if (item.RuneAt(socket).Length > 0)
            return $"emplacement occupé : retirez d'abord sa gemme ({C.Inventory.Drops.ExtractorName.ToLowerInvariant()})";
        if (CanSocket(item, socket, rune) is { } refusal) return refusal;

        while (item.Runes.Count <= socket) item.Runes.Add("");
        // Runes may be shorter than Sockets, so it is padded with empty strings up to the target
        // index first.
        item.Runes[socket] = runeId;
        Stash(p, runeId, -1);
        return null;
    }

    /// <summary>Retire la gemme d'un emplacement contre une extracteur.</summary>
    public static string? Unsocket(PlayerProfile p, int uid, int socket)
    {
        var item = Armory.Find(p, uid);
        if (item is null) return "objet introuvable";
        string runeId = item.RuneAt(socket);
        if (runeId.Length == 0) return "emplacement déjà libre";
        // The extractor is consumed only once the slot is known to hold a gem.
        if (p.Extractors < 1) return $"il faut une {C.Inventory.Drops.ExtractorName.ToLowerInvariant()} (dans les donjons et les coffres)";
        p.Extractors--;
        item.Runes[socket] = "";
        Stash(p, runeId, 1);
        return null;
    }

    /// <summary>
    /// Recale les emplacements d'un inventaire sur les couleurs actuelles. Les gemmes
    /// devenues incompatibles ou hors des emplacements regagnent le stock.
    /// </summary>
    public static void NormalizeSockets(PlayerProfile p)
    {
        foreach (var item in p.Inventory)
        {
            // Clamped to the 1–5 range that Pierce and SocketCost also use.
            item.Sockets = Math.Clamp(item.Sockets, 1, ItemRules.MaxSockets);
            ColorSockets(item);
            for (int i = 0; i < item.Runes.Count; i++)
            {
                string runeId = item.Runes[i];
                if (runeId.Length == 0) continue;
                // A gem id missing from content makes the && false, so the gem stays in place
                // unless it sits past the last socket.
                bool orphan = i >= item.Sockets
                    || C.Runes.TryGetValue(runeId, out var rune) && CanSocket(item, i, rune) is not null;
                if (!orphan) continue;
                item.Runes[i] = "";
                Stash(p, runeId, 1);
            }
            // Entries past Sockets were already emptied and returned to the stash by the loop, so
            // this cut loses nothing.
            if (item.Runes.Count > item.Sockets)
                item.Runes.RemoveRange(item.Sockets, item.Runes.Count - item.Sockets);
        }
    }

    /// <summary>
    /// Complète les couleurs d'emplacement tirées au trouvé, poids par poids. Une
    /// couleur inconnue repasse par le même tirage.
    /// </summary>
    public static void ColorSockets(OwnedItem item)
    {
        // Colours are kept by position: extra ones are trimmed, missing ones rolled, and unknown
        // ids rolled again, while valid ones are never changed.
        if (item.SocketColors.Count > item.Sockets)
            item.SocketColors.RemoveRange(item.Sockets, item.SocketColors.Count - item.Sockets);
        for (int i = 0; i < item.Sockets; i++)
        {
            if (i >= item.SocketColors.Count) item.SocketColors.Add(RollSocketColor(item, i));
            else if (Color(item.SocketColors[i]) is null) item.SocketColors[i] = RollSocketColor(item, i);
        }
    }

    /// <summary>Couleur d'un emplacement, tirée d'après l'obtention de l'objet.</summary>
    public static string RollSocketColor(OwnedItem item, int index)
    {
        var colors = C.RuneColors.Where(c => c.DropWeight > 0).ToList();
        if (colors.Count == 0) return "";
        // The seed depends only on the item's uid, its obtain time and the socket index, so every
        // socket of an item gets a stable colour each time it is rolled.
        var rng = new DetRandom((ulong)(item.Uid * unchecked((long)0x9E3779B97F4A7C15)
            ^ item.ObtainedUtc.Ticks) ^ ((ulong)(index + 1) * 0xBF58476D1CE4E5B9UL));
        // The first output is discarded before picking.
        rng.NextULong();
        return Pick(rng, colors, c => c.DropWeight).Id;
    }

    /// <summary>Fusion : trois gemmes d'un rang donnent la suivante.</summary>
    public static string? Fuse(PlayerProfile p, string runeId)
    {
        if (!C.Runes.TryGetValue(runeId, out var rune)) return "gemme inconnue";
        var color = C.RuneColors.First(c => c.Id == rune.ColorId);
        // Ranks[rune.Rank] is taken as the result. With three ranks, a gem of Rank 3 is maximal,
        // and a gem of Rank 2 becomes Ranks[2].
        if (rune.Rank >= color.Ranks.Count) return "rang maximal";
        if (StashCount(p, runeId) < RunesToFuse) return $"{RunesToFuse} gemmes identiques requises";
        Stash(p, runeId, -RunesToFuse);
        Stash(p, color.Ranks[rune.Rank].Id, 1);
        return null;
    }

    /// <summary>Coût du prochain renforcement, null au maximum.</summary>
    public static int? UpgradeCost(OwnedItem item)
        => item.Upgrade >= C.Progression.MaxUpgrade
            ? null
            : C.Progression.UpgradeCosts[item.Upgrade];

    /// <summary>Coût du prochain emplacement d'eden, null au maximum.</summary>
    public static int? SocketCost(OwnedItem item)
        => item.Sockets >= ItemRules.MaxSockets
            ? null
            : C.Progression.SocketCosts[Math.Max(0, item.Sockets - 1)];

    /// <summary>Renforcement d'un objet, consomme des pierres de pouvoir.</summary>
    public static string? Upgrade(PlayerProfile p, int uid)
    {
        var item = Armory.Find(p, uid);
        if (item is null) return "objet introuvable";
        if (UpgradeCost(item) is not { } cost) return "renforcement maximal";
        if (p.PowerStones < cost) return $"{cost} pierre(s) de pouvoir requise(s), {p.PowerStones} disponible(s)";
        p.PowerStones -= cost;
        item.Upgrade++;
        return null;
    }

    /// <summary>Perçage d'un emplacement d'eden, consomme des pierres.</summary>
    public static string? Pierce(PlayerProfile p, int uid)
    {
        var item = Armory.Find(p, uid);
        if (item is null) return "objet introuvable";
        if (SocketCost(item) is not { } cost) return "5 emplacements au plus";
        if (p.PowerStones < cost) return $"{cost} pierre(s) de pouvoir requise(s), {p.PowerStones} disponible(s)";
        p.PowerStones -= cost;
        item.Sockets++;
        // Gives the new last socket its rolled colour.
        ColorSockets(item);
        return null;
    }

    /// <summary>
    /// Transforme le butin ramassé en gains du profil, d'après le tirage prévu.
    /// Retourne le détail de chaque prise. Un raid abandonné ne rapporte rien.
    /// </summary>
    public static List<LootGain> Collect(PlayerProfile p, RaidSimulation sim, RaidRewardPlan plan, DateTime nowUtc)
    {
        var gains = new List<LootGain>();
        if (sim.Reason == DefeatReason.Abandon) return gains;

        foreach (var drop in sim.PickedLoot)
        {
            // Gives the drop's position among earlier drops of the same source. With Drops
            // [Monster, Trap, Monster], index 2 gives 1, which matches that source's list from
            // PlanDrops.
            int withinSource = sim.Drops.Take(drop.Index).Count(d => d.Source == drop.Source);
            var planned = plan.DropFor(drop.Source, withinSource);
            if (planned is null) continue;
            // A planned drop whose gem or item id is missing from content falls through every
            // branch and is credited nothing.
            if (planned.Extractor) { p.Extractors++; gains.Add(new LootGain(drop.Index, drop.Source, null, null, true)); }
            else if (planned.RuneId is { } rid && C.Runes.TryGetValue(rid, out var rune)) { Stash(p, rune.Id, 1); gains.Add(new LootGain(drop.Index, drop.Source, null, rune, false)); }
            else if (planned.ItemId is { } iid && C.Items.TryGetValue(iid, out var item)) gains.Add(new LootGain(drop.Index, drop.Source, Armory.Add(p, item, nowUtc, planned.Sockets, plan.DropLevel), null, false));
        }
        return gains;
    }

    /// <summary>
    /// Tire le butin d'un donjon, source par source, d'après la graine donnée.
    /// </summary>
    public static Dictionary<LootSource, List<PlannedDrop>> PlanDrops(
        ulong seed, CastleData castle, int level, string heroClass)
    {
        // Mini-bosses are counted separately and taken off the monster total. The guardian count
        // comes from the drop rules, not from the rooms.
        int monsterSources = castle.Rooms.Sum(r => r.Elements.Count(e => ContentDb.Get(e.Kind).Category == ElementCategory.Monster));
        int trapSources = castle.Rooms.Sum(r => r.Elements.Count(e => ContentDb.Get(e.Kind).Category == ElementCategory.Trap));
        int miniBossSources = castle.Rooms.Sum(r => r.Elements.Count(e => e.Kind == ElementKind.MiniBoss));
        var counts = new Dictionary<LootSource, int>
        {
            [LootSource.Monster] = monsterSources - miniBossSources,
            [LootSource.Trap] = trapSources,
            [LootSource.Guardian] = C.Inventory.Drops.GuardianDrops,
            [LootSource.MiniBoss] = miniBossSources,
        };
        return counts.ToDictionary(
            kv => kv.Key,
            kv => Enumerable.Range(0, kv.Value)
                .Select(i => { var (item, sockets, rune, extract) = Roll(seed, i * 4 + (int)kv.Key, kv.Key, level, heroClass); return new PlannedDrop(item?.Id, sockets, rune?.Id, extract); })
                .ToList());
    }

    public static (ItemDef? Item, int Sockets, RuneDef? Rune, bool Extractor) Roll(
        ulong seed, int index, LootSource source, int level, string heroClass)
    {
        var rules = C.Inventory.Drops;
        // The constant mixed in here differs from the one in RollChestExtractors, which keeps loot
        // and chest rolls on separate streams from the same seed.
        var rng = new DetRandom(seed ^ 0xA24BAED4963EE407UL ^ ((ulong)(index + 1) * 0x9E3779B97F4A7C15UL));
        rng.NextULong();

        // Extractor is tried first, then gem. If the gem roll wins but RollRune finds nothing, the
        // drop falls through to an item.
        if (rng.Chance(rules.ExtractorPercent)) return (null, 0, null, true);
        if (rng.Chance(rules.RunePercent) && RollRune(rng, level) is { } rune)
            return (null, 0, rune, false);

        // First the items within LevelSpan below the level, for the hero's class or for any class.
        // If none match, any item at or below the level.
        var candidates = C.ItemList
            .Where(i => i.RequiredLevel <= level && i.RequiredLevel >= level - rules.LevelSpan
                     && (i.ClassId is null || i.ClassId == heroClass))
            .ToList();
        if (candidates.Count == 0)
            candidates = C.ItemList.Where(i => i.RequiredLevel <= level && (i.ClassId is null || i.ClassId == heroClass)).ToList();
        // With no item at all this can return all nulls, and Collect then credits nothing for it.
        if (candidates.Count == 0) return (null, 0, RollRune(rng, level), false);

        int bonus = source is LootSource.Guardian or LootSource.MiniBoss
            ? rules.GuardianRarityBonus
            : source == LootSource.Trap ? rules.TrapRarityBonus : rules.MonsterRarityBonus;
        var rarityPicks = C.Inventory.Rarities.Where(r => r.DropWeight > 0)
            .Where(r => candidates.Any(i => i.Rarity == r.Id)).ToList();
        var rarity = rarityPicks.Count == 0
            ? C.Inventory.RarityOf(candidates[0].Rarity)
            : Pick(rng, rarityPicks, r => r.Rank == 0 ? r.DropWeight : r.DropWeight * (100 + bonus) / 100);

        var inRarity = candidates.Where(i => i.Rarity == rarity.Id).ToList();
        var item = inRarity.Count > 0 ? inRarity[rng.Next(inRarity.Count)] : candidates[rng.Next(candidates.Count)];

        var weights = C.Inventory.RarityOf(item.Rarity).SocketWeights;
        // Picks a weight index, so three socket weights give one to three sockets.
        int sockets = 1 + Pick(rng, Enumerable.Range(0, weights.Count).ToList(), i => weights[i]);
        return (item, sockets, null, false);
    }

    /// <summary>Extracteurs du coffre d'un raid, tirés d'après sa graine.</summary>
    public static int RollChestExtractors(ulong seed)
    {
        var rng = new DetRandom(seed ^ 0x2545F4914F6CDD1DUL);
        rng.NextULong();
        // A chest gives either 0 or 1 extractor.
        return rng.Chance(C.Inventory.Drops.ChestExtractorPercent) ? 1 : 0;
    }

    public static RuneDef? RollRune(DetRandom rng, int level)
    {
        // Only colours with at least one rank at or below the level can be picked. The last such
        // rank in list order is returned.
        var colors = C.RuneColors
            .Where(c => c.DropWeight > 0 && c.Ranks.Any(r => r.RequiredLevel <= level))
            .ToList();
        if (colors.Count == 0) return null;
        var color = Pick(rng, colors, c => c.DropWeight);
        return color.Ranks.Last(r => r.RequiredLevel <= level);
    }

    private static T Pick<T>(DetRandom rng, IReadOnlyList<T> items, Func<T, int> weight)
    {
        int total = items.Sum(weight);
        // With a total of zero or less the first item wins.
        if (total <= 0) return items[0];
        // Subtracts each weight until the roll falls inside one. For weights [5, 3, 2] and a roll
        // of 6, 6 passes the first, the remaining 1 is below 3, so the second is chosen.
        int roll = rng.Next(total);
        foreach (T item in items)
        {
            int w = weight(item);
            if (roll < w) return item;
            roll -= w;
        }
        // Reached only when some weights are negative, since a positive total otherwise always
        // lands inside the loop.
        return items[^1];
    }
}
