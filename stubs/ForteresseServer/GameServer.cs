/*
 * Stand-in for the game server: a plain replacement, for local play and tests, of the host that
 * ServerApi talks to and that is not part of this project. It serves every ServerApi route with
 * HttpListener on a loopback address, keeps accounts, sessions, castles, friends and raids in
 * memory, and takes every game rule from the rules library. This file holds the hosting, the
 * routing, the accounts, the profile commands, the castle, the ladder and the friends; the raids
 * are in GameServer.Raids.cs and the published client builds in GameServer.Releases.cs.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;
using Forteresse.Simulation.Maths;
using Forteresse.Simulation.Online;

namespace Forteresse.Server;

/// <summary>Un refus du serveur : le code HTTP et le corps <see cref="ApiError"/> qui l'accompagne.</summary>
internal sealed class ApiFailure(HttpStatusCode status, string message, List<string>? details = null) : Exception(message)
{
    public HttpStatusCode Status { get; } = status;
    public List<string>? Details { get; } = details;
}

/// <summary>Un compte tenu en mémoire : mot de passe salé et haché, profil, cotes et amis.</summary>
internal sealed class Account
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public required string Login { get; init; }
    public required PlayerProfile Profile { get; init; }
    public byte[] Salt { get; set; } = [];
    public byte[] Hash { get; set; } = [];
    /// <summary>Cote de pilleur.</summary>
    public Rating Raider { get; } = new();
    /// <summary>Cote du château publié.</summary>
    public Rating Castle { get; } = new();
    public int Raids { get; set; }
    public int Defenses { get; set; }
    public HashSet<string> Friends { get; } = [];
}

/// <summary>
/// Le serveur de jeu de remplacement : <see cref="Start"/> l'ouvre sur une adresse locale,
/// <see cref="Stop"/> le ferme. Tout son état vit en mémoire, sauf les builds du client publiés.
/// </summary>
public sealed partial class GameServer : IDisposable
{
    private const int HashIterations = 100_000;
    /// <summary>Un seul verrou pour tout l'état : les requêtes passent une à une, téléchargements de fichiers à part.</summary>
    private readonly object _lock = new();
    private readonly Dictionary<string, Account> _accounts = [];
    /// <summary>Jeton de session → identifiant de compte.</summary>
    private readonly Dictionary<string, string> _sessions = [];
    /// <summary>Demandes d'ami en attente de réponse, par identifiants de compte.</summary>
    private readonly HashSet<(string From, string To)> _requests = [];
    private HttpListener? _listener;

    /// <param name="clientDir">Dossier des builds du client publiés (un sous-dossier et un manifeste par plateforme) ; un dossier temporaire sinon.</param>
    /// <param name="publicationKey">Seule clé acceptée pour publier un client ; sans clé, toute publication est refusée.</param>
    public GameServer(string? clientDir = null, string? publicationKey = null)
    {
        _clientDir = Path.GetFullPath(clientDir ?? Path.Combine(Path.GetTempPath(), "forteresse-client-" + Guid.NewGuid().ToString("N")));
        _publicationKey = publicationKey;
        LoadManifests();
    }

    /// <summary>Le Royaume : ordres royaux et Héraut, les mêmes pour tous les comptes.</summary>
    public WorldView World { get; set; } = new();

    /// <summary>L'heure du serveur (UTC) : production, cotes, durée des tickets et horloge des raids.</summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    /// <summary>Écoute sur <paramref name="url"/> (par exemple http://127.0.0.1:5123), adresse de boucle locale seulement.</summary>
    public void Start(string url)
    {
        var uri = new Uri(url);
        if (!uri.IsLoopback)
            throw new ArgumentException($"Le serveur de remplacement n'écoute qu'en local, pas sur {uri.Host}.", nameof(url));
        var listener = new HttpListener();
        listener.Prefixes.Add(uri.GetLeftPart(UriPartial.Authority) + "/");
        listener.Start();
        _listener = listener;
        _ = Task.Run(() => Listen(listener));
    }

    public void Stop()
    {
        _listener?.Close();
        _listener = null;
    }

    public void Dispose() => Stop();

    private async Task Listen(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Serve(context));
        }
    }

    private void Serve(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var request = context.Request;
            var path = request.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            // Files stream outside the lock; everything else is answered, JSON included, under it.
            if (path is ["api", "v1", "client", var platform, "fichier", .. var file] && request.HttpMethod == "GET")
                SendFile(response, platform, string.Join('/', file));
            else
                lock (_lock) Reply(response, Route(request, path));
        }
        catch (Exception e)
        {
            var (status, message, details) = e switch
            {
                ApiFailure f => (f.Status, f.Message, f.Details),
                JsonException or InvalidDataException => (HttpStatusCode.BadRequest, "Requête illisible : " + e.Message, null),
                _ => (HttpStatusCode.InternalServerError, "Erreur interne du serveur.", null),
            };
            if (status == HttpStatusCode.InternalServerError) Console.Error.WriteLine(e);
            try { Reply(response, new ApiError { Message = message, Details = details }, status); }
            catch (Exception) { /* la réponse était déjà partie : le client verra la coupure */ }
        }
        finally
        {
            try { response.Close(); } catch (Exception) { }
        }
    }

    private static void Reply(HttpListenerResponse response, object body, HttpStatusCode status = HttpStatusCode.OK)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), OnlineJson.Options);
        response.StatusCode = (int)status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
    }

    private static T Body<T>(HttpListenerRequest request) =>
        JsonSerializer.Deserialize<T>(request.InputStream, OnlineJson.Options) ?? throw Refused(HttpStatusCode.BadRequest, "Requête vide.");

    private static ApiFailure Refused(HttpStatusCode status, string message, List<string>? details = null) => new(status, message, details);

    private object Route(HttpListenerRequest request, string[] path)
    {
        var method = request.HttpMethod;
        if (path is ["api", "publication", "client", var target] && method == "PUT")
            return PublishClient(request, target);
        if (path is not ["api", "v1", .. var route])
            throw Refused(HttpStatusCode.NotFound, "Adresse inconnue du serveur.");

        switch (method, route)
        {
            case ("GET", ["statut"]):
                return new ServerStatus { ClientCompatible = Compatible(request.Headers[ClientRelease.Header]) };
            case ("GET", ["contenu"]):
                var content = GameContent.Current;
                return new ContentPackage { Version = content.Version, Hash = content.Hash, Files = new(content.Files) };
            case ("GET", ["client", var platform]):
                return ManifestOf(platform);
        }

        // Past the public reads, a client the server refuses is told to update (ServerLink reads 426).
        if (!Compatible(request.Headers[ClientRelease.Header]))
            throw Refused(HttpStatusCode.UpgradeRequired, "Cette version du jeu n'est plus acceptée : mettez-la à jour.");
        switch (method, route)
        {
            case ("POST", ["comptes"]):
                return Register(Body<RegisterRequest>(request));
            case ("POST", ["comptes", "mot-de-passe"]):
                var change = Body<PasswordChangeRequest>(request);
                if (change.NewPassword.Length == 0) throw Refused(HttpStatusCode.BadRequest, "Le nouveau mot de passe est vide.");
                SetPassword(CheckPassword(change.Login, change.Password), change.NewPassword);
                return new ApiMessage();
            case ("POST", ["sessions"]):
                var login = Body<LoginRequest>(request);
                var account = CheckPassword(login.Login, login.Password);
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                _sessions[token] = account.Id;
                return new LoginResponse { Login = account.Login, Token = token };
        }

        var me = Caller(request, out var session);
        // A client playing with other content than the server's is out of date (ServerLink reads this 409).
        if (request.Headers[OnlineJson.ContentHeader] is { } hash && hash != GameContent.Current.Hash)
            throw Refused(HttpStatusCode.Conflict, "Contenu du jeu différent de celui du serveur : relancez le jeu.");
        var now = Clock();
        switch (method, route)
        {
            case ("DELETE", ["sessions"]):
                _sessions.Remove(session);
                return new ApiMessage();
            case ("GET", ["moi"]):
                return View(me);
            case ("GET", ["monde"]):
                return World;
            case ("POST", ["profil", "commandes"]):
                // Each command is applied in order; the refused ones are reported, the others stay applied.
                // A name another player holds is refused, as at account creation.
                var errors = Body<CommandRequest>(request).Commands
                    .Select(c => c.Kind == ProfileCommand.Rename && FindName((c.Id ?? "").Trim()) is { } holder && holder != me
                        ? "ce nom en jeu est déjà pris" : ProfileCommands.Apply(me.Profile, c, now)).OfType<string>().ToList();
                return new CommandResponse { Errors = errors, Account = View(me) };
            case ("PUT", ["chateau", "brouillon"]):
                return SaveDraft(me, Body<CastleData>(request));
            case ("POST", ["chateau", "publication"]):
                return Publish(me, Body<CastleData>(request), now);
            case ("GET", ["pillage"]):
                return Ladder(me, now);
            case ("GET", ["amis"]):
                return Friends(me);
            case ("POST", ["amis"]):
                return AddFriend(me, Body<FriendRequest>(request).Name.Trim());
            case ("POST", ["amis", var id, "acceptation"]):
                return AcceptFriend(me, id);
            case ("DELETE", ["amis", var id]):
                return RemoveFriend(me, id);
            case ("POST", ["raids"]):
                return StartRaid(me, Body<RaidStartRequest>(request), now);
            case ("POST", ["raids", var id, "entrees"]):
                return SendInputs(me, id, Body<RaidInputsRequest>(request).Inputs);
            case ("POST", ["raids", var id, "fin"]):
                return FinishRaid(me, id, Body<RaidFinishRequest>(request));
        }
        throw Refused(HttpStatusCode.NotFound, "Adresse inconnue du serveur.");
    }

    // ---------------------------------------------------------------- comptes

    private Account? FindLogin(string login) =>
        _accounts.Values.FirstOrDefault(a => string.Equals(a.Login, login, StringComparison.OrdinalIgnoreCase));

    private Account? FindName(string name) =>
        _accounts.Values.FirstOrDefault(a => string.Equals(a.Profile.Name, name, StringComparison.OrdinalIgnoreCase));

    private RegisterResponse Register(RegisterRequest r)
    {
        var login = r.Login.Trim();
        var name = string.IsNullOrWhiteSpace(r.Name) ? login : r.Name.Trim();
        if (login.Length == 0 || r.Password.Length == 0)
            throw Refused(HttpStatusCode.BadRequest, "Le login et le mot de passe sont requis.");
        if (name.Length > ProfileCommands.MaxNameLength)
            throw Refused(HttpStatusCode.BadRequest, $"Nom en jeu trop long ({ProfileCommands.MaxNameLength} caractères au plus).");
        if (FindLogin(login) is not null) throw Refused(HttpStatusCode.Conflict, "Ce login est déjà pris.");
        if (FindName(name) is not null) throw Refused(HttpStatusCode.Conflict, "Ce nom en jeu est déjà pris.");

        // A new profile gets what the client gives a new player: the starter castle, items and crowns.
        var now = Clock();
        var profile = new PlayerProfile { Name = name };
        profile.Draft = CastleLibrary.StarterDraft(name);
        Armory.EnsureStarterItems(profile, now);
        Cosmetics.EnsureStarterCrowns(profile);
        CastleProgress.Normalize(profile);
        var account = new Account { Login = login, Profile = profile };
        SetPassword(account, r.Password);
        _accounts[account.Id] = account;
        return new RegisterResponse();
    }

    private static byte[] HashOf(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, HashIterations, HashAlgorithmName.SHA256, 32);

    private static void SetPassword(Account account, string password)
    {
        account.Salt = RandomNumberGenerator.GetBytes(16);
        account.Hash = HashOf(password, account.Salt);
    }

    private Account CheckPassword(string login, string password) =>
        FindLogin(login.Trim()) is { } a && CryptographicOperations.FixedTimeEquals(HashOf(password, a.Salt), a.Hash)
            ? a : throw Refused(HttpStatusCode.Unauthorized, "Login ou mot de passe incorrect.");

    /// <summary>Le compte du jeton de session de la requête ; 401 s'il manque ou est inconnu.</summary>
    private Account Caller(HttpListenerRequest request, out string token)
    {
        var header = request.Headers["Authorization"] ?? "";
        token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..].Trim() : "";
        return _sessions.TryGetValue(token, out var id) ? _accounts[id]
            : throw Refused(HttpStatusCode.Unauthorized, "Session inconnue ou expirée : reconnectez-vous.");
    }

    private AccountView View(Account a) => new()
    {
        AccountId = a.Id, Login = a.Login, Profile = a.Profile, Raider = RatingOf(a.Raider),
        Published = Summary(a), World = World,
    };

    private static RatingView RatingOf(Rating r)
    {
        var low = Glicko2.BandOf(r.Rounded, Glicko2.BandWidth);
        return new()
        {
            Rating = r.Rounded, Deviation = (int)Math.Round(r.Deviation), Games = r.Games,
            BandLow = low, BandHigh = low + Glicko2.BandWidth - 1,
        };
    }

    private static CastleSummary? Summary(Account a) => a.Profile.Published is not { } c ? null : new()
    {
        Id = c.Id, Name = c.Name, Author = a.Profile.Name, Level = c.Level, Rooms = c.RoomCount,
        Threat = CastleRules.TotalCost(c), Rating = RatingOf(a.Castle), Raids = a.Raids, Defenses = a.Defenses,
    };

    // ---------------------------------------------------------------- château

    private static CastleAuditResult Audit(Account a, CastleData castle) =>
        CastleAudit.Check(castle, a.Profile.CastleTrack.Level, a.Profile.EncrageStones, a.Profile.Domain.Select(b => b.Id).ToList());

    /// <summary>Garde tout brouillon cohérent ; seul un brouillon falsifié est refusé.</summary>
    private static CastleSubmitResponse SaveDraft(Account a, CastleData castle)
    {
        var audit = Audit(a, castle);
        if (!audit.Clean)
            throw Refused(HttpStatusCode.UnprocessableEntity, "Château refusé par le serveur.", [.. audit.Tampering]);
        a.Profile.Draft = castle;
        CastleProgress.Sync(a.Profile);
        return new() { Castle = castle, Version = a.Profile.Published?.Version ?? 0, Publishable = audit.Publishable, Issues = [.. audit.Rules] };
    }

    private static CastleSubmitResponse Publish(Account a, CastleData castle, DateTime now)
    {
        var audit = Audit(a, castle);
        if (!audit.Publishable)
            throw Refused(HttpStatusCode.UnprocessableEntity, "Château non publiable.", [.. audit.Tampering, .. audit.Rules]);
        a.Profile.Draft = castle;
        var published = GameRules.Publish(a.Profile, castle, now);
        return new() { Castle = published, Version = published.Version, Publishable = true };
    }

    // ---------------------------------------------------------------- pillage

    /// <summary>Les châteaux des amis, la ligne du joueur (élargie jusqu'à trouver) et les lignes du dessous.</summary>
    private LadderResponse Ladder(Account me, DateTime now)
    {
        var others = _accounts.Values.Where(o => o != me && o.Profile.Published is not null).ToList();
        var strangers = others.Where(o => !me.Friends.Contains(o.Id)).ToList();
        var pick = RatingLadder.Pick(me.Raider.Rounded, strangers, o => o.Castle.Rounded, Glicko2.BandWidth);
        return new()
        {
            Player = RatingOf(me.Raider),
            Friends = others.Where(o => me.Friends.Contains(o.Id)).Select(o => Entry(me, o, true, now)).ToList(),
            Castles = pick.Items.Select(o => Entry(me, o, false, now)).ToList(),
            Lower = strangers.Where(o => o.Castle.Rounded < pick.Low).OrderByDescending(o => o.Castle.Rounded)
                .Take(20).Select(o => Entry(me, o, false, now)).ToList(),
            Low = pick.Low, High = pick.High, Widenings = pick.Widenings, TotalCastles = others.Count,
        };
    }

    private static LadderEntry Entry(Account me, Account owner, bool friend, DateTime now)
    {
        var castle = owner.Profile.Published!;
        var (win, loss) = Glicko2.Stakes(me.Raider, owner.Castle, now);
        var domain = Domain.Sum(Domain.BreakPlan(owner.Profile, now).Values);
        var chests = Domain.Sum(Domain.ChestPlan(owner.Profile, now).Values);
        return new()
        {
            Castle = Concealment.Mask(castle), Summary = Summary(owner)!, Friend = friend,
            BandLow = Glicko2.BandOf(owner.Castle.Rounded, Glicko2.BandWidth),
            WinGain = friend ? 0 : win, LossCost = friend ? 0 : loss,
            Challenge = Curves.ChallengeIndex(castle.Level, me.Profile.Raider.Level).ToDouble(),
            DomainEclats = domain.Eclats, DomainEssence = domain.Essence,
            ChestEclats = chests.Eclats, ChestEssence = chests.Essence,
        };
    }

    // ---------------------------------------------------------------- amis

    private FriendsView Friends(Account me, string message = "") => new()
    {
        Message = message,
        Friends = me.Friends.Select(id => FriendOf(_accounts[id])).ToList(),
        Incoming = _requests.Where(q => q.To == me.Id).Select(q => FriendOf(_accounts[q.From])).ToList(),
        Outgoing = _requests.Where(q => q.From == me.Id).Select(q => FriendOf(_accounts[q.To])).ToList(),
    };

    private static FriendEntry FriendOf(Account a) =>
        new() { AccountId = a.Id, Name = a.Profile.Name, RaiderLevel = a.Profile.Raider.Level, Castle = Summary(a) };

    private FriendsView AddFriend(Account me, string name)
    {
        var other = FindName(name) ?? throw Refused(HttpStatusCode.NotFound, $"Aucun joueur ne s'appelle « {name} ».");
        if (other == me) throw Refused(HttpStatusCode.BadRequest, "Vous ne pouvez pas vous ajouter vous-même.");
        if (me.Friends.Contains(other.Id)) return Friends(me, $"{other.Profile.Name} fait déjà partie de vos amis.");
        // A request the other player had already sent is simply accepted.
        if (_requests.Contains((other.Id, me.Id))) return AcceptFriend(me, other.Id);
        _requests.Add((me.Id, other.Id));
        return Friends(me, $"Demande envoyée à {other.Profile.Name}.");
    }

    private FriendsView AcceptFriend(Account me, string id)
    {
        if (!_requests.Remove((id, me.Id))) throw Refused(HttpStatusCode.NotFound, "Aucune demande de ce joueur.");
        var other = _accounts[id];
        me.Friends.Add(other.Id);
        other.Friends.Add(me.Id);
        return Friends(me, $"{other.Profile.Name} fait désormais partie de vos amis.");
    }

    /// <summary>Retire un ami, refuse une demande reçue ou annule une demande envoyée.</summary>
    private FriendsView RemoveFriend(Account me, string id)
    {
        var name = _accounts.GetValueOrDefault(id)?.Profile.Name ?? throw Refused(HttpStatusCode.NotFound, "Joueur inconnu.");
        var message = me.Friends.Remove(id) && _accounts[id].Friends.Remove(me.Id) ? $"{name} ne fait plus partie de vos amis."
            : _requests.Remove((id, me.Id)) ? $"Demande de {name} refusée."
            : _requests.Remove((me.Id, id)) ? $"Demande à {name} annulée."
            : throw Refused(HttpStatusCode.NotFound, $"{name} n'est ni un ami ni une demande en cours.");
        return Friends(me, message);
    }
}
