namespace Forteresse.Simulation.Online;

/// <summary>
/// Résultat de l'audit d'un château : les signes de falsification d'un côté, les entorses aux règles de l'autre.
/// </summary>
public sealed record CastleAuditResult(IReadOnlyList<string> Tampering, IReadOnlyList<string> Rules)
{
    /// <summary>La planche de base ne porte aucun signe de falsification.</summary>
    public bool Clean => Tampering.Count == 0;

    /// <summary>Rien à corriger, ni sur le quota, ni sur la planche.</summary>
    public bool Publishable => Tampering.Count == 0 && Rules.Count == 0;
}
