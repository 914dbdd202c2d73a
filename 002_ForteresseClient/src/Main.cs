/*
 * Runs the game's top-level flow as a Godot node. On ready it loads the session from the
 * command-line user arguments, reads the scripted test inputs, adds audio and starts an
 * asynchronous connection whose outcome picks the first screen. Every screen change goes through
 * Show, which keeps a single current child, pushes the architect draft to the server when leaving
 * an architect shell screen, and starts menu music outside combat. The server's Lost event is
 * handled on a deferred call and leads to reconnection, maintenance or login. _Process counts
 * frames to replay scripted clicks, wheel steps and key holds, then may save a screenshot or quit
 * a set number of frames after the first screen appears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Godot;

namespace Forteresse.Client;

/// Coquille applicative : choisit l'écran courant. Les règles ne sont pas ici.
public partial class Main : Node
{
    /// Compte, profil et monde du joueur : solo s'il n'y a pas de serveur, sinon la copie qu'il en tient.
    public GameSession Session { get; } = new();

    /// <summary>
    /// The only screen child at any time; Show removes and frees it before adding the next one.
    /// </summary>
    private Node? _current;
    private string? _screenshotPath;
    /// <summary>
    /// Countdown to the screenshot, decremented once per processed frame from the very first one,
    /// whether or not a screen has started.
    /// </summary>
    private int _screenshotFrames;
    /// <summary>
    /// Incremented at the start of every _Process, so the first processed frame is 1; scripted
    /// inputs compare their frame number against it.
    /// </summary>
    private int _frame;
    private string[] _args = [];
    /// <summary>
    /// A value of -1 disables the countdown, which only runs once _started is true.
    /// </summary>
    private int _quitAfterStart = -1;
    /// <summary>
    /// Set by every path that puts up a first usable or final screen (start, login, maintenance,
    /// failed update), so the --fin-apres= countdown waits until the connection has resolved.
    /// </summary>
    private bool _started;
    private readonly List<(int Frame, Vector2 Position)> _clicks = [];
    private readonly List<(int Frame, Vector2 Position, MouseButton Button)> _wheels = [];
    private readonly List<(Key Key, int Down, int Up)> _holds = [];

    public override void _Ready()
    {
        DisplayServer.WindowSetTitle("Projet Forteresse — prototype");
        _args = OS.GetCmdlineUserArgs();
        Session.Load(_args);
        // The handler runs on a deferred call, so the screen change happens during the main loop's
        // idle step rather than inside the code that raised Lost.
        Session.Server.Lost += message => Callable.From(() =>
        {
            if (Session.Server.UpdateRequired)
            {
                // Une mise à jour est exigée : on enregistre, on quitte le mode en ligne et on se reconnecte.
                Session.Save();
                Session.EndLive();
                Connect();
                return;
            }
            // La connexion au serveur a cessé de répondre en cours de route.
            if (Session.Server.HasSession)
                ShowMaintenance(message);
            else
            {
                Session.EndLive();
                ShowLogin(message);
            }
        }).CallDeferred();
        // Split with a limit of 2 keeps any further '=' inside the path; without the argument the
        // path stays null and no capture is taken.
        _screenshotPath = _args.FirstOrDefault(a => a.StartsWith("--screenshot="))?.Split('=', 2)[1];
        // For example --frames=30 captures on the 30th processed frame; a missing or non-numeric
        // value gives 90.
        _screenshotFrames = int.TryParse(_args.FirstOrDefault(a => a.StartsWith("--frames="))?.Split('=', 2)[1], out var frameCount) ? frameCount : 90;
        foreach (var arg in _args.Where(a => a.StartsWith("--click=")))
        {
            // For example "--click=120,45@30" splits into "120,45" and "30", giving a left click
            // at (120, 45) on frame 30; a value without '@' or a comma throws here.
            var value = arg["--click=".Length..].Split('@');
            var point = value[0].Split(',');
            _clicks.Add((int.Parse(value[1]), new Vector2(float.Parse(point[0]), float.Parse(point[1]))));
        }
        // `--wheel=x,y@frame` simule la molette (défilement vers le haut) ;
        // `--wheel-down=` fait le contraire.
        foreach (var arg in _args.Where(a => a.StartsWith("--wheel=") || a.StartsWith("--wheel-down=")))
        {
            // Taking everything after the first '=' handles both prefixes with one parse.
            var value = arg[(arg.IndexOf('=') + 1)..].Split('@');
            var point = value[0].Split(',');
            var button = arg.StartsWith("--wheel-down=") ? MouseButton.WheelDown : MouseButton.WheelUp;
            _wheels.Add((int.Parse(value[1]), new Vector2(float.Parse(point[0]), float.Parse(point[1])), button));
        }
        // `--hold=TOUCHE@appui-relachement` maintient une touche entre deux images.
        foreach (var arg in _args.Where(a => a.StartsWith("--hold=")))
        {
            var value = arg["--hold=".Length..].Split('@');
            // For example "--hold=W@10-40" presses W on frame 10 and releases it on frame 40.
            var frames = value[1].Split('-');
            _holds.Add((OS.FindKeycodeFromString(value[0]), int.Parse(frames[0]), int.Parse(frames[1])));
        }
        _quitAfterStart = int.TryParse(_args.FirstOrDefault(a => a.StartsWith("--fin-apres="))?.Split('=', 2)[1], out var quitAfter) ? quitAfter : -1;
        AddChild(new Audio()); // la musique et les bruitements du jeu
        Settings.Current.ApplyAudio();
        _ = Connect();
    }

    /// Se connecte au serveur configuré, jusqu'à un résultat utilisable : monde téléchargé, mise à jour
    /// appliquée et jeu relancé, compte requis, ou jeu hors-ligne seulement quand le monde se joue seul
    /// (fin de service annoncée et non encore passée).
    public async System.Threading.Tasks.Task Connect()
    {
        // Kept in a local so the progress callback below can write into this exact screen.
        var screen = new StatusScreen(this, "Connexion au serveur…", Session.Server.Url);
        Show(screen);
        // Pendant une mise à jour, l'écran montre l'étape et la progression du téléchargement.
        Session.Server.UpdateProgress = (title, body) => screen.SetText(title, body);
        ConnectOutcome outcome;
        // The finally clears the callback even if ConnectAsync throws, so no later progress report
        // reaches this screen after another one replaces it.
        try { outcome = await Session.Server.ConnectAsync(); }
        finally { Session.Server.UpdateProgress = null; }
        if (outcome == ConnectOutcome.Updated)
        {
            Restart();
            return;
        }
        if (outcome == ConnectOutcome.Incompatible)
        {
            GD.Print("Lancement refusé, mise à jour impossible : " + Session.Server.Message);
            // Marked started so a --fin-apres= countdown can still close the process from this
            // final screen.
            _started = true;
            Show(new StatusScreen(this, "Mise à jour impossible", Session.Server.Message + "\nLe serveur n'accepte que la dernière version du jeu.", true));
            return;
        }
        if (outcome == ConnectOutcome.Connected)
        {
            ShowStart(_args);
            return;
        }
        if (outcome is ConnectOutcome.NewPlayer or ConnectOutcome.SignedOut)
        {
            ShowLogin(Session.Server.Message);
            return;
        }
        // Le serveur est injoignable : joué seul le temps de la fin de service déjà annoncée ;
        // sinon le jeu n'a rien d'utilisable.
        if (outcome == ConnectOutcome.Unreachable && SoloWorldAllowed(out var notice))
        {
            Session.StartSolo(notice);
            ShowStart(_args);
        }
        else
            ShowMaintenance(Session.Server.Message);
    }

    /// Vrai quand une fin de service valide a été annoncée, enregistrée chez le joueur ou posée
    /// à côté de l'exécutable.
    private static bool SoloWorldAllowed(out Forteresse.Simulation.Online.EndOfServiceNotice? notice)
    {
        // The player's own copy is read first; the file beside the executable is read only when
        // the first yields null. If the directory is null, Combine with "" leaves a bare file
        // name.
        notice = Forteresse.Simulation.Online.EndOfService.ReadValid(GameSession.Global("user://fin-de-service.json"))
                 ?? Forteresse.Simulation.Online.EndOfService.ReadValid(System.IO.Path.Combine(
                     System.IO.Path.GetDirectoryName(OS.GetExecutablePath()) ?? "", "fin-de-service.json"));
        return notice is not null;
    }

    /// Relance le jeu (après une mise à jour) puis ferme ce processus.
    private void Restart()
    {
        // Les arguments après "--" sont des arguments d'application : il faut les transmettre tels quels.
        var cli = new List<string>(OS.GetCmdlineArgs());
        var user = OS.GetCmdlineUserArgs();
        if (user.Length > 0 && !cli.Contains("--"))
        {
            cli.Add("--");
            cli.AddRange(user);
        }
        var pid = OS.CreateProcess(OS.GetExecutablePath(), [.. cli]);
        // A process id of zero or below means the new process did not start, so the player is
        // asked to relaunch by hand and this process stays open.
        if (pid <= 0)
        {
            _started = true;
            Show(new StatusScreen(this, "Jeu mis à jour", Session.Server.Message + "\nRelancez le jeu.", true));
            return;
        }
        GD.Print($"Jeu relancé après la mise à jour (processus {pid}).");
        // Quitting happens only after the new process has been created.
        GetTree().Quit();
    }

    /// Serveur injoignable : le château et les droits vivent là-bas, le jeu ne peut pas se lancer.
    public void ShowMaintenance(string message)
    {
        GD.Print("Lancement refusé, serveur en maintenance : " + message);
        _started = true;
        Show(new StatusScreen(this, "Serveur en maintenance",
            message + "\nPendant le service, toutes les données du jeu sont tenues par le serveur : "
            + "le jeu ne peut pas se lancer sans lui.", true));
    }

    /// Compte requis : pseudo et mot de passe.
    public void ShowLogin(string message)
    {
        GD.Print("Connexion au compte requise.");
        _started = true;
        Show(new LoginScreen(this, message));
    }

    /// Sortie du compte. Avant de le faire, le château en cours part vers le serveur.
    public async System.Threading.Tasks.Task Logout()
    {
        Show(new StatusScreen(this, "Déconnexion…", "Le château en cours est envoyé au serveur."));
        // Awaited before EndLive, so the server logout completes while the session is still live.
        await Session.Server.LogoutAsync();
        Session.EndLive();
        ShowLogin(""); // simple changement de compte
    }

    private void ShowStart(string[] args)
    {
        _started = true;
        GD.Print(Session.Live ? "En ligne : " + Session.Server.Url : "Monde solo ouvert.");
        // --screen= wins over --demo; with neither argument the menu opens.
        var screen = args.FirstOrDefault(a => a.StartsWith("--screen="))?.Split('=', 2)[1]
                     ?? (args.Contains("--demo") ? "raid" : "menu");
        switch (screen)
        {
            case "pilleur": ShowRaidSelect(); break;
            case "campagne": ShowCampaign(GameSide.Raider); break;
            case "campagne-chateau": ShowCampaign(GameSide.Architect); break;
            // A target is set to the first training target before the hero screen opens.
            case "heros": Session.PendingTarget = GameSession.TrainingTargets()[0]; ShowHeroSelect(); break;
            case "inventaire": ShowInventory(); break;
            case "atelier": ShowWorkshop(); break;
            case "talents": ShowTalents(); break;
            case "talents-chateau": TalentScreen.Subject = "chateau"; ShowTalents(); break;
            case "architecte": ShowArchitect(); break;
            case "cosmetiques": ShowCosmetics(GameSide.Architect); break;
            case "apparence": ShowCosmetics(GameSide.Raider); break;
            case "domaine": ShowDomain(); break;
            case "amis": ShowFriends(); break;
            // Matches only offline; with a live session "raid" falls through to the menu.
            case "raid" when !Session.Live:
                // --fonderie picks the second library castle, otherwise the first; --human leaves
                // Bot null.
                var made = CastleLibrary.All[args.Contains("--fonderie") ? 1 : 0];
                StartRaid(new RaidRequest
                {
                    Castle = made.Castle, Defender = made.Defender, HeroLevel = 1, Seed = 1,
                    Purpose = RaidPurpose.Test,
                    Bot = args.Contains("--human") ? null : Forteresse.Simulation.Ai.BotProfile.Expert
                });
                break;
            default: ShowMenu(); break;
        }
    }

    public override void _Process(double delta)
    {
        _frame++;
        // The post-decrement checks before counting down: with --fin-apres=2 the value goes 2→1,
        // 1→0, then 0 matches on the third started frame; it becomes -1 and never fires again.
        if (_started && _quitAfterStart >= 0 && _quitAfterStart-- == 0)
        {
            Quit();
            return;
        }
        foreach (var (frame, position) in _clicks)
        {
            if (frame != _frame) continue;
            // A press and a release on the same frame make one complete click.
            foreach (var pressed in new[] { true, false })
                Input.ParseInputEvent(new InputEventMouseButton
                {
                    ButtonIndex = MouseButton.Left, Pressed = pressed, Position = position, GlobalPosition = position,
                });
        }
        // Each wheel entry sends a single pressed event on its frame.
        foreach (var (frame, position, button) in _wheels.Where(w => w.Frame == _frame))
            Input.ParseInputEvent(new InputEventMouseButton
            {
                ButtonIndex = button, Pressed = true, Position = position, GlobalPosition = position,
            });
        foreach (var (key, down, up) in _holds)
        {
            // Pressed is true on the down frame and false on the up frame; if both frames are
            // equal only the press is sent.
            if (_frame != down && _frame != up) continue;
            Input.ParseInputEvent(new InputEventKey
            {
                PhysicalKeycode = key, Keycode = key, Pressed = _frame == down,
            });
        }
        if (_screenshotPath is null) return;
        // Pre-decrement means a value of 0 or below never reaches zero, so no capture is taken.
        if (--_screenshotFrames != 0) return;
        GetViewport().GetTexture().GetImage().SavePng(_screenshotPath);
        GD.Print("Capture enregistrée : " + _screenshotPath);
        GetTree().Quit();
    }

    private void Show(Node screen)
    {
        // Leaving an architect shell screen for any other screen starts a draft sync whose task is
        // not awaited; moving between two architect screens does not sync.
        if (_current is ShellScreen { Side: GameSide.Architect } && screen is not ShellScreen { Side: GameSide.Architect })
            _ = Session.Server.SyncDraftAsync();
        if (_current is not null)
        {
            // Removed at once so the new screen is the only child; QueueFree defers the actual
            // deletion.
            RemoveChild(_current);
            _current.QueueFree();
        }
        _current = screen;
        AddChild(screen);
        // Le combat a sa propre bande son ; partout ailleurs c'est le thème des menus.
        if (screen is not (RaidScreen or ResultsScreen))
            Audio.Music(GameContent.Current.Music.Menu);
    }

    public void ShowMenu() => Show(new MenuScreen(this));
    public void ShowRaidSelect() => Show(new RaidSelectScreen(this));
    public void ShowArchitect() => Show(new ArchitectScreen(this));
    public void ShowHeroSelect() => Show(new HeroSelectScreen(this));
    public void ShowCampaign(GameSide side) => Show(new CampaignScreen(this, side));
    public void ShowInventory() => Show(new InventoryScreen(this));
    public void ShowWorkshop() => Show(new WorkshopScreen(this));
    public void ShowTalents() => Show(new TalentScreen(this));
    public void ShowCosmetics(GameSide side = GameSide.Architect) => Show(new CosmeticsScreen(this, side));
    public void ShowDomain() => Show(new DomainScreen(this));
    public void ShowFriends() => Show(new FriendsScreen(this));

    public void StartRaid(RaidRequest request) => Show(new RaidScreen(this, request));
    public void ShowResults(RaidOutcome outcome) => Show(new ResultsScreen(this, outcome));

    /// Retour d'un combat : chaque raid revient à l'écran que déclare sa requête.
    public void BackFromRaid(RaidRequest request)
    {
        // Any ReturnTo value not listed returns to the menu.
        switch (request.ReturnTo)
        {
            case Screen.RaidSelect: ShowRaidSelect(); break;
            case Screen.Architect: ShowArchitect(); break;
            case Screen.RaiderCampaign: ShowCampaign(GameSide.Raider); break;
            default: ShowMenu(); break;
        }
    }

    public void Quit()
    {
        Session.Save();
        // Saving happens before the silence and delay, so the data is written before the tree
        // quits.
        _ = QuitAfterSilence();
    }

    private async System.Threading.Tasks.Task QuitAfterSilence()
    {
        Audio.Silence();
        // Waits 250 ms after silencing the audio before the tree quits.
        await System.Threading.Tasks.Task.Delay(250);
        GetTree().Quit();
    }

    public override void _Notification(int what)
    {
        // Perte ou reprise du focus : le son suit. Fermeture de la fenêtre : on enregistre.
        if (what is (int)NotificationApplicationFocusIn or (int)NotificationApplicationFocusOut)
            Settings.Current.ApplyAudio(what == (int)NotificationApplicationFocusIn);
        // A failing save is logged with PushError and not rethrown, so the rest of the close
        // handling still runs.
        if (what == (int)NotificationWMCloseRequest)
            try { Session.Save(); } catch (Exception e) { GD.PushError(e.Message); }
    }
}
