/*
 * Keeps the game's server connection and falls back to the local save whenever the server cannot
 * be used. Load must run first: it builds the API client from saved settings and command-line
 * arguments. ConnectAsync then picks one of several outcomes: unreachable, incompatible, updated,
 * new player, signed out or connected. Once Online, every request goes through Call, which turns
 * losing the connection into a Lost event and a status Message. Player actions are chained through
 * one shared task, so each batch waits for the one before it; raids wait on that same task before
 * they start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;
using Forteresse.Simulation.Online;
using Godot;

namespace Forteresse.Client;

/// <summary>
/// Lien entre le client et le serveur de persistance.
///
/// Le joueur n'a pas à s'en soucier : tant que le serveur répond, ses
/// connexions, ses recrues, ses trésors et ses défenses y sont stockés
/// et suivent l'utilisateur d'un ordinateur à l'autre. S'il ne répond
/// pas, le jeu joue tout seul avec la sauvegarde locale, comme avant.
///
/// Les actions partent dans l'ordre où elles ont eu lieu, derrière une
/// file.
/// </summary>
public sealed class ServerLink
{
    public const string DefaultUrl = "https://serveur-jeu.example";
    public const string LocalUrl = "http://127.0.0.1:5080";
    public const string SettingsPath = "user://serveur.json";

    private readonly GameSession _session;
    private ServerApi? _api;
    private bool _updates;
    private ServerSettings _settings = new();
    /// <summary>
    /// Tail of the command chain. Each SendCommandsAsync call replaces it with a task that first
    /// awaits the previous value.
    /// </summary>
    private Task _commands = Task.CompletedTask;

    /// <summary>Ce qui a marché, ou la raison du silence, pour l'écran d'accueil.</summary>
    public string Message { get; private set; } = "Connexion au serveur…";

    public ServerLink(GameSession session) => _session = session;

    public bool Online { get; private set; }
    public AccountView? Account { get; private set; }

    /// <summary>Adresse du serveur retenue au démarrage.</summary>
    public string Url => _settings.Url;

    /// <summary>Version du client intégrée au build, ou null en
    /// développement (éditeur, build local) : le serveur laisse alors
    /// entrer sans vérifier, comme avant les mises à jour.</summary>
    public static string? Version { get; } = typeof(ServerLink).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "VersionClient")?.Value is string v && ClientRelease.IsVersion(v) ? v : null;

    /// <summary>Plateforme du téléchargement, celle que l'outil d'empaquetage
    /// attend dans le nom du fichier.</summary>
    public static string? Platform => OS.GetName() switch
    {
        "Windows" => "windows",
        "Linux" => "linux",
        _ => null,
    };

    /// <summary>Dossier du jeu : celui de l'exécutable.</summary>
    private static string InstallDir => Path.GetDirectoryName(OS.GetExecutablePath()) ?? ".";

    /// <summary>Code du client refusé par le serveur.</summary>
    public bool UpdateRequired { get; private set; }

    /// <summary>Etape de la mise à jour en cours, pour l'écran d'accueil.</summary>
    public Action<string, string>? UpdateProgress { get; set; }

    /// <summary>Un jeton a été lu : jeu déjà enregistré sur l'ordinateur.</summary>
    public bool HasSession => _api?.Token is not null;

    /// <summary>Dernier compte utilisé, pour le proposer au lancement.</summary>
    public string LastLogin => _settings.Login ?? "";

    public string AccountPageUrl => _settings.Url.TrimEnd('/') + "/compte/";

    private static string Device => OS.GetName() + " · " + System.Environment.MachineName;

    /// <summary>Raison du dernier refus d'action : lue et remise à
    /// nul par l'écran, pour un message plus clair que l'état rendu après.</summary>
    public string? Refusal { get; set; }

    public event Action? Changed;

    /// <summary>Le serveur ne répond plus aux actions du jeu : la connexion
    /// est retombée (jeu loin du réseau, serveur redémarré).</summary>
    public event Action<string>? Lost;
    private static JsonSerializerOptions Json => OnlineJson.Options;

    /// <summary>Lit l'adresse du serveur et un éventuel jeton gardés au
    /// chaud par un précédent démarrage sur cet ordinateur.</summary>
    public void Load(string[] args)
    {
        // An unreadable settings file is only logged, and the defaults are kept, so the game still
        // starts.
        var settings = GameSession.Global(SettingsPath);
        if (File.Exists(settings))
            try { _settings = JsonSerializer.Deserialize<ServerSettings>(File.ReadAllText(settings), Json) ?? new(); }
            catch (Exception e) { GD.Print("Réglages du serveur illisibles, réglages par défaut : " + e.Message); }

        // "--serveur=" with nothing after it gives an empty string, which is treated the same as
        // no argument.
        var explicitUrl = args.FirstOrDefault(a => a.StartsWith("--serveur="))?.Split('=', 2)[1];
        // A saved local address is replaced by the default one unless the command line names a
        // server explicitly.
        if (string.IsNullOrEmpty(explicitUrl) && _settings.Url.TrimEnd('/') == LocalUrl)
            explicitUrl = DefaultUrl;
        // Switching to a different address starts from fresh settings, so the old login and token
        // are dropped. For example, a saved local address with a token and no argument ends up at
        // DefaultUrl with no token.
        if (explicitUrl is { Length: > 0 } && explicitUrl.TrimEnd('/') != _settings.Url.TrimEnd('/'))
            _settings = new() { Url = explicitUrl };

        // The trailing slash is needed so relative request paths are resolved under the base
        // address. Each request times out after ten seconds.
        _api = new(new() { BaseAddress = new(_settings.Url.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(10) }, _settings.Token);

        // Updating is possible only outside the editor, with a valid built-in version, on Windows
        // or Linux.
        var updates = !OS.HasFeature("editor") && Version is not null && Platform is not null;
        if (updates)
        {
            _api.Client = ClientRelease.Format(Platform!, Version!);
            // Clean-up runs whenever updating is possible, even when --sans-mise-a-jour then turns
            // automatic updates off.
            ClientUpdater.CleanUp(InstallDir);
        }
        _updates = updates && !args.Contains("--sans-mise-a-jour");
        GD.Print("Version du jeu : " + (Version ?? "développement") + (_updates ? "" : " (sans mise à jour automatique)"));
    }

    private void SaveSettings() => File.WriteAllText(GameSession.Global(SettingsPath), JsonSerializer.Serialize(_settings, Json));

    /// <summary>Reprend la session sauvegardée.</summary>
    public async Task<ConnectOutcome> ConnectAsync()
    {
        ServerStatus status;
        ContentPackage package;
        try
        {
            // The status request comes before content and account, so a closed or incompatible
            // server is caught before anything else is loaded.
            status = await _api!.StatusAsync();
        }
        catch (ServerException e)
        {
            // Serveur fermé, même en lecture : compter quand même le temps passé.
            _session.Load();
            // Only a server that answered with details gets its first detail added to the message;
            // an unreachable one gets the bare message.
            Message = !e.Unreachable && e.Details.Count > 0
                ? e.Message + " " + e.Details[0]
                : e.Message;
            return ConnectOutcome.Unreachable;
        }

        if (_updates)
        {
            // A null result means the client is already compatible, so the connection continues
            // below.
            var done = await UpdateAsync(status);
            if (done is not null) return done.Value;
        }
        else if (!status.ClientCompatible)
        {
            Message = "Le client est trop ancien pour ce serveur.";
            return ConnectOutcome.Incompatible;
        }

        try
        {
            package = await _api.ContentAsync();
            // With no token, the player plays on the local save while connected but without an
            // account. A remembered login decides between asking for sign-in and account creation.
            if (_api.Token is null)
            {
                _session.Load();
                Online = true;
                Account = null;
                Message = _settings.Login is null
                    ? "Sans compte, il vous sera demandé d'en créer un."
                    : $"Déconnecté ({_settings.Login}).";
                return _settings.Login is null ? ConnectOutcome.NewPlayer : ConnectOutcome.SignedOut;
            }

            // The account is fetched under the server's content rules, and those rules stay active
            // after success.
            var account = await WithContent(package, () => _api.MeAsync());
            _settings.Login = account.Login;
            // The login is saved again; the token stays as LoginAsync left it, so a session not
            // remembered on this computer is not resumed at the next start.
            SaveSettings();
            _session.StartLive(package, account);
            Online = true;
            Account = account;
            Message = $"Connecté comme {account.Login}.";
            return ConnectOutcome.Connected;
        }
        catch (ServerException e) when (e.Status == HttpStatusCode.Unauthorized)
        {
            // Jeton périmé : inutile de le renvoyer à chaque démarrage.
            _api!.Token = null;
            _settings.Token = null;
            SaveSettings();
            _session.Load();
            Message = e.Message;
            return ConnectOutcome.SignedOut;
        }
        catch (Exception e)
        {
            _session.Load();
            Message = e is ServerException { Unreachable: true } ? "Serveur injoignable (" + _settings.Url + ")." : e.Message;
            return ConnectOutcome.Unreachable;
        }
    }

    /// <summary>Met à jour le client refusé par le serveur ; <c>null</c> laisse
    /// <see cref="ConnectAsync"/> poursuivre la session.</summary>
    private async Task<ConnectOutcome?> UpdateAsync(ServerStatus status)
    {
        if (status.ClientCompatible)
            return null;

        var title = "Téléchargement de la mise à jour";

        // Progression du fichier en cours, pas de chaque fichier : l'écran
        // en refait le compte pour ses deux barres.
        var progress = new Progress<ClientUpdateProgress>(p =>
        {
            this.UpdateProgress?.Invoke(title,
                $"{p.Files} fichier{(p.Files > 1 ? "s" : "")} : {p.Done / 1e6:0.0} / {p.Total / 1e6:0.0} Mo");
        });

        try
        {
            var updater = new ClientUpdater(_api!, InstallDir);
            var manifest = await _api!.ClientManifestAsync(Platform!);
            // The download runs on a pool thread so the calling thread stays free while files are
            // written.
            await Task.Run(() => updater.UpdateAsync(manifest, progress));
            return ConnectOutcome.Updated;
        }
        catch (Exception e)
        {
            Message = "Mise à jour impossible : " + e.Message;
            return ConnectOutcome.Incompatible;
        }
    }

    /// <summary>Charge le contenu du serveur avant l'appel : la vue de
    /// compte s'apprécie aux lois du jeu du serveur. Si l'appel échoue, le
    /// contenu précédent revient.</summary>
    private static async Task<T> WithContent<T>(ContentPackage package, Func<Task<T>> call)
    {
        var previous = GameContent.Current;
        // A unique folder per call, so two loads never share files.
        var dir = Path.Combine(Path.GetTempPath(), "forteresse-contenu-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(dir);
            // The trailing separator makes the prefix test below reject sibling folders whose
            // names only begin the same way.
            var root = Path.GetFullPath(dir) + Path.DirectorySeparatorChar;
            foreach (var (name, content) in package.Files.Where(f => !f.Key.Contains("..", StringComparison.Ordinal)))
            {
                // Rooted names or names that escape through links resolve outside root and are
                // skipped, on top of the ".." filter above.
                var path = Path.GetFullPath(Path.Combine(dir, name));
                if (!path.StartsWith(root, StringComparison.Ordinal))
                    continue;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, content);
            }
            var result = ContentLoader.Load(dir);
            // At most the first three loader errors are reported.
            if (!result.Success)
                throw new InvalidDataException("Contenu du serveur illisible : " + string.Join(" ; ", result.Errors.Take(3)));
            GameContent.Use(result.Content);
            return await call();
        }
        catch
        {
            GameContent.Use(previous);
            throw;
        }
        finally
        {
            // The temporary files are removed in every case; the content loaded from them has
            // already been read.
            Directory.Delete(dir, recursive: true);
        }
    }

    /// <summary>
    /// Returns null on success, or text to show the player. The login is saved even when remember
    /// is false, but the token is then not kept on disk.
    /// </summary>
    public async Task<string?> LoginAsync(string login, string password, bool remember)
    {
        try
        {
            var result = await _api!.LoginAsync(login, password, Device);
            _settings.Login = result.Login;
            _settings.Token = remember ? result.Token : null;
            SaveSettings();
            return null;
        }
        catch (ServerException e)
        {
            return e.Unreachable ? "Serveur injoignable (" + _settings.Url + ")." : e.Message;
        }
    }

    /// <summary>Quitte le compte : on le dit au serveur puis on oublie le jeton,
    /// pour que cet ordinateur ne reprenne pas ce qui appartient au précédent.</summary>
    public async Task LogoutAsync()
    {
        // The order matters: save locally, then push the draft while still Online, then tell the
        // server, and only then forget the token.
        _session.Save();
        await SyncDraftAsync();
        // A logout the server did not confirm is only logged; the token is forgotten locally
        // either way.
        try { if (_api?.Token is not null) await _api.LogoutAsync(); }
        catch (ServerException e) { GD.Print("Déconnexion non confirmée par le serveur : " + e.Message); }
        ForgetSession();
        Online = false;
        Account = null;
        Message = "Déconnecté.";
    }

    private void ForgetSession()
    {
        if (_api is not null) _api.Token = null;
        // The settings file is rewritten only when a token was actually stored.
        if (_settings.Token is not null)
        {
            _settings.Token = null;
            SaveSettings();
        }
    }

    /// <summary>
    /// Decides which errors mean the connection is gone: 401 or 403, 426, unreachable, 503, or a
    /// 409 whose message mentions the game content. UpdateRequired is reset by every error, so it
    /// reflects only the latest one.
    /// </summary>
    private void Handle(ServerException e)
    {
        bool unauthorized = e.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
        UpdateRequired = e.Status is HttpStatusCode.UpgradeRequired;
        bool lost = unauthorized || UpdateRequired || e.Unreachable
            || e.Status is HttpStatusCode.ServiceUnavailable
            || (e.Status is HttpStatusCode.Conflict
                && e.Message.Contains("Contenu du jeu", StringComparison.Ordinal));
        // Other errors are left to the caller. The Online check makes Lost fire once per drop, not
        // once per failed request.
        if (!lost || !Online) return;
        if (unauthorized) ForgetSession();
        Online = false;
        Message = e.Unreachable ? "Serveur injoignable (" + _settings.Url + ")." : e.Message;
        Lost?.Invoke(Message);
    }

    private async Task<T> Call<T>(Func<ServerApi, Task<T>> call)
    {
        // Offline calls fail at once with the same exception type, so callers handle a single kind
        // of error.
        if (!Online || _api is null) throw new ServerException("Le serveur n'est pas joignable.");
        try { return await call(_api); }
        catch (ServerException e) { Handle(e); throw; }
    }

    public async Task RefreshAsync()
    {
        try
        {
            // Errors are already turned into state by Handle, so a failed refresh quietly keeps
            // the current account.
            Adopt(await Call(api => api.MeAsync()));
        }
        catch (ServerException) { }
    }

    public void Adopt(AccountView account)
    {
        Account = account;
        _session.Adopt(account);
        Changed?.Invoke();
    }

    /// <summary>Envoie, dans l'ordre, ce que le joueur a fait.</summary>
    public Task SendCommandsAsync(ProfileCommand[] commands)
    {
        // Batches go out in call order because each Send awaits the batch before it.
        _commands = Send(_commands, commands);
        return _commands;
    }

    private async Task Send(Task previous, ProfileCommand[] commands)
    {
        try { await previous; }
        catch (Exception e) { GD.PushWarning("Actions non reçues par le serveur : " + e.Message); }
        try
        {
            var result = await Call(api => api.CommandsAsync(commands));
            // A partial refusal still applies the account the server returned. Refusal keeps the
            // reason until the screen clears it.
            if (result.Errors.Count > 0)
            {
                Message = "Refusé par le serveur : " + string.Join(" ; ", result.Errors);
                Refusal = Message;
            }
            Adopt(result.Account);
        }
        catch (ServerException e) { Message = e.Message; Changed?.Invoke(); }
    }

    /// <summary>Le château brouillon vit aussi en local : s'il a changé, on
    /// le renvoie en entier.</summary>
    public async Task SyncDraftAsync()
    {
        var draft = _session.Profile.Draft;
        // Does nothing offline, without a draft, or when the draft has not changed since the last
        // sync.
        if (!Online || draft is null || !_session.DraftDirty) return;

        try
        {
            var result = await Call(api => api.SaveDraftAsync(draft.Clone()));
            // The draft is marked synced only after the server accepted it, so a failure leaves it
            // to be sent again.
            _session.DraftSynced();
            Message = result.Publishable ? "Château enregistré par le serveur (publiable)."
                                       : "Château enregistré par le serveur, pas encore publiable : "
                                         + result.Issues.FirstOrDefault();
            await RefreshAsync();
        }
        catch (ServerException e)
        {
            // Unlike PublishAsync, failures are turned into a message here instead of being
            // thrown.
            Message = e.Details.Count > 0 ? e.Message + " " + e.Details[0] : e.Message;
            Changed?.Invoke();
        }
    }

    public async Task<CastleSubmitResponse> PublishAsync(CastleData draft)
    {
        // Server errors reach the caller. The draft is marked synced only after a successful
        // publish.
        var result = await Call(api => api.PublishAsync(draft.Clone()));
        _session.DraftSynced();
        await RefreshAsync();
        return result;
    }

    public Task<LadderResponse> LadderAsync() => Call(api => api.LadderAsync());

    public Task<FriendsView> FriendsAsync() => Call(api => api.FriendsAsync());
    public Task<FriendsView> AddFriendAsync(string name) => Call(api => api.AddFriendAsync(name));
    public Task<FriendsView> AcceptFriendAsync(string accountId) => Call(api => api.AcceptFriendAsync(accountId));
    public Task<FriendsView> RemoveFriendAsync(string accountId) => Call(api => api.RemoveFriendAsync(accountId));

    public async Task<RaidTicket> StartRaidAsync(string castleId, bool campaign)
    {
        // Le serveur rejoue le raid depuis le profil qu'il détient : les
        // actions faites juste avant doivent l'y avoir atteint.
        try { await _commands; }
        catch (Exception e) { GD.PushWarning("Actions non reçues par le serveur : " + e.Message); }
        return await Call(api => api.StartRaidAsync(castleId, campaign));
    }
    public Task<RaidProgressResponse> SendInputsAsync(string raidId, System.Collections.Generic.List<long[]> inputs)
        => Call(api => api.SendInputsAsync(raidId, inputs));

    public async Task<RaidResultResponse> FinishRaidAsync(string raidId, RaidFinishRequest finish)
    {
        var result = await Call(api => api.FinishRaidAsync(raidId, finish));
        // The account is adopted only when the result includes one.
        if (result.Account is not null) Adopt(result.Account);
        return result;
    }
}
