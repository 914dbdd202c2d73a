/*
 * Wraps every game-server call behind one HttpClient. The public methods name a route and a body,
 * Send turns them into a JSON request, and Exchange sends it and converts network failures and
 * error codes into ServerException. Request stamps each message with the session token when one is
 * held, the current content hash, and the client name when set. LoginAsync and LogoutAsync are the
 * only calls that change Token, so later calls pick up the new session on their own. File
 * transfers bypass Send and stream their bodies directly.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;

namespace Forteresse.Simulation.Online;

/// <summary>Échec d'un appel au serveur : injoignable, code d'erreur, ou réponse vide.</summary>
public sealed class ServerException(string message, HttpStatusCode? status = null,
    IReadOnlyList<string>? details = null, Exception? inner = null) : Exception(message, inner)
{
    /// <summary>
    /// Null means no HTTP answer came back; a success code is also possible here, when a success
    /// response had a null JSON body.
    /// </summary>
    public HttpStatusCode? Status { get; } = status;
    /// <summary>
    /// Never null: a missing details list becomes empty, so callers can enumerate it without
    /// checking.
    /// </summary>
    public IReadOnlyList<string> Details { get; } = details ?? [];
    public bool Unreachable => Status is null;   // pas de code HTTP : le serveur n'a pas répondu
}

/// <summary>Le client joueur. Aucune logique de jeu ici : le serveur simule, ordonne, récompense.</summary>
public sealed class ServerApi(HttpClient http, string? token = null)
{
    /// <summary>Jeton de session du compte, ou null.</summary>
    public string? Token { get; set; } = token;
    /// <summary>
    /// Sent as the X-Forteresse-Client header when set, and left out of requests while null.
    /// </summary>
    public string? Client { get; set; }
    public Uri? BaseAddress => http.BaseAddress;

    // --- Lecture publique ---
    public Task<ServerStatus> StatusAsync(CancellationToken ct = default) => Send<ServerStatus>(HttpMethod.Get, "api/v1/statut", null, ct);
    public Task<ContentPackage> ContentAsync(CancellationToken ct = default) => Send<ContentPackage>(HttpMethod.Get, "api/v1/contenu", null, ct);
    public Task<ClientManifest> ClientManifestAsync(string platform, CancellationToken ct = default) =>
        Send<ClientManifest>(HttpMethod.Get, $"api/v1/client/{Uri.EscapeDataString(platform)}", null, ct);

    // --- Comptes (mot de passe et jeton) ---
    public Task<RegisterResponse> RegisterAsync(string login, string password, string name = "", CancellationToken ct = default) =>
        Send<RegisterResponse>(HttpMethod.Post, "api/v1/comptes", new RegisterRequest { Login = login, Password = password, Name = name }, ct);
    public async Task<LoginResponse> LoginAsync(string login, string password, string device = "", CancellationToken ct = default)
    {
        // Token is only replaced after the server accepts the login; a failed login throws and
        // keeps the previous token.
        var r = await Send<LoginResponse>(HttpMethod.Post, "api/v1/sessions", new LoginRequest { Login = login, Password = password, Device = device }, ct).ConfigureAwait(false);
        Token = r.Token;
        return r;
    }
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // If the server rejects the logout, the exception leaves Token in place; it is cleared
        // only after a successful answer.
        await Send<ApiMessage>(HttpMethod.Delete, "api/v1/sessions", null, ct).ConfigureAwait(false);
        Token = null;
    }
    public Task<ApiMessage> ChangePasswordAsync(string login, string password, string newPassword, CancellationToken ct = default) =>
        Send<ApiMessage>(HttpMethod.Post, "api/v1/comptes/mot-de-passe", new PasswordChangeRequest { Login = login, Password = password, NewPassword = newPassword }, ct);

    /// <summary>Le compte, vu du serveur.</summary>
    public Task<AccountView> MeAsync(CancellationToken ct = default) =>
        Send<AccountView>(HttpMethod.Get, "api/v1/moi", null, ct);

    // --- Jeu ---
    public Task<CommandResponse> CommandsAsync(IEnumerable<ProfileCommand> commands, CancellationToken ct = default) =>
        Send<CommandResponse>(HttpMethod.Post, "api/v1/profil/commandes", new CommandRequest { Commands = [.. commands] }, ct);
    public Task<WorldView> WorldAsync(CancellationToken ct = default) => Send<WorldView>(HttpMethod.Get, "api/v1/monde", null, ct);
    public Task<CastleSubmitResponse> SaveDraftAsync(CastleData castle, CancellationToken ct = default) =>
        Send<CastleSubmitResponse>(HttpMethod.Put, "api/v1/chateau/brouillon", castle, ct);
    public Task<CastleSubmitResponse> PublishAsync(CastleData castle, CancellationToken ct = default) =>
        Send<CastleSubmitResponse>(HttpMethod.Post, "api/v1/chateau/publication", castle, ct);
    public Task<LadderResponse> LadderAsync(CancellationToken ct = default) => Send<LadderResponse>(HttpMethod.Get, "api/v1/pillage", null, ct);

    // --- Amis ---
    public Task<FriendsView> FriendsAsync(CancellationToken ct = default) => Send<FriendsView>(HttpMethod.Get, "api/v1/amis", null, ct);
    public Task<FriendsView> AddFriendAsync(string name, CancellationToken ct = default) =>
        Send<FriendsView>(HttpMethod.Post, "api/v1/amis", new FriendRequest { Name = name }, ct);
    public Task<FriendsView> AcceptFriendAsync(string accountId, CancellationToken ct = default) =>
        Send<FriendsView>(HttpMethod.Post, $"api/v1/amis/{Uri.EscapeDataString(accountId)}/acceptation", null, ct);
    public Task<FriendsView> RemoveFriendAsync(string accountId, CancellationToken ct = default) =>
        Send<FriendsView>(HttpMethod.Delete, $"api/v1/amis/{Uri.EscapeDataString(accountId)}", null, ct);

    // --- Raid ---
    public Task<RaidTicket> StartRaidAsync(string castleId, bool campaign = false, CancellationToken ct = default) =>
        Send<RaidTicket>(HttpMethod.Post, "api/v1/raids", new RaidStartRequest { CastleId = castleId, Campaign = campaign }, ct);
    public Task<RaidProgressResponse> SendInputsAsync(string raidId, List<long[]> inputs, CancellationToken ct = default) =>
        Send<RaidProgressResponse>(HttpMethod.Post, $"api/v1/raids/{Uri.EscapeDataString(raidId)}/entrees", new RaidInputsRequest { Inputs = inputs }, ct);
    public Task<RaidResultResponse> FinishRaidAsync(string raidId, RaidFinishRequest finish, CancellationToken ct = default) =>
        Send<RaidResultResponse>(HttpMethod.Post, $"api/v1/raids/{Uri.EscapeDataString(raidId)}/fin", finish, ct);

    /// <summary>
    /// Télécharge un fichier du client vers <paramref name="destination"/>, en signalant
    /// chaque bloc reçu.
    /// </summary>
    public async Task DownloadClientFileAsync(string platform, string path, Stream destination,
                                              Action<long>? read = null, CancellationToken ct = default)
    {
        using var request = Request(HttpMethod.Get, $"api/v1/client/{Uri.EscapeDataString(platform)}/fichier/{path}");
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather than
        // buffered, while the status code is still checked first.
        using var response = await Exchange(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // The 64 KiB buffer is reused for every read, and read is told each chunk's byte count,
        // not a running total.
        var chunk = new byte[64 * 1024];
        for (int got; (got = await body.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0; )
        {
            await destination.WriteAsync(chunk.AsMemory(0, got), ct).ConfigureAwait(false);
            read?.Invoke(got);
        }
    }

    /// <summary>Envoi du client construit par le CI, sous la clé de publication.</summary>
    public async Task<ClientManifest> PublishClientAsync(string platform, string version, Stream archive, string key,
                                                         CancellationToken ct = default)
    {
        using var request = Request(HttpMethod.Put, $"api/publication/client/{Uri.EscapeDataString(platform)}?version={Uri.EscapeDataString(version)}");
        // The publication key replaces any session token that Request put in Authorization.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        // The archive is streamed from its current position as a gzip body.
        request.Content = new StreamContent(archive);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/gzip");
        using var response = await Exchange(request, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<ClientManifest>(OnlineJson.Options, ct).ConfigureAwait(false)
               ?? throw new ServerException("Réponse vide du serveur.", response.StatusCode);
    }

    private HttpRequestMessage Request(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, path);
        if (Token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        // Every request carries the hash of the loaded content, read from GameContent at send
        // time, so a newly loaded content package is reported without rebuilding this client.
        request.Headers.Add("X-Forteresse-Contenu", GameContent.Current.Hash);
        if (Client is not null) request.Headers.Add("X-Forteresse-Client", Client);
        return request;
    }

    /// <summary>
    /// Returns the response only on a success code and leaves its disposal to the caller; on an
    /// error code it disposes the response here after reading the error.
    /// </summary>
    private async Task<HttpResponseMessage> Exchange(HttpRequestMessage request, HttpCompletionOption completion, CancellationToken ct)
    {
        HttpResponseMessage response;
        // Timeouts and cancellations that surface as TaskCanceledException are reported like
        // network failures, so they also give a ServerException with no Status.
        try { response = await http.SendAsync(request, completion, ct).ConfigureAwait(false); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // la cause et le serveur visé restent visibles pour l'utilisateur.
            throw new ServerException($"Serveur injoignable ({http.BaseAddress}) : {e.Message}", inner: e);
        }
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            ApiError? error = null;
            // An error body that is not JSON, or not shaped like ApiError, is ignored so that the
            // status code is still reported.
            try { error = await response.Content.ReadFromJsonAsync<ApiError>(OnlineJson.Options, ct).ConfigureAwait(false); }
            catch (Exception) { /* le serveur a répondu, mais pas en json. Les codes parlent quand même. */ }
            // The server's message is used when non-empty, otherwise a generic text with the
            // numeric code; for example, a 404 with an empty message gives Erreur 404 du serveur.
            throw new ServerException(error?.Message is { Length: > 0 } m ? m : $"Erreur {(int)response.StatusCode} du serveur.",
                response.StatusCode, error?.Details);
        }
    }

    private async Task<T> Send<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var request = Request(method, path);
        // The body is serialized as its runtime type with the shared options; with no body, no
        // Content is attached, as for the GET and DELETE routes here.
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: OnlineJson.Options);
        using var response = await Exchange(request, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        // A JSON null body throws instead of returning null, so callers always receive an object;
        // the ServerException then carries the success status, so Unreachable is false.
        return await response.Content.ReadFromJsonAsync<T>(OnlineJson.Options, ct).ConfigureAwait(false)
               ?? throw new ServerException("Réponse vide du serveur.", response.StatusCode);
    }
}
