/*
 * The bodies ServerApi sends and reads for accounts, the profile, the castle, the ladder and
 * friends. They are plain data written and read with OnlineJson's conventions; the server fills
 * the views, the client only shows them.
 */
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Economy;

namespace Forteresse.Simulation.Online;

// --- Requêtes ---

public sealed class RegisterRequest
{
    public string Login { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>Nom en jeu.</summary>
    public string Name { get; set; } = "";
}

public sealed class LoginRequest
{
    public string Login { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>L'appareil qui ouvre la session.</summary>
    public string Device { get; set; } = "";
}

public sealed class PasswordChangeRequest
{
    public string Login { get; set; } = "";
    public string Password { get; set; } = "";
    public string NewPassword { get; set; } = "";
}

/// <summary>Les actions du joueur, dans l'ordre où elles ont eu lieu.</summary>
public sealed class CommandRequest
{
    public List<ProfileCommand> Commands { get; set; } = [];
}

/// <summary>Demande d'ami, par nom en jeu.</summary>
public sealed class FriendRequest
{
    public string Name { get; set; } = "";
}

// --- Réponses ---

/// <summary>Corps d'une réponse d'erreur.</summary>
public sealed class ApiError
{
    public string Message { get; set; } = "";
    public List<string>? Details { get; set; }
}

public sealed class ServerStatus
{
    /// <summary>Le serveur accepte ce client tel quel.</summary>
    public bool ClientCompatible { get; set; }
}

/// <summary>Le contenu du jeu du serveur : ses fichiers, par chemin relatif.</summary>
public sealed class ContentPackage
{
    public string Version { get; set; } = "";
    public string Hash { get; set; } = "";
    public Dictionary<string, string> Files { get; set; } = [];
}

public sealed class LoginResponse
{
    public string Login { get; set; } = "";
    /// <summary>Jeton de session.</summary>
    public string Token { get; set; } = "";
}

/// <summary>Réponse à une création de compte.</summary>
public sealed class RegisterResponse;

/// <summary>Réponse sans contenu lu (déconnexion, mot de passe).</summary>
public sealed class ApiMessage;

/// <summary>Une cote telle que le serveur la montre : arrondie, avec la ligne du ladder qui la contient.</summary>
public sealed class RatingView
{
    public int Rating { get; set; }
    public int Deviation { get; set; }
    public int Games { get; set; }
    public int BandLow { get; set; }
    public int BandHigh { get; set; }
}

/// <summary>Le compte, vu du serveur.</summary>
public sealed class AccountView
{
    public string AccountId { get; set; } = "";
    public string Login { get; set; } = "";
    public PlayerProfile Profile { get; set; } = new();
    /// <summary>Cote de pilleur.</summary>
    public RatingView Raider { get; set; } = new();
    /// <summary>Le château publié et classé, ou null.</summary>
    public CastleSummary? Published { get; set; }
    public WorldView World { get; set; } = new();
    /// <summary>Messages adressés à ce compte.</summary>
    public List<HeraldMessage> Messages { get; set; } = [];
}

/// <summary>Le Royaume : ordres royaux et Héraut.</summary>
public sealed class WorldView
{
    public List<OrderView> Orders { get; set; } = [];
    public List<HeraldMessage> Herald { get; set; } = [];
}

/// <summary>Un ordre royal et son avancement.</summary>
public sealed class OrderView
{
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public OrderGoal Goal { get; set; }
    public OrderState State { get; set; }
    public int Progress { get; set; }
    public int Target { get; set; }
    /// <summary>Renommée versée à chaque contributeur.</summary>
    public int RewardRenown { get; set; }
    public DateTime EndsUtc { get; set; }
}

/// <summary>Un message du Héraut ; Personal quand il ne vise que ce joueur.</summary>
public sealed class HeraldMessage
{
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public bool Personal { get; set; }
}

/// <summary>Résultat d'un lot d'actions : les refus, et le compte après.</summary>
public sealed class CommandResponse
{
    public List<string> Errors { get; set; } = [];
    public AccountView Account { get; set; } = new();
}

/// <summary>Château reçu par le serveur (brouillon ou publication).</summary>
public sealed class CastleSubmitResponse
{
    public CastleData Castle { get; set; } = null!;
    /// <summary>Version publiée.</summary>
    public int Version { get; set; }
    public bool Publishable { get; set; }
    /// <summary>Ce qui empêche la publication.</summary>
    public List<string> Issues { get; set; } = [];
}

/// <summary>Ce qu'un château classé montre au ladder et aux amis.</summary>
public sealed class CastleSummary
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Author { get; set; } = "";
    public int Level { get; set; }
    public int Rooms { get; set; }
    /// <summary>Menace (BM).</summary>
    public int Threat { get; set; }
    public RatingView Rating { get; set; } = new();
    public int Raids { get; set; }
    /// <summary>Raids repoussés.</summary>
    public int Defenses { get; set; }
}

/// <summary>
/// Les châteaux proposés : ceux des amis, ceux de la ligne du joueur (élargie de Widenings lignes
/// jusqu'à Low–High) et ceux des lignes du dessous.
/// </summary>
public sealed class LadderResponse
{
    public RatingView Player { get; set; } = new();
    public List<LadderEntry> Friends { get; set; } = [];
    public List<LadderEntry> Castles { get; set; } = [];
    public List<LadderEntry> Lower { get; set; } = [];
    public int Low { get; set; }
    public int High { get; set; }
    public int Widenings { get; set; }
    /// <summary>Châteaux publiés par les autres joueurs, en tout.</summary>
    public int TotalCastles { get; set; }
}

/// <summary>Un château à piller, avec ce que le raid ferait gagner ou perdre.</summary>
public sealed class LadderEntry
{
    public CastleData Castle { get; set; } = null!;
    public CastleSummary Summary { get; set; } = new();
    /// <summary>Château d'un ami : raid amical, sans effet sur les cotes.</summary>
    public bool Friend { get; set; }
    public int BandLow { get; set; }
    public int WinGain { get; set; }
    public int LossCost { get; set; }
    /// <summary>Indice de défi (niveau du château sur niveau du pilleur).</summary>
    public double Challenge { get; set; }
    public int DomainEclats { get; set; }
    public int DomainEssence { get; set; }
    public int ChestEclats { get; set; }
    public int ChestEssence { get; set; }
}

/// <summary>Les amis et les demandes en cours, avec le mot du serveur sur la dernière action.</summary>
public sealed class FriendsView
{
    public string Message { get; set; } = "";
    public List<FriendEntry> Friends { get; set; } = [];
    public List<FriendEntry> Incoming { get; set; } = [];
    public List<FriendEntry> Outgoing { get; set; } = [];
}

public sealed class FriendEntry
{
    public string AccountId { get; set; } = "";
    public string Name { get; set; } = "";
    public int RaiderLevel { get; set; }
    /// <summary>Son château publié, ou null.</summary>
    public CastleSummary? Castle { get; set; }
}
