/*
 * Builds the hero tab: a class is shown in a centre column (portrait, texts, spell and passive
 * pickers) and a right column (stats, talents, worn gear, raid launch). Show is the single rebuild
 * path: it records the class, stores it in the profile when playable, clears both columns and
 * calls BuildKit then BuildRight. Every picker change sends a profile command through the session
 * and then reruns Show, so the panels always reflect the updated profile. Launch saves the
 * session, then starts the raid locally with a fresh seed or, when the session is live, from a
 * ticket the server issues.
 */
using System.Collections.Generic;
using System.Linq;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;
using Forteresse.Simulation.Maths;
using Godot;

namespace Forteresse.Client;

/// <summary>Onglet « Héros » : la classe, ses sorts et son passif, ses
/// caractéristiques, son équipement et le départ du raid.</summary>
public partial class HeroSelectScreen : ShellScreen
{
    private VBoxContainer _center = null!, _right = null!;

    /// <summary>
    /// Set by Show to the class currently displayed.
    /// </summary>
    private HeroClassDef? _shown;
    private Label _launchStatus = null!;

    public HeroSelectScreen() { }
    public HeroSelectScreen(Main main) : base(main, MenuTab.Heroes) { }

    /// <summary>
    /// Read from the session on every access, so code after a Session.Do call sees the updated
    /// profile.
    /// </summary>
    private PlayerProfile Profile => MainNode.Session.Profile;
    /// <summary>
    /// Show highlights exactly the card whose class id matches the one being displayed and clears
    /// all the others.
    /// </summary>
    private readonly List<(HeroClassDef def, CardButton card)> _cards = new();

    /// <summary>Les cartes des classes à gauche, puis les deux colonnes que Show remplit ; la
    /// classe du profil s'affiche d'abord, sinon la première jouable.</summary>
    protected override void BuildBody()
    {
        var row = Ui.HBox(20);
        Place(row, 24, 16, 24, 16);
        var left = Ui.VBox(8);
        left.CustomMinimumSize = new Vector2(260, 0);
        row.AddChild(left);
        left.AddChild(Header("Héros", "Choisissez une classe, ses sorts et son passif, puis lancez le raid."));
        // A locked card is dimmed but still opens its class, which Show then presents as locked.
        foreach (var def in GameContent.Current.Classes)
        {
            var line = Ui.HBox(8);
            line.AddChild(new HeroPortrait(HeroPortrait.ClassColor(def.Id), !def.Available, new Vector2(48, 56), def.Id));
            var info = Ui.VBox(2);
            info.AddChild(Ui.Title(def.Name, 15, def.Available ? Ui.Gold : Ui.Muted));
            info.AddChild(Ui.Label(def.Available ? def.Role : def.Role + " · verrouillée", 12, Ui.Muted));
            line.AddChild(info);
            var card = new CardButton(line, () => Show(def)) { Dimmed = !def.Available };
            _cards.Add((def, card));
            left.AddChild(card);
        }
        _center = Ui.VBox(8);
        var center = Ui.PanelBox(_center, 18);
        center.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(center);
        _right = Ui.VBox(8);
        var right = Ui.PanelBox(_right, 18);
        right.CustomMinimumSize = new Vector2(420, 0);
        row.AddChild(right);
        var classes = GameContent.Current.Classes;
        var first = classes.FirstOrDefault(IsCurrentClass) ?? classes.FirstOrDefault(c => c.Available) ?? classes.FirstOrDefault();
        if (first != null) Show(first);
    }

    private void Show(HeroClassDef def)
    {
        _shown = def;
        // Only a playable class that differs from the stored one is written to the profile;
        // browsing a locked class changes nothing.
        if (def.Available && Profile.HeroClass != def.Id)
            MainNode.Session.Do(ProfileCommand.Of("classe", 0, "", def.Id));
        foreach (var c in _cards) c.card.Selected = c.def.Id == def.Id;
        // Both columns are emptied before anything is added, because BuildKit and BuildRight only
        // ever append to them.
        foreach (Node c in _center.GetChildren().Concat(_right.GetChildren())) c.QueueFree();

        // Taller windows (860 px high or more) get a larger portrait offset: 330 instead of 210.
        float top = GetViewportRect().Size.Y >= 860 ? 330f : 210f;
        _center.AddChild(new HeroPortrait(HeroPortrait.ClassColor(def.Id), !def.Available,
            new Vector2(0, top), def.Id));
        var name = Ui.Title(def.Name, 30, def.Available ? Ui.Gold : Ui.Muted);
        name.HorizontalAlignment = HorizontalAlignment.Center;
        _center.AddChild(name);
        // The hero level is appended only for a playable class.
        var role = Ui.Label(def.Role + " · ressource : " + def.Resource
                          + (def.Available ? $" · niveau {Profile.Raider.Level}" : ""), 14, Ui.Muted);
        role.HorizontalAlignment = HorizontalAlignment.Center;
        _center.AddChild(role);
        var desc = Ui.Label(def.Description, 14, Ui.Text, true);
        desc.HorizontalAlignment = HorizontalAlignment.Center;
        _center.AddChild(desc);
        if (def.Styles.Count > 0)
        {
            var s = Ui.Label("Styles de jeu : " + string.Join(" · ", def.Styles), 12, Ui.Muted, true);
            s.HorizontalAlignment = HorizontalAlignment.Center;
            _center.AddChild(s);
        }
        BuildKit(def);
        BuildRight(def);
    }

    /// <summary>Le sort tel que le joueur le lit avant de le choisir : ce qu'il
    /// fait, et son niveau. Le temps s'écrit en secondes, tel qu'il s'affiche en
    /// combat, pas en ticks d'horloge qu'on devrait traduire.</summary>
    public static string SpellText(SpellDef s)
    {
        // Ticks become seconds by dividing by 30 with up to two decimals: 45 ticks reads "1.5 s",
        // 40 ticks reads "1.33 s".
        string Sec(int ticks) => $"{ticks / (double)ContentDb.TicksPerSecond:0.0#} s";

        // A null description still yields an empty first line, so the level line is always the
        // second.
        var lines = new List<string> { s.Description ?? "" };
        lines.Add($"Niveau {s.Level} · {Spells.IdOf(s.Behavior)}" + (s.Implemented ? "" : " (à venir)"));

        var détail = new List<string>();
        if (s.Damage > 0) détail.Add($"{s.Damage} dégâts au niveau 1");
        if (s.StunTicks > 0) détail.Add("étourdit " + Sec(s.StunTicks));
        if (s.HealPercent > 0) détail.Add($"soigne {s.HealPercent} %");
        if (s.BuffDamage != 0) détail.Add($"+{s.BuffDamage} % dégâts");
        if (s.BuffArmor != 0) détail.Add($"−{s.BuffArmor} % dégâts subis");
        if (s.BuffSpeed != 0) détail.Add($"{(s.BuffSpeed > 0 ? "+" : "−")}{System.Math.Abs(s.BuffSpeed)} % vitesse");
        // Duration is listed only for Buff and Drone behaviours; other spells with a duration do
        // not show it.
        if (s.DurationTicks > 0 && s.Behavior is SpellBehavior.Shout or SpellBehavior.Summon)
            détail.Add("pendant " + Sec(s.DurationTicks));
        // Cooldown is always listed, even at zero ("0.0 s"); every other detail appears only when
        // its value is non-zero or positive.
        détail.Add("recharge " + Sec(s.CooldownTicks));
        if (s.Cost > 0) détail.Add($"coûte {s.Cost}");
        if (s.Gain > 0) détail.Add($"rapporte {s.Gain}");
        lines.Add(string.Join(" · ", détail));
        return string.Join("\n", lines);
    }

    /// <summary>Les sorts et le passif choisis avant le départ, avec ce que
    /// chacun fait. Une classe pas encore jouable n'en montre que la liste.</summary>
    private void BuildKit(HeroClassDef def)
    {
        // A class with no kit gets no spells section at all.
        var kit = HeroKit.Kit(def.Id);
        if (kit == null) return;
        var p = Profile;
        _center.AddChild(Ui.Rule());
        _center.AddChild(Ui.Title("Sorts et passif", 15));
        // A locked class shows only names with their levels, with no pickers and no commands sent.
        if (!def.Available)
        {
            _center.AddChild(Ui.Label(string.Join(" · ", kit.Spells.Select(s => $"{s.Name} ({s.Level})")),
                11, Ui.Muted, true));
            _center.AddChild(Ui.Label("Passifs : " + string.Join(" · ",
                kit.Passives.Select(s => $"{s.Name} ({s.Level})")), 11, Ui.Muted, true));
            return;
        }
        // Indexed by slot below, so it must hold at least four entries.
        IReadOnlyList<string> chosen = HeroKit.Chosen(p, def.Id);
        // Les quatre emplacements de sorts : la touche, puis le sort qui s'y range.
        var keys = new GridContainer { Columns = 2 };
        keys.AddThemeConstantOverride("h_separation", 10);
        keys.AddThemeConstantOverride("v_separation", 4);
        _center.AddChild(keys);
        for (int key = 0; key < 4; key++)
        {
            // The loop variable is copied because the selection lambda runs later and must send
            // the slot it was built for.
            int k = key;
            keys.AddChild(Ui.Label(Settings.Current.Text(Settings.SpellAction(k), " / "), 12, Ui.Muted));
            var opt = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            // Item 0 carries an empty id, so picking "free" sends an empty spell id and clears
            // that slot.
            opt.AddItem("— libre —");
            opt.SetItemMetadata(0, "");
            foreach (SpellDef s in kit.Spells)
            {
                int i = opt.ItemCount;
                opt.AddItem($"{s.Name}  ·  niv. {s.Level}");
                opt.SetItemMetadata(i, s.Id);
                opt.SetItemTooltip(i, SpellText(s));
                // Désactivé, et non caché : on sait que c'est un sort, mais qu'il
                // exige plus de niveau ; on ne l'efface pas en silence.
                opt.SetItemDisabled(i, HeroKit.CanUse(p, def.Id, s.Id) != null);
                // The button and its own tooltip follow the spell already stored for this slot; an
                // empty slot leaves item 0 selected.
                if (s.Id == chosen[k])
                {
                    opt.Select(i);
                    opt.TooltipText = SpellText(s);
                }
            }
            opt.ItemSelected += i =>
            {
                // The command carries the slot index k along with the spell id read from the
                // chosen item's metadata.
                MainNode.Session.Do(ProfileCommand.Of("sort", 0, opt.GetItemMetadata((int)i).AsString(), def.Id, k));
                // The rebuild is deferred so that the button whose signal is firing is not torn
                // down and recreated inside its own handler.
                Callable.From(() => Show(def)).CallDeferred();
            };
            keys.AddChild(opt);
        }
        keys.AddChild(Ui.Label("Passif", 12, Ui.Muted));
        var passive = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        string passifChoisi = HeroKit.ChosenPassive(p, def.Id);
        foreach (PassiveDef s in kit.Passives)
        {
            int i = passive.ItemCount;
            passive.AddItem($"{s.Name}  ·  niv. {s.Level}");
            passive.SetItemMetadata(i, s.Id);
            passive.SetItemTooltip(i, s.Description + "\n" + string.Join(", ", s.Mods.Describe(true)));
            // A passive above the raider's level stays listed but cannot be picked; unlike spells,
            // there is no empty entry.
            passive.SetItemDisabled(i, s.Level > p.Raider.Level);
            if (s.Id == passifChoisi) passive.Select(i);
        }
        passive.ItemSelected += i =>
        {
            MainNode.Session.Do(ProfileCommand.Of("passif", 0, passive.GetItemMetadata((int)i).AsString(), def.Id));
            Callable.From(() => Show(def)).CallDeferred();
        };
        keys.AddChild(passive);
        // This takes the first spell above the current level in the kit's list order, so it is the
        // next unlock only if that list is ordered by level.
        SpellDef? next = kit.Spells.FirstOrDefault(s => s.Level > p.Raider.Level);
        if (next != null)
            _center.AddChild(Ui.Label(
                $"Prochain sort : {next.Name}, au niveau {next.Level}.", 11, Ui.Muted, true));
    }

    private void BuildRight(HeroClassDef def)
    {
        // Same tick-to-second conversion as in SpellText.
        string Sec(int ticks) => $"{ticks / (double)ContentDb.TicksPerSecond:0.0#} s";
        _right.AddChild(Ui.Title("Caractéristiques", 15));
        if (!def.Available)
        {
            _right.AddChild(Ui.Label(
                "Cette classe n'est pas encore jouable dans le prototype : seul le Rempart est "
                + "programmé. Les classes ajoutées après le lancement restent gratuites (doc 07).",
                13, Ui.Muted, true));
            _right.AddChild(Ui.Spacer(0, 8, false));
            var locked = Ui.PrimaryButton("Classe verrouillée", () => { }, 16);
            locked.Disabled = true;
            _right.AddChild(locked);
            return;
        }

        var profile = Profile;
        var baseHero = GameContent.Current.Hero;
        // Preview returns the computed stats, the percentage modifiers and a multiplier; P applies
        // that multiplier to HP and damage only, so a multiplier of 1.1 on 200 HP shows 220.
        var (c, mods, mult) = Armory.Preview(profile);
        int P(int v) => (mult * v).RoundToInt();

        // Trois colonnes : le libellé, la valeur, puis son écart à la classe nue,
        // dû à l'équipement, aux gemmes et aux ensembles, sans quitter le menu.
        var stats = new GridContainer { Columns = 3 };
        stats.AddThemeConstantOverride("h_separation", 14);
        stats.AddThemeConstantOverride("v_separation", 4);
        _right.AddChild(stats);
        void Row(string label, string value, string delta)
        {
            stats.AddChild(Ui.Label(label, 13, Ui.Muted));
            var v = Ui.Label(value, 14, Ui.Text);
            v.HorizontalAlignment = HorizontalAlignment.Right;
            v.CustomMinimumSize = new Vector2(70, 0);
            stats.AddChild(v);
            stats.AddChild(Ui.RichInline(delta, 12));
        }
        Row("Points de vie", $"{P(c.MaxHp)}", Ui.Signed(mods.Hp, " %"));
        Row("Dégâts (attaque)", $"{P(c.AttackDamage)}", Ui.Signed(mods.Damage, " %"));
        Row("Vitesse", $"{c.Speed.ToFloat():0.0#} c/s", Ui.Signed(mods.Speed, " %"));
        Row("Recharge de l'esquive", Sec(c.DodgeCooldownTicks), Ui.Signed(mods.Cooldown, " %", true));
        // This row has no value, only the shared cooldown modifier, the same one used for the
        // dodge row above.
        Row("Recharge des sorts", "", Ui.Signed(mods.Cooldown, " %", true));
        // Potion and fury deltas are raw differences from the base hero: 4 charges against a base
        // of 3 shows +1.
        Row("Potions", $"{c.PotionCharges}", Ui.Signed(c.PotionCharges - baseHero.PotionCharges, ""));
        Row("Fureur par coup", $"{c.FuryPerHit}", Ui.Signed(c.FuryPerHit - baseHero.FuryPerHit, ""));
        _right.AddChild(Ui.Label("Écarts dus à l'équipement, aux gemmes, aux ensembles, "
            + "aux talents, au passif et à l'arbre de pouvoir. Les télégraphes des "
            + "pièges n'en dépendent jamais.", 11, Ui.Muted, true));

        // Power stones appear once the level cap is reached or once any stone has been earned.
        if (profile.Raider.Level >= Curves.MaxLevel || profile.PowerStonesEarned > 0)
            _right.AddChild(Ui.Label(
                $"Pierres de pouvoir : {profile.PowerStones} (gagnées : {profile.PowerStonesEarned})",
                13, Ui.Gold));

        // Le budget de talents en une ligne : ce qu'il en reste sans quitter l'écran.
        var talents = Ui.HBox(8);
        int spent = HeroTalents.Spent(profile, def.Id);
        int budget = HeroTalents.Available(profile, def.Id);
        talents.AddChild(Ui.Label($"Talents : {spent} / {budget} points",
            13, spent < budget ? Ui.Gold : Ui.Text));
        talents.AddChild(Ui.Spacer(0, 0, true));
        talents.AddChild(Ui.Button("Arbre de talents  [T]", () =>
        {
            // The talent screen reads this static subject, so it must be set before the tab opens.
            TalentScreen.Subject = def.Id;
            Open(MainNode, MenuTab.HeroTalents);
        }, 12));
        _right.AddChild(talents);

        _right.AddChild(Ui.Rule());
        var gear = Ui.HBox(8);
        gear.AddChild(Ui.Title("Équipement", 14));
        gear.AddChild(Ui.Spacer(0, 0, true));
        gear.AddChild(Ui.Button("Inventaire  [I]", () => Open(MainNode, MenuTab.Inventory), 12));
        _right.AddChild(gear);
        var kitCells = Ui.HBox(6);
        _right.AddChild(kitCells);
        // One cell per inventory slot; a slot with nothing equipped passes a null item and a
        // "empty" tooltip.
        foreach (var slot in GameContent.Current.Inventory.Slots)
        {
            var worn = Armory.EquippedIn(profile, slot.Id);
            var wornDef = worn == null ? null : Armory.Def(worn);
            var cell = new ItemCell(wornDef, slot.Id, new Vector2(44, 44))
            {
                TooltipText = wornDef == null ? slot.Name + " : vide" : slot.Name + " : " + wornDef.Name,
            };
            kitCells.AddChild(cell);
        }
        _right.AddChild(Ui.Spacer(0, 2, false));
        _right.AddChild(Ui.Rule());

        // La navigation la plus courte (doc 10 §5 ; principes 15.3 et 15.4) : le
        // combat commence depuis l'écran du héros, avec le kit qu'il a sous les
        // yeux. Le choix de château le précède s'il n'a pas encore eu lieu.
        var target = MainNode.Session.PendingTarget;
        // Without a pending target the panel ends with a button to the castle list, so no launch
        // button can exist here.
        if (target == null)
        {
            _right.AddChild(Ui.Label("Aucun château choisi.", 13, Ui.Muted));
            var choose = Ui.PrimaryButton("Choisir un château  ›",
                () => Open(MainNode, MenuTab.Pillage), 16);
            _launchStatus = Ui.Label("", 12, Ui.Muted, true);
            choose.CustomMinimumSize = new Vector2(0, 46);
            _right.AddChild(choose);
            return;
        }

        _right.AddChild(Ui.Title("Cible", 13, Ui.Muted));
        _right.AddChild(Ui.Label(
            $"{target.Castle.Name} · niveau {target.Castle.Level} · {target.Defender.Name}",
            14, Ui.Text, true));
        // Only ranked or friendly targets carry rating, gain, loss and challenge details.
        if (target.Ranked != null)
            _right.AddChild(Ui.Label(
                (target.Ranked.Friend
                    ? "Amical (château d'un ami) · cote inchangée · "
                    : $"Classé · cote {target.Ranked.Summary.Rating.Rating} · "
                      + $"+{target.Ranked.WinGain} / {target.Ranked.LossCost} · ")
                + $"indice de défi {target.Ranked.Challenge:0.00}",
                11, Ui.Muted, true));
        if (MainNode.Session.Live)
            _right.AddChild(Ui.Label("Le serveur fait jouer le héros qu'il connaît : niveau, "
                + "classe, équipement, gemmes, talents, sorts et passif enregistrés chez lui.",
                11, Ui.Muted, true));
        // The label picks friendly first, then ranked, and falls back to plain pillage when there
        // is no ranked data.
        var launch = Ui.PrimaryButton(
            target.Ranked?.Friend == true ? "Lancer le raid amical"
            : target.Ranked != null ? "Lancer le raid classé" : "Lancer le pillage",
            () => Launch(target), 18);
        launch.CustomMinimumSize = new Vector2(0, 50);
        _right.AddChild(launch);
        _launchStatus = Ui.Label("", 12, Ui.Muted, true);
        _right.AddChild(_launchStatus);
        // Campaign targets go back to stage choice; others go back to castle choice.
        _right.AddChild(Ui.Button("Changer de château", () => Open(MainNode,
            target.IsCampaign ? MenuTab.RaiderCampaign : MenuTab.Pillage), 13));
    }

    private void Launch(RaidTarget target)
    {
        PlayerProfile profile = Profile;
        // The profile is saved before either path starts the raid.
        MainNode.Session.Save();
        if (MainNode.Session.Live) { LaunchOnline(target); return; }
        // Offline, the raid uses the local loadout and level with a seed generated on this
        // machine.
        MainNode.StartRaid(new RaidRequest
        {
            Castle = target.Castle,
            Defender = target.Defender,
            HeroLevel = profile.Raider.Level,
            Hero = HeroLoadout.Of(profile),
            Seed = GameSession.NewSeed(),
            Purpose = RaidPurpose.Attack,
            ReturnTo = target.IsCampaign ? Screen.RaiderCampaign : Screen.RaidSelect,
        });
    }

    /// <summary>Le serveur rejoue la simulation ; si le client la rejouait aussi
    /// avec une graine à lui, le récit déroulé divergerait de ce que le serveur
    /// avait gagné (principe 53.2). Le raid part donc du ticket émis pour ce départ.</summary>
    private async void LaunchOnline(RaidTarget target)
    {
        _launchStatus.Text = "Le serveur prépare le raid…";
        _launchStatus.AddThemeColorOverride("font_color", Ui.Muted);
        Forteresse.Simulation.Online.RaidTicket ticket;
        try
        {
            // A ranked target is looked up by its summary id and otherwise by castle id; the flag
            // is true exactly when the target is not ranked.
            ticket = await MainNode.Session.Server.StartRaidAsync(
                target.Ranked?.Summary.Id ?? target.Castle.Id, target.Ranked == null);
        }
        catch (Forteresse.Simulation.Online.ServerException ex)
        {
            // The screen may have been freed during the await, so its label is touched only while
            // it is still valid.
            if (!IsInstanceValid(this)) return;
            _launchStatus.Text = ex.Message;
            _launchStatus.AddThemeColorOverride("font_color", Ui.Bad);
            return;
        }
        // Le joueur a pu changer d'écran pendant l'attente : le lancer quand même
        // ouvrirait un combat qu'il ne voit pas, là où le serveur l'attendait.
        if (!IsInstanceValid(this)) return;

        // Castle, hero, level and seed all come from the ticket; only the defender and the return
        // screen come from the local target.
        MainNode.StartRaid(new RaidRequest
        {
            Castle = ticket.Castle,
            Defender = target.Defender,
            HeroLevel = ticket.Hero.HeroLevel,
            Hero = ticket.Hero,
            Seed = ticket.Seed,
            Purpose = RaidPurpose.Attack,
            ReturnTo = target.IsCampaign ? Screen.RaiderCampaign : Screen.RaidSelect,
            Ticket = ticket,
        });
    }

    private bool IsCurrentClass(HeroClassDef c) => c.Id == Profile.HeroClass && c.Available;

}
