/*
 * Builds the workshop screen in three columns: a grouped list of customizable targets, the detail
 * sheet of the selected target, and a castle summary. Every click changes the player's draft
 * castle, saves the session, and then reopens the Workshop tab with a deferred call. The whole
 * screen is rebuilt from the draft on each reopen, so no widget keeps state of its own. The static
 * selection field is the only thing that carries over between rebuilds. The summary compares the
 * draft with the published castle through SameChoices to say whether the castle must be
 * republished.
 */
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;
using Forteresse.Simulation.Maths;
using Godot;
using System.Linq;

namespace Forteresse.Client;

/// <summary>Atelier : personnalisation des monstres, pièges, salles, du Gardien et des boss.
/// Un palier de choix s'ouvre tous les dix niveaux du château, dans la fiche de chaque cible.</summary>
public partial class WorkshopScreen : ShellScreen
{
    public WorkshopScreen() { }
    public WorkshopScreen(Main main) : base(main, MenuTab.Workshop) { }

    /// <summary>
    /// Static so that it outlives a single instance: click handlers set it and then reopen the tab,
    /// and the next BuildBody reads it back. Empty means nothing is selected.
    /// </summary>
    static string _target = "";  // la cible choisie (kind, « gardien » ou id de boss)
    PlayerProfile Profile => MainNode.Session.Profile;
    CastleData Draft => Profile.Draft;

    /// <summary>Les cibles peuplées, dans l'ordre d'affichage, avec leur contenu.</summary>
    static System.Collections.Generic.List<(string Group, System.Collections.Generic.List<string> Targets)> Groups() =>
        new System.Collections.Generic.List<(string Group, System.Collections.Generic.List<string> Targets)>
        {
            ("Monstres", ContentDb.Placeable.Where(d => d.Category == ElementCategory.Monster)
                .Select(d => ElementIds.Of(d.Kind)).ToList()),
            ("Pièges", ContentDb.Placeable.Where(d => d.Category == ElementCategory.Trap
                && d.Kind != ElementKind.CrossbowTurret).Select(d => ElementIds.Of(d.Kind)).ToList()),
            ("Bâtiments", new() { ElementIds.Of(ElementKind.CrossbowTurret) }),
            ("Salles", new() { EffectTargets.Room, EffectTargets.ExitRoom }),
            ("Gardien", new() { EffectTargets.Guardian }),
            ("Boss", ContentDb.Guardians.Select(b => b.Id).ToList()),
            ("Mini-boss", ContentDb.MiniBosses.Select(b => b.Id).ToList()),
        }.Select(g => (g.Group, g.Targets.Where(GameContent.Current.Customizations.ContainsKey).ToList()))
         .Where(g => g.Item2.Count > 0).ToList();

    protected override void BuildBody()
    {
        var groups = Groups();
        // Falls back to the first target of the first group when the saved selection is empty or
        // not customizable. If there are no groups at all, FirstOrDefault yields a default tuple
        // whose Targets is null, so the chain ends on "".
        if (!GameContent.Current.Customizations.ContainsKey(_target))
            _target = groups.FirstOrDefault().Targets?.FirstOrDefault() ?? "";

        var box = Ui.HBox(20);
        Place(box, 24f, 16f, 24f, 16f);

        // Colonne de sélection, groupée.
        var left = Ui.VBox();
        left.CustomMinimumSize = new Vector2(250f, 0f);
        box.AddChild(left);
        left.AddChild(Header("Atelier", "Un palier d'améliorations tous les 10 niveaux du château : trois choix, un seul retenu."));
        var list = new ScrollContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        left.AddChild(list);
        var listCol = Ui.VBox();
        listCol.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        list.AddChild(listCol);
        foreach (var (group, targets) in groups)
        {
            listCol.AddChild(Ui.Spacer(0f, 4f));
            listCol.AddChild(Ui.Title(group, 12, Ui.Muted));
            foreach (var target in targets)
            {
                var def = GameContent.Current.Customizations[target];
                // Number of options picked for this target, shown against its branch count. For
                // example, 2 picks out of 3 branches reads "2/3" in gold.
                var chosen = Draft.Customization.TryGetValue(target, out var v) ? v.Count : 0;
                var row = Ui.HBox();
                row.AddChild(Preview(target, new Vector2(40, 32)));
                // The guardian target shows the name of the boss currently guarding the castle
                // rather than the definition's name.
                var name = Ui.Label(target == EffectTargets.Guardian ? ContentDb.GuardianFor(Draft).Name : def.Name, 14, Ui.Text);
                name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                name.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
                row.AddChild(name);
                var count = Ui.Label($"{chosen}/{def.Branches.Count}", 12, chosen > 0 ? Ui.Gold : Ui.Muted);
                count.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
                row.AddChild(count);
                var card = new CardButton(row) { Selected = target == _target };
                var tgt = target;
                card.Clicked += () =>
                {
                    _target = tgt;
                    // Reopening is deferred until after the click handling returns, so the screen
                    // holding this button is not rebuilt from inside its own handler.
                    Callable.From(() => Open(MainNode, MenuTab.Workshop)).CallDeferred();
                };
                listCol.AddChild(card);
            }
        }

        // Détail de la cible choisie, dans la cellule centrale élastique.
        var centerScroll = new ScrollContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        box.AddChild(centerScroll);
        var center = Ui.VBox(12);
        center.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        centerScroll.AddChild(center);
        // Only empty when no group survived filtering, in which case the centre column stays
        // blank.
        if (_target.Length > 0)
            BuildTarget(center, GameContent.Current.Customizations[_target]);

        // Récapitulatif à droite.
        var right = Ui.VBox(8);
        var rightBox = Ui.PanelBox(right);
        rightBox.CustomMinimumSize = new Vector2(250f, 0f);
        box.AddChild(rightBox);
        BuildSummary(right);
    }

    /// <summary>L'aperçu d'une cible (gardien actuel pour « gardien »).</summary>
    Control Preview(string target, Vector2 size)
    {
        // The checks run in this order: element ids first, then mini-bosses, which are drawn from
        // their id. Anything else is drawn as a guardian, using the boss with that id or,
        // failing that, the castle's current guardian.
        if (ElementIds.TryParse(target, out var kind)) return new ElementPreview(kind, size);
        if (ContentDb.MiniBoss(target) != null)
            return new ElementPreview(ElementKind.MiniBoss, size, target);   // le mini-boss, d'après son id
        return new ElementPreview(EffectTargets.Guardian, size, Boss(target) ?? ContentDb.GuardianFor(Draft));
    }

    /// <summary>
    /// Looks only at the guardian table; returns null for element ids, room targets and
    /// mini-bosses.
    /// </summary>
    static GuardianDef? Boss(string target) => GameContent.Current.Guardians.GetValueOrDefault(target);

    /// <summary>
    /// Same lookup as Boss, with mini-bosses as a fallback, so any boss-like target resolves here.
    /// </summary>
    static GuardianDef? AnyBoss(string target) => Boss(target) ?? ContentDb.MiniBoss(target);

    /// <summary>La fiche d'une cible : stats, description, carte des choix, effet de chacun.</summary>
    void BuildTarget(VBoxContainer col, CustomTarget def)
    {
        var head = Ui.HBox(14);
        col.AddChild(head);
        head.AddChild(Preview(def.Target, new Vector2(110, 90)));
        var info = Ui.VBox(4);
        info.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        head.AddChild(info);
        info.AddChild(Ui.Title(def.Target == EffectTargets.Guardian ? ContentDb.GuardianFor(Draft).Name : def.Name, 22, Ui.Gold));
        info.AddChild(Ui.Label(Describe(def.Target), 13, Ui.Text, wrap: true));
        // Elements take their unlock level from ContentDb, and bosses take it from their
        // definition. Rooms and any other target fall back to 1, which adds no unlock sentence.
        var unlock = !ElementIds.TryParse(def.Target, out var kind)
            ? AnyBoss(def.Target)?.UnlockLevel ?? 1 : ContentDb.UnlockLevel(kind);
        // For example, an unlock level of 20 at castle level 12 appends " Débloqué au niveau 20 du
        // château (pas encore)."
        var needed = unlock > 1
            ? $" Débloqué au niveau {unlock} du château{(unlock > Draft.Level ? " (pas encore)" : "")}." : "";
        info.AddChild(Ui.Label($"Château « {Draft.Name} », niveau {Draft.Level}. Un palier s'ouvre tous les {CastleModifiers.TierEvery} niveaux.{needed}",
            12, Ui.Muted, wrap: true));
        // Only the guardian sheet gets the exit-boss picker, placed above the stats and branches.
        if (def.Target == EffectTargets.Guardian) BuildBossChoice(col);
        var table = StatsTable(def.Target);
        if (table != null) col.AddChild(Ui.PanelBox(table, 10));
        // Each branch becomes a titled row with one card per option.
        foreach (var branch in def.Branches)
        {
            col.AddChild(Ui.Title(branch.Name, 14));
            var grid = Ui.HBox(10);
            col.AddChild(grid);
            foreach (var option in branch.Options) grid.AddChild(OptionCard(def, option));
        }
    }

    /// <summary>Le choix du boss de la salle de sortie : le Gardien ou un autre boss,
    /// avec sa description et sa fureur.</summary>
    void BuildBossChoice(VBoxContainer col)
    {
        col.AddChild(Ui.Title("Boss de la salle de sortie", 14));
        var current = ContentDb.GuardianFor(Draft);
        var row = Ui.HBox(10);
        col.AddChild(row);
        foreach (var boss in ContentDb.Guardians)
        {
            // Compared by reference with the draft's current guardian.
            var chosen = boss == current;
            var locked = boss.UnlockLevel > Draft.Level;
            var cell = Ui.VBox(4);
            cell.CustomMinimumSize = new Vector2(170f, 0f);
            cell.AddChild(new ElementPreview(EffectTargets.Guardian, new Vector2(80, 64), boss));
            cell.AddChild(Ui.Title(boss.Name, 13, chosen ? Colors.White : locked ? Ui.Muted : Ui.Gold));
            cell.AddChild(Ui.Label(boss.Description, 12, Ui.Muted, wrap: true));
            cell.AddChild(Ui.Label("Fureur : " + string.Join(", ", FuryText(boss)), 12, Ui.Text, wrap: true));
            cell.AddChild(locked
                ? Ui.Label($"Château de niveau {boss.UnlockLevel} requis", 11, Ui.Bad)
                : Ui.Label(chosen ? "Gardien actuel" : "Cliquer pour le choisir", 11,
                    chosen ? Ui.Gold : Ui.Muted));
            var card = new CardButton(cell) { Selected = chosen, Dimmed = locked, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            var pick = boss;
            card.Clicked += () =>
            {
                // Does nothing when CanChooseGuardian returns a non-null result or the boss is
                // already the guardian. This also covers locked bosses, whose cards stay
                // clickable.
                if (CastleRules.CanChooseGuardian(Draft, pick.Id) != null || pick == ContentDb.GuardianFor(Draft)) return;
                // The default guardian is stored as null rather than by id, which is why the reset
                // button also writes null.
                Draft.Guardian = pick == ContentDb.GuardianDef ? null : pick.Id;
                MainNode.Session.Save();
                Callable.From(() => Open(MainNode, MenuTab.Workshop)).CallDeferred();
            };
            row.AddChild(card);
        }
    }

    /// <summary>
    /// The health threshold is always listed first, followed by the fury names. Speed and damage
    /// bonuses are added only when they are positive.
    /// </summary>
    static System.Collections.Generic.IEnumerable<string> FuryText(GuardianDef boss)
    {
        yield return $"sous {boss.EnrageThresholdPercent} % de PV";
        foreach (var n in boss.FuryNames()) yield return n;
        if (boss.EnrageSpeedPercent > 0) yield return $"+{boss.EnrageSpeedPercent} % vitesse";
        if (boss.EnrageDamagePercent > 0) yield return $"+{boss.EnrageDamagePercent} % dégâts";
    }

    /// <summary>
    /// Element targets use their content description, and the two rooms and the guardian have fixed
    /// texts. A boss id also says whether it is the current guardian, and mini-boss texts say their
    /// picks apply to every one placed. Anything else gives an empty string.
    /// </summary>
    string Describe(string target)
    {
        if (ElementIds.TryParse(target, out var kind)) return ContentDb.Get(kind).Description;
        return target switch
        {
            EffectTargets.Room => "S'applique à toutes les salles avant la salle de sortie : chaque variante renforce les monstres ou les pièges qui s'y trouvent.",
            EffectTargets.ExitRoom => "La salle du boss : le Gardien, sa garde rapprochée, et la porte du donjon qui mène à la salle des coffres.",
            EffectTargets.Guardian => ContentDb.GuardianFor(Draft).Name + " : le boss de la salle de sortie, qui garde la salle des coffres. Ses variantes s'appliquent au boss choisi.",
            _ when Boss(target) is { } boss =>
            boss.Description + "\nSpécialisations de ce boss : elles s'appliquent quand il est votre Gardien"
                + (boss == ContentDb.GuardianFor(Draft) ? " (c'est le cas)" : " (choisissez-le dans la fiche du Gardien)") + ".",
            _ when ContentDb.MiniBoss(target) is { } mini =>
            mini.Description + "\nSpécialisations de ce mini-boss : elles s'appliquent à chacun de ceux que vous posez.",
            _ => ""
        };
    }

    // ---------- Aides propres à la fiche de cible (niveau, stats, temps) ----------

    static string Sec(int ticks) => $"{ticks / (double)ContentDb.TicksPerSecond:0.0#} s";

    /// <summary>Grille Statistique / Base / Avec vos choix d'une cible (monstre, piège, gardien,
    /// boss) ; null si la cible n'a pas de fiche de stats (salles, château).</summary>
    GridContainer? StatsTable(string target)
    {
        var castle = Draft;
        // The level multiplier scales hit points, damage and cost-free stats through Lv. Speed and
        // timings are shown unscaled. For example, with a multiplier of 1.5, a base of 100 hit
        // points displays 150.
        var mult = Curves.StatMultiplier(castle.Level);
        int Lv(int v) => (mult * v).RoundToInt();
        // The With column applies the percentage first and the level scale afterwards. Delta is
        // the raw percent used for colouring, and Inverse marks stats where a lower value is
        // better.
        var rows = new System.Collections.Generic.List<(string Stat, string Base, string With, int Delta, bool Inverse)>();
        Modifiers mods;
        if (ElementIds.TryParse(target, out var kind))
        {
            mods = CastleModifiers.ForElement(castle, 0, kind);
            if (ContentDb.Monsters.TryGetValue(kind, out var m))
            {
                rows.Add(("Points de vie", $"{Lv(m.MaxHp)}", $"{Lv(Modifiers.Percent(m.MaxHp, mods.Hp))}", mods.Hp, false));
                rows.Add(("Dégâts", $"{Lv(m.Damage)}", $"{Lv(Modifiers.Percent(m.Damage, mods.Damage))}", mods.Damage, false));
                rows.Add(("Vitesse", $"{m.Speed.ToFloat():0.0#}", $"{Modifiers.Percent(m.Speed, mods.Speed).ToFloat():0.0#}", mods.Speed, false));
                // Cooldown uses Ticks with the cooldown modifier; Inverse is set so that a
                // negative delta is shown as an improvement.
                rows.Add(("Recharge", Sec(m.CooldownTicks), Sec(Modifiers.Ticks(m.CooldownTicks, mods.Cooldown)), mods.Cooldown, true));
            }
            else if (ContentDb.Traps.TryGetValue(kind, out var t))
            {
                rows.Add(("Dégâts", $"{Lv(t.Damage)}", $"{Lv(Modifiers.Percent(t.Damage, mods.Damage))}", mods.Damage, false));
                // Traps that never rearm (the rune) get no idle/recharge row.
                if (t.IdleTicks > 0)
                    rows.Add(("Pause / recharge", Sec(t.IdleTicks), Sec(Modifiers.Ticks(t.IdleTicks, mods.Cooldown)), mods.Cooldown, true));
                // Telegraph time is shown twice with delta 0, because no modifier is applied to
                // it.
                rows.Add(("Télégraphe", Sec(t.TelegraphTicks), Sec(t.TelegraphTicks), 0, true));
            }
            // The base column uses the level-only cost overload, while the With column prices the
            // element for this castle including its choices.
            rows.Add(("Coût", $"{CastleRules.ElementCost(kind, castle.Level)} BM",
                $"{CastleRules.ElementCost(castle, 0, kind)} BM", mods.Cost, true));
        }
        else if (target == EffectTargets.Guardian || AnyBoss(target) is not null)
        {
            // For the guardian target AnyBoss finds nothing, so the castle's current guardian is
            // used.
            var b = AnyBoss(target) ?? ContentDb.GuardianFor(castle);
            // Mini-bosses read their own modifiers. Bosses and the guardian read the guardian
            // target's modifiers for that boss id, so a boss sheet shows its picks whether or not
            // it is the current guardian.
            mods = ContentDb.MiniBoss(target) != null
                ? CastleModifiers.ForMiniBoss(castle, 0, target)
                : CastleModifiers.ForSpecial(castle, EffectTargets.Guardian, b.Id);
            var g = b.Stats;
            rows.Add(("Points de vie", $"{Lv(g.MaxHp)}", $"{Lv(Modifiers.Percent(g.MaxHp, mods.Hp))}", mods.Hp, false));
            rows.Add(("Dégâts", $"{Lv(g.Damage)}", $"{Lv(Modifiers.Percent(g.Damage, mods.Damage))}", mods.Damage, false));
            rows.Add(("Vitesse", $"{g.Speed.ToFloat():0.0#}", $"{Modifiers.Percent(g.Speed, mods.Speed).ToFloat():0.0#}", mods.Speed, false));
            rows.Add(("Recharge", Sec(g.CooldownTicks), Sec(Modifiers.Ticks(g.CooldownTicks, mods.Cooldown)), mods.Cooldown, true));
        }
        else return null;
        // Four columns: the stat name, the base value, the value with choices, and the signed
        // percent. The header row supplies exactly four cells, so the rows stay aligned.
        var grid = new GridContainer { Columns = 4 };
        grid.AddThemeConstantOverride("h_separation", 22);
        grid.AddThemeConstantOverride("v_separation", 3);
        foreach (var head in new[] { "", "Base", "Avec vos choix", "" })
            grid.AddChild(Ui.Title(head, 11, Ui.Muted));
        foreach (var (stat, baseValue, withValue, delta, inverse) in rows)
        {
            grid.AddChild(Ui.Label(stat, 13, Ui.Muted));
            grid.AddChild(Ui.Label(baseValue, 14, Ui.Text));
            // Gold marks any stat that a choice has changed.
            grid.AddChild(Ui.Label(withValue, 14, delta == 0 ? Ui.Text : Ui.Gold));
            // Matched on the row label, so renaming the Télégraphe row would show a signed 0 %
            // instead.
            grid.AddChild(Ui.RichInline(stat == "Télégraphe" ? Ui.Colored("jamais modifié", Ui.Muted)
                : Ui.Signed(delta, " %", inverse), 12));
        }
        return grid;
    }

    /// <summary>Texte en BBCode d'une liste d'effets ciblés ; cible nommée si annoncée.</summary>
    public static string EffectText(System.Collections.Generic.IEnumerable<TargetedEffect> effects, bool showTarget)
    {
        var lines = new System.Collections.Generic.List<string>();
        foreach (var e in effects)
        {
            var prefix = showTarget ? TargetName(e.Target) + " : " : "";
            var m = e.Mods;
            // Every non-zero modifier becomes its own line, so an effect whose modifiers are all
            // zero adds nothing. Cooldown and cost are passed as inverse to Signed.
            foreach (var (v, name, inverse) in new[]
            {
                (m.Hp, "points de vie", false), (m.Damage, "dégâts", false), (m.Speed, "vitesse", false),
                (m.Cooldown, "recharge", true), (m.Cost, "coût", true),
            })
                if (v != 0) lines.Add(prefix + Ui.Signed(v, " %", inverse) + " " + name);
            // Sight is shown in whole squares rather than percent, with a typographic minus and a
            // plural when more than one. For example, -2 gives "−2 cases de vue" in the Bad
            // colour.
            if (m.Sight != 0)
                lines.Add(prefix + Ui.Colored(
                    $"{(m.Sight > 0 ? "+" : "−")}{System.Math.Abs(m.Sight)} case{(System.Math.Abs(m.Sight) > 1 ? "s" : "")} de vue",
                    m.Sight > 0 ? Ui.Good : Ui.Bad));
        }
        // With no effects, or only zero values, the result is an empty string.
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Group targets have fixed names, followed by element names and boss or mini-boss names. An
    /// unknown id is returned unchanged.
    /// </summary>
    public static string TargetName(string target) => target switch
    {
        EffectTargets.Monsters => "Monstres",
        EffectTargets.Traps => "Pièges et tours",
        EffectTargets.All => "Monstres et pièges",
        EffectTargets.Guardian => "Gardien",
        _ => ElementIds.TryParse(target, out var kind) ? ContentDb.Get(kind).Name
           : AnyBoss(target)?.Name ?? target,
    };

    /// <summary>Une carte de choix : nom, effet ciblé, description, niveau requis.</summary>
    Control OptionCard(CustomTarget def, CustomOption option)
    {
        // An option is chosen when its id appears in the draft's list for this target.
        var chosen = Draft.Customization.TryGetValue(def.Target, out var list) && list.Contains(option.Id);
        var locked = option.RequiredLevel > Draft.Level;
        var content = Ui.VBox();
        content.CustomMinimumSize = new Vector2(170f, 0f);
        content.AddChild(Ui.Title(option.Name, 13, chosen ? Colors.White : locked ? Ui.Muted : Ui.Gold));
        // Only room options name the target of each effect, because a room's variants act on the
        // monsters or traps inside it.
        content.AddChild(Ui.Rich(EffectText(option.Effects, showTarget: def.Target == EffectTargets.Room
            || def.Target == EffectTargets.ExitRoom), 13));
        content.AddChild(Ui.Label(option.Description, 12, Ui.Muted, wrap: true));
        if (locked) content.AddChild(Ui.Label($"Château de niveau {option.RequiredLevel} requis", 11, Ui.Bad));
        else if (chosen) content.AddChild(Ui.Label("Choisie · cliquer pour retirer", 11, Ui.Gold));
        var card = new CardButton(content) { Selected = chosen, Dimmed = locked, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        card.Clicked += () =>
        {
            // A null result from ToggleOption means the toggle was applied. Any other result
            // leaves the draft unsaved and the screen unchanged, so locked or refused options
            // simply do nothing.
            if (CastleModifiers.ToggleOption(Draft, def.Target, option.Id) == null)
            {
                MainNode.Session.Save();
                Callable.From(() => Open(MainNode, MenuTab.Workshop)).CallDeferred();
            }
        };
        return card;
    }

    void BuildSummary(VBoxContainer col)
    {
        var castle = Draft;
        col.AddChild(Ui.Title("Votre château", 14));
        col.AddChild(Ui.Label($"« {castle.Name} » · niveau {castle.Level}", 13, Ui.Text, wrap: true));
        col.AddChild(new CastleMiniMap(castle, new Vector2(220, 80)));
        var cost = CastleRules.TotalCost(castle);
        var budget = CastleRules.Budget(castle);
        // Over budget switches both the label and the bar to the Bad colour.
        col.AddChild(Ui.Label($"Menace : {cost} / {budget} BM", 13, cost > budget ? Ui.Bad : Ui.Threat));
        col.AddChild(Ui.Bar(cost, budget, cost > budget ? Ui.Bad : Ui.Threat, 7f));
        // Counts picks across every target, including boss and room sheets.
        var chosenCount = castle.Customization.Values.Sum(v => v.Count);
        col.AddChild(Ui.Label($"{chosenCount} variante(s) choisie(s)", 13, Ui.Text));
        col.AddChild(Ui.Label($"Talents : {CastleModifiers.TalentPointsSpent(castle)} / {CastleModifiers.TalentPointsAvailable(castle)} points", 13, Ui.Text));
        if (cost > budget) col.AddChild(Ui.Label("Budget dépassé : retirez des éléments ou choisissez des variantes moins chères.", 12, Ui.Bad, wrap: true));
        col.AddChild(Ui.Rule());
        // A castle that has never been published also counts as dirty, which gives the gold
        // colour, but it gets its own message.
        var dirty = Profile.Published == null || !SameChoices(Profile.Published, castle);
        col.AddChild(Ui.Label(Profile.Published == null
                ? "Pas encore publié : vos visiteurs n'affronteront ces variantes qu'après publication."
                : dirty
                    ? "Ces choix diffèrent de la version publiée : republiez le château pour qu'ils s'appliquent aux visiteurs."
                    : "La version publiée utilise ces choix.",
            12, dirty ? Ui.Gold : Ui.Good, wrap: true));
        col.AddChild(Ui.Spacer(0f, 4f));
        col.AddChild(Ui.Button("Ouvrir le château  [C]", () => Open(MainNode, MenuTab.Builder), 13));
        col.AddChild(Ui.Button("Talents du château  [T]", () =>
        {
            // Set before opening so the talent screen shows the castle's talents.
            TalentScreen.Subject = "chateau";
            Open(MainNode, MenuTab.CastleTalents);
        }, 13));
        col.AddChild(Ui.Button("Tout réinitialiser", () =>
        {
            // Clears every pick and restores the default guardian. Talents are left untouched.
            castle.Customization.Clear();
            castle.Guardian = null;
            MainNode.Session.Save();
            Callable.From(() => Open(MainNode, MenuTab.Workshop)).CallDeferred();
        }, 13));
    }

    /// <summary>Les choix (personnalisation + talents du château) de deux châteaux sont-ils identiques ?</summary>
    public static bool SameChoices(CastleData a, CastleData b)
    {
        // A change of guardian alone is enough to require republishing.
        if (a.Guardian != b.Guardian) return false;  // le boss choisi doit être republié
        // Talents and Encrage are compared as sorted multisets with ordinal ordering, so order is
        // ignored but duplicates count.
        if (!a.Talents.OrderBy(x => x, System.StringComparer.Ordinal)
                .SequenceEqual(b.Talents.OrderBy(x => x, System.StringComparer.Ordinal))) return false;
        if (!a.Encrage.OrderBy(x => x, System.StringComparer.Ordinal)
                .SequenceEqual(b.Encrage.OrderBy(x => x, System.StringComparer.Ordinal))) return false;
        // Equal key counts plus every key of a being found in b means both key sets match. Each
        // pick list is compared regardless of order, so ["b","a"] equals ["a","b"].
        return a.Customization.Count == b.Customization.Count
            && a.Customization.All(kv => b.Customization.TryGetValue(kv.Key, out var v)
                && kv.Value.OrderBy(x => x, System.StringComparer.Ordinal)
                    .SequenceEqual(v.OrderBy(x => x, System.StringComparer.Ordinal)));
    }
}
