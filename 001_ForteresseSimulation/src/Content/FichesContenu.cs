using System.Text.Json.Serialization;
using Forteresse.Simulation.Castle;

namespace Forteresse.Simulation.Content;

/// <summary>
/// Racine commune des fichiers du pack de contenu : schéma et note libre.
/// </summary>
public abstract class FichierContenu
{
    /// <summary>URL du schéma du fichier — convention JSON Schema.</summary>
    [JsonPropertyName("$schema")]
    public string? Schema { get; set; }

    /// <summary>Note libre pour le designer.</summary>
    public string? Commentaire { get; set; }
}

// ======================================================================
//  Manifeste du pack (manifeste.json)
// ======================================================================

/// <summary>
/// Manifeste du pack de contenu (<c>manifeste.json</c>) : version et description du pack.
/// </summary>
public sealed class Manifeste : FichierContenu
{
    /// <summary>Version du pack.</summary>
    public required string Version { get; set; }

    /// <summary>Description libre du pack.</summary>
    public string? Description { get; set; }

    /// <summary>Notes du pack.</summary>
    public string? Notes { get; set; }
}

// ======================================================================
//  Règles du château et des attaques (chateau.json, raids.json)
// ======================================================================

/// <summary>Intervalle numérique générique, bornes incluses.</summary>
public sealed class Intervalle
{
    /// <summary>Borne basse de l'intervalle.</summary>
    public required decimal Min { get; set; }

    /// <summary>Borne haute de l'intervalle.</summary>
    public required decimal Max { get; set; }
}

/// <summary>Règles de construction et d'expansion des châteaux (<c>chateau.json</c>).</summary>
public sealed class ReglesChateau : FichierContenu
{
    /// <summary>Budget de construction initial et son gain par niveau du Boss.</summary>
    public required BudgetChateau Budget { get; set; }

    /// <summary>Nombre minimal de salles.</summary>
    public required int SallesMin { get; set; }

    /// <summary>Composition du plan en salles.</summary>
    public required SallesChateau Salles { get; set; }

    /// <summary>Télégraphe minimal imposé aux monstres du château.</summary>
    public required decimal TelegrapheMinimum { get; set; }

    /// <summary>Essence gagnée (revenu du camp défenseur).</summary>
    public required EssenceChateau Essence { get; set; }

    /// <summary>Événements du mode Donjon.</summary>
    public required ReglesEvenements Evenements { get; set; }
}

/// <summary>Budget de construction initial du château.</summary>
public sealed class BudgetChateau
{
    /// <summary>Budget de départ.</summary>
    public required int Base { get; set; }

    /// <summary>Gain par niveau du Boss.</summary>
    public required int ParNiveau { get; set; }
}

/// <summary>Composition du plan du château.</summary>
public sealed class SallesChateau
{
    /// <summary>Salles de base.</summary>
    public required int Base { get; set; }

    /// <summary>Salles ajoutées à tous les niveaux.</summary>
    public required int TousLesNiveaux { get; set; }
}

/// <summary>Revenus d'Essence du camp défenseur.</summary>
public sealed class EssenceChateau
{
    /// <summary>Par tentative d'attaque sur le château.</summary>
    public required int ParTentative { get; set; }

    /// <summary>Par mort d'un attaquant chez soi.</summary>
    public required int ParMortDAttaquant { get; set; }
}

/// <summary>Bornes entières, inclusives.</summary>
public sealed class IntervalleEntier
{
    /// <summary>Borne basse, en entier.</summary>
    public required int Min { get; set; }

    /// <summary>Borne haute, en entier.</summary>
    public required int Max { get; set; }
}

/// <summary>Limites et tirages des événements de donjon.</summary>
public sealed class ReglesEvenements
{
    /// <summary>Événements simultanés dans un château.</summary>
    public required int MaxParChateau { get; set; }

    /// <summary>Événements simultanés dans une même salle.</summary>
    public required int MaxParSalle { get; set; }

    /// <summary>Coût en BM, par clé de tirage.</summary>
    public required Dictionary<string, int> CoutBM { get; set; }

    /// <summary>Plafond des invocations simultanées.</summary>
    public required int InvocationsMax { get; set; }

    /// <summary>Télégraphe des invocations.</summary>
    public required decimal TelegrapheInvocation { get; set; }

    /// <summary>Durée du verrouillage.</summary>
    public required IntervalleEntier DureeVerrouillage { get; set; }

    /// <summary>Délai avant résolution.</summary>
    public required IntervalleEntier Delai { get; set; }

    /// <summary>Fraction de PV retirée (%).</summary>
    public required IntervalleEntier PvPourcent { get; set; }

    /// <summary>Nombre de morts.</summary>
    public required IntervalleEntier Morts { get; set; }
}

/// <summary>Fourchette du rayon de garde du monstre.</summary>
public sealed class FourchetteGarde
{
    /// <summary>Borne basse du rayon.</summary>
    public required int Min { get; set; }

    /// <summary>Borne haute du rayon.</summary>
    public required int Max { get; set; }

    /// <summary>Valeur par défaut (dans l'intervalle [Min, Max]).</summary>
    public required int Defaut { get; set; }
}

/// <summary>Règles des attaques (<c>raids.json</c>).</summary>
public sealed class ReglesRaid : FichierContenu
{
    /// <summary>Plafond de durée d'un raid.</summary>
    public required int DureeMax { get; set; }

    /// <summary>Répit accordé par les pièges.</summary>
    public required decimal RepitDesPieges { get; set; }

    /// <summary>Délai avant le premier coup.</summary>
    public required Intervalle DelaiPremierCoup { get; set; }

    /// <summary>Aléa ajouté aux cadences, en pourcent.</summary>
    public required int AleaCadencePourcent { get; set; }

    /// <summary>Rayon de garde du monstre.</summary>
    public required FourchetteGarde RayonGarde { get; set; }

    /// <summary>Vue par défaut des monstres.</summary>
    public required decimal VueParDefaut { get; set; }

    /// <summary>Perte de la cible au-delà de cette distance.</summary>
    public required decimal PerteAggro { get; set; }

    /// <summary>Durée de vie d'un projectile.</summary>
    public required decimal DureeVieProjectiles { get; set; }

    /// <summary>Intervalle des dégâts de zone.</summary>
    public required decimal IntervalleDegatsDeZone { get; set; }

    /// <summary>Champ de vision des monstres.</summary>
    public required VisionMonstres Vision { get; set; }
}

/// <summary>Champ de vision des monstres : angle du cône, seuil de vision proche,
/// valeur d'entraînement.</summary>
public sealed class VisionMonstres
{
    /// <summary>Angle du cône de vue, en degrés.</summary>
    public required decimal AngleDuCone { get; set; }

    /// <summary>Seuil de la vision proche, en pourcent.</summary>
    public required int VisionProchePourcent { get; set; }

    /// <summary>Valeur d'entraînement de la vision.</summary>
    public required decimal Entrainement { get; set; }
}

// ======================================================================
//  Pillage et bouclier (pillage.json)
// ======================================================================

/// <summary>Coffre-fort de la Banque.</summary>
public sealed class CoffreFort
{
    /// <summary>Part protégée du stock, en pourcent.</summary>
    public required int PartProtegeePourcent { get; set; }

    /// <summary>Plancher de la part protégée, par niveau.</summary>
    public required int MinimumParNiveau { get; set; }
}

/// <summary>Bouclier après attaque pillage.</summary>
public sealed class Bouclier
{
    /// <summary>Durée de l'immunité, en heures.</summary>
    public required decimal DureeHeures { get; set; }

    /// <summary>Part du butin, en pourcent.</summary>
    public required int ButinPourcent { get; set; }
}

/// <summary>Récompenses du pilleur.</summary>
public sealed class RecompensesPilleur
{
    /// <summary>Victoire : base.</summary>
    public required int VictoireBase { get; set; }

    /// <summary>Victoire : supplément par salle.</summary>
    public required int VictoireParSalle { get; set; }

    /// <summary>Défaite : base.</summary>
    public required int DefaiteBase { get; set; }

    /// <summary>Défaite : supplément par salle franchie.</summary>
    public required int DefaiteParSalleFranchie { get; set; }
}

/// <summary>Couple d'éclats et de Renommée.</summary>
public sealed class Gain
{
    /// <summary>Éclats.</summary>
    public required int Eclats { get; set; }

    /// <summary>Renommée.</summary>
    public required int Renommee { get; set; }
}

/// <summary>Récompenses de l'architecte.</summary>
public sealed class RecompensesArchitecte
{
    /// <summary>Défense réussie : gain de l'architecte.</summary>
    public required Gain DefenseReussie { get; set; }

    /// <summary>Défense échouée : gain de l'architecte.</summary>
    public required Gain DefenseEchouee { get; set; }

    /// <summary>Première publication du château.</summary>
    public required int PremierePublication { get; set; }
}

/// <summary>Récompenses des deux rôles.</summary>
public sealed class Recompenses
{
    /// <summary>Récompenses du pilleur.</summary>
    public required RecompensesPilleur Pilleur { get; set; }

    /// <summary>Récompenses de l'architecte.</summary>
    public required RecompensesArchitecte Architecte { get; set; }
}

/// <summary>Règles du pillage et du bouclier (<c>pillage.json</c>).</summary>
public sealed class ReglesPillage : FichierContenu
{
    /// <summary>Coffre-fort de la Banque.</summary>
    public required CoffreFort CoffreFort { get; set; }

    /// <summary>Taux de base, en pourcent.</summary>
    public required int TauxDeBasePourcent { get; set; }

    /// <summary>Bonus système, en pourcent.</summary>
    public required int BonusSystemePourcent { get; set; }

    /// <summary>Plafond d'échec, en pourcent.</summary>
    public required int EchecMaxPourcent { get; set; }

    /// <summary>Écart de niveau, en pourcent.</summary>
    public required Intervalle EcartDeNiveauPourcent { get; set; }

    /// <summary>Pourcentages par essai.</summary>
    public required List<int> EssaisPourcent { get; set; }

    /// <summary>Bouclier après attaque pillage.</summary>
    public required Bouclier Bouclier { get; set; }

    /// <summary>Récompenses des deux rôles.</summary>
    public required Recompenses Recompenses { get; set; }
}

// ======================================================================
//  Profils d'IA des défenseurs automatiques (ia.json)
// ======================================================================

/// <summary>Profil d'IA d'un défenseur automatique.</summary>
public sealed class ProfilIa
{
    /// <summary>Identifiant stable du profil.</summary>
    public required string Id { get; set; }

    /// <summary>Nom.</summary>
    public required string Nom { get; set; }

    /// <summary>Temps de réaction.</summary>
    public required decimal Reaction { get; set; }

    /// <summary>Esquive, en pourcent.</summary>
    public required int EsquivePourcent { get; set; }

    /// <summary>Seuil de PV déclenchant la potion, en pourcent.</summary>
    public required int PotionSousPourcentPV { get; set; }

    /// <summary>Capacités absentes si false.</summary>
    public required bool Competences { get; set; }
}

/// <summary>Intelligence artificielle des défenseurs automatiques (<c>ia.json</c>).</summary>
public sealed class ReglesIa : FichierContenu
{
    /// <summary>Tentatives par profil.</summary>
    public required int TentativesParProfil { get; set; }

    /// <summary>Profils d'IA.</summary>
    public required List<ProfilIa> Profils { get; set; }
}
