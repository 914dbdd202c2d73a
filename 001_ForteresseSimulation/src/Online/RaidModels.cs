/*
 * The bodies of an online raid: the start request and the ticket the server answers with, the
 * input batches and the rooms each one reveals, then the finish request and the result. The
 * ticket holds everything the client simulates from, so ToSetup rebuilds the server's setup.
 */
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Economy;
using Forteresse.Simulation.Sim;

namespace Forteresse.Simulation.Online;

/// <summary>Départ d'un raid sur un château classé, ou sur un château de campagne.</summary>
public sealed class RaidStartRequest
{
    public string CastleId { get; set; } = "";
    public bool Campaign { get; set; }
}

/// <summary>Un lot d'entrées, en plages [nombre, entrée empaquetée].</summary>
public sealed class RaidInputsRequest
{
    public List<long[]> Inputs { get; set; } = [];
}

/// <summary>Le raid tel que le serveur l'a ouvert : le client le joue tel quel.</summary>
public sealed class RaidTicket
{
    public string RaidId { get; set; } = "";
    /// <summary>Le château, sans le contenu des salles cachées.</summary>
    public CastleData Castle { get; set; } = null!;
    public HeroLoadout Hero { get; set; } = new();
    public ulong Seed { get; set; }
    public Dictionary<int, int> Concealed { get; set; } = [];

    public RaidSetup ToSetup() => Hero.Setup(Castle, Seed, Concealed);
}

/// <summary>Les salles que le serveur révèle en réponse à un lot.</summary>
public sealed class RaidProgressResponse
{
    public List<RoomContent> Revealed { get; set; } = [];
}

/// <summary>Fin de raid déclarée : les dernières entrées et l'issue, pour vérification.</summary>
public sealed class RaidFinishRequest
{
    public List<long[]> Inputs { get; set; } = [];
    public RaidStatus Status { get; set; }
    public int FinalTick { get; set; }
    public ulong Checksum { get; set; }
}

public sealed class RaidResultResponse
{
    /// <summary>Le compte après le raid, quand le serveur le renvoie.</summary>
    public AccountView? Account { get; set; }
}
