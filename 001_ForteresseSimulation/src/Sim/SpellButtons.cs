/*
 * Maps spell slots to their button flags and defines the hero's input for one frame, quantized
 * into small integers so a frame fits in one long for replays. A SimInput is built either from
 * integer components, which are clamped, or from fixed-point vectors through From, which
 * normalizes and scales them. The simulation reads Move and Aim back as fixed-point ratios. Pack
 * and Unpack give a stable 48-bit layout, and equality and hashing use that packed form, so two
 * inputs are equal exactly when they pack alike.
 */
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Sim;

/// <summary>
/// Les boutons-sorts par emplacement — historiquement quatre membres du bitfield « positionnel », ce qui forçait
/// un réordonnancement (et la complicité de chaque rejeu) à chaque emplacement. Ils vivent maintenant dans leur propre
/// mot : changer le NOMBRE d'emplacements n'est plus une décision d'entrée, seulement de bâtiment.
/// </summary>
public static class SpellButtons
{
    private static readonly InputButtons[] Slots = { InputButtons.Spell1, InputButtons.Spell2, InputButtons.Spell3, InputButtons.Spell4 };

    /// <summary>
    /// Index i holds the flag for slot i, so valid slots are 0 to 3; any other value throws
    /// IndexOutOfRangeException from the array access.
    /// </summary>
    public static InputButtons Of(int slot) => Slots[slot];
}

/// <summary>
/// Entrée d'une frame de simulation : intention du héros, déjà quantifiée. Direction du mouvement sur 127 (la norme
/// est reconstituée sur place), direction du tir et du déclenchement sur 1024 de portée — assez pour n'être sensible
/// ni au doigt ni à la souris, et tout tient dans un long pour les rejeux.
/// </summary>
public readonly struct SimInput : IEquatable<SimInput>
{
    public const int AimScale = 1024;

    public static readonly SimInput None = default;

    public readonly sbyte MoveX;
    public readonly sbyte MoveY;
    public readonly short AimX;
    public readonly short AimY;
    public readonly InputButtons Buttons;

    public SimInput(int moveX, int moveY, int aimX, int aimY, InputButtons buttons)
    {
        // Move is clamped to ±127 rather than the sbyte floor of -128, which keeps the range
        // symmetric so each axis ratio over 127 stays within ±1.
        MoveX = (sbyte)Math.Clamp(moveX, -127, 127);
        MoveY = (sbyte)Math.Clamp(moveY, -127, 127);
        AimX = (short)Math.Clamp(aimX, -AimScale, AimScale);
        AimY = (short)Math.Clamp(aimY, -AimScale, AimScale);
        Buttons = buttons;
    }

    public bool Has(InputButtons b) => (Buttons & b) != 0;

    /// <summary>Direction du mouvement, norme ≤ 1.</summary>
    public FixVec2 Move => new(Fix.Ratio(MoveX, 127), Fix.Ratio(MoveY, 127));

    /// <summary>Direction du tir et du déclenchement, unitaire ou nulle.</summary>
    public FixVec2 Aim => new(Fix.Ratio(AimX, AimScale), Fix.Ratio(AimY, AimScale));

    /// <summary>Construit une entrée depuis des entrées « en disque » : la quantification se fait dans le cube.</summary>
    public static SimInput From(FixVec2 move, FixVec2 aim, InputButtons buttons)
    {
        var m = move.LengthSquared > Fix.One ? move.Normalized() : move;
        // Aim is always normalized, while move is pulled back onto the unit disk only when it is
        // longer than one: a move of (2, 0) becomes (1, 0) and gives MoveX 127.
        var a = aim.Normalized();
        return new SimInput(
            (m.X * 127).RoundToInt(),
            (m.Y * 127).RoundToInt(),
            (a.X * AimScale).RoundToInt(),
            (a.Y * AimScale).RoundToInt(),
            buttons);
    }

    /// <summary>Empaquetage stable : mouvement 16, tir 24, boutons 8.</summary>
    public long Pack()
        => (byte)MoveX | ((long)(byte)MoveY << 8) | ((long)(AimX & 0xFFF) << 16) | ((long)(AimY & 0xFFF) << 28) | ((long)(byte)Buttons << 40);

    /// <summary>
    /// Reads back the layout Pack writes: move bytes at bits 0 and 8, aim as 12-bit fields at bits
    /// 16 and 28, buttons as one byte at bit 40; the constructor then clamps every field again.
    /// </summary>
    public static SimInput Unpack(long packed)
    {
        var moveX = unchecked((sbyte)(packed & 0xFF));
        var moveY = unchecked((sbyte)((packed >> 8) & 0xFF));
        var aimX = (int)((packed >> 16) & 0xFFF);
        var aimY = (int)((packed >> 28) & 0xFFF);
        // Shifting the 12-bit field to the top of the int and back arithmetically restores its
        // sign: -1024 packs as 0xC00, and (0xC00 << 20) >> 20 gives -1024 again; the ±1024 range
        // fits inside the 12-bit span of -2048 to 2047.
        aimX = (aimX << 20) >> 20;
        aimY = (aimY << 20) >> 20;
        return new SimInput(moveX, moveY, aimX, aimY, (InputButtons)((packed >> 40) & 0xFF));
    }

    public bool Equals(SimInput o) => Pack() == o.Pack();
    public override bool Equals(object? obj) => obj is SimInput o && Equals(o);
    public override int GetHashCode() => Pack().GetHashCode();
}
