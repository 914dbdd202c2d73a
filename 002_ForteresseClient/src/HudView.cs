/*
 * Paints a full-screen raid overlay every frame from the simulation reached through the raid
 * screen. Banner stores a message and a countdown, _Process lowers that countdown and requests a
 * redraw, and _Draw reads the live simulation to paint the hero panel, timer, difficulty, door
 * state, action bar, heat warning, banner and footer, later items over earlier ones. _Draw
 * dereferences _raid, so only an instance built with the raid-screen constructor can draw.
 */
using System;
using System.Collections.Generic;
using Godot;
using Forteresse.Simulation;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Maths;
using Forteresse.Simulation.Sim;

namespace Forteresse.Client;

/// <summary>Overlay drawn over the game view while a raid is running: bars, timer, spells, game messages.</summary>
public partial class HudView : Control
{
    /// <summary>
    /// Supplies Sim and ModeLabel; both are read fresh on every draw and nothing is cached here.
    /// </summary>
    private readonly RaidScreen _raid;

    /// <summary>
    /// Seconds of banner display left; _Process keeps subtracting, so it goes negative after expiry
    /// and only a positive value shows the banner.
    /// </summary>
    private double _bannerTime;
    private string _banner = "";

    public HudView() { }
    public HudView(RaidScreen raid) { _raid = raid; }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Ignore lets mouse input reach the play view underneath instead of being taken by this
        // full-rect overlay.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// Replaces any current banner; lines split on '\n', and the first one is drawn larger.
    /// </summary>
    public void Banner(string text, double seconds)
    {
        _banner = text;
        _bannerTime = seconds;
    }

    public override void _Process(double delta)
    {
        _bannerTime -= delta;
        // Redraws every frame because the simulation values change continuously and nothing else
        // triggers _Draw.
        QueueRedraw();
    }

    public override void _Draw()
    {
        var sim = _raid.Sim;
        var hero = sim.Hero;
        var font = ThemeDB.FallbackFont;
        float w = Size.X;

        // ---- hero panel top left
        DrawRect(new Rect2(12, 12, 340, 86), new Color(0, 0, 0, 0.55f));
        DrawString(font, new Vector2(24, 36), $"{HeroDef.ClassName} niv. {sim.Setup.HeroLevel}",
            HorizontalAlignment.Left, -1, 16, Ui.Text);
        var hpBar = new Rect2(24, 44, 316, 18);
        // Left unclamped here; DrawBarWithText clamps the ratio to 0..1.
        float hpRatio = (float)hero.Hp / hero.MaxHp;
        DrawBarWithText(hpBar, hpRatio, new Color(0.8f, 0.2f, 0.2f), $"{hero.Hp} / {hero.MaxHp}");
        var furyBar = new Rect2(24, 68, 316, 12);
        float furyRatio = (float)hero.Fury / sim.HeroStats.MaxFury;
        DrawBarWithText(furyBar, furyRatio, new Color(0.95f, 0.55f, 0.15f), $"Fureur {hero.Fury}");
        DrawString(font, new Vector2(24, 94), $"Potions : {hero.Potions}", HorizontalAlignment.Left, -1, 13, Ui.Muted);

        // ---- timer top center + castle name and room
        string roomLabel =
            sim.HeroRoom == sim.Map.Entrance ? "Entrée" :
            sim.HeroRoom == sim.Map.ExitRoom ? "Salle du boss" :
            sim.Map.IsVault(sim.HeroRoom) ? "Salle des coffres" :
            $"Salle {sim.HeroRoom + 1} / {sim.RoomCount}";
        // Turns red below 900 ticks left. The room label checks entrance and boss room before
        // vaults; other rooms show a 1-based index, so HeroRoom 4 of 12 reads "Salle 5 / 12".
        DrawString(font, new Vector2(0, 34), Ui.FormatTime(sim.TicksLeft),
            HorizontalAlignment.Center, w, 30, sim.TicksLeft < 900 ? Ui.Bad : Ui.Text);
        DrawString(font, new Vector2(0, 56), $"{sim.Castle.Name}  ·  {roomLabel}",
            HorizontalAlignment.Center, w, 15, Ui.Muted);

        // ---- difficulty (right side)
        double challenge = Curves.ChallengeIndex(sim.Castle.Level, sim.Setup.HeroLevel).ToDouble();
        DrawString(font, new Vector2(w - 320, 34), _raid.ModeLabel, HorizontalAlignment.Right, 300, 18, Ui.Accent);
        DrawString(font, new Vector2(w - 320, 56), $"Château niv. {sim.Castle.Level}  ·  défi {challenge:0.00}", HorizontalAlignment.Right, 300, 14, Ui.Muted);

        // ---- pursuit info
        int pursuers = sim.Pursuers;
        // Priority order: exit open, then dungeon door, then guardian dead (pursuit). A null
        // Guardian fails the property pattern and gets the last message, as does a living one.
        // Adds "s" only for more than one pursuer.
        string state = sim.ExitOpen
            ? "La porte de sortie est ouverte"
            : sim.DungeonDoorOpen
                ? "Porte du donjon ouverte : allez aux coffres"
                : sim.Guardian is { Alive: false }
                    ? $"Poursuivi par {pursuers} monstre{(pursuers > 1 ? "s" : "")} : porte du donjon fermée"
                    : "Porte du donjon : vainquez le boss";
        // Gold depends only on DungeonDoorOpen, even when the exit-open text is shown.
        DrawString(font, new Vector2(w - 320, 76), state, HorizontalAlignment.Right, 300, 14,
            sim.DungeonDoorOpen ? Ui.Gold : new Color(0.5f, 0.85f, 1f));

        // ---- action bar at the bottom
        var settings = Settings.Current;
        // Each slot has its remaining cooldown, full cooldown for the overlay ratio, and an
        // enabled flag kept apart from cooldown.
        var bar = new List<(string label, string key, int cd, int cdMax, bool enabled, string icon)>
        {
            ("Attaque", settings.Text(GameAction.Attack), hero.AttackCooldown, sim.HeroStats.AttackCooldownTicks, true, "attaque"),
            ("Esquive", settings.Text(GameAction.Dodge), hero.DodgeCooldown, sim.HeroStats.DodgeCooldownTicks, true, "esquive"),
        };
        // Four spell slots are always drawn; an empty one gets cd 0 and cdMax 1, stays disabled
        // and has no icon.
        for (int i = 0; i < Spells.Slots; i++)
        {
            var spell = sim.Spell(i);
            string key = settings.Text(Settings.SpellAction(i));
            bar.Add(spell == null
                ? ("—", key, 0, 1, false, "")
                : (spell.Name, key, hero.SpellCooldowns[i], spell.CooldownTicks, hero.Fury >= spell.Cost, SpellIcon(spell)));
        }
        bar.Add(($"Potion ×{hero.Potions}", settings.Text(GameAction.Potion), hero.PotionCooldown,
            sim.HeroStats.PotionCooldownTicks, hero.Potions > 0, "potion"));
        float slotWidth = 104, gap = 6;
        // Seven slots give 7*104 + 6*6 = 764 px, centred horizontally.
        float barW = bar.Count * slotWidth + (bar.Count - 1) * gap;
        float barX = (w - barW) / 2;
        float barY = Size.Y - 70;
        for (int i = 0; i < bar.Count; i++)
        {
            var (label, key, cd, cdMax, enabled, icon) = bar[i];
            var slot = new Rect2(barX + i * (slotWidth + gap), barY, slotWidth, 54);
            DrawRect(slot, new Color(0, 0, 0, 0.6f));
            // Ready needs both enabled and zero cooldown; it drives border, icon tint and label
            // colour.
            bool ready = enabled && cd == 0;
            DrawRect(slot, ready ? Ui.Accent : new Color(0.4f, 0.4f, 0.4f), false, 2);
            if (cd > 0)
            {
                // The dark overlay shrinks as the cooldown runs down, so 30 of 60 ticks covers the
                // left half.
                float ratio = (float)cd / cdMax;
                DrawRect(new Rect2(slot.Position, new Vector2(slot.Size.X * ratio, slot.Size.Y)), new Color(0, 0, 0, 0.5f));
            }
            if (icon.Length > 0)
            {
                var tex = Visuals.Icon("competences", icon);
                if (tex != null)
                {
                    // A 40 px icon centred over the slot, drawn 46 px above its top edge.
                    var iconRect = new Rect2(slot.Position.X + (slotWidth - 40) / 2, slot.Position.Y - 46, 40, 40);
                    DrawRect(iconRect.Grow(3), new Color(0, 0, 0, 0.6f));
                    Visuals.DrawIcon(this, tex, iconRect, ready ? Colors.White : new Color(0.45f, 0.45f, 0.45f));
                    DrawRect(iconRect.Grow(3), ready ? Ui.Accent : new Color(0.4f, 0.4f, 0.4f), false, 1);
                }
            }
            DrawString(font, slot.Position + new Vector2(0, 22), label, HorizontalAlignment.Center, slotWidth,
                label.Length > 13 ? 12 : 15, ready ? Ui.Text : Ui.Muted);
            DrawString(font, slot.Position + new Vector2(0, 44), key, HorizontalAlignment.Center, slotWidth, 13, Ui.Muted);
        }

        // ---- forge warning
        if (hero.StillTicks > ContentDb.ForgeHeatGraceTicks / 2)
            DrawString(font, new Vector2(0, Size.Y - 130), "La Forge chauffe : bougez !", HorizontalAlignment.Center, w, 20, new Color(1f, 0.5f, 0.2f));

        // ---- central banner
        if (_bannerTime > 0)
        {
            // Full opacity until the last half second, then a linear fade, so 0.25 s left gives
            // alpha 0.5.
            float alpha = (float)Math.Min(1.0, _bannerTime * 2);
            var lines = _banner.Split('\n');
            // The backdrop grows with the line count; the first line is size 32, the rest size 20,
            // each 34 px apart.
            DrawRect(new Rect2(0, Size.Y * 0.28f - 40, w, 40 + lines.Length * 32), new Color(0, 0, 0, 0.45f * alpha));
            for (int i = 0; i < lines.Length; i++)
                DrawString(font, new Vector2(0, Size.Y * 0.28f + i * 34), lines[i], HorizontalAlignment.Center, w,
                    i == 0 ? 32 : 20, new Color(Ui.Text, alpha));
        }

        // ---- footer hint
        if (_raid.ModeLabel.StartsWith("REPLAY") || _raid.ModeLabel.StartsWith("IA"))
            DrawString(font, new Vector2(12, Size.Y - 14), "Vitesse : 1, 2, 3   ·   Échap : pause", HorizontalAlignment.Left, -1, 13, Ui.Muted);
    }

    /// <summary>
    /// Behaviours without a mapping get an empty name, and the action bar then draws no icon.
    /// </summary>
    private static string SpellIcon(SpellDef spell) => spell.Behavior switch
    {
        SpellBehavior.Dash => "charge",
        SpellBehavior.Whirl => "tourbillon",
        SpellBehavior.Strike => "attaque",
        SpellBehavior.Heal => "potion",
        _ => "",
    };

    private void DrawBarWithText(Rect2 rect, float ratio, Color color, string text)
    {
        DrawRect(rect, new Color(0.15f, 0.12f, 0.12f));
        DrawRect(new Rect2(rect.Position, new Vector2(rect.Size.X * Mathf.Clamp(ratio, 0f, 1f), rect.Size.Y)), color);
        DrawString(ThemeDB.FallbackFont, rect.Position + new Vector2(0, rect.Size.Y - 3), text,
            HorizontalAlignment.Center, rect.Size.X, (int)Math.Max(10, rect.Size.Y - 4), Colors.White);
    }
}
