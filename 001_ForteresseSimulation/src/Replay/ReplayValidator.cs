/*
 * Checks a declared raid result by re-simulating its replay from the start and comparing outcome,
 * final tick and checksum, reporting every rejection as a ReplayVerdict instead of throwing.
 */
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;
using Forteresse.Simulation.Sim;

namespace Forteresse.Simulation.Replay;

/// <summary>
/// Tick and Checksum come from the re-simulation and are zero when the replay is rejected before it
/// runs; RoomsCleared is only filled on success.
/// </summary>
public sealed record ReplayVerdict(bool Valid, string Message, RaidStatus Status, int Tick, ulong Checksum, int RoomsCleared = 0);

/// <summary>
/// Vérifie un replay en le re-simulant : le même replay rejoue à l'identique sur tout appareil. C'est la validité d'un
/// classement pvp — rien à croire sur parole. RoomsCleared est recalculé depuis la re-simulation :
/// jamais calculé par le client.
/// </summary>
public static class ReplayValidator
{
    public static ReplayVerdict Verify(RaidReplay replay)
    {
        var content = GameContent.Current;
        // Format and content are checked before anything runs, since an older format or different
        // content would not reproduce the same result.
        if (replay.FormatVersion < RaidReplay.CurrentFormatVersion)
        {
            return new ReplayVerdict(false,
                $"Replay au format {replay.FormatVersion} : il ne se rejoue plus à l'identique (format actuel {RaidReplay.CurrentFormatVersion}).",
                replay.Status, 0, 0);
        }
        if (replay.ContentHash != content.Hash)
        {
            return new ReplayVerdict(false,
                $"Contenu différent : raid joué avec le contenu {replay.ContentVersion} ({replay.ContentHash}), serveur en {content.Version} ({content.Hash}).",
                replay.Status, 0, 0);
        }

        RaidSimulation sim;
        ulong checksum;
        try
        {
            // Only InvalidDataException raised while building the setup becomes a verdict; other
            // exceptions reach the caller.
            sim = new RaidSimulation(replay.ToSetup());
        }
        catch (InvalidDataException ex)
        {
            return new ReplayVerdict(false, "Raid impossible à rejouer : " + ex.Message, replay.Status, 0, 0);
        }
        foreach (var input in replay.ExpandInputs())
        {
            // The status is checked before each step, so any input after the raid has ended fails
            // the replay, while a raid that ends on its last input passes.
            if (sim.Status != RaidStatus.Running)
            {
                return new ReplayVerdict(false, "Des entrées suivent la fin du raid.", sim.Status, sim.Tick, sim.Checksum());
            }
            sim.Step(input);
        }
        checksum = sim.Checksum();

        if (sim.Status != replay.Status)
        {
            return new ReplayVerdict(false, $"Résultat déclaré {replay.Status}, re-simulé {sim.Status}.", sim.Status, sim.Tick, checksum);
        }
        // Tick and checksum must both match exactly once the status agrees.
        if (sim.Tick != replay.FinalTick || checksum != replay.Checksum)
        {
            return new ReplayVerdict(false, "L'empreinte de la re-simulation ne correspond pas.", sim.Status, sim.Tick, checksum);
        }
        return new ReplayVerdict(true, "Raid vérifié : la re-simulation donne exactement le même résultat.", sim.Status, sim.Tick, checksum, GameRules.RoomsCleared(sim));
    }
}
