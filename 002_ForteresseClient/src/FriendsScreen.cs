/*
 * Shows and edits the friend list through the game server. Every server call goes through Run and
 * returns a complete FriendsView. That view replaces the status line and rebuilds the three
 * sections. A _busy flag allows only one call in flight, so clicks made during a call are dropped
 * rather than queued. The raid button leaves the server alone: it records the friend's castle in
 * RaidSelectScreen.Focus and opens the Pillage tab.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Forteresse.Simulation.Online;
using Godot;

namespace Forteresse.Client;

// The friends window: requests received and sent, friends whose castle can be raided, and the
// form to send a request by player name.
public partial class FriendsScreen : ShellScreen
{
    private VBoxContainer _lists;
    private Label _status;
    private LineEdit _name;
    /// <summary>
    /// True while Run awaits the server; cleared in its finally block.
    /// </summary>
    private bool _busy;

    public FriendsScreen()
    {
    }

    public FriendsScreen(Main main) : base(main, MenuTab.Friends)
    {
    }

    private ServerLink Server => MainNode.Session.Server;

    protected override void BuildBody()
    {
        var body = Ui.VBox(12);
        Place(body, 24f, 16f, 24f, 16f);
        body.AddChild(Header("Amis", "Ajoutez des amis par leur nom de joueur. Une fois la demande acceptée, leur château est pillable quelle que soit sa ligne de cote (onglet Pillage, section « Vos amis »)."));

        // In a solo session only the header and a note are built. _name, _status and _lists stay
        // null, so no control that calls Run or SendRequest exists here.
        if (!MainNode.Session.Live)
        {
            body.AddChild(Ui.Label("Monde solo : les amis sont tenus par le serveur du jeu.", 14, Ui.Muted, true));
            return;
        }

        var form = Ui.HBox(8);
        _name = new LineEdit
        {
            PlaceholderText = "Nom du joueur",
            CustomMinimumSize = new Vector2(280f, 0f),
            MaxLength = 40,
        };
        // Pressing Enter in the field sends the request just as the button does.
        _name.TextSubmitted += _ => SendRequest();
        form.AddChild(_name);
        form.AddChild(Ui.PrimaryButton("Envoyer une demande", SendRequest, 14));
        body.AddChild(form);

        _status = Ui.Label("", 13, Ui.Gold, true);
        body.AddChild(_status);

        var scroll = new ScrollContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        body.AddChild(scroll);

        _lists = Ui.VBox(8);
        _lists.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(_lists);

        // The first load only fetches the current view and changes nothing on the server.
        Run(() => Server.FriendsAsync());
    }

    private void SendRequest()
    {
        string name = _name.Text.Trim();
        // The name is trimmed first, so an all-space entry gets this prompt instead of a server
        // call.
        if (name.Length == 0)
        {
            _status.Text = "Entrez le nom du joueur.";
            return;
        }

        // The field is cleared only after a successful reply. After a ServerException the typed
        // name stays for correction.
        Run(() => Server.AddFriendAsync(name), () => _name.Text = "");
    }

    private async Task Run(Func<Task<FriendsView>> call, Action done = null)
    {
        // A second call made while one is pending returns at once and is lost, including clicks on
        // Accept or Remove.
        if (_busy)
            return;

        _busy = true;
        try
        {
            FriendsView view = await call();
            // The screen may have been freed while the call was awaited, so nothing on it is
            // touched after that.
            if (!IsInstanceValid(this))
                return;

            done?.Invoke();
            _status.Text = view.Message;
            Show(view);
        }
        catch (ServerException ex)
        {
            if (IsInstanceValid(this))
                _status.Text = ex.Message;
        }
        finally
        {
            // Runs on success, failure and the early return alike, so the screen never stays
            // locked.
            _busy = false;
        }
    }

    private void Show(FriendsView view)
    {
        // QueueFree removes the old rows at the end of the frame, while the new sections are
        // appended right away.
        foreach (Node child in _lists.GetChildren())
            child.QueueFree();

        // The sections appear in this order: received, friends, sent. Refusing, removing and
        // cancelling all call RemoveFriendAsync with the entry's account id.
        Section($"Demandes reçues ({view.Incoming.Count})", view.Incoming, "Aucune demande en attente.", f => new Control[]
        {
            Ui.PrimaryButton("Accepter", () => Run(() => Server.AcceptFriendAsync(f.AccountId)), 13),
            Ui.Button("Refuser", () => Run(() => Server.RemoveFriendAsync(f.AccountId)), 13),
        });

        Section($"Vos amis ({view.Friends.Count})", view.Friends, "Pas encore d'ami : envoyez une demande avec le nom d'un joueur.", f =>
        {
            var raid = Ui.PrimaryButton("Piller son château  [P]", () =>
            {
                RaidSelectScreen.Focus = f.Castle?.Id;
                Open(MainNode, MenuTab.Pillage);
            }, 13);
            // Without a published castle the button is disabled, and its tooltip says why.
            raid.Disabled = f.Castle == null;
            raid.TooltipText = f.Castle == null ? "Pas de château publié pour l'instant." : "";
            return new Control[]
            {
                raid,
                Ui.Button("Retirer", () => Run(() => Server.RemoveFriendAsync(f.AccountId)), 13),
            };
        });

        Section($"Demandes envoyées ({view.Outgoing.Count})", view.Outgoing, "Aucune demande envoyée en attente.", f => new Control[]
        {
            Ui.Button("Annuler", () => Run(() => Server.RemoveFriendAsync(f.AccountId)), 13),
        });
    }

    private void Section(string title, List<FriendEntry> entries, string empty, Func<FriendEntry, Control[]> actions)
    {
        _lists.AddChild(Ui.Title(title, 13, Ui.Gold));
        // An empty list still shows its title, for example "Vos amis (0)", followed by the
        // placeholder line.
        if (entries.Count == 0)
            _lists.AddChild(Ui.Label(empty, 12, Ui.Muted, false));

        foreach (FriendEntry entry in entries)
        {
            var row = Ui.HBox(10);
            var info = Ui.VBox(0);
            info.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            info.AddChild(Ui.Label(entry.Name, 15, Ui.Text, false));

            CastleSummary castle = entry.Castle;
            // Example: level 3 raider with castle "Donjon", level 2, 5 rooms, rating 1200 gives
            // "Pilleur niveau 3 · château « Donjon », niveau 2, 5 salles, cote 1200".
            string detail = castle != null
                ? $"Pilleur niveau {entry.RaiderLevel} · château « {castle.Name} », niveau {castle.Level}, {castle.Rooms} salles, cote {castle.Rating.Rating}"
                : $"Pilleur niveau {entry.RaiderLevel} · pas de château pillable";
            info.AddChild(Ui.Label(detail, 11, Ui.Muted, false));
            row.AddChild(info);

            foreach (Control action in actions(entry))
            {
                // Centers each button vertically against the two-line info block.
                action.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                row.AddChild(action);
            }

            _lists.AddChild(new CardButton(row, null));
        }

        // Adds a gap of 6 pixels between this section and the next.
        _lists.AddChild(Ui.Spacer(0f, 6f, false));
    }
}
