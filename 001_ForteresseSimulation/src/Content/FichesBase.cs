using Forteresse.Simulation.Castle;

namespace Forteresse.Simulation.Content;

// Schémas de données du pack de contenu : les fiches Biome, Salle, Bâtiment,
// Monstre, Piège et Effet. Les champs obligatoires sont marqués `required` ;
// un champ facultatif absent vaut null.

/// <summary>
/// Fiche commune des éléments du pack : identifiant stable, nom affiché, description.
/// </summary>
public abstract class FicheElement : FichierContenu
{
    /// <summary>Identifiant stable de l'élément.</summary>
    public required string Id { get; set; }

    /// <summary>Nom affiché.</summary>
    public required string Nom { get; set; }

    /// <summary>Description affichée.</summary>
    public string Description { get; set; } = "";
}

// ======================================================================
//  Biomes (biomes.json)
// ======================================================================

/// <summary>Fiche d'un biome (<c>biomes.json</c>).</summary>
public sealed class FicheBiome : FicheElement
{
    /// <summary>Effet d'immobilité du biome.</summary>
    public required string EffetImmobilite { get; set; }

    /// <summary>Identifiants des éléments exclusifs à ce biome.</summary>
    public List<string> ElementsExclusifs { get; set; } = [];

    /// <summary>Couleurs du biome.</summary>
    public required CouleursBiome Couleurs { get; set; }
}

/// <summary>Couleurs d'un biome.</summary>
public sealed class CouleursBiome
{
    /// <summary>Sol des salles du biome.</summary>
    public required string Sol { get; set; }

    /// <summary>Sol alterné des salles du biome.</summary>
    public required string SolAlterne { get; set; }

    /// <summary>Murs des salles du biome.</summary>
    public required string Murs { get; set; }
}

// ======================================================================
//  Salles (salles.json)
// ======================================================================

/// <summary>Fiche d'une salle (<c>salles.json</c>), portant plan, passages et gardien.</summary>
public sealed class FicheSalle : FicheElement
{
    /// <summary>Genre de la salle.</summary>
    public string Genre { get; set; } = "salle";

    /// <summary>Niveau de Boss auquel la salle se débloque.</summary>
    public int NiveauDeblocage { get; set; } = 1;

    /// <summary>Ordre de la salle parmi ses homologues.</summary>
    public int Ordre { get; set; }

    /// <summary>Côtés de la salle portant un passage.</summary>
    public required List<Side> Passages { get; set; }

    /// <summary>Côté de la sortie de la salle, absent si aucun.</summary>
    public Side? Sortie { get; set; }

    /// <summary>Gardien de la salle, absent si la salle n'en a pas.</summary>
    public GardienSalle? Gardien { get; set; }

    /// <summary>Plan de la salle, une chaîne par ligne.</summary>
    public required List<string> Plan { get; set; }
}

/// <summary>Gardien d'une salle.</summary>
public sealed class GardienSalle
{
    /// <summary>Boss qui garde la salle.</summary>
    public required string Boss { get; set; }
}

// ======================================================================
//  Bâtiments (batiments.json)
// ======================================================================

/// <summary>Fiche d'un bâtiment (<c>batiments.json</c>).</summary>
public sealed class FicheBatiment : FicheElement
{
    /// <summary>Coût de construction, en BM.</summary>
    public required int CoutBM { get; set; }

    /// <summary>Points de vie du bâtiment.</summary>
    public int? PointsDeVie { get; set; }

    /// <summary>Matière du bâtiment.</summary>
    public string? Matiere { get; set; }

    /// <summary>Rayon du bâtiment, en cases.</summary>
    public decimal? Rayon { get; set; }

    /// <summary>Niveau de Boss auquel le bâtiment se débloque.</summary>
    public int NiveauDeblocage { get; set; } = 1;

    /// <summary>Caractéristiques du tir du bâtiment, absentes s'il ne tire pas.</summary>
    public Tir? Tir { get; set; }
}

/// <summary>Caractéristiques d'un tir de bâtiment.</summary>
public sealed class Tir
{
    /// <summary>Dégâts infligés par le tir.</summary>
    public required int Degats { get; set; }

    /// <summary>Portée du tir.</summary>
    public required decimal Portee { get; set; }

    /// <summary>Délai avant le tir.</summary>
    public required decimal Telegraphe { get; set; }

    /// <summary>Délai entre deux tirs.</summary>
    public required decimal Recharge { get; set; }

    /// <summary>Vitesse du projectile du tir.</summary>
    public required decimal VitesseProjectile { get; set; }
}

// ======================================================================
//  Monstres (monstres.json)
// ======================================================================

/// <summary>Fiche d'un monstre (<c>monstres.json</c>).</summary>
public sealed class FicheMonstre : FicheElement
{
    /// <summary>Famille du monstre.</summary>
    public string? Famille { get; set; }

    /// <summary>Coût, en BM.</summary>
    public required int CoutBM { get; set; }

    /// <summary>Points de vie.</summary>
    public required int PointsDeVie { get; set; }

    /// <summary>Rayon du monstre, en cases.</summary>
    public required decimal Rayon { get; set; }

    /// <summary>Vitesse du monstre.</summary>
    public required decimal Vitesse { get; set; }

    /// <summary>Matière du monstre.</summary>
    public string Matiere { get; set; } = "chair";

    /// <summary>Niveau de Boss auquel le monstre se débloque.</summary>
    public int NiveauDeblocage { get; set; } = 1;

    /// <summary>Attaque de base.</summary>
    public required AttaqueMonstre Attaque { get; set; }

    /// <summary>Distance à laquelle le monstre veut se tenir, en cases.</summary>
    public decimal? DistancePreferee { get; set; }

    /// <summary>Charge du monstre.</summary>
    public ChargeMonstre? Charge { get; set; }

    /// <summary>Phase de fureur sous un seuil de PV.</summary>
    public RageMonstre? Rage { get; set; }

    /// <summary>Capacité d'invocation.</summary>
    public InvocationMonstre? Invocation { get; set; }

    /// <summary>Vue du monstre, en cases.</summary>
    public decimal? Vue { get; set; }
}

/// <summary>Attaque de base d'un monstre.</summary>
public sealed class AttaqueMonstre
{
    /// <summary>Dégâts infligés par l'attaque.</summary>
    public required int Degats { get; set; }

    /// <summary>Portée de l'attaque, en cases.</summary>
    public required decimal Portee { get; set; }

    /// <summary>Décalage de l'impact, en cases. Absent = 0.</summary>
    public decimal DecalageImpact { get; set; }

    /// <summary>Rayon de l'impact, en cases. Absent = 0.</summary>
    public decimal RayonImpact { get; set; }

    /// <summary>Délai avant l'impact.</summary>
    public required decimal Telegraphe { get; set; }

    /// <summary>Délai après l'impact.</summary>
    public required decimal Recuperation { get; set; }

    /// <summary>Délai entre deux attaques.</summary>
    public required decimal Recharge { get; set; }

    /// <summary>Vitesse du projectile de l'attaque.</summary>
    public decimal? VitesseProjectile { get; set; }

    /// <summary>Effet de l'attaque.</summary>
    public string? Effet { get; set; }

    /// <summary>Part des points de vie soignés à chaque impact.</summary>
    public int? SoinPourcent { get; set; }

    /// <summary>Capacité de sacrifice du monstre.</summary>
    public bool Sacrifice { get; set; }
}

/// <summary>Charge d'un monstre.</summary>
public sealed class ChargeMonstre
{
    /// <summary>Dégâts infligés à l'impact.</summary>
    public required int Degats { get; set; }

    /// <summary>Délai de visée avant propulsion.</summary>
    public required decimal Telegraphe { get; set; }

    /// <summary>Durée maximale de la propulsion.</summary>
    public required decimal Duree { get; set; }

    /// <summary>Vitesse de propulsion.</summary>
    public required decimal Vitesse { get; set; }

    /// <summary>Délai entre deux charges.</summary>
    public required decimal Recharge { get; set; }

    /// <summary>Portée minimale du déclenchement.</summary>
    public required decimal PorteeMin { get; set; }

    /// <summary>Portée maximale du déclenchement.</summary>
    public required decimal PorteeMax { get; set; }
}

/// <summary>Phase de fureur d'un monstre.</summary>
public sealed class RageMonstre
{
    /// <summary>Seuil de PV déclenchant la fureur, en pourcent.</summary>
    public required int SeuilPourcentPV { get; set; }

    /// <summary>Bonus de vitesse pendant la fureur, en pourcentage.</summary>
    public required int VitessePourcent { get; set; }

    /// <summary>Bonus de dégâts pendant la fureur, en pourcentage.</summary>
    public required int DegatsPourcent { get; set; }
}

/// <summary>Schéma d'invocation d'un monstre.</summary>
public sealed class InvocationMonstre
{
    /// <summary>Monstre invoqué.</summary>
    public required string Monstre { get; set; }

    /// <summary>Nombre invoqué par tirage.</summary>
    public required int Nombre { get; set; }

    /// <summary>Plafond de monstres invoqués vivants simultanément.</summary>
    public required int MaxEnVie { get; set; }

    /// <summary>Total invocable par raid.</summary>
    public required int Total { get; set; }

    /// <summary>Délai de dépôt au sol.</summary>
    public required decimal Telegraphe { get; set; }

    /// <summary>Délai entre deux invocations.</summary>
    public required decimal Recharge { get; set; }
}

// ======================================================================
//  Pièges (pieges.json)
// ======================================================================

/// <summary>Fiche d'un piège (<c>pieges.json</c>).</summary>
public sealed class FichePiege : FicheElement
{
    /// <summary>Coût, en BM.</summary>
    public required int CoutBM { get; set; }

    /// <summary>Niveau de Boss auquel le piège se débloque.</summary>
    public int NiveauDeblocage { get; set; } = 1;

    /// <summary>Ralentissement appliqué aux monstres, en pourcent.</summary>
    public int? RalentissementPourcent { get; set; }

    /// <summary>Durée du ralentissement.</summary>
    public decimal? DureeRalentissement { get; set; }

    /// <summary>Dégâts infligés.</summary>
    public int? Degats { get; set; }

    /// <summary>Dégâts infligés par seconde de contact.</summary>
    public int? DegatsParSeconde { get; set; }

    /// <summary>Délai de préparation.</summary>
    public decimal? Telegraphe { get; set; }

    /// <summary>Durée active.</summary>
    public decimal? Duree { get; set; }

    /// <summary>Délai de réarmement.</summary>
    public decimal? Rearmement { get; set; }

    /// <summary>Délai de pause du cycle.</summary>
    public decimal? Pause { get; set; }

    /// <summary>Portée de la zone ou du tir, en cases.</summary>
    public decimal? Portee { get; set; }

    /// <summary>Largeur de la zone, en cases.</summary>
    public decimal? Largeur { get; set; }

    /// <summary>Rayon du déclenchement, en cases.</summary>
    public decimal? RayonDeclenchement { get; set; }

    /// <summary>Rayon de l'explosion, en cases.</summary>
    public decimal? RayonExplosion { get; set; }

    /// <summary>Rayon du piège, en cases.</summary>
    public decimal? Rayon { get; set; }

    /// <summary>Vitesse du projectile du piège.</summary>
    public decimal? VitesseProjectile { get; set; }
}

// ======================================================================
//  Effets déclenchés (effets.json)
// ======================================================================

/// <summary>Fiche d'un effet déclenché (<c>effets.json</c>).</summary>
public sealed class FicheEffet : FicheElement
{
    /// <summary>Durée de l'effet.</summary>
    public decimal? Duree { get; set; }

    /// <summary>Ralentissement appliqué, en pourcent.</summary>
    public int? RalentissementPourcent { get; set; }

    /// <summary>Dégâts infligés.</summary>
    public int? Degats { get; set; }

    /// <summary>Rayon de l'effet, en cases.</summary>
    public decimal? Rayon { get; set; }

    /// <summary>Délai de préparation.</summary>
    public decimal? Telegraphe { get; set; }

    /// <summary>Délai entre la pose et l'effet.</summary>
    public decimal? DelaiAvantEffet { get; set; }

    /// <summary>Intervalle entre deux déclenchements.</summary>
    public decimal? Intervalle { get; set; }

    /// <summary>Dégâts infligés, en pourcentage des points de vie.</summary>
    public int? DegatsPourcentPV { get; set; }
}

// ======================================================================
//  Phase de fureur des boss
// ======================================================================

/// <summary>Phase de fureur d'un boss, déclenchée sous un seuil de PV.</summary>
public sealed class FureurBoss
{
    /// <summary>Seuil de PV déclenchant la fureur, en pourcent.</summary>
    public required int SeuilPourcentPV { get; set; }

    /// <summary>Annonce affichée à l'entrée en fureur.</summary>
    public required string Annonce { get; set; }

    /// <summary>Bonus de vitesse pendant la fureur, en pourcentage.</summary>
    public int VitessePourcent { get; set; }

    /// <summary>Bonus de dégâts pendant la fureur, en pourcentage.</summary>
    public int DegatsPourcent { get; set; }

    /// <summary>Pluie d'effets de la phase.</summary>
    public PluieBoss? Pluie { get; set; }

    /// <summary>Invocation de la phase.</summary>
    public InvocationBoss? Invocation { get; set; }

    /// <summary>Onde de la phase.</summary>
    public OndeBoss? Onde { get; set; }

    /// <summary>Effet invoqué.</summary>
    public string? Effet { get; set; }

    /// <summary>Nombre d'invocations de l'effet.</summary>
    public int? Nombre { get; set; }

    /// <summary>Rayon de dispersion, en cases.</summary>
    public decimal? Dispersion { get; set; }

    /// <summary>Délai entre deux déclenchements.</summary>
    public decimal? Recharge { get; set; }

    /// <summary>Délai avant le premier déclenchement.</summary>
    public decimal? PremierDelai { get; set; }
}
