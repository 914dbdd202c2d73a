/*
 * The client's online mode (issue: the game server's stand-in): each test starts the stand-in
 * (stubs/ForteresseServer) in this process on a free loopback port, makes its accounts through
 * ServerApi as the account page would, then drives the real client against it with --serveur=.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Forteresse.Server;
using Forteresse.Simulation.Economy;
using Forteresse.Simulation.Online;
using Godot;
using Xunit;

namespace Forteresse.Client.Tests;

public sealed class OnlineTests : IDisposable
{
    private const string PublicationKey = "cle-de-test";
    private readonly GameServer _server = new(publicationKey: PublicationKey) { World = Kingdom() };
    private readonly string _url;

    public OnlineTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _server.Start(_url);
    }

    public void Dispose() => _server.Stop();

    private static WorldView Kingdom() => new()
    {
        Orders = [new() { Title = "Ordre du Roi", Description = "Tenir les murs.", Goal = OrderGoal.Defenses, Target = 10, Progress = 3, EndsUtc = DateTime.UtcNow.AddDays(2) }],
        Herald = [new() { Title = "Le Héraut parle", Text = "La saison commence." }],
    };

    /// <summary>Creates an account on the stand-in and returns a client API logged into it.</summary>
    private ServerApi Player(string login, string password = "secret")
    {
        var api = new ServerApi(new HttpClient { BaseAddress = new(_url + "/") });
        api.RegisterAsync(login, password).GetAwaiter().GetResult();
        api.LoginAsync(login, password).GetAwaiter().GetResult();
        return api;
    }

    /// <summary>Starts the client on this server, with <paramref name="api"/>'s session saved as a previous start would.</summary>
    private ClientRun Client(ServerApi? api, params string[] args)
    {
        var settings = new ServerSettings { Url = _url, Token = api?.Token };
        var run = new ClientRun(new Dictionary<string, string> { ["serveur.json"] = JsonSerializer.Serialize(settings, OnlineJson.Options) },
            ["--serveur=" + _url, .. args]);
        // A window large enough for the architect's side panel and the launch button (the default 1152 × 648 cuts them).
        run.Tree.Root.Size = new Vector2I(1600, 900);
        return run;
    }

    /// <summary>Creates a player whose starter castle is published on the stand-in.</summary>
    private ServerApi Architect(string login)
    {
        var api = Player(login);
        api.PublishAsync(api.MeAsync().GetAwaiter().GetResult().Profile.Draft!).GetAwaiter().GetResult();
        return api;
    }

    /// <summary>Changes an account on the stand-in directly, as its game master would.</summary>
    private void Grant(string login, Action<PlayerProfile> change)
    {
        var accounts = (System.Collections.IDictionary)typeof(GameServer).GetField("_accounts", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_server)!;
        foreach (var account in accounts.Values)
            if ((string)account.GetType().GetProperty("Login")!.GetValue(account)! == login)
                change((PlayerProfile)account.GetType().GetProperty("Profile")!.GetValue(account)!);
    }

    /// <summary>The button <paramref name="text"/> on the friends list's row of <paramref name="name"/>.</summary>
    private static Button RowButton(ClientRun run, string name, string text) =>
        run.All<Label>().First(l => l.Text == name && l.IsVisibleInTree()).GetParent().GetParent().GetChildren().OfType<Button>().First(b => b.Text.Contains(text, StringComparison.OrdinalIgnoreCase));

    private static ServerSettings Settings(ClientRun run) =>
        JsonSerializer.Deserialize<ServerSettings>(File.ReadAllText(Path.Combine(run.UserDir, "serveur.json")), OnlineJson.Options)!;

    /// <summary>The text is on screen, rich labels (orders, herald, account) included.</summary>
    private static bool Reads(ClientRun run, string text) =>
        run.Shows(text) || run.All<RichTextLabel>().Any(l => l.IsVisibleInTree() && l.GetParsedText().Contains(text, StringComparison.OrdinalIgnoreCase));

    [Fact]
    public void ASavedTokenReachesTheOnlineMenuWithTheAccountAndTheKingdomThenLogsOut()
    {
        var api = Architect("aline");
        var run = Client(api);
        run.Until(() => run.Has<MenuScreen>() && Reads(run, "Ordre du Roi"));
        Assert.True(run.One<Main>().Session.Live);
        Assert.True(run.Shows("Cote 1500"));
        Assert.True(run.Shows("Château publié"));
        Assert.True(run.Shows("Cote du château"));
        Assert.True(Reads(run, "Le Héraut parle"));
        run.Click(run.Button("Compte"));
        Assert.True(Reads(run, "Identifiant : aline"));

        run.Click(run.Button("Se déconnecter"));
        run.Until(() => run.Has<LoginScreen>());
        Assert.False(run.One<Main>().Session.Live);
        Assert.Null(Settings(run).Token);
        var refused = Assert.Throws<ServerException>(() => api.MeAsync().GetAwaiter().GetResult());
        Assert.Equal(HttpStatusCode.Unauthorized, refused.Status);
    }

    [Fact]
    public void TheLoginFormRefusesAnEmptyFieldShowsTheServersRefusalAndLogsIn()
    {
        Player("bruno", "rempart");
        var run = Client(null);
        run.Until(() => run.Has<LoginScreen>());
        var fields = run.All<LineEdit>().ToList();
        run.Click(run.Button("Se connecter"));
        Assert.True(run.Shows("Entrez votre identifiant et votre mot de passe."));
        run.Click(fields[0]);
        run.Type("bruno");
        run.Click(fields[1]);
        run.Type("faux");
        run.Key(Key.Enter);
        run.Until(() => run.Shows("Login ou mot de passe incorrect."));
        Assert.Equal("", fields[1].Text);
        // Not remembered on this computer: the session goes live but its token is not written.
        run.Click(run.One<CheckBox>());
        run.Type("rempart");
        run.Key(Key.Enter);
        run.Until(() => run.Has<MenuScreen>());
        var session = run.One<Main>().Session;
        Assert.True(session.Live);
        Assert.Equal("bruno", session.Server.Account!.Login);
        Assert.Null(Settings(run).Token);
    }

    [Fact]
    public void APlayersActionsGoToTheServerAsCommandsAndTheAccountComesBack()
    {
        var api = Player("carla");
        Grant("carla", p => p.PowerStones = 5);
        var run = Client(api, "--screen=inventaire");
        run.Until(() => run.Has<InventoryScreen>());
        // Meanwhile, on another computer, the player renames the hero.
        api.CommandsAsync([ProfileCommand.Of("nom", id: "Carla")]).GetAwaiter().GetResult();
        var session = run.One<Main>().Session;

        // Armory and forge: the starter piece is taken off, then strengthened.
        run.Click(run.One<ItemCell>());
        run.Click(run.Button("Retirer"));
        run.Click(run.Button("Renforcer"));
        run.Until(() => session.Profile.Name == "Carla");
        // Talents: the Shield branch's first talent (first column, first row of the tree).
        run.Key(Key.T);
        run.Until(() => run.Has<TalentScreen>());
        var tree = run.One<TalentTreeView>();
        run.Frames(2);
        run.Click(tree.GetGlobalRect().Position + new Vector2(tree.Size.X / 4, 104));
        // Kit: the second spell goes on the first key (the two swap).
        run.Key(Key.H);
        run.Until(() => run.Has<HeroSelectScreen>());
        run.Click(run.All<OptionButton>().First());
        run.Click(run.All<Button>().Last(b => b.Text.StartsWith("Moulinet") && b.IsVisibleInTree()));
        // Domain: the mine was already built from the other computer, so the server refuses it.
        api.CommandsAsync([ProfileCommand.Of("batiment-acheter", id: "mine-d-eclats")]).GetAwaiter().GetResult();
        run.Key(Key.D);
        run.Until(() => run.Has<DomainScreen>());
        run.Click(run.Button("Construire"));
        run.Until(() => run.All<Label>().Any(l => l.TooltipText.StartsWith("Refusé par le serveur")));
        Assert.True(run.Shows("Récolter"));
        // Cosmetics: obsidian walls bought and worn.
        run.Key(Key.B);
        run.Until(() => run.Has<CosmeticsScreen>());
        run.Click(run.Button("Acheter"));

        // Every action reached the server's account.
        run.Until(() => api.MeAsync().GetAwaiter().GetResult().Profile.OwnedCosmetics.Contains("murs-d-obsidienne"));
        var server = api.MeAsync().GetAwaiter().GetResult().Profile;
        Assert.Empty(server.Equipped);
        Assert.Equal(1, server.Inventory[0].Upgrade);
        Assert.Equal(["peau-de-fer"], server.HeroTalents["rempart"]);
        Assert.Equal("moulinet", server.Spells["rempart"][0]);
        Assert.Equal("murs-d-obsidienne", server.Draft!.Appearance["murs"]);
    }

    [Fact]
    public void TheArchitectDraftIsSyncedOnLeavingAndPublishedAndARefusalShowsTheAudit()
    {
        var api = Player("dora");
        Grant("dora", p => p.CastleTrack.Level = 3);
        var run = Client(api, "--screen=architecte");
        run.Until(() => run.Has<ArchitectScreen>());
        run.Click(run.All<LineEdit>().First(l => l.Text == "Forteresse de dora"));
        run.Type("x");
        run.Click(run.Button("Accueil"));
        run.Until(() => api.MeAsync().GetAwaiter().GetResult().Profile.Draft!.Name == "Forteresse de dorax");

        run.Key(Key.C);
        run.Until(() => run.Has<ArchitectScreen>());
        run.Click(run.Button("Publier"));
        run.Until(() => Reads(run, "publié par le serveur en version 1"));
        Assert.Equal("Forteresse de dorax", api.MeAsync().GetAwaiter().GetResult().Profile.Published!.Name);
        // An edit after publishing is sent on leaving too, and the architect opens on it.
        run.Click(run.All<LineEdit>().First(l => l.Text == "Forteresse de dorax"));
        run.Type("y");
        run.Click(run.Button("Accueil"));
        run.Until(() => api.MeAsync().GetAwaiter().GetResult().Profile.Draft!.Name == "Forteresse de doraxy");
        run.Key(Key.C);
        run.Until(() => run.Has<ArchitectScreen>());
        Assert.Equal("Forteresse de doraxy", run.One<ArchitectScreen>().Draft.Name);

        // The server's record of the castle's essence is lowered: the level-3 castle no longer passes its audit.
        Grant("dora", p => p.CastleTrack.Level = 1);
        run.Click(run.Button("Publier"));
        run.Until(() => Reads(run, "Château non publiable."));
        Assert.True(Reads(run, "plafonne le niveau du château à 1"));
    }

    [Fact]
    public void ALadderCastleIsRaidedWithItsRoomsRevealedByTheServerAndItsEndReported()
    {
        Architect("eve");
        var api = Player("fred");
        // The raid's clock runs fifty times faster on the server, as the test steps frames faster than real time.
        var start = DateTime.UtcNow;
        _server.Clock = () => start + (DateTime.UtcNow - start) * 50;
        var run = Client(api, "--screen=pilleur");
        run.Until(() => Reads(run, "1 château(x) dans votre ligne de cote"));
        run.Click(run.All<Label>().First(l => l.Text == "Forteresse de eve" && l.IsVisibleInTree()));
        run.Click(run.Button("Choisir le héros"));
        run.Until(() => run.Has<HeroSelectScreen>());
        Assert.True(run.Shows("Classé · cote 1500 · +162 / -162"));
        run.Click(run.Button("Lancer le raid classé"));

        run.Until(() => run.Has<RaidScreen>());
        var sim = run.One<RaidScreen>().Sim;
        // Every room came masked; the first one is revealed by the server as the hero stands at its door.
        run.Until(() => sim.IsRevealed(0));
        Assert.NotEmpty(sim.Castle.Rooms[0].Elements);
        Assert.False(sim.IsRevealed(sim.Castle.ExitRoomIndex));

        // The hero walks in for a few seconds of raid, the inputs going to the server in batches, then gives up.
        Input.ParseInputEvent(new InputEventKey { Keycode = Key.W, PhysicalKeycode = Key.W, Pressed = true });
        run.Until(() => sim.Tick > 90);
        Input.ParseInputEvent(new InputEventKey { Keycode = Key.W, PhysicalKeycode = Key.W, Pressed = false });
        run.Key(Key.Escape);
        run.Click(run.Button("Abandonner le raid"));
        run.Until(() => run.Has<ResultsScreen>());
        run.Until(() => run.Shows("Raid validé par le serveur"));
        // The server paid the raid and moved the ratings; the results show what it credited.
        var after = api.MeAsync().GetAwaiter().GetResult();
        Assert.Equal(1, after.Raider.Games);
        Assert.True(after.Raider.Rating < 1500);
        Assert.True(run.Shows($"cote 1500 → {after.Raider.Rating}"));
        Assert.True(run.Shows($"({after.Profile.Raider.Xp} / {after.Profile.Raider.XpToNext} XP)"));
    }

    [Fact]
    public void FriendsAreAskedAcceptedRefusedRemovedAndAFriendsCastleRaidedWithoutRating()
    {
        var api = Player("gus");
        var hana = Architect("hana");
        Player("ivan").AddFriendAsync("gus").GetAwaiter().GetResult();
        Player("jade").AddFriendAsync("gus").GetAwaiter().GetResult();
        var run = Client(api, "--screen=amis");
        run.Until(() => run.Shows("Demandes reçues (2)"));

        run.Click(RowButton(run, "ivan", "Accepter"));
        run.Until(() => run.Shows("ivan fait désormais partie de vos amis."));
        run.Click(RowButton(run, "jade", "Refuser"));
        run.Until(() => run.Shows("Demande de jade refusée."));
        run.Click(RowButton(run, "ivan", "Retirer"));
        run.Until(() => run.Shows("ivan ne fait plus partie de vos amis."));
        run.Click(run.One<LineEdit>());
        run.Type("hana");
        run.Click(run.Button("Envoyer une demande"));
        run.Until(() => run.Shows("Demande envoyée à hana."));
        // Hana's name can't be taken by renaming.
        Assert.Equal(["ce nom en jeu est déjà pris"], api.CommandsAsync([ProfileCommand.Of("nom", id: "Hana")]).GetAwaiter().GetResult().Errors);

        // Hana accepts on her computer; her castle is then raided as a friend's, its rating untouched.
        hana.AcceptFriendAsync(hana.FriendsAsync().GetAwaiter().GetResult().Incoming[0].AccountId).GetAwaiter().GetResult();
        run.Key(Key.P);
        run.Until(() => run.Has<RaidSelectScreen>());
        run.Key(Key.F);
        run.Until(() => run.Shows("Vos amis (1)"));
        run.Click(RowButton(run, "hana", "Piller son château"));
        run.Until(() => Reads(run, "château(x) d'amis"));
        run.Click(run.Button("Choisir le héros"));
        run.Until(() => run.Has<HeroSelectScreen>());
        Assert.True(run.Shows("Amical (château d'un ami) · cote inchangée"));
        run.Click(run.Button("Lancer le raid amical"));
        run.Until(() => run.Has<RaidScreen>());
        run.Key(Key.Escape);
        run.Click(run.Button("Abandonner le raid"));
        run.Until(() => run.Shows("Raid validé par le serveur"));
        Assert.Equal(0, api.MeAsync().GetAwaiter().GetResult().Raider.Games);
        Assert.True(run.Shows("cote 1500 → 1500"));
        var friends = api.FriendsAsync().GetAwaiter().GetResult();
        Assert.Equal(["hana"], friends.Friends.Select(f => f.Name));
        Assert.Empty(friends.Incoming);
    }

    [Fact]
    public void ALostSessionLeadsToTheLoginScreenAndAStoppedServerToMaintenance()
    {
        var api = Player("kim", "donjon");
        var run = Client(api, "--screen=inventaire");
        run.Until(() => run.Has<InventoryScreen>());
        // The session is closed from elsewhere: the next action is refused and the account is asked for again.
        new ServerApi(new HttpClient { BaseAddress = new(_url + "/") }, api.Token).LogoutAsync().GetAwaiter().GetResult();
        // Selecting the new starter piece marks it seen, a command for the server.
        run.Click(run.One<ItemCell>());
        run.Until(() => run.Has<LoginScreen>());
        Assert.True(run.Shows("Session inconnue ou expirée"));
        Assert.Null(Settings(run).Token);
        run.Type("donjon");
        run.Key(Key.Enter);
        run.Until(() => run.Has<InventoryScreen>() && run.One<Main>().Session.Live);

        // The server stops: the next action finds it gone and the game stops on the maintenance screen.
        _server.Stop();
        run.Key(Key.P);
        run.Until(() => run.Shows("Serveur en maintenance"));
        Assert.False(run.One<Main>().Session.Server.Online);
        Assert.NotNull(Settings(run).Token);
        // Back up, the server takes the same session again.
        _server.Start(_url);
        run.Click(run.Button("Réessayer"));
        run.Until(() => run.Has<InventoryScreen>() && run.One<Main>().Session.Server.Online);
    }

    /// <summary>
    /// ServerLink.Version is read from the client assembly's metadata once per process, so a
    /// versioned client cannot run in this one: two release builds of the engine host are made
    /// (dotnet build -p:VersionClient=…), 1.0.1 is published on the stand-in, and the installed
    /// 1.0.0 runs as a process of its own. Its relaunch inherits the output, read to the end.
    /// </summary>
    [Fact]
    public void AVersionedClientTheServerRefusesUpdatesItselfFromThePublishedBuildAndRelaunches()
    {
        var artifacts = Directory.CreateTempSubdirectory("forteresse-build-").FullName;
        var installed = Path.Combine(artifacts, "installe");
        Directory.CreateDirectory(installed);
        foreach (var file in Directory.GetFiles(ReleaseBuild("1.0.0", artifacts)))
            File.Copy(file, Path.Combine(installed, Path.GetFileName(file)));
        var published = ReleaseBuild("1.0.1", artifacts);
        var archive = new MemoryStream();
        using (var gzip = new GZipStream(archive, CompressionLevel.Fastest, leaveOpen: true))
            TarFile.CreateFromDirectory(published, gzip, includeBaseDirectory: false);
        archive.Position = 0;
        var api = Player("lou");
        api.PublishClientAsync(ServerLink.Platform!, "1.0.1", archive, PublicationKey).GetAwaiter().GetResult();

        var user = Directory.CreateTempSubdirectory("forteresse-client-").FullName;
        File.WriteAllText(Path.Combine(user, "serveur.json"), JsonSerializer.Serialize(new ServerSettings { Url = _url, Token = api.Token }, OnlineJson.Options));
        var start = new ProcessStartInfo(Path.Combine(installed, OperatingSystem.IsWindows() ? "GodotHost.exe" : "GodotHost")) { RedirectStandardOutput = true, Environment = { ["FORTERESSE_USER_DIR"] = user } };
        foreach (var arg in new[] { "--serveur=" + _url, "--fin-apres=5" }) start.ArgumentList.Add(arg);
        using var game = Process.Start(start)!;
        var output = game.StandardOutput.ReadToEndAsync();
        Assert.True(output.Wait(TimeSpan.FromMinutes(1)), "le jeu relancé ne s'est pas arrêté");
        var lines = output.Result;
        Assert.Contains("Version du jeu : 1.0.0", lines);
        Assert.Contains("Jeu relancé après la mise à jour", lines);
        Assert.Contains("Version du jeu : 1.0.1", lines);
        Assert.Contains("En ligne : " + _url, lines);
        Assert.Equal(File.ReadAllBytes(Path.Combine(published, "ForteresseClient.dll")), File.ReadAllBytes(Path.Combine(installed, "ForteresseClient.dll")));
    }

    /// <summary>Builds the engine host and the client as release <paramref name="version"/> in <paramref name="artifacts"/>; returns the folder of the build.</summary>
    private static string ReleaseBuild(string version, string artifacts, [CallerFilePath] string here = "")
    {
        var build = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var arg in new[] { "build", Path.Combine(Path.GetDirectoryName(here)!, "../../stubs/GodotHost/GodotHost.csproj"),
            "-c", "Release", "-p:VersionClient=" + version, "--artifacts-path", artifacts }) build.ArgumentList.Add(arg);
        using var dotnet = Process.Start(build)!;
        var log = dotnet.StandardOutput.ReadToEnd();
        dotnet.WaitForExit();
        Assert.True(dotnet.ExitCode == 0, log);
        return Path.Combine(artifacts, "bin", "GodotHost", "release");
    }
}
