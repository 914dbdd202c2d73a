/*
 * Plain property bags that System.Text.Json fills from content files. Each member marked required
 * must appear in the JSON or deserialization throws. The other members keep their initializer when
 * absent: 1 for levels and costs, "chair" for Matiere, empty strings and lists, and 0 for order
 * and price. Sheets refer to one another by string ids, such as FicheObjet.Rarete,
 * FicheTalent.Branche and Requis, or FicheChapitre.Chateau, and nothing here checks that those ids
 * resolve. Effets is the shared bonus shape: an item holds one, customization options and talents
 * hold lists, and Modifiers.From turns each one into a Modifiers total.
 */
namespace Forteresse.Simulation.Content;

using System.Text.Json.Serialization;
using Forteresse.Simulation.Castle;

#region Monstres et héros

/// Un boss, et un mini-boss.
public sealed class FicheBoss : FicheElement
{
    /// <summary>
    /// NiveauDeblocage falls back to 1 when the sheet omits it, while every required member beside
    /// it must be present or the whole sheet fails to load.
    /// </summary>
    public int NiveauDeblocage { get; set; } = 1;
    public required int PointsDeVie { get; set; }
    public required decimal Rayon { get; set; }
    public required decimal Vitesse { get; set; }
    public required int DiviseurEtourdissement { get; set; }
    public required AttaqueMonstre Attaque { get; set; }
    public required FureurBoss Fureur { get; set; }
    /// <summary>
    /// When omitted, Matiere defaults to "chair", the same default FicheBatimentDomaine uses.
    /// </summary>
    public string Matiere { get; set; } = "chair";
    /// <summary>
    /// Vue, CoutBM and Musique are nullable, so a sheet that leaves them out stays distinguishable
    /// from one that sets them to zero or to an empty string.
    /// </summary>
    public decimal? Vue { get; set; }
    public int? CoutBM { get; set; }
    public string? Musique { get; set; }
}

public sealed class AttaqueHeros
{
    public required int Degats { get; set; }
    public required decimal Recharge { get; set; }
    /// <summary>
    /// The timing and geometry values are decimals, so fractional values from the JSON are kept
    /// exactly, while Degats stays an integer.
    /// </summary>
    public required decimal Animation { get; set; }
    public required decimal Portee { get; set; }
    public required decimal Angle { get; set; }
}

public sealed class EsquiveHeros
{
    public required decimal Duree { get; set; }
    public required decimal Recharge { get; set; }
    public required decimal Vitesse { get; set; }
}

public sealed class FureurHeros
{
    public required int Max { get; set; }
    public required int ParCoup { get; set; }
    public required int QuandTouche { get; set; }
}

public sealed class PotionsHeros
{
    public required int Nombre { get; set; }
    public required int SoinPourcent { get; set; }
    public required decimal Recharge { get; set; }
}

/// <summary>
/// Every part of the hero is required except Sons, which stays null when the sheet has no sound
/// block.
/// </summary>
public sealed class FicheHeros : FicheElement
{
    public required int PointsDeVie { get; set; }
    public required decimal Rayon { get; set; }
    public required decimal Vitesse { get; set; }
    public required AttaqueHeros Attaque { get; set; }
    public required EsquiveHeros Esquive { get; set; }
    public required FureurHeros Fureur { get; set; }
    public required PotionsHeros Potions { get; set; }
    public SonsHeros? Sons { get; set; }
}

/// Les sons du héros, par impact.
public sealed class SonsHeros
{
    /// <summary>
    /// Initialized to an empty dictionary, so a SonsHeros object without Impacts yields an empty
    /// map rather than null.
    /// </summary>
    public Dictionary<string, string> Impacts { get; set; } = new();
}

/// Les musiques, par scène.
public sealed class ReglesMusiques : FichierContenu
{
    /// <summary>
    /// All four scenes are required, so a music file missing any one of them fails to load; this is
    /// separate from the optional FicheBoss.Musique.
    /// </summary>
    public required string Menu { get; set; }
    public required string Pillage { get; set; }
    public required string MiniBoss { get; set; }
    public required string Boss { get; set; }
}

#endregion

#region Le château

/// Un seigneur du monde, et sa fiche : assez pour l'afficher, sans son château entier.
public sealed class Seigneur
{
    public required string Nom { get; set; }
    public required int Niveau { get; set; }
    public required int Stocks { get; set; }
}

/// Un château du monde, avec son seigneur, son ordre et son accroche.
public sealed class FicheChateauPnj : FichierContenu
{
    /// <summary>
    /// Ordre is 0 when absent, so castles that omit it all share the same value.
    /// </summary>
    public int Ordre { get; set; }
    public required Seigneur Seigneur { get; set; }
    public string Accroche { get; set; } = "";
    /// <summary>
    /// Seigneur only carries display values; the full castle layout lives in Chateau as a
    /// CastleData.
    /// </summary>
    public required CastleData Chateau { get; set; }
}

/// Un chateau du dépot : un brouillon, sauvegarde tel quel.
public sealed class FicheBrouillon : FichierContenu
{
    /// <summary>
    /// A draft stores its entrance and rooms directly instead of a CastleData.
    /// </summary>
    public required string Nom { get; set; }
    public required int Niveau { get; set; }
    public required EntranceData Entree { get; set; }
    /// <summary>
    /// required only demands that the key be present, so an empty Salles array still passes.
    /// </summary>
    public required List<RoomData> Salles { get; set; }
}

#endregion

#region Inventaire

public sealed class Effets
{
    /// <summary>
    /// Cible is optional and every bonus field defaults to zero, so a sheet lists only what it
    /// grants; Modifiers.From copies the bonus fields but not Cible.
    /// </summary>
    public string? Cible { get; set; }
    public int PointsDeViePourcent { get; set; }
    public int DegatsPourcent { get; set; }
    public int VitessePourcent { get; set; }
    public int RechargePourcent { get; set; }
    public int CoutPourcent { get; set; }
    public int Potions { get; set; }
    public int FureurParCoup { get; set; }
    /// <summary>
    /// Vue here is an integer count, unlike the decimal FicheBoss.Vue; once combined,
    /// Modifiers.Clamped keeps sight within −10 to MaxSightBonus.
    /// </summary>
    public int Vue { get; set; }
}

public sealed class Plafonds
{
    /// <summary>
    /// Modifiers.Clamped takes the same kind of min/max pair, and Math.Clamp throws when min
    /// exceeds max.
    /// </summary>
    public required int Min { get; set; }
    public required int Max { get; set; }
}

public sealed class FicheEmplacement
{
    public required string Id { get; set; }
    public required string Nom { get; set; }
}

public sealed class FicheRarete
{
    public required string Id { get; set; }
    public required string Nom { get; set; }
    public required string Couleur { get; set; }
    public required int PoidsButin { get; set; }
    public required int Recyclage { get; set; }
    public required List<int> EmplacementsDeGemme { get; set; }
}

public sealed class ReglesInventaire : FichierContenu
{
    public required List<FicheEmplacement> Emplacements { get; set; }
    public required List<FicheRarete> Raretes { get; set; }
    /// <summary>
    /// ObjetsDeDepart is an empty list when omitted, whereas Capacite must always be given.
    /// </summary>
    public List<string> ObjetsDeDepart { get; set; } = [];
    public required int Capacite { get; set; }
    /// Le butin d'un pillage.
    public required Butin Butin { get; set; }
    /// La pince ; null si elle est absente.
    public FichePince? Pince { get; set; }
    public required Plafonds PlafondsPourcent { get; set; }
}

public sealed class FicheObjet : FicheElement
{
    public required string Emplacement { get; set; }
    public required string Rarete { get; set; }
    /// <summary>
    /// NiveauRequis defaults to 1; Classe may be null, while Ensemble is required, so every item
    /// names a set.
    /// </summary>
    public int NiveauRequis { get; set; } = 1;
    public required string Ensemble { get; set; }
    public string? Classe { get; set; }
    /// <summary>
    /// An item holds a single Effets object, whereas customization options and talents hold lists
    /// of them.
    /// </summary>
    public required Effets Effets { get; set; }
}

#endregion

#region Personnalisation et Talents

/// Une classe du héros.
public sealed class FicheClasse
{
    public required string Id { get; set; }
    public required string Nom { get; set; }
    public required string Role { get; set; }
    public required string Ressource { get; set; }
    /// <summary>
    /// Disponible is a required boolean, so each class must state it explicitly rather than default
    /// to false.
    /// </summary>
    public required bool Disponible { get; set; }
    public string Description { get; set; } = "";
    /// <summary>
    /// Styles is an empty list when omitted.
    /// </summary>
    public List<string> Styles { get; set; } = [];
}

public sealed class ReglesClasses : FichierContenu
{
    public required List<FicheClasse> Classes { get; set; }
}

/// Une option de personnalisation et ses effets.
public sealed class OptionPersonnalisation
{
    public required string Id { get; set; }
    public required string Nom { get; set; }
    public string Description { get; set; } = "";
    /// Niveau requis.
    public int NiveauRequis { get; set; } = 1;
    /// <summary>
    /// Because each Effets entry carries its own Cible, one option can grant bonuses to several
    /// targets at once.
    /// </summary>
    public required List<Effets> Effets { get; set; }
}

/// Une branche de personnalisation.
public sealed class BranchePersonnalisation
{
    public required string Id { get; set; }
    public required string Nom { get; set; }
    public required List<OptionPersonnalisation> Options { get; set; }
}

public sealed class FichePersonnalisation : FichierContenu
{
    /// <summary>
    /// The target is set once for the whole customization file, in addition to any per-effect
    /// Cible.
    /// </summary>
    public required string Cible { get; set; }
    public required List<BranchePersonnalisation> Branches { get; set; }
}

/// Une branche de Talents.
public sealed class BrancheTalents
{
    public required string Id { get; set; }
    public required string Nom { get; set; }
    public string Description { get; set; } = "";
}

/// Un talent, un rang, un prix. Le plafond est dans les règles, pas ici.
public sealed class FicheTalent
{
    public required string Id { get; set; }
    public required string Nom { get; set; }
    /// <summary>
    /// Branche is a free string; nothing here ties it to a BrancheTalents.Id in the same file.
    /// </summary>
    public required string Branche { get; set; }
    public required int Rang { get; set; }
    public string Description { get; set; } = "";
    /// <summary>
    /// Cout is 1 when the sheet omits it.
    /// </summary>
    public int Cout { get; set; } = 1;
    /// Talents requis pour acheter celui-ci.
    public List<string> Requis { get; set; } = [];
    /// Ce que ce rang apporte.
    public required List<Effets> Effets { get; set; }
}

/// Le DAG de progression du Chateau.
public sealed class FicheTalentsChateau : FichierContenu
{
    /// Acquis sans rien dépenser.
    public required int PointsDeBase { get; set; }
    /// Par niveau gagné, en plus des `PointsDeBase`.
    public required int PointsParNiveau { get; set; }
    /// <summary>
    /// The same cap shape is used by inventory rules and the Encrage path.
    /// </summary>
    public required Plafonds PlafondsPourcent { get; set; }
    public required List<BrancheTalents> Branches { get; set; }
    public required List<FicheTalent> Talents { get; set; }
}

/// <summary>
/// Same branches, talents and caps as the castle tree, but with no point budget fields.
/// </summary>
public sealed class FicheCheminEncrage : FichierContenu
{
    public required Plafonds PlafondsPourcent { get; set; }
    public required List<BrancheTalents> Branches { get; set; }
    public required List<FicheTalent> Talents { get; set; }
}

/// Le DAG de progression du Héros.
public sealed class FicheTalentsHeros : FichierContenu
{
    /// La classe de ce héros.
    public required string Classe { get; set; }
    /// <summary>
    /// NiveauxParPoint defaults to 1, while both point counts are required.
    /// </summary>
    public int NiveauxParPoint { get; set; } = 1;
    public required int PointsDeBase { get; set; }
    public required int PointsParNiveau { get; set; }
    public required List<BrancheTalents> Branches { get; set; }
    public required List<FicheTalent> Talents { get; set; }
}
#endregion

#region Cosmétiques et campagne

public sealed class FicheCosmetique : FicheElement
{
    public required string Categorie { get; set; }
    /// <summary>
    /// Prix is 0 when absent.
    /// </summary>
    public int Prix { get; set; }
    public required string Couleur { get; set; }
    /// <summary>
    /// Couleur is required, whereas Couleur2 and Motif stay null when omitted.
    /// </summary>
    public string? Couleur2 { get; set; }
    public string? Motif { get; set; }
}

public sealed class ReglesCosmetiques : FichierContenu
{
    public int CouronnesDeDepart { get; set; }
    public int CouronnesParVictoire { get; set; }
    /// <summary>
    /// ParDefaut is required, so the rules file must list its defaults even if the object is empty.
    /// </summary>
    public required Dictionary<string, string> ParDefaut { get; set; }
}

public sealed class FicheChapitre
{
    public required string Chateau { get; set; }
    public required string Titre { get; set; }
    public string Description { get; set; } = "";
}

public sealed class FicheCampagne : FicheElement
{
    /// <summary>
    /// Ordre is 0 when absent, as in FicheChateauPnj.
    /// </summary>
    public int Ordre { get; set; }
    public required string Cote { get; set; }
    public required string Genre { get; set; }
    public required bool Disponible { get; set; }
    public required List<FicheChapitre> Chapitres { get; set; }
}

#endregion

#region Domaine

public sealed class NiveauBatimentDomaine
{
    /// <summary>
    /// A level entry holds no level number, so only its position in Niveaux tells levels apart.
    /// </summary>
    public required int Prix { get; set; }
    public required int ProductionParHeure { get; set; }
    public required int Capacite { get; set; }
}

public sealed class FicheBatimentDomaine : FicheElement
{
    public required string Ressource { get; set; }
    /// <summary>
    /// The required castle level is 1 when omitted, and Matiere defaults as it does for bosses.
    /// </summary>
    public int NiveauChateauRequis { get; set; } = 1;
    public int Ordre { get; set; }
    public string Matiere { get; set; } = "chair";
    public required List<NiveauBatimentDomaine> Niveaux { get; set; }
}

public sealed class ReglesDomaine : FichierContenu
{
    /// <summary>
    /// Three separate required percentages; nothing here checks that they add up to 100.
    /// </summary>
    public required int PartProtegeePourcent { get; set; }
    public required int PartCasseePourcent { get; set; }
    public required int PartPilleePourcent { get; set; }
    /// <summary>
    /// A single hit-point value shared by all estate buildings, since NiveauBatimentDomaine carries
    /// none.
    /// </summary>
    public required int PointsDeVieBatiment { get; set; }
}

#endregion
