/*
 * Holds what is needed to replay a raid exactly: seed, castle, hero loadout, concealed entries,
 * run-length compressed inputs and the declared outcome. During play each frame's input goes
 * through Record, and once the simulation ends Seal copies its result, tick, checksum and content
 * identity. ToJson and FromJson carry the replay as text, and a verifier rebuilds the setup with
 * ToSetup and feeds ExpandInputs back frame by frame.
 */
using System.Text.Json;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;
using Forteresse.Simulation.Sim;

namespace Forteresse.Simulation.Replay;

/// <summary>
/// Replay déterministe d'un raid : assez pour que n'importe qui rejoue exactement le même résultat — donc pour qu'un
/// classement pvp en ligne soit vérifiable. Les entrées sont compressées en plages (un maintien = une entrée).
/// </summary>
public sealed class RaidReplay
{
    public const int CurrentFormatVersion = 4;

    public int FormatVersion { get; set; } = CurrentFormatVersion;
    public ulong Seed { get; set; }
    public CastleData Castle { get; set; } = null!;
    public HeroLoadout Hero { get; set; } = new();
    public Dictionary<int, int> Concealed { get; set; } = new();
    public string Player { get; set; } = "";
    public DateTime RecordedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Entrées en plages [nombre de frames, entrée empaquetée] — la plage est l'unité de dispatch du rejeu.</summary>
    public List<long[]> Inputs { get; set; } = new();

    public string ContentVersion { get; set; } = "";
    public string ContentHash { get; set; } = "";
    public RaidStatus Status { get; set; }
    public DefeatReason Reason { get; set; }
    public int FinalTick { get; set; }
    public ulong Checksum { get; set; }

    /// <summary>Enregistre une entrée ; les frames identiques consécutives fusionnent.</summary>
    public void Record(SimInput input)
    {
        var packed = input.Pack();
        // Frames are compared on their packed form, so a held input only increments the last run's
        // count, and the first frame always opens a new run: three identical frames followed by a
        // different one give [[3, p], [1, q]].
        if (Inputs.Count > 0 && Inputs[^1][1] == packed)
        {
            Inputs[^1][0]++;
        }
        else
        {
            Inputs.Add(new long[] { 1, packed });
        }
    }

    /// <summary>Étale les plages sur les frames qu'elles couvrent.</summary>
    public IEnumerable<SimInput> ExpandInputs()
    {
        foreach (var run in Inputs)
        {
            var input = SimInput.Unpack(run[1]);
            // A run whose count is zero or negative yields no frames.
            for (var i = 0L; i < run[0]; i++)
            {
                yield return input;
            }
        }
    }

    public RaidSetup ToSetup() => Hero.Setup(Castle, Seed, Concealed);

    /// <summary>Scelle les résultats déclarés depuis une simulation achevée.</summary>
    public void Seal(RaidSimulation sim)
    {
        Status = sim.Status;
        Reason = sim.Reason;
        FinalTick = sim.Tick;
        Checksum = sim.Checksum();
        ContentVersion = GameContent.Current.Version;
        ContentHash = GameContent.Current.Hash;
    }

    public string ToJson() => JsonSerializer.Serialize(this, CastleData.SerializerOptions);

    /// <summary>
    /// A JSON null deserializes to null and is turned into InvalidDataException here; other
    /// malformed text throws from the serializer itself.
    /// </summary>
    public static RaidReplay FromJson(string json)
        => JsonSerializer.Deserialize<RaidReplay>(json, CastleData.SerializerOptions)
           ?? throw new InvalidDataException("Replay illisible.");
}
