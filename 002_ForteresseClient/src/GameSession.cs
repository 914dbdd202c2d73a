/*
 * Holds the state shared by the game's screens and switches it between Live, where the server's
 * content package and account profile are adopted, and Solo, where content from the device and a
 * local profile file are used. Player actions go through Do, which applies them to the profile. In
 * Live mode Do forwards the actions to ServerLink, and Save mirrors any unconfirmed draft to a
 * per-account cache file until DraftSynced removes it. StartLive puts that cached draft back when
 * the session starts again. Load creates the import, export and replay folders that the listing
 * and export methods read and write.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;
using Forteresse.Simulation.Online;
using Forteresse.Simulation.Replay;

namespace Forteresse.Client;

/// <summary>
/// État partagé entre les écrans. Deux modes : en ligne (le serveur tient la vérité) ou
/// solo dégradé (le joueur joue face aux découpes hors-ligne, sur son propre appareil).
/// </summary>
public sealed class GameSession
{
    public const string ProfilePath = "user://profile.json";
    public const string ImportDir = "user://chateaux_importes";
    public const string ExportDir = "user://chateaux_exportes";
    public const string ReplayDir = "user://replays";
    public const string ContentOverrideDir = "user://contenu_mj";
    public const string ContentDefaultsDir = "user://contenu_par_defaut";
    public const string ServerContentDir = "user://contenu_serveur";

    /// <summary>Relation avec le serveur : en ligne = vérité partagée, solo = hors-ligne.</summary>
    public ServerLink Server { get; }

    /// <summary>Le profil du joueur. Public : les vues le lisent et le modifient de concert.</summary>
    public PlayerProfile Profile { get; private set; } = new();

    /// <summary>Dernière version du brouillon reçue du serveur ou de son cache, en JSON.</summary>
    private string? _syncedDraftJson;

    /// <summary>
    /// Compte local de l'appareil courant : on y attribue le cache de brouillon, pour ne
    /// jamais envoyer un château tenu pour un autre à un compte différent.
    /// </summary>
    private string _accountId = "";

    public GameSession()
    {
        Server = new ServerLink(this);
    }

    /// <summary>Charge le contenu du MJ (<c>user://contenu_mj</c>) ou, à défaut, le contenu par défaut.</summary>
    public void LoadContent()
    {
        // The override folder is created here, so a player can find it and drop content into it
        // even before any exists.
        System.IO.Directory.CreateDirectory(Global(ContentOverrideDir));
        ContentStatus = ContentLoader.Load(Global(ContentOverrideDir));
        if (ContentStatus.Success)
        {
            GameContent.Use(ContentStatus.Content);
            return;
        }
        // ContentStatus keeps the failed override result with its errors, not the result of the
        // default load on the next line.
        Godot.GD.PushWarning("Contenu du MJ invalide, contenu par défaut utilisé :\n" + string.Join("\n", ContentStatus.Errors));
        GameContent.Use(ContentLoader.Load().Content);
    }

    /// <summary>Ce qui a servi pour la partie en cours : état de la bibliothèque de contenu.</summary>
    public Forteresse.Simulation.Content.ContentLoadResult ContentStatus { get; private set; }

    /// <summary>Exporte le contenu par défaut dans <c>user://contenu_par_defaut</c>, après l'avoir vidé.</summary>
    public int ExportDefaultContent()
    {
        var dir = Global(ContentDefaultsDir);
        // The folder is wiped first, so files left over from an earlier export cannot mix with the
        // fresh defaults.
        if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir, true);
        return ContentLoader.ExportDefaults(dir);
    }

    public static string Global(string userPath) => Godot.ProjectSettings.GlobalizePath(userPath);

    /// <summary>Mode de la session.</summary>
    public SessionMode Mode { get; private set; }

    /// <summary>L'appareil est lié à un compte tenu par le serveur.</summary>
    public bool Live => Mode == SessionMode.Live;

    /// <summary>Raisons affichées sur l'accueil si l'accès au serveur est refusé.</summary>
    public Forteresse.Simulation.Online.EndOfServiceNotice? EndOfService { get; private set; }

    /// <summary>Vrai quand le brouillon n'a pas été confirmé par le serveur.</summary>
    public bool DraftDirty { get; private set; }

    /// <summary>Copie disque du brouillon non confirmé, pour tenir en panne.</summary>
    private string DraftCache => Global($"user://brouillon_en_cours_{_accountId}.json");

    public void Load(string[] args = null!)
    {
        foreach (var dir in new[] { ImportDir, ExportDir, ReplayDir })
            System.IO.Directory.CreateDirectory(Global(dir));
        // A null argument array (a reload from ServerLink) keeps the arguments given at start, so
        // --serveur= and --sans-mise-a-jour still hold.
        Server.Load(_startArgs = args ?? _startArgs);
    }
    private string[] _startArgs = System.Array.Empty<string>();

    /// <summary>
    /// Bascule sur le profil et le contenu tenus par le serveur. Un brouillon non confirmé,
    /// gardé en cache sur l'appareil, remplace celui qui vient du serveur.
    /// </summary>
    public void StartLive(ContentPackage package, AccountView account)
    {
        // The server content folder is rebuilt from scratch, so files from an earlier package
        // cannot survive and change the hash checked below.
        var target = Global(ServerContentDir);
        if (System.IO.Directory.Exists(target)) System.IO.Directory.Delete(target, true);
        System.IO.Directory.CreateDirectory(target);
        foreach (var (path, text) in package.Files)
        {
            // Entries whose path contains ".." or is rooted are skipped and never written.
            if (path.Contains("..", System.StringComparison.Ordinal) || System.IO.Path.IsPathRooted(path)) continue;
            var dest = System.IO.Path.Combine(target, path);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dest)!);
            System.IO.File.WriteAllText(dest, text);
        }
        ContentStatus = ContentLoader.Load(target);
        // Content that loads but hashes differently from the package also throws, and in either
        // case Mode, the account and the profile are left unchanged.
        if (!ContentStatus.Success || ContentStatus.Content.Hash != package.Hash)
            throw new System.IO.InvalidDataException(
                $"Contenu du serveur illisible ou incomplet ({package.Version} {package.Hash}).");
        GameContent.Use(ContentStatus.Content);
        Mode = SessionMode.Live;
        _accountId = account.AccountId;
        DraftDirty = false;
        // The server's draft, as JSON, is the baseline that Save compares against before it writes
        // the cache.
        _syncedDraftJson = account.Profile.Draft?.ToJson();
        var cache = DraftCache;
        if (System.IO.File.Exists(cache))
        {
            try
            {
                var draft = CastleData.FromJson(System.IO.File.ReadAllText(cache));
                // Events are cleared before comparing, so a cache that differs from the server's
                // draft only in its events does not count as a change.
                draft.ClearEvents();
                // The cached draft replaces the server's only when it is the same castle (same Id)
                // and its JSON differs. A cache for another castle is ignored.
                if (draft.Id == account.Profile.Draft?.Id
                    && draft.ToJson() != account.Profile.Draft.ToJson())
                {
                    account.Profile.Draft = draft;
                    DraftDirty = true;
                }
            }
            catch (System.Exception ex) when (
                ex is System.IO.InvalidDataException or System.Text.Json.JsonException)
            {
                Godot.GD.Print("Copie locale du château illisible : " + ex.Message);
            }
        }
        // Adopt runs last, so it sees the DraftDirty flag set just above.
        Adopt(account);
    }

    /// <summary>Quitte la partie en cours et repart sans compte, sur un menu neuf.</summary>
    public void EndLive()
    {
        // Only the account state is reset here. Loaded content, EndOfService and any draft cache
        // file on disk are kept.
        Mode = SessionMode.Starting;
        Profile = new PlayerProfile();
        _accountId = "";
        _syncedDraftJson = null;
        DraftDirty = false;
        PendingTarget = null;
    }

    /// <summary>
    /// Adopte le profil tenu par le serveur. Si le château de l'appareil n'a pas encore été
    /// envoyé, il prime sur celui du serveur (copie plus récente sur l'appareil).
    /// </summary>
    public void Adopt(AccountView account)
    {
        var incoming = account.Profile;
        // A local draft wins only while it is unconfirmed and has the same Id as the incoming one.
        // Otherwise the server's draft is taken and becomes the new sync baseline.
        if (DraftDirty && Profile.Draft is not null && incoming.Draft?.Id == Profile.Draft.Id)
        {
            incoming.Draft = Profile.Draft;
        }
        else
        {
            _syncedDraftJson = incoming.Draft?.ToJson();
        }
        CastleProgress.Sync(incoming);
        Profile = incoming;
    }

    /// <summary>Le serveur a confirmé le brouillon : le cache et l'attente tombent.</summary>
    public void DraftSynced()
    {
        // Called after the server accepts the draft. The current draft becomes the baseline, so
        // Save will not write the cache again until the draft changes.
        DraftDirty = false;
        _syncedDraftJson = Profile.Draft?.ToJson();
        var cache = DraftCache;
        if (System.IO.File.Exists(cache)) System.IO.File.Delete(cache);
    }

    /// <summary>Cible cliquée sur la carte du monde, à rejouer dès l'accueil.</summary>
    public RaidTarget? PendingTarget { get; set; }

    public void StartSolo(EndOfServiceNotice? notice)
    {
        EndOfService = notice;
        Mode = SessionMode.Solo;
        LoadContent();
        var path = Global(ProfilePath);
        if (System.IO.File.Exists(path))
        {
            // Any failure while reading or parsing the profile starts a fresh profile, and the
            // unreadable file is overwritten at the next Save.
            try { Profile = PlayerProfile.FromJson(System.IO.File.ReadAllText(path)); }
            catch (System.Exception ex)
            {
                Godot.GD.PushWarning("Profil illisible, un nouveau profil est créé : " + ex.Message);
                Profile = new PlayerProfile();
            }
        }
        // Brouillon absent ou trop petit : on repart du château de départ.
        if (Profile.Draft is null || Profile.Draft.RoomCount < CastleLayout.MinRooms)
            Profile.Draft = CastleLibrary.StarterDraft(Profile.Name);
        Armory.EnsureStarterItems(Profile, System.DateTime.UtcNow);
        Cosmetics.EnsureStarterCrowns(Profile);
        // Vieux profils : compteurs recalculés, château publié trop petit retiré.
        CastleProgress.Normalize(Profile);
        // Only the published castle is dropped when it is too small. The draft was already
        // replaced by the starter castle just above.
        if (Profile.Published is not null
            && Profile.Published.RoomCount < CastleLayout.MinRooms)
        {
            Godot.GD.PushWarning("Château publié illisible : il est retiré.");
            Profile.Published = null;
        }
    }

    public void Save()
    {
        switch (Mode)
        {
            case SessionMode.Live:
                // In Live mode only the draft goes to disk, because the rest of the profile is
                // held by the server.
                if (Profile.Draft is null) break;
                var json = Profile.Draft.ToJson();
                // Skips the write when nothing changed since the last confirmed version, so an
                // unchanged draft never sets DraftDirty.
                if (json == _syncedDraftJson) break;
                // Le serveur peut demeurer injoignable plusieurs jours : la copie disque est
                // ce qui permet de revenir avec le château intact.
                DraftDirty = true;
                System.IO.File.WriteAllText(DraftCache, json);
                break;
            case SessionMode.Solo:
                // Solo writes the whole profile every time. In any mode other than Live or Solo,
                // nothing is saved.
                System.IO.File.WriteAllText(Global(ProfilePath), Profile.ToJson());
                break;
        }
    }

    /// <summary>
    /// Applique une action du joueur. En ligne on l'envoie au serveur : son résultat fait
    /// foi. En solo on applique et on sauvegarde. Retourne l'erreur éventuelle.
    /// </summary>
    public string? Do(params ProfileCommand[] commands)
    {
        string? error = null;
        var applied = 0;
        // ??= stops evaluating once an error is set, so the commands after the first failing one
        // are never applied.
        foreach (var command in commands)
        {
            error ??= ProfileCommands.Apply(Profile, command);
            if (error is null) applied++;
        }

        if (Live)
        {
            // The commands that applied locally reach the server, up to the first failing one.
            if (applied > 0) Server.SendCommandsAsync(commands[..applied]);
        }
        else
        {
            // Solo saves even when a command failed, so the commands applied before the failure
            // are kept.
            Save();
        }
        return error;
    }

    /// <summary>Cibles d'entraînement : les châteaux du tutoriel dans l'ordre de la campagne.</summary>
    public static List<RaidTarget> TrainingTargets()
    {
        // Lists the castle id of every chapter in every tutorial campaign, in campaign order.
        var tutoChapters = GameContent.Current.Campaigns
            .Where(c => c.Genre == "tutoriel")
            .SelectMany(c => c.Chapters)
            .Select(ch => ch.CastleId)
            .ToList();
        return CastleLibrary.All
            .OrderBy(c =>
            {
                // Example: with chapters [B, A], castle B sorts first (0), then A (1), then any
                // castle not in a chapter (int.MaxValue). OrderBy is stable, so those castles keep
                // their library order.
                var i = tutoChapters.IndexOf(c.Castle.Id);
                return i < 0 ? int.MaxValue : i;
            })
            .Select(RaidTarget.Training)
            .ToList();
    }

    public List<RaidTarget> ImportedTargets()
    {
        var targets = new List<RaidTarget>();
        // Only *.json files directly in the import folder are read. Subfolders are not searched.
        foreach (var file in System.IO.Directory.GetFiles(Global(ImportDir), "*.json"))
        {
            try
            {
                var castle = CastleData.FromJson(System.IO.File.ReadAllText(file));
                // A castle that breaks any rule is skipped with a warning. Any exception while
                // reading or parsing also skips that file only.
                if (CastleRules.Validate(castle, true).Count > 0)
                {
                    Godot.GD.PushWarning(System.IO.Path.GetFileName(file) + " ne respecte pas les règles : ignoré.");
                    continue;
                }
                targets.Add(new RaidTarget(castle,
                    new NpcDefender(castle.Author, castle.Level, 1500),
                    "Château importé", "Par " + castle.Author + ". Stocks simulés (hors ligne).", null));
            }
            catch (System.Exception ex) { Godot.GD.PushWarning(System.IO.Path.GetFileName(file) + " illisible : " + ex.Message); }
        }
        return targets;
    }

    /// <summary>Sauvegarde un replay sur disque ; retourne le chemin.</summary>
    public string SaveReplay(RaidReplay replay)
    {
        // The name uses local time to the second, and WriteAllText overwrites an existing file
        // with that name.
        var name = $"raid_{System.DateTime.Now:yyyyMMdd_HHmmss}.json";
        var path = System.IO.Path.Combine(Global(ReplayDir), name);
        System.IO.File.WriteAllText(path, replay.ToJson());
        return path;
    }

    /// <summary>Exporte un château vers <c>user://chateaux_exportes</c> ; retourne le chemin.</summary>
    public string ExportCastle(CastleData castle)
    {
        // Splitting on the invalid file name characters and joining the pieces removes those
        // characters, then spaces become underscores. Example: "Tour/Nord 2", version 3, gives
        // "TourNord_2_v3.json".
        var safeName = string.Concat(castle.Name.Split(System.IO.Path.GetInvalidFileNameChars())).Replace(' ', '_');
        var path = System.IO.Path.Combine(Global(ExportDir), $"{safeName}_v{castle.Version}.json");
        System.IO.File.WriteAllText(path, castle.ToJson());
        return path;
    }

    /// <summary>
    /// Mixes the current UTC tick count with a fixed constant by XOR, so the seed differs from one
    /// call to the next only as the clock advances.
    /// </summary>
    public static ulong NewSeed() => (ulong)(System.DateTime.UtcNow.Ticks ^ 0x5DEECE66DL);
}
