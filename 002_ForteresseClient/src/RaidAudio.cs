/*
 * Turns each simulation step into hero sounds and a music choice by comparing the hero's state
 * with a snapshot taken at the end of the previous call. The constructor takes the first snapshot
 * and starts the music. AfterStep must then run once per simulated step: it reads that step's
 * events, detects state changes such as a new swing, a dodge start, a potion used, fury reaching
 * its maximum or death, and spaces out repeated cues using the tick each cue last played. End
 * stops the low-health loop and turns every later call into a no-op. Impact sounds take their
 * material from the monster, building or breakable nearest the event position.
 */
using System;
using System.Linq;
using Forteresse.Simulation;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Maths;
using Forteresse.Simulation.Sim;

namespace Forteresse.Client;

/// <summary>
/// Branche la simulation sur l'<see cref="Audio"/> : chaque tick, lit ce que la simulation a
/// exprimé par événements (tous ses physiques : impacts, sorts, dégâts), les attitudes du
/// héros, et choisit la piste musicale.
/// </summary>
public sealed class RaidAudio
{
    /// <summary>
    /// Extra ticks beyond the attack cooldown within which a new swing continues the combo instead
    /// of restarting it at 1.
    /// </summary>
    private const int ComboWindowTicks = 15;
    private const int WhirlSwingTicks = 10;
    private const int HurtVoiceTicks = 18;
    private const int BlockTicks = 6;
    private const int NoFuryTicks = 10;
    /// <summary>
    /// At most this many distinct impact sounds play in one tick; materials found after the cap is
    /// reached are dropped.
    /// </summary>
    private const int MaxImpactsPerTick = 3;

    /// <summary>PV sous lesquels s'enclenche le bourdonnement de détresse, au-dessus de ce
    /// seuil il se coupe — avec son propre seuil, plus haut, pour ne pas vibrer autour.</summary>
    private const int LowHpPercent = 30;
    /// <summary>
    /// The loop starts at 30% health or less and stops only at 36% or more, so health moving
    /// between 31% and 35% leaves the current state unchanged.
    /// </summary>
    private const int LowHpEndPercent = 36;

    /// <summary>
    /// Distance de <b>pied</b>, pas d'allure : le pas colle à la vitesse du héros.
    /// </summary>
    private const float StepSeconds = 0.32f;

    private readonly RaidSimulation _sim;
    private readonly string _class;
    private readonly float _stride;
    private readonly HeroSoundDef _sounds;
    private readonly MusicRules _music;
    /// <summary>
    /// Ids of bosses that have been aggroed or have shared the hero's room. The set is never
    /// cleared, so a boss keeps its music after the hero leaves its room, for as long as it lives.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<int> _engaged = [];

    private bool _bossFight;
    private bool _wasAlive = true;
    private int _prevAttackAnim;
    private int _prevPotions;
    private int _prevFury;
    private HeroState _prevState;
    private int _combo;
    private int _whirlTicks;
    /// <summary>
    /// Starting at -1000 puts these last-played ticks far in the past, so the first swing, hurt,
    /// block or missing-fury cue is not held back.
    /// </summary>
    private int _lastSwingTick = -1000;
    private int _hurtTick = -1000;
    private int _blockTick = -1000;
    private int _noFuryTick = -1000;
    /// <summary>
    /// Distance covered since the last footstep, compared against _stride.
    /// </summary>
    private float _walked;
    private bool _lowHp;
    private bool _over;

    public RaidAudio(RaidSimulation sim)
    {
        _sim = sim;
        _class = sim.Setup.HeroClass;
        _stride = sim.HeroStats.Speed.ToFloat() * StepSeconds;
        _sounds = GameContent.Current.SoundsOf(_class);
        _music = GameContent.Current.Music;
        // Taking the snapshot before the first AfterStep makes the first tick compare against the
        // real starting state. With default zeros, a hero who starts at full fury would play the
        // full-fury sound at once.
        Snapshot();
        Audio.ForgetPositions();
        Audio.Music(Track(), 1.5f);
    }

    private Hero H => _sim.Hero;

    /// <summary>À appeler une fois par frame de simulation, après <c>RaidSimulation.Step</c>,
    /// avec la saisie qui vient d'être jouée.</summary>
    public void AfterStep(SimInput input)
    {
        // After End, no more sounds play and the music no longer changes.
        if (_over) return;
        var h = H;
        int tick = _sim.Tick;
        bool casting = false;
        // A set, so several hits on the same material in one tick play a single sound.
        var impacts = new System.Collections.Generic.HashSet<string>();

        foreach (var ev in _sim.Events)
            switch (ev.Type)
            {
                case SimEventType.SpellCast:
                    // A cast during this tick suppresses the swing detection and the missing-fury
                    // check below, so only the spell's own sound plays.
                    casting = true;
                    SpellSound(ev.Amount);
                    break;
                case SimEventType.MonsterHit:
                    AddImpact(impacts, MonsterMaterial(ev.Pos));
                    break;
                case SimEventType.BuildingHit:
                    AddImpact(impacts, BuildingMaterial(ev.Pos));
                    break;
                case SimEventType.ObstacleHit:
                    AddImpact(impacts, ObstacleMaterial(ev.Pos));
                    break;
                case SimEventType.HeroHurt:
                    // A dead hero gets no hurt or block sound.
                    if (h.Alive) Hurt(tick);
                    break;
            }

        // Le geste : la simulation ne sépare pas frappe et attaque tournoyée — le compteur
        // d'animation du héros si.
        if (!casting && h.AttackAnimTicks > _prevAttackAnim)
        {
            // Example: with AttackCooldownTicks 20, a swing within 35 ticks of the previous one
            // advances the combo 1→2→3→1; a later swing restarts at 1.
            _combo = tick - _lastSwingTick <= _sim.HeroStats.AttackCooldownTicks + ComboWindowTicks
                ? _combo % 3 + 1
                : 1;
            _lastSwingTick = tick;
            Play($"attaque-{_combo}");
        }

        // Les passes du tournoiement : le même coup, refrappé tant que le canal se poursuit.
        if (h.ChannelTicks > 0)
        {
            // The pre-increment makes the 10th, 20th, 30th… channel tick play a pass at -3 dB. The
            // counter resets only when ChannelTicks is exactly 0.
            if (++_whirlTicks % WhirlSwingTicks == 0)
                Play("attaque-2", volumeDb: -3);
        }
        else if (h.ChannelTicks == 0)
        {
            _whirlTicks = 0;
        }

        // Les impacts d'abord, l'arme ensuite : cliquetis + geste = un vrai coup porté, et le
        // geste seul = un coup dans le vide.
        foreach (string impact in impacts)
            Play(impact);

        // Only the first tick of a dodge plays the sound, not every tick it lasts.
        if (h.State == HeroState.Dodging && _prevState != HeroState.Dodging) Play("esquive");
        if (h.Potions < _prevPotions) Play("potion");

        int maxFury = _sim.HeroStats.MaxFury;
        // Plays only on the tick fury crosses up to the maximum, not while it stays there.
        if (h.Fury >= maxFury && _prevFury < maxFury && h.Alive) Play("fureur-pleine");

        // Run only when no spell was cast, since a cast means the press was not refused.
        if (!casting && h.Alive) NotEnoughFury(input, tick);
        Steps(h);

        if (_wasAlive && !h.Alive) Play("mort");

        // Integer percent, e.g. 29 of 100 HP gives 29. A MaxHp of 0 counts as full health, so the
        // loop never starts in that case.
        int hpPercent = h.MaxHp > 0 ? h.Hp * 100 / h.MaxHp : 100;
        // Hysteresis: while the loop is on it stays on below 36%, while it is off it starts only
        // at 30% or less. Death always turns it off.
        bool lowHp = h.Alive && (_lowHp ? hpPercent < LowHpEndPercent : hpPercent <= LowHpPercent);
        if (lowHp != _lowHp)
        {
            _lowHp = lowHp;
            Audio.HeroLoop(_class, "pv-bas", lowHp);
        }

        // Must stay after every comparison above, which read the previous tick's values.
        Snapshot();
        if (_sim.Status != RaidStatus.Running) End();
        else Audio.Music(Track(), 1.5f);   // une phase de boss peut basculer la ligne de jeu
    }

    /// <summary>Coupe les boucles et la musique quand l'écran quitte le raid.</summary>
    public void End()
    {
        if (_over) return;
        _over = true;
        _lowHp = false;
        Audio.HeroLoop(_class, "pv-bas", false);
        // Music fades out only on death outside a boss fight; otherwise the current track keeps
        // playing.
        if (!H.Alive && !_bossFight) Audio.Music(null, 2.5f);
    }

    /// <summary>Suit la pause : le râle de blessé respire avec la simulation.</summary>
    public void SetPaused(bool paused)
    {
        // Has effect only while the loop is active and the raid is not over.
        if (_lowHp && !_over) Audio.HeroLoop(_class, "pv-bas", !paused);
    }

    /// <summary>Sons des sorts déclenchés. Du sort lui-même, pas du slot.</summary>
    private void SpellSound(int slot)
    {
        // The event's Amount is the slot index. An empty slot or a behavior not listed here plays
        // nothing.
        switch (_sim.Spell(slot)?.Behavior)
        {
            case SpellBehavior.Dash:               Play("esquive"); break;
            case SpellBehavior.Strike:             Play("attaque-2"); break;
            case SpellBehavior.Shout:
            case SpellBehavior.Nova:               Play("attaque-3"); break;
            case SpellBehavior.Heal:               Play("fureur-pleine"); break;
        }
    }

    /// <summary>Le cri de coup reçu : au plus un toutes les 18 ticks — mais pas pendant la
    /// garde, qui a son propre bruit.</summary>
    private void Hurt(int tick)
    {
        // Guard is detected as an active buff that grants armor.
        if (H.BuffTicks > 0 && H.BuffArmor > 0)
        {
            // Garde : les coups s'y succèdent plus vite que le cri de blessé.
            if (tick - _blockTick >= BlockTicks)
            {
                _blockTick = tick;
                Play("coup-bloque");
            }
            return;
        }
        // At most one hurt cry every 18 ticks; hits in between are silent.
        if (tick - _hurtTick >= HurtVoiceTicks)
        {
            _hurtTick = tick;
            Play("blesse");
        }
    }

    /// <summary>
    /// Barre pressée, fureur trop basse : le verdict ne se lit que dans l'état — rien pour
    /// signaler le refus, c'est un son. <b>En train de jouer lui-même ou sous canal</b>, le coup
    /// n'est pas refusé, il n'est simplement pas <i>permis</i> : le corps n'était pas libre, et
    /// un « pas assez de fureur » ne veut rien dire.
    /// </summary>
    private void NotEnoughFury(SimInput input, int tick)
    {
        var h = H;
        // The first pressed slot that qualifies plays the cue and returns, so at most one cue
        // plays per tick.
        for (int slot = 0; slot < h.SpellCooldowns.Length; slot++)
        {
            if (!input.Has(SpellButtons.Of(slot))) continue;
            var spell = _sim.Spell(slot);
            // Empty slots and slots on cooldown are skipped: a refusal there is not about fury.
            if (spell is null || h.SpellCooldowns[slot] != 0) continue;
            if (h.Fury < spell.Cost
                && h.State == HeroState.Normal && h.ChannelTicks == 0
                && tick - _noFuryTick >= NoFuryTicks)
            {
                _noFuryTick = tick;
                Play("fureur-manque");
                return;
            }
        }
    }

    /// <summary>Un pas à chaque <see cref="_stride"/> de route décelées ; arrêté, la distance en
    /// attente s'efface — rentrer dans un mur n'accumule pas du vide à dépenser.</summary>
    private void Steps(Hero h)
    {
        // Outside the free state, or when dead, no steps play and the pending distance is kept as
        // it is.
        if (h.State != HeroState.Normal || !h.Alive) return;
        float moved = MathF.Sqrt(FixVec2.DistanceSquared(h.Pos, h.PrevPos).ToFloat());
        // When standing still, the pending distance is set to 70% of a stride. Example: with a
        // stride of 1.0 and 0.1 moved per tick, the first step plays on the third tick of
        // movement.
        if (moved < 0.001f) { _walked = _stride * 0.7f; return; }

        _walked += moved;
        // At most one step per tick; the rest of the distance carries over to the next stride.
        if (_walked >= _stride)
        {
            _walked -= _stride;
            Play("pas");
        }
    }

    private void AddImpact(System.Collections.Generic.HashSet<string> impacts, string material)
    {
        string name = _sounds.Impact(material);
        // A null name means the class has no sound for that material.
        if (name is not null && impacts.Count < MaxImpactsPerTick)
            impacts.Add(name);
    }

    /// <summary>
    /// Nearest monster by squared distance. With no monsters the material falls back to "chair", as
    /// in the two methods below.
    /// </summary>
    private string MonsterMaterial(FixVec2 pos)
        => _sim.Monsters.OrderBy(m => FixVec2.DistanceSquared(m.Pos, pos)).FirstOrDefault()?.Stats.Material ?? "chair";

    private string BuildingMaterial(FixVec2 pos)
    {
        var building = _sim.Buildings.OrderBy(b => FixVec2.DistanceSquared(b.Pos, pos)).FirstOrDefault();
        // The building's material comes from its definition, looked up by Id.
        return building is null ? "chair" : Simulation.Economy.Domain.Def(building.Id)?.Material ?? "chair";
    }

    private string ObstacleMaterial(FixVec2 pos)
    {
        var item = _sim.Breakables.OrderBy(b => FixVec2.DistanceSquared(b.Pos, pos)).FirstOrDefault();
        return item is null ? "chair" : ContentDb.Breakable(item.Kind)?.Material ?? "chair";
    }

    /// <summary>Piste musicale : un boss vivant engagé (en aggro, ou dans la salle du héros)
    /// impose la sienne — le gardien avant le miniboss ; sinon, la piste du raid.</summary>
    private string Track()
    {
        int heroRoom = _sim.HeroRoom;
        Monster engagedBoss = null;
        foreach (var boss in _sim.Monsters.Where(x => x.Alive && x.Boss is not null))
        {
            if (boss.Aggro || boss.RoomIndex == heroRoom) _engaged.Add(boss.Id);
            // A guardian replaces a miniboss already chosen; between two bosses of the same kind,
            // the first one found is kept.
            if (_engaged.Contains(boss.Id) && (engagedBoss is null || boss.IsGuardian && !engagedBoss.IsGuardian))
                engagedBoss = boss;
        }

        _bossFight = engagedBoss is not null;
        // A boss's own track wins; otherwise the default guardian or miniboss track is used.
        if (engagedBoss is not null) return engagedBoss.Boss.Music ?? (engagedBoss.IsGuardian ? _music.Boss : _music.MiniBoss);

        return _music.Raid;
    }

    private void Snapshot()
    {
        var h = H;
        _prevAttackAnim = h.AttackAnimTicks;
        _prevPotions = h.Potions;
        _prevFury = h.Fury;
        _prevState = h.State;
        _wasAlive = h.Alive;
    }

    /// <summary>
    /// Every hero sound is played under the hero's class.
    /// </summary>
    private void Play(string sound, float volumeDb = 0)
        => Audio.Hero(_class, sound, volumeDb);
}
