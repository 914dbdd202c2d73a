/*
 * Runs the crown-paid skin shop. A profile receives its starting crowns once, buys skins by having
 * their price debited from Couronnes, and equips owned skins into an appearance map keyed by
 * category. Castle categories are written to both the draft and the published castle, while the
 * raider category is stored on the profile itself. Worn and WornByRaider read those maps back and
 * fall back to the content's configured default when an entry is missing, unknown or filed under
 * another category. Every lookup goes through GameContent.Current, so results follow whatever
 * content is loaded at call time.
 */
using System.Linq;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;

namespace Forteresse.Simulation.Economy;

/// <summary>Boutique de skins : achat en Couronnes du profil, application par château
/// (murs/sol/portes/terrain) ou par raid (case de départ).</summary>
public static class Cosmetics
{
    /// <summary>Catégories des skins de château et de raid.</summary>
    public const string Walls = "murs", Floor = "sol", Door = "porte", Terrain = "terrain",
        EntranceDoor = "porte-entree", Start = "depart";

    /// <summary>Catégories des skins de château, dans l'ordre du panneau de décoration.</summary>
    public static readonly string[] CastleCategories = [Walls, Floor, Door, EntranceDoor, Terrain];
    /// <summary>Catégories des skins de raid — portés par le profil du pillard.</summary>
    public static readonly string[] RaiderCategories = [Start];
    /// <summary>Toutes les catégories — boutique.</summary>
    public static readonly string[] Categories = CastleCategories.Concat(RaiderCategories).ToArray();
    /// <summary>Les thèmes de tuiles de sol.</summary>
    public static readonly string[] Patterns = ["terre", "pierre", "dalles", "herbe", "ciel"];

    /// <summary>Vrai si la catégorie est un skin de pillard (donc porté par le profil, pas le château).</summary>
    public static bool IsRaiderCategory(string category) => RaiderCategories.Contains(category);

    /// <summary>Le référentiel en cours.</summary>
    private static GameContent C => GameContent.Current;

    /// <summary>Vrai si le fichier édité relève de la boutique de skins.</summary>
    public static bool IsCosmeticFile(string path) =>
        path.StartsWith("cosmetiques/", StringComparison.Ordinal) || path == "regles/cosmetiques.json";

    /// <summary>Nom affiché d'une catégorie.</summary>
    public static string CategoryName(string category) => category switch
    {
        Walls => "Murs", Floor => "Sol", Door => "Porte de sortie", EntranceDoor => "Porte d'entrée",
        Terrain => "Terrain extérieur", Start => "Case de départ", _ => category
    };

    /// <summary>Offre les premières Couronnes — une fois par profil.</summary>
    public static void EnsureStarterCrowns(PlayerProfile p)
    {
        // The flag is set before the crowns are credited, so repeated calls add StartingCrowns at
        // most once per profile.
        if (p.StarterCrownsGranted) return;
        p.StarterCrownsGranted = true;
        p.Couronnes += C.CosmeticRules.StartingCrowns;
    }

    /// <summary>Possédé = prix nul (le gratuit existe sans achat) ou déjà acheté.</summary>
    public static bool Owns(PlayerProfile p, CosmeticDef def) => def.Price == 0 || p.OwnedCosmetics.Contains(def.Id);

    /// <summary>Skin porté pour une catégorie de château, ou la valeur par défaut.</summary>
    public static CosmeticDef Worn(CastleData castle, string category)
    {
        // An id stored under a category other than its definition's own is ignored, as is an id no
        // longer present in the content, and the default is returned instead.
        if (castle.Appearance.TryGetValue(category, out var id) && C.Cosmetics.TryGetValue(id, out var def)
            && def.Category == category)
            return def;
        return Default(category);
    }

    /// <summary>Skin porté pour une catégorie de raid, ou la valeur par défaut.</summary>
    public static CosmeticDef WornByRaider(PlayerProfile p, string category)
    {
        // Uses the same validation as Worn, but reads the profile's raider map instead of a
        // castle's appearance.
        if (p.RaiderAppearance.TryGetValue(category, out var id) && C.Cosmetics.TryGetValue(id, out var def)
            && def.Category == category)
            return def;
        return Default(category);
    }

    /// <summary>Valeur par défaut d'une catégorie, ou un skin vide si le référentiel n'en fournit pas.</summary>
    private static CosmeticDef Default(string category) =>
        C.CosmeticRules.Defaults.TryGetValue(category, out var defId) && C.Cosmetics.TryGetValue(defId, out var fallback)
        ? fallback
        : new CosmeticDef { Id = "", Category = category };

    /// <summary>Achat en Couronnes. Retourne un motif d'échec ou null en cas de réussite.</summary>
    public static string? Buy(PlayerProfile p, string id)
    {
        if (!C.Cosmetics.TryGetValue(id, out var def)) return "cosmétique inconnu";
        // Free skins already count as owned, so buying one always fails here and nothing is
        // charged.
        if (Owns(p, def)) return "déjà possédé";
        // Example: a price of 300 with 120 crowns gives a message asking for 180 more, and nothing
        // is debited.
        if (p.Couronnes < def.Price) return $"il manque {def.Price - p.Couronnes} Couronnes";
        // Debit and ownership change together, and only after every check has passed.
        p.Couronnes -= def.Price;
        p.OwnedCosmetics.Add(id);
        return null;
    }

    /// <summary>Application d'un skin possédé, sans coût. Les catégories de château sont portées par le
    /// brouillon et le château publié ; les catégories de raid (case de départ) sont portées par le PROFIL.
    /// Le skin par défaut n'est pas enregistré. Retourne un motif d'échec ou null.</summary>
    public static string? Equip(PlayerProfile p, string id)
    {
        if (!C.Cosmetics.TryGetValue(id, out var def)) return "cosmétique inconnu";
        if (!Owns(p, def)) return "à acheter d'abord";
        if (IsRaiderCategory(def.Category))
        {
            // Clearing the entry first means that equipping the configured default leaves no entry
            // at all, and WornByRaider then resolves it through Default.
            p.RaiderAppearance.Remove(def.Category);
            if (C.CosmeticRules.Defaults.GetValueOrDefault(def.Category) != id)
                p.RaiderAppearance[def.Category] = id;
            return null;
        }
        // Both the draft and the published castle receive the same change. Whichever is null is
        // skipped, so a profile without a published castle still updates its draft.
        foreach (var castle in new CastleData?[] { p.Draft, p.Published })
        {
            castle?.Appearance.Remove(def.Category);
            if (castle != null && C.CosmeticRules.Defaults.GetValueOrDefault(def.Category) != id)
                castle.Appearance[def.Category] = id;
        }
        return null;
    }
}
