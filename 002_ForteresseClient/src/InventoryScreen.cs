/*
 * Builds the armoury screen as two panels: the hero's worn slots and raid statistics on the left,
 * and the bag on the right with filter buttons, the item grid, the selected item's sheet, the gem
 * stash and the wallet. Every user action sends a ProfileCommand through MainNode.Session.Do,
 * stores a status line, and then rebuilds the whole body on a deferred call. The selected item,
 * the active filter, the item armed for recycling and the status text are kept in static fields.
 * Because they are static, they survive each rebuild and the reopening of the screen after a
 * recycle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;
using Forteresse.Simulation.Maths;
using Godot;

namespace Forteresse.Client;

/// <summary>
/// L'armurerie du village, le cœur de la boucle : un double-clic porte ou retire, la fiche
/// d'un objet montre ses effets, les changements qu'il apporterait et l'ensemble.
/// L'Atelier y renforce ou perce.
/// </summary>
public partial class InventoryScreen : ShellScreen
{
    /// <summary>
    /// Bag filters, indexed by _filter. An empty slot array means every slot passes, so "Tout"
    /// shows the whole inventory; the other filters keep only items whose def Slot is in their
    /// list.
    /// </summary>
    private static readonly (string Label, string[] Slots)[] Filters =
    {
        ("Tout", Array.Empty<string>()),
        ("Armes", new[] { "arme" }),
        ("Armures", new[] { "tete", "torse", "mains", "pieds" }),
        ("Bijoux", new[] { "amulette", "anneau" }),
    };

    /// <summary>
    /// Index into Filters; it starts at 0, which is "Tout".
    /// </summary>
    private static int _filter;
    /// <summary>
    /// Uid of the item whose sheet is shown. The value -1 matches no item, so BuildDetail falls
    /// back to its empty prompt.
    /// </summary>
    private static int _selectedUid = -1;
    /// <summary>
    /// Uid of the item whose recycle button has been clicked once. The second click on that same
    /// item's button is the one that destroys it.
    /// </summary>
    private static int _confirmRecycleUid = -1;
    /// <summary>
    /// Feedback from the last action, shown under the sheet. Select clears it; actions overwrite
    /// it.
    /// </summary>
    private static string _status = "";

    public InventoryScreen() { }

    /// <summary>
    /// Binds the screen to the Inventory tab of the shared shell.
    /// </summary>
    public InventoryScreen(Main main) : base(main, MenuTab.Inventory) { }

    /// <summary>
    /// Read on every access rather than cached, so each rebuild sees the profile as the last
    /// command left it.
    /// </summary>
    private PlayerProfile Profile => MainNode.Session.Profile;

    protected override void BuildBody() => Rebuild();

    /// <summary>
    /// Tears down and rebuilds the entire body from the current profile and static state. Every
    /// handler calls it through CallDeferred, so the tree is not replaced while the clicked
    /// control's handler is still running.
    /// </summary>
    private void Rebuild()
    {
        foreach (var child in Body.GetChildren())
        {
            // QueueFree frees the old children only at the end of the frame. They coexist briefly
            // with the new ones but are never reused.
            child.QueueFree();
        }

        var split = Ui.HBox(20);
        // Margins of 24 and 16 around the split.
        Place(split, 24, 16, 24, 16);

        // La poupée du banc (position figurée des emplacements, dans l'ordre du catalogue).
        var dollBox = Ui.PanelBox(BuildDoll());
        dollBox.CustomMinimumSize = new Vector2(470, 0);
        split.AddChild(dollBox);

        var bag = BuildBag();
        bag.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        split.AddChild(bag);
    }

    /// <summary>
    /// Single click on a cell: focuses that item and resets the transient state, so a recycle armed
    /// for another item is dropped.
    /// </summary>
    private void Select(int uid)
    {
        _selectedUid = uid;
        // Sélectionner un objet efface son « nouveau ».
        var owned = Armory.Find(Profile, uid);
        // The property pattern also rejects null, so an unknown uid sends no "vu" command.
        if (owned is { Seen: false })
        {
            MainNode.Session.Do(ProfileCommand.Of("vu", uid));
        }

        _status = "";
        _confirmRecycleUid = -1;
        Callable.From(Rebuild).CallDeferred();
    }

    /// <summary>
    /// Double-click or the Porter/Retirer button. Removal is addressed by slot and equipping by
    /// uid. Only the equip path reports a refusal in the status; the removal result is not checked.
    /// </summary>
    private void ToggleEquip(OwnedItem item)
    {
        ItemDef? def = Armory.Def(item);
        // Items whose definition cannot be resolved are ignored silently.
        if (def is null)
        {
            return;
        }

        if (Armory.IsEquipped(Profile, item))
        {
            MainNode.Session.Do(ProfileCommand.Of("retirer", id: def.Slot));
            _status = $"{def.Name} retiré.";
        }
        else
        {
            string? refus = MainNode.Session.Do(ProfileCommand.Of("equiper", uid: item.Uid));
            _status = refus is null ? $"{def.Name} équipé." : $"Impossible : {refus}.";
        }

        // Équiper ou retirer, c'est remarquer l'objet : son « nouveau » s'efface.
        if (!item.Seen)
        {
            MainNode.Session.Do(ProfileCommand.Of("vu", item.Uid));
        }

        // Keeps the toggled item selected so its sheet stays open after the rebuild.
        _selectedUid = item.Uid;
        _confirmRecycleUid = -1;
        Callable.From(Rebuild).CallDeferred();
    }

    /// <summary>
    /// Left panel: title, slots placed around the portrait, raid statistics, a bonus summary and
    /// the sets being worn.
    /// </summary>
    private Control BuildDoll()
    {
        PlayerProfile profile = Profile;
        GameContent content = GameContent.Current;

        var column = Ui.VBox(8);
        // If the profile's class id matches no catalogue class, the title falls back to "Héros".
        HeroClassDef? heroClass = content.Classes.FirstOrDefault(c => c.Id == profile.HeroClass);
        column.AddChild(Ui.Title($"{heroClass?.Name ?? "Héros"} · niveau {profile.Raider.Level}"));

        var doll = new Control { CustomMinimumSize = new Vector2(438, 300) };
        column.AddChild(doll);

        // Le portrait du héros, en pied, aux couleurs de sa classe.
        var portrait = new HeroPortrait(HeroPortrait.ClassColor(profile.HeroClass),
            false, new Vector2(220, 300), profile.HeroClass)
        {
            Position = new Vector2(109, 0),
            Size = new Vector2(220, 300),
        };
        doll.AddChild(portrait);

        // Emplacements autour du portrait : armures à gauche, arme et bijoux à droite.
        var spots = new Dictionary<string, Vector2>
        {
            ["tete"] = new(18, 4), ["torse"] = new(18, 78), ["mains"] = new(18, 152), ["pieds"] = new(18, 226),
            ["arme"] = new(356, 4), ["amulette"] = new(356, 78), ["anneau"] = new(356, 152),
        };
        // Walks the catalogue's slots in order; each slot shows its worn item, or an empty cell if
        // nothing is worn.
        foreach (ItemSlot slot in content.Inventory.Slots)
        {
            OwnedItem? worn = Armory.EquippedIn(profile, slot.Id);
            ItemDef? wornDef = worn is null ? null : Armory.Def(worn);
            var cell = new ItemCell(wornDef, slot.Id, new Vector2(64, 64))
            {
                Position = spots.TryGetValue(slot.Id, out Vector2 at) ? at : new Vector2(356, 226),
                Size = new Vector2(64, 64),
                Selected = worn is not null && worn.Uid == _selectedUid,
                TooltipText = wornDef is null ? $"{slot.Name} : vide" : $"{slot.Name} : {wornDef.Name}",
                Owned = worn,
            };
            if (worn is not null)
            {
                // Only filled slots react to clicks; an empty slot cell has no handlers.
                cell.Clicked += () => Select(worn.Uid);
                cell.DoubleClicked += () => ToggleEquip(worn);
            }
            doll.AddChild(cell);
        }

        column.AddChild(Ui.Rule());
        column.AddChild(Ui.Title("Statistiques du raid", 13));
        (HeroStats raider, Modifiers mods, Fix multiplier) = Armory.Preview(profile);
        // Stat adds a label and a value per call, so four columns put two statistics on each row.
        var grid = new GridContainer { Columns = 4 };
        grid.AddThemeConstantOverride("h_separation", 12);
        grid.AddThemeConstantOverride("v_separation", 3);
        column.AddChild(grid);
        void Stat(string label, string value)
        {
            grid.AddChild(Ui.Label(label, 13, Ui.Muted));
            var valeur = Ui.Label(value, 14, Ui.Gold);
            valeur.HorizontalAlignment = HorizontalAlignment.Right;
            valeur.CustomMinimumSize = new Vector2(64, 0);
            grid.AddChild(valeur);
        }

        // Hit points and damage are both multiplied by the third value returned by Preview and
        // then rounded. The other statistics are shown unscaled.
        Stat("Points de vie", $"{(multiplier * raider.MaxHp).RoundToInt()}");
        Stat("Dégâts", $"{(multiplier * raider.AttackDamage).RoundToInt()}");
        Stat("Vitesse", $"{raider.Speed.ToFloat():0.0#}");
        Stat("Potions", $"{raider.PotionCharges}");
        // Converts ticks to seconds at 30 per second; for example, 45 ticks is shown as "1.5 s"
        // and 30 ticks as "1.0 s".
        Stat("Esquive", $"{raider.DodgeCooldownTicks / (double)ContentDb.TicksPerSecond:0.0#} s");
        Stat("Fureur/coup", $"{raider.FuryPerHit}");

        // Le détail des bonus.
        List<string> details = mods.Describe().ToList();
        // With no describable modifier the label reads "Aucun bonus."; otherwise the descriptions
        // are joined with middle dots.
        column.AddChild(Ui.Label(
            details.Count == 0 ? "Aucun bonus."
                : "Équipement, gemmes, ensembles, talents, passif et pouvoir : " + string.Join(" · ", details),
            12, Ui.Muted, wrap: true));

        // Les ensembles portés et leurs paliers.
        foreach ((ItemSetDef set, int pieces) in Loadout.SetPieces(Armory.EquippedIds(profile)))
        {
            // One line per set that has at least one worn piece. A tier is coloured as acquired
            // when its Pieces count is at most the worn count; with 3 pieces, tiers 2 and 3 are
            // green and tier 4 is muted.
            column.AddChild(Ui.Rich(SetLine(set, pieces), 12));
        }

        return column;
    }

    /// <summary>Ligne d'ensemble avec ses paliers (en couleur ceux qui sont acquis).</summary>
    private static string SetLine(ItemSetDef set, int pieces) =>
        $"[b]{set.Name}[/b] ({pieces} pièce{(pieces > 1 ? "s" : "")}) : " +
        string.Join(" · ", set.Bonuses.Select(b => Ui.Colored(
            $"{b.Pieces} : {string.Join(", ", b.Mods.Describe())}", b.Pieces <= pieces ? Ui.Good : Ui.Muted)));

    /// <summary>
    /// Right panel, top to bottom: filters with the capacity count, the item grid, the sheet, the
    /// gem stash and the wallet.
    /// </summary>
    private Control BuildBag()
    {
        PlayerProfile profile = Profile;
        InventoryRules rules = GameContent.Current.Inventory;

        var column = Ui.VBox(10);

        // Boutons de filtre.
        var filterBar = Ui.HBox(4);
        column.AddChild(filterBar);
        for (int i = 0; i < Filters.Length; i++)
        {
            // A per-iteration copy, so each button's lambda captures its own index and not the
            // loop variable's final value.
            int index = i;
            var button = Ui.Button(Filters[i].Label.ToUpperInvariant(),
                () => { _filter = index; Callable.From(Rebuild).CallDeferred(); }, 12);
            button.AddThemeFontOverride("font", Ui.Caps);
            // Highlights the active filter.
            if (i == _filter)
            {
                Ui.Style(button, true);
            }

            filterBar.AddChild(button);
        }

        filterBar.AddChild(Ui.Spacer(expand: true));
        // The counter turns red once the inventory is at or above capacity.
        filterBar.AddChild(Ui.Label($"{profile.Inventory.Count} / {rules.Capacity}", 13,
            profile.Inventory.Count >= rules.Capacity ? Ui.Bad : Ui.Muted));

        // La grille, dans l'ordre : emplacement, rareté, puis ordre d'acquisition.
        string[] slots = Filters[_filter].Slots;
        // Sorts by the slot's position in the catalogue, then by descending rarity Rank, then by
        // uid, which is acquisition order. An item whose def is missing is dropped. A slot absent
        // from the catalogue gets index -1 and therefore sorts first.
        List<(OwnedItem Owned, ItemDef Def)> visible = profile.Inventory
            .Select(i => (Owned: i, Def: Armory.Def(i)))
            .Where(x => x.Def is not null && (slots.Length == 0 || slots.Contains(x.Def!.Slot)))
            .OrderBy(x => rules.Slots.ToList().FindIndex(s => s.Id == x.Def!.Slot))
            .ThenByDescending(x => rules.RarityOf(x.Def!.Rarity).Rank)
            .ThenBy(x => x.Owned.Uid).ToList()!;

        var grid = new GridContainer { Columns = 10 };
        grid.AddThemeConstantOverride("h_separation", 6);
        grid.AddThemeConstantOverride("v_separation", 6);
        column.AddChild(Ui.PanelBox(grid, 10));

        // With no filter the grid shows at least Capacity cells, so free room appears as blank
        // squares.
        int cells = Math.Max(rules.Capacity, visible.Count);
        if (slots.Length > 0)
        {
            // A filtered grid instead rounds up to whole rows of ten, with a minimum of one row.
            // For example, 13 items give (13 + 9) / 10 * 10 = 20 cells, and 0 items give 10.
            cells = Math.Max(10, (visible.Count + 9) / 10 * 10);
        }

        for (int i = 0; i < cells; i++)
        {
            if (i < visible.Count)
            {
                (OwnedItem item, ItemDef def) = visible[i];
                var cell = new ItemCell(def, def.Slot, new Vector2(56, 56))
                {
                    Selected = item.Uid == _selectedUid,
                    Equipped = Armory.IsEquipped(profile, item),
                    New = !item.Seen,
                    TooltipText = def.Name,
                    Owned = item,
                };
                cell.Clicked += () => Select(item.Uid);
                cell.DoubleClicked += () => ToggleEquip(item);
                grid.AddChild(cell);
            }
            else
            {
                // Padding cells ignore the mouse, so clicking them neither selects nor clears
                // anything.
                grid.AddChild(new ItemCell(null, "", new Vector2(56, 56)) { MouseFilter = Control.MouseFilterEnum.Ignore });
            }
        }

        // La fiche de l'objet sélectionné.
        var detailBox = Ui.PanelBox(BuildDetail(), 14);
        detailBox.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        column.AddChild(detailBox);

        column.AddChild(Ui.PanelBox(BuildGemStash(), 10));

        var wallet = Ui.HBox(8);
        column.AddChild(wallet);
        wallet.AddChild(new Glyph(GlyphKind.Shard, Ui.Gold) { CustomMinimumSize = new Vector2(18, 18) });
        wallet.AddChild(Ui.Label($"{profile.Eclats} Éclats", 15, Ui.Gold));
        wallet.AddChild(Ui.Spacer(expand: true));
        wallet.AddChild(Ui.Label($"{profile.PowerStones} pierres de pouvoir", 15, Ui.Accent));
        wallet.AddChild(Ui.Spacer(12));
        var hint = Ui.Label("Double-clic : porter / retirer · Objets, gemmes et pinces se trouvent " +
            "dans les donjons : sur les monstres, près des pièges et dans les coffres.", 12, Ui.Muted, wrap: true);
        hint.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        hint.HorizontalAlignment = HorizontalAlignment.Right;
        wallet.AddChild(hint);
        return column;
    }

    /// <summary>
    /// La réserve de gemmes, les pinces disponibles et la fusion de trois gemmes identiques.
    /// </summary>
    private Control BuildGemStash()
    {
        // Lists the stashed gems with their counts, the extractor count in the header, and a merge
        // button where one applies.
        PlayerProfile profile = Profile;
        DropRules drops = GameContent.Current.Inventory.Drops;

        var box = Ui.VBox(4);
        var header = Ui.HBox(12);
        box.AddChild(header);
        header.AddChild(Ui.Title("Gemmes en réserve", 13));
        header.AddChild(Ui.Spacer(expand: true));
        var pinceLabel = Ui.Label($"{drops.ExtractorName} : {profile.Extractors}", 12,
            profile.Extractors > 0 ? Ui.Gold : Ui.Muted);
        pinceLabel.TooltipText = drops.ExtractorDescription;
        header.AddChild(pinceLabel);

        // An empty stash shows only a hint text and never builds the flow container.
        if (profile.RuneStash.Count == 0)
        {
            box.AddChild(Ui.Label(
                "Aucune. Les gemmes (rouge, bleue, verte, jaune, la rare blanche et la très rare noire) " +
                "tombent dans les donjons.", 12, Ui.Muted, wrap: true));
            return box;
        }

        var flow = new HFlowContainer();
        flow.AddThemeConstantOverride("h_separation", 10);
        box.AddChild(flow);
        // Ordinal ordering of rune ids keeps the list stable from one rebuild to the next.
        foreach ((string id, int count) in profile.RuneStash.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            // Stash entries whose id is not in the rune catalogue are skipped.
            if (!GameContent.Current.Runes.TryGetValue(id, out RuneDef? rune))
            {
                continue;
            }

            var entry = Ui.HBox(4);
            var label = Ui.Label($"{rune.Name} ×{count}", 12, Color.FromHtml(rune.Color));
            label.TooltipText = $"{string.Join(", ", rune.Mods.Describe())} · objets de niveau {rune.RequiredLevel} " +
                $"ou plus (tranche {rune.RequiredLevel}-{rune.TopLevel})";
            entry.AddChild(label);
            // Merging needs at least three copies and a rune Rank below the number of ranks its
            // colour defines. For example, Rank 2 of 3 can merge, but Rank 3 of 3 gets no button.
            if (count >= 3 && rune.Rank < GameContent.Current.RuneColors.First(c => c.Id == rune.ColorId).Ranks.Count)
            {
                entry.AddChild(Ui.Button("Fusionner", () => Act(
                    ProfileCommand.Of("runes-fusionner", id: id), $"3 {rune.Name} fusionnées."), 11));
            }

            flow.AddChild(entry);
        }

        return box;
    }

    /// <summary>
    /// Shared path for merging, forging and socketing. It runs the command, records either the
    /// success text or the refusal, and rebuilds.
    /// </summary>
    private void Act(ProfileCommand command, string done)
    {
        string? error = MainNode.Session.Do(command);
        _status = error is null ? done : $"Impossible : {error}.";
        Callable.From(Rebuild).CallDeferred();
    }

    /// <summary>
    /// Sheet of the selected item: its header, effects and set, sockets, flavour text, a comparison
    /// with the worn piece, and the equip, recycle and forge buttons.
    /// </summary>
    private Control BuildDetail()
    {
        PlayerProfile profile = Profile;
        OwnedItem? item = Armory.Find(profile, _selectedUid);
        ItemDef? def = item is null ? null : Armory.Def(item);
        // Covers both an empty selection (-1) and a uid that no longer resolves. The status still
        // shows here, for example right after a recycle.
        if (item is null || def is null)
        {
            var empty = Ui.VBox(5);
            empty.AddChild(Ui.Title("Fiche de l'objet", 14, Ui.Muted));
            empty.AddChild(Ui.Label("Choisissez un objet pour voir ses effets et le comparer à celui que vous portez.",
                13, Ui.Muted, wrap: true));
            if (_status.Length > 0)
            {
                empty.AddChild(Ui.Label(_status, 13, Ui.Gold));
            }

            return empty;
        }

        InventoryRules rules = GameContent.Current.Inventory;
        Rarity rarity = rules.RarityOf(def.Rarity);
        bool equipped = Armory.IsEquipped(profile, item);
        var column = Ui.VBox(5);
        // The +N suffix appears only once the item has been upgraded at least once.
        column.AddChild(Ui.Title($"{def.Name}{(item.Upgrade > 0 ? $"  +{item.Upgrade}" : "")}", 18,
            ItemCell.RarityColor(def)));
        column.AddChild(Ui.Label($"{rarity.Name} · {rules.SlotOf(def.Slot).Name} · " +
            $"niveau requis {def.RequiredLevel} · objet de niveau {Armory.ItemLevel(item)}" +
            $"{(equipped ? " · porté" : "")}", 12, Ui.Muted));

        // Les effets de la pièce, renforcement inclus, en puces colorées selon leur signe.
        Modifiers mods = Loadout.ItemMods(def, item.Upgrade);
        // Each effect line is coloured green if its text starts with '+' and red otherwise,
        // including lines that start with a digit.
        column.AddChild(Ui.Rich(string.Join("\n", mods.Describe()
            .Select(l => Ui.Colored("◆ " + l, l.StartsWith('+') ? Ui.Good : Ui.Bad))), 14));
        if (GameContent.Current.Sets.TryGetValue(def.Set, out ItemSetDef? set))
        {
            (_, int pieces) = Loadout.SetPieces(Armory.EquippedIds(profile))
                .FirstOrDefault(x => x.Item1.Id == set.Id);
            column.AddChild(Ui.Rich(SetLine(set, pieces), 12));
        }

        column.AddChild(BuildSockets(item));
        if (def.Description.Length > 0)
        {
            column.AddChild(Ui.Label("« " + def.Description + " »", 12, Ui.Muted, wrap: true));
        }

        // The piece currently in the same slot; it is the one this item would replace.
        OwnedItem? worn = Armory.EquippedIn(profile, def.Slot);
        ItemDef? wornDef = worn is null ? null : Armory.Def(worn);

        // Ce que l'objet changerait par rapport à celui qu'il remplacerait.
        if (!equipped)
        {
            (_, Modifiers currentMods, _) = Armory.Preview(profile);
            // Builds a loadout from the profile and swaps in the candidate. The worn piece's id,
            // upgrade level and active runes are taken out first, so its bonuses do not count
            // alongside the new ones.
            var boosted = HeroLoadout.Of(profile);
            if (wornDef is not null)
            {
                boosted.Equipment.Remove(wornDef.Id);
                boosted.Upgrades.Remove(wornDef.Id);
                foreach (string socket in Armory.ActiveRunes(worn!))
                {
                    boosted.Runes.Remove(socket);
                }
            }

            boosted.Equipment.Add(def.Id);
            if (item.Upgrade > 0)
            {
                boosted.Upgrades[def.Id] = item.Upgrade;
            }

            // The candidate brings its own upgrade level and active runes, so the preview reflects
            // the item as it actually is.
            boosted.Runes.AddRange(Armory.ActiveRunes(item));
            string comparison;
            try
            {
                (_, Modifiers previewMods, _) = Armory.Preview(boosted);
                var deltas = new List<string>();
                // Records only the statistics that differ, as b - a. For example, Hp going from 10
                // to 15 adds "PV" followed by Ui.Signed(5, " %"). lowerIsBetter is passed on for
                // the cooldown.
                void Delta(string name, int a, int b, bool lowerIsBetter = false, string unit = " %")
                {
                    if (a != b)
                    {
                        deltas.Add(name + " " + Ui.Signed(b - a, unit, lowerIsBetter));
                    }
                }

                Delta("PV", currentMods.Hp, previewMods.Hp);
                Delta("dégâts", currentMods.Damage, previewMods.Damage);
                Delta("vitesse", currentMods.Speed, previewMods.Speed);
                Delta("recharge", currentMods.Cooldown, previewMods.Cooldown, lowerIsBetter: true);
                Delta("potions", currentMods.Potions, previewMods.Potions, unit: "");
                Delta("Fureur/coup", currentMods.FuryPerHit, previewMods.FuryPerHit, unit: "");
                comparison = deltas.Count == 0
                    ? "aucun changement"
                    : string.Join(" · ", deltas);
            }
            catch (InvalidDataException e)
            {
                // If the preview throws InvalidDataException, its message replaces the deltas,
                // shown in red.
                comparison = Ui.Colored(e.Message, Ui.Bad);
            }

            column.AddChild(Ui.Rich("Par rapport à " + (wornDef is null ? "l'emplacement vide" : wornDef.Name) +
                " : " + comparison, 13));
        }

        var buttons = Ui.HBox(8);
        column.AddChild(buttons);
        string? refusal = Armory.CanEquip(profile, def);
        var toggle = equipped
            ? Ui.Button("Retirer", () => ToggleEquip(item), 14)
            : Ui.PrimaryButton("Porter", () => ToggleEquip(item), 14);
        // Retirer is always clickable; Porter is disabled whenever CanEquip returns a refusal, and
        // the reason is shown next to the buttons.
        toggle.Disabled = !equipped && refusal is not null;
        buttons.AddChild(toggle);

        // confirm is fixed when the sheet is built. The first click only arms the item and
        // rebuilds, so the new button is built with confirm set and carries the destroy wording.
        bool confirm = _confirmRecycleUid == item.Uid;
        var recycle = Ui.Button(
            (confirm ? $"Confirmer : détruire contre {rarity.RecycleValue} Éclats" : $"Recycler (+{rarity.RecycleValue} Éclats)"),
            () =>
            {
                if (!confirm)        // Premier clic : armer
                {
                    // Stores the armed uid, so only this item's button will confirm. Selecting
                    // another item resets it.
                    _confirmRecycleUid = item.Uid;
                    Callable.From(Rebuild).CallDeferred();
                    return;
                }

                // Second clic : recycler
                string? e = MainNode.Session.Do(ProfileCommand.Of("recycler", uid: item.Uid));
                // The item no longer exists, so the selection is cleared. It is cleared even if
                // the command was refused.
                _selectedUid = -1;
                _confirmRecycleUid = -1;
                _status = e is null ? $"{def.Name} recyclé : +{rarity.RecycleValue} Éclats." : $"Impossible : {e}.";
                // Reopens the inventory screen on a deferred call. The status text survives
                // because _status is static.
                Callable.From(() => Open(MainNode, MenuTab.Inventory)).CallDeferred();
            }, 14);
            buttons.AddChild(recycle);
            if (refusal is not null && !equipped)
            {
                buttons.AddChild(Ui.Label($"({refusal})", 12, Ui.Bad));
            }

        // Les opérations de l'Atelier sur la pièce : renforcer et percer.
        var forge = Ui.HBox(8);
        column.AddChild(forge);
        // UpgradeCost returns no value when no further upgrade is available, and then the button
        // is left out entirely. When too few power stones are held, the button is shown but
        // disabled.
        if (Forge.UpgradeCost(item) is int upgradeCost)
        {
            var upgrade = Ui.Button($"Renforcer +{item.Upgrade + 1} ({upgradeCost} pierre{(upgradeCost > 1 ? "s" : "")})",
                () => Act(ProfileCommand.Of("objet-renforcer", item.Uid), $"{def.Name} renforcé (+{item.Upgrade + 1})."), 12);
            upgrade.Disabled = profile.PowerStones < upgradeCost;
            upgrade.TooltipText = $"+{GameContent.Current.Progression.UpgradePercentPerLevel} % des effets de l'objet " +
                "par niveau de renforcement.";
            forge.AddChild(upgrade);
        }

        // Same rule for drilling: there is no button without a cost, and the button is disabled
        // when stones are short.
        if (Forge.SocketCost(item) is int socketCost)
        {
            var drill = Ui.Button($"Percer un emplacement ({socketCost} pierre{(socketCost > 1 ? "s" : "")})",
                () => Act(ProfileCommand.Of("objet-percer", item.Uid), def.Name + " : emplacement de gemme ajouté."), 12);
            drill.Disabled = profile.PowerStones < socketCost;
            forge.AddChild(drill);
        }

        if (_status.Length > 0)
        {
            column.AddChild(Ui.Label(_status, 13, Ui.Gold));
        }

        return column;
    }

    /// <summary>Les emplacements de gemme d'un objet : la gemme sertie (retirez-la avec une
    /// pince), et le choix d'une gemme de la réserve pour chaque emplacement libre.</summary>
    private Control BuildSockets(OwnedItem item)
    {
        PlayerProfile profile = Profile;
        string pliers = GameContent.Current.Inventory.Drops.ExtractorName;
        var row = new HFlowContainer();
        row.AddThemeConstantOverride("h_separation", 6);
        row.AddChild(Ui.Label($"Gemmes ({item.Sockets}) :", 12, Ui.Muted));
        // One control per socket: a removal button if a known gem sits in it, otherwise a picker
        // filled from the stash.
        for (int socket = 0; socket < item.Sockets; socket++)
        {
            // Copies the socket index for the button and picker closures.
            int captured = socket;
            RuneColorDef? colorDef = Forge.Color(item.SocketColorAt(socket));
            // A null colour gives no hint. A colour whose Accepts list is empty takes only its own
            // gem. Otherwise its own id comes first, followed by the accepted ids: a colour X
            // accepting Y reads "gemmes X, Y".
            string fitnessHint = colorDef switch
            {
                null => "",
                { Accepts.Count: 0 } => $"Emplacement {colorDef.Id} : gemme {colorDef.Id} seulement.",
                var c => $"Emplacement {c.Id} : gemmes {string.Join(", ", new[] { c.Id }.Concat(c.Accepts))}."
            };
            // A socket counts as filled only if its rune id is in the catalogue; any other value
            // falls through to the picker.
            if (GameContent.Current.Runes.TryGetValue(item.RuneAt(socket), out RuneDef? inserted))
            {
                var remove = Ui.Button($"{inserted.Name}  ✕", () => Act(
                    ProfileCommand.Of("rune-retirer", item.Uid, index: captured),
                    $"{inserted.Name} retirée ({pliers.ToLowerInvariant()} utilisée)."), 11);
                remove.AddThemeColorOverride("font_color", Color.FromHtml(inserted.Color));
                // Removing a gem uses up one extractor, so the button is disabled below one. The
                // tooltip explains where to find them.
                remove.Disabled = profile.Extractors < 1;
                remove.TooltipText = string.Join(", ", inserted.Mods.Describe()) + "\n" + fitnessHint + "\n" +
                    (profile.Extractors < 1
                        ? $"Pour la retirer, il faut une {pliers.ToLowerInvariant()} (donjons, coffres)."
                        : $"Cliquer pour la retirer avec une {pliers.ToLowerInvariant()} (elle n'est pas détruite).");
                row.AddChild(remove);
            }
            else
            {
                var pick = new OptionButton();
                // Entry 0 is a placeholder with empty metadata; choosing it sends nothing, because
                // of the length check further down.
                pick.AddItem("◯ " + (colorDef?.Id ?? "libre"));
                pick.SetItemMetadata(0, "");
                if (colorDef is not null)
                {
                    pick.AddThemeColorOverride("font_color", Color.FromHtml(colorDef.Color));
                }

                pick.TooltipText = fitnessHint;
                foreach ((string id, int count) in profile.RuneStash.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                {
                    if (!GameContent.Current.Runes.TryGetValue(id, out RuneDef? candidate))
                    {
                        continue;
                    }

                    // The index is taken before AddItem, so it is the index of the entry about to
                    // be added, and the metadata, disabled state and tooltip attach to that entry.
                    int index = pick.ItemCount;
                    string? refusal = Forge.CanSocket(item, captured, candidate);
                    pick.AddItem($"{candidate.Name} ×{count}");
                    pick.SetItemMetadata(index, id);
                    // Gems that Forge.CanSocket refuses for this socket stay listed but greyed
                    // out, with the refusal as their tooltip.
                    pick.SetItemDisabled(index, refusal is not null);
                    pick.SetItemTooltip(index, refusal ?? string.Join(", ", candidate.Mods.Describe()));
                }

                pick.ItemSelected += index =>
                {
                    // The ItemSelected index arrives as a long and is cast back for the metadata
                    // lookup; the metadata holds the rune id.
                    string runeId = pick.GetItemMetadata((int)index).AsString();
                    if (runeId.Length > 0)
                    {
                        Act(ProfileCommand.Of("rune-sertir", item.Uid,
                            index: captured, id: runeId), "Gemme sertie.");
                    }
                };
                row.AddChild(pick);
            }
        }

        return row;
    }
}
