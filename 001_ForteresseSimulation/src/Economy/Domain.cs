/*
 * Models the resource domain: owned buildings accumulate Éclats or Essence at a per-hour rate up
 * to a level capacity, but only while they are placed in the published castle. Every read or
 * change first settles production at a given UTC time through Produce, so callers pass the same
 * nowUtc throughout one operation. Collection and Gain send each resource to its own counter.
 * Raids compute break and pillage plans on a JSON round-trip of the defender's profile, then apply
 * them with Take, which settles and clamps against the live stock. A building whose definition is
 * missing is treated as an Éclats producer in every resource split.
 */
using System.Linq;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;

namespace Forteresse.Simulation.Economy;

/// <summary>Butin de domaine, par ressource. Éclats et Essence sont deux monnaies distinctes : le butin
/// n'en mélange jamais les montants.</summary>
public readonly record struct DomainLoot(int Eclats, int Essence)
{
    /// <summary>Aucun butin.</summary>
    public bool IsEmpty => Eclats == 0 && Essence == 0;
}

/// <summary>Domaine — bâtiments de production d'Éclats et d'Essence, collecte et pillage.</summary>
public static class Domain
{
    /// <summary>Identifiants de ressource d'un bâtiment du domaine.</summary>
    public const string Eclats = "eclats", Essence = "essence";

    /// <summary>Les deux ressources, dans l'ordre d'affichage.</summary>
    public static readonly string[] Resources = [Eclats, Essence];

    /// <summary>Le référentiel en cours.</summary>
    private static GameContent C => GameContent.Current;

    /// <summary>Définition d'un bâtiment par identifiant, ou null si inconnu.</summary>
    public static DomainBuildingDef? Def(string id) => C.DomainBuildings.FirstOrDefault(b => b.Id == id);
    /// <summary>Le bâtiment possédé d'identifiant `id`, ou null.</summary>
    public static OwnedBuilding? Owned(PlayerProfile p, string id) => p.Domain.FirstOrDefault(b => b.Id == id);

    /// <summary>Nom affiché d'une ressource de domaine.</summary>
    public static string ResourceName(string resource) => resource == Essence ? Essence : "Éclats";

    /// <summary>Vrai si le bâtiment `id` est posé dans le château publié : seuls les bâtiments de
    /// production posés produisent. Sans château publié, aucun n'est posé.</summary>
    public static bool IsPlaced(PlayerProfile p, string id)
    {
        // Any production-building element with this id, in any room, counts as placed. Without a
        // published castle, nothing is placed.
        var c = p.Published;
        return c != null && c.Rooms.Any(r => r.Elements.Any(e => e.Kind == ElementKind.ProductionBuilding && e.Id == id));
    }

    /// <summary>Accumule la production d'un bâtiment posé dans le château publié ; un bâtiment rangé ne
    /// produit pas et son horodatage est recalé à `nowUtc`.</summary>
    public static void Produce(PlayerProfile p, OwnedBuilding b, DateTime nowUtc)
    {
        // Resetting the timestamp of an unplaced building means the time it spent off the castle
        // is never produced once it is placed again.
        if (IsPlaced(p, b.Id)) Produce(b, nowUtc);
        else b.SinceUtc = nowUtc;
    }

    /// <summary>Moteur de production : accumulation depuis `SinceUtc` au rythme du palier, plafonnée à sa
    /// capacité. Lorsque le bâtiment est plein, le temps écoulé est absorbé : le compteur est recalé à
    /// l'horodatage courant. Un horodatage absent ou futur est recalé sans production.</summary>
    public static void Produce(OwnedBuilding b, DateTime nowUtc)
    {
        var def = Def(b.Id);
        if (def == null) return;
        var level = def.At(b.Level);
        // A default timestamp, or a clock that went backwards, restarts the count at nowUtc
        // instead of producing a negative amount.
        if (b.SinceUtc == default || nowUtc < b.SinceUtc) { b.SinceUtc = nowUtc; return; }
        if (b.Stored >= level.Capacity) { b.Stored = level.Capacity; b.SinceUtc = nowUtc; return; }
        // Only whole seconds count. With PerHour 100 and 90 s elapsed, 90*100/3600 gives 2 units
        // (2.5 truncated).
        var generated = (long)(nowUtc - b.SinceUtc).TotalSeconds * level.PerHour / 3600;
        // When too little time has passed for one unit, SinceUtc is left untouched so the seconds
        // keep accumulating. A PerHour of 0 always returns here, before the division below.
        if (generated <= 0) return;
        if (b.Stored + generated >= level.Capacity)
        {
            b.Stored = level.Capacity;
            b.SinceUtc = nowUtc; // pas de production au-delà du plafond
            return;
        }
        b.Stored += (int)generated;
        // The timestamp advances only by the time those units cost: 2*3600/100 = 72 s. In the
        // example, 18 of the 90 seconds carry over to the next call.
        b.SinceUtc += TimeSpan.FromSeconds((double)(generated * 3600 / level.PerHour));
    }

    /// <summary>Accumule la production de chaque bâtiment du domaine (lecture/collecte).</summary>
    public static void ProduceAll(PlayerProfile p, DateTime nowUtc)
    {
        foreach (var b in p.Domain) Produce(p, b, nowUtc);
    }

    /// <summary>Stock du domaine par ressource, réglé au passage : Éclats et Essence en montants
    /// distincts.</summary>
    public static DomainLoot Stock(PlayerProfile p, DateTime nowUtc)
    {
        // Settling production changes the profile, so reading the stock also advances the
        // buildings' timestamps.
        ProduceAll(p, nowUtc);
        var eclats = 0;
        var essence = 0;
        foreach (var b in p.Domain)
        {
            // Anything that does not produce Essence, unknown buildings included, is summed as
            // Éclats.
            if (Def(b.Id)?.Resource == Essence) essence += b.Stored;
            else eclats += b.Stored;
        }
        return new DomainLoot(eclats, essence);
    }

    /// <summary>Construit un bâtiment au prix en Éclats de son premier palier. Erreur lisible sinon.</summary>
    public static string? Buy(PlayerProfile p, string id, DateTime nowUtc)
    {
        var def = Def(id);
        if (def == null) return "bâtiment inconnu";
        if (Owned(p, id) != null) return "déjà construit";
        // The checks run in order (unknown, already owned, castle level, funds), and only when all
        // pass is the price debited.
        if (CastleProgress.Level(p) < def.RequiredCastleLevel)
            return $"château de niveau {def.RequiredCastleLevel} requis";
        var price = def.At(1).Price;
        if (p.Eclats < price) return $"il manque {price - p.Eclats} Éclats";
        p.Eclats -= price;
        // Starting the timestamp at purchase means production counts from construction, at level 1
        // rates.
        p.Domain.Add(new OwnedBuilding { Id = id, Level = 1, SinceUtc = nowUtc });
        return null;
    }

    /// <summary>Améliore un bâtiment possédé au palier suivant pour son prix. La production déjà acquise
    /// au palier actuel est réglée avant le changement.</summary>
    public static string? Upgrade(PlayerProfile p, string id, DateTime nowUtc)
    {
        var def = Def(id);
        var b = def == null ? null : Owned(p, id);
        if (b == null) return "bâtiment absent du domaine";
        // def is non-null here, because b is only looked up when def exists.
        if (b.Level >= def!.MaxLevel) return "niveau maximal atteint";
        var price = def.At(b.Level + 1).Price;
        if (p.Eclats < price) return $"il manque {price - p.Eclats} Éclats";
        // Settling before the level change bills the elapsed time at the old rate and capacity. A
        // failed price check above leaves production unsettled.
        Produce(p, b, nowUtc);
        p.Eclats -= price;
        b.Level++;
        return null;
    }

    /// <summary>Collecte le stock d'un bâtiment, ou de tous si `id` est vide. Chaque ressource va à son
    /// compteur : les Éclats au courant, l'Essence au palier (`CastleProgress.AddEssence`).</summary>
    public static string? Collect(PlayerProfile p, string id, DateTime nowUtc)
    {
        // An empty id selects every building. An unknown id yields an empty list and the error
        // below.
        var targets = string.IsNullOrEmpty(id) ? p.Domain.ToList() : p.Domain.Where(b => b.Id == id).ToList();
        if (targets.Count == 0) return "bâtiment absent du domaine";
        foreach (var b in targets)
        {
            Produce(p, b, nowUtc);
            // The whole settled stock goes to the counter matching the building's resource, and
            // then the building is emptied.
            Gain(p, new DomainLoot(Def(b.Id)?.Resource == Essence ? 0 : b.Stored, Def(b.Id)?.Resource == Essence ? b.Stored : 0));
            b.Stored = 0;
        }
        return null;
    }

    /// <summary>Butin d'un bâtiment selon sa ressource de production.</summary>
    public static DomainLoot LootOf(string id, int amount)
        => Def(id)?.Resource == Essence ? new DomainLoot(0, amount) : new DomainLoot(amount, 0);

    /// <summary>Part d'un stock que le bris d'un bâtiment emporte : seule la part non protégée est
    /// exposée, prise au pourcentage du bris (arithmétique entière).</summary>
    public static int BreakShare(int stored)
        => stored * (100 - C.Domain.ProtectedPercent) / 100 * C.Domain.BreakPercent / 100;

    /// <summary>Plan de bris du château publié du défenseur : ce que chaque bâtiment posé perdrait s'il
    /// se brisait, clé = identifiant, par ressource. Calculé sur une copie du profil dont la production
    /// est réglée ; les bâtiments rangés ne figurent pas.</summary>
    public static Dictionary<string, DomainLoot> BreakPlan(PlayerProfile owner, DateTime nowUtc)
    {
        // Each placed building's settled stock goes through BreakShare. With ProtectedPercent 20
        // and BreakPercent 50, a stock of 1000 gives 1000*80/100 = 800 exposed, then 400 planned;
        // integer truncation applies at each step.
        var copy = PlayerProfile.FromJson(owner.ToJson());
        ProduceAll(copy, nowUtc);
        return copy.Domain.Where(b => IsPlaced(copy, b.Id))
                   .ToDictionary(b => b.Id, b => LootOf(b.Id, BreakShare(b.Stored)));
    }

    /// <summary>Plan de pillage de tous les bâtiments du défenseur, calculé sur une copie du profil.</summary>
    public static Dictionary<string, DomainLoot> ChestPlan(PlayerProfile owner, DateTime nowUtc)
    {
        // Unlike BreakPlan, this plan also includes unplaced buildings, each planned at ChestShare
        // of its settled stock.
        var copy = PlayerProfile.FromJson(owner.ToJson());
        ProduceAll(copy, nowUtc);
        return copy.Domain.ToDictionary(b => b.Id, b => LootOf(b.Id, ChestShare(b.Stored)));
    }

    /// <summary>Part d'un stock que la victoire pille. La part protégée reste inaccessible ; le reste est
    /// pris au pourcentage de pillage.</summary>
    public static int ChestShare(int stored)
        => stored * (100 - C.Domain.ProtectedPercent) / 100 * C.Domain.PillagePercent / 100;

    /// <summary>Prend sur le bâtiment `id` du défenseur le montant prévu par un plan (`BreakPlan` ou
    /// `ChestPlan`), après réglage de sa production. Borné au stock courant ; le stock n'est jamais
    /// négatif.</summary>
    public static DomainLoot Take(PlayerProfile owner, DateTime nowUtc, string id, DomainLoot planned)
    {
        var b = Owned(owner, id);
        if (b == null) return default;
        Produce(owner, b, nowUtc);
        // Only the planned amount matching the building's resource is used; the other field is
        // ignored.
        var asked = Def(id)?.Resource == Essence ? planned.Essence : planned.Eclats;
        // Clamping keeps a negative plan at zero and caps the take at what the building holds now.
        // This matters when both plans hit the same building.
        var taken = Math.Clamp(asked, 0, b.Stored);
        b.Stored -= taken;
        return LootOf(id, taken);
    }

    /// <summary>Pillage complet d'un adversaire vaincu : part de bris des bâtiments posés puis part de
    /// pillage de tous ses bâtiments, les deux plans étant figés avant toute prise. Somme les butins
    /// par ressource.</summary>
    public static DomainLoot PillageAll(PlayerProfile owner, DateTime nowUtc)
    {
        // Both plans are fixed from the same settled stock before anything is taken, so the
        // pillage share is not reduced by the break share. Take then caps the second withdrawal at
        // what the break left. With 20% protected and both percentages at 50, a placed building
        // holding 1000 loses 400, then 400 more.
        var brisPlan = BreakPlan(owner, nowUtc);
        var pillagePlan = ChestPlan(owner, nowUtc);
        // The takes run lazily as Sum enumerates: break entries first, then pillage entries.
        return Sum(brisPlan.Select(kv => Take(owner, nowUtc, kv.Key, kv.Value))
              .Concat(pillagePlan.Select(kv => Take(owner, nowUtc, kv.Key, kv.Value))));
    }

    /// <summary>Somme des butins (plusieurs bâtiments d'un même pillage), par ressource.</summary>
    public static DomainLoot Sum(IEnumerable<DomainLoot> loots)
        => loots.Aggregate(new DomainLoot(), (sum, l) => new DomainLoot(sum.Eclats + l.Eclats, sum.Essence + l.Essence));

    /// <summary>Gain rapatrié au profil : Éclats au courant, Essence au palier.</summary>
    public static void Gain(PlayerProfile p, DomainLoot loot)
    {
        p.Eclats += loot.Eclats;
        CastleProgress.AddEssence(p, loot.Essence);
    }
}
