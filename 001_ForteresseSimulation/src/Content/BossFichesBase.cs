namespace Forteresse.Simulation.Content;

/// <summary>
/// Pluie d'effets invoqués par un boss pendant sa phase de fureur.
/// </summary>
public sealed class PluieBoss
{
    /// <summary>Effet invoqué pendant la pluie.</summary>
    public required string Effet { get; set; }

    /// <summary>Nombre d'invocations de l'effet par pluie.</summary>
    public required int Nombre { get; set; }

    /// <summary>Rayon de dispersion des invocations, en cases.</summary>
    public required decimal Dispersion { get; set; }

    /// <summary>Délai entre deux pluies.</summary>
    public required decimal Recharge { get; set; }

    /// <summary>Délai avant le premier déclenchement.</summary>
    public required decimal PremierDelai { get; set; }
}

/// <summary>Schéma d'invocation d'un monstre par un boss.</summary>
public sealed class InvocationBoss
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

    /// <summary>Délai avant la première invocation en phase de fureur.</summary>
    public required decimal PremierDelai { get; set; }
}

/// <summary>Onde d'un boss, répétée pendant sa phase de fureur.</summary>
public sealed class OndeBoss
{
    /// <summary>Nom affiché.</summary>
    public required string Nom { get; set; }

    /// <summary>Dégâts infligés.</summary>
    public required int Degats { get; set; }

    /// <summary>Rayon d'impact, en cases.</summary>
    public required decimal Rayon { get; set; }

    /// <summary>Délai de visée avant l'impact.</summary>
    public required decimal Telegraphe { get; set; }

    /// <summary>Délai entre deux tirs.</summary>
    public required decimal Recharge { get; set; }

    /// <summary>Délai avant le premier tir en phase de fureur.</summary>
    public required decimal PremierDelai { get; set; }

    /// <summary>Ralentissement imposé par l'impact, en pourcent (0 = aucun).</summary>
    public int RalentissementPourcent { get; set; }

    /// <summary>Durée du ralentissement.</summary>
    public decimal DureeRalentissement { get; set; }
}
