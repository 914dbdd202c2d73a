/*
 * Lays out a talent tree inside the control's rectangle, draws it and turns mouse input into hover
 * and click events. Layout computes each talent's centre and label width into two dictionaries. It
 * runs when the control is ready and again on every resize. _Draw reads those centres to paint the
 * branch headers, the prerequisite links and the diamond-shaped nodes coloured by state. _GuiInput
 * hit-tests against the same centres. A talent that Layout never placed is neither drawn nor
 * clickable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Forteresse.Simulation.Content;
using Godot;

namespace Forteresse.Client;

/// <summary>A talent tree diagram: one column per branch, tiers top to bottom, with
/// prerequisite links. Learned talents glow red, locked ones are greyed out.</summary>
public partial class TalentTreeView : Control
{
    /// <summary>
    /// Half-diagonal of a node's diamond. HitTest's 28.6 is 1.1 × 26, which still covers a focused
    /// node drawn at 26 × 1.08 = 28.08.
    /// </summary>
    private const float NodeRadius = 26f;
    /// <summary>
    /// Space reserved under each node for its two-line name; links leave a node from below this
    /// space.
    /// </summary>
    private const float LabelHeight = 34f;

    private readonly TalentTree _tree;
    private readonly IReadOnlyCollection<string> _learned = Array.Empty<string>();
    /// <summary>
    /// A null result marks a talent available, and any non-null result marks it locked; this
    /// default leaves everything available.
    /// </summary>
    private readonly Func<string, string?> _canLearn = _ => null;
    private readonly string _unit = "point(s)";

    /// <summary>
    /// Keyed by talent id and filled only by Layout, so it is empty until the first layout.
    /// </summary>
    private readonly Dictionary<string, Vector2> _pos = new();
    private readonly Dictionary<string, float> _labelWidth = new();
    private string? _hover;

    /// <summary>The node the detail panel is showing; survives re-layouts.</summary>
    public string? Selected { get; set; }
    public event Action<string?>? HoverChanged;
    public event Action<string>? NodeClicked;

    private enum NodeState { Learned, Available, Locked }

    public TalentTreeView() { }

    public TalentTreeView(TalentTree tree, IReadOnlyCollection<string> learned,
                          Func<string, string?> canLearn, string unit = "point(s)")
    {
        _tree = tree;
        _unit = unit;
        _learned = learned;
        _canLearn = canLearn;
        // Stop lets this control receive the mouse events that _GuiInput handles.
        MouseFilter = MouseFilterEnum.Stop;
        // Re-running Layout on resize keeps node positions proportional to the current size.
        Resized += Layout;
    }

    private TalentTree Tree => _tree;

    private void Layout()
    {
        _pos.Clear();
        _labelWidth.Clear();
        var branches = Tree.Branches;
        // DefaultIfEmpty gives a null talent, so an empty tree yields rank 1. The outer Max keeps
        // the tier count at least 1.
        int maxRank = Math.Max(1, Tree.Talents.DefaultIfEmpty().Max(t => t?.Rank ?? 1));
        float columnWidth = Size.X / Math.Max(1, branches.Count);
        float top = 78f;
        // The vertical space left after the 78-pixel header, a 52-pixel bottom margin, the label
        // and 10 pixels of padding is split into maxRank − 1 gaps. Example: height 600 and maxRank
        // 4 give 426 / 3 = 142 per gap.
        float rowSpace = (Size.Y - top - 52f - LabelHeight - 10f) / Math.Max(1, maxRank - 1);
        for (int b = 0; b < branches.Count; b++)
        {
            // The y position comes from the rank itself, so a missing rank leaves an empty row
            // instead of closing the gap.
            foreach (var tier in Tree.Talents.Where(t => t.Branch == branches[b].Id).GroupBy(t => t.Rank))
            {
                var same = tier.ToList();
                for (int k = 0; k < same.Count; k++)
                {
                    // Talents sharing a tier are spaced evenly across the branch column. Example:
                    // a column width of 300, b = 1 and two talents give x = 400 and x = 500.
                    float x = columnWidth * b + columnWidth * (k + 1) / (same.Count + 1);
                    float y = top + NodeRadius + rowSpace * (tier.Key - 1);
                    _pos[same[k].Id] = new Vector2(x, y);
                    // Each label gets its share of the column minus 6 pixels, capped at 150.
                    // Example: 300 / 3 − 6 = 94.
                    _labelWidth[same[k].Id] = Mathf.Min(150f, columnWidth / (same.Count + 1) - 6f);
                }
            }
        }
        QueueRedraw();
    }

    public override void _Ready() => Layout();

    /// <summary>Where the talent's node sits in this control, once laid out.</summary>
    public Vector2 NodeCentre(string id) => _pos[id];

    /// <summary>
    /// Learned is checked first, so a learned talent is never shown as available or locked whatever
    /// _canLearn returns.
    /// </summary>
    private NodeState StateOf(TalentDef t) =>
        _learned.Contains(t.Id) ? NodeState.Learned
            : _canLearn(t.Id) is null ? NodeState.Available : NodeState.Locked;

    public override void _Draw()
    {
        var font = ThemeDB.FallbackFont;
        var branches = Tree.Branches;
        float columnWidth = Size.X / Math.Max(1, branches.Count);
        for (int b = 0; b < branches.Count; b++)
        {
            if (b > 0)
                DrawLine(new Vector2(columnWidth * b, 10), new Vector2(columnWidth * b, Size.Y - 10), new Color(Ui.Frame, 0.6f), 1f);
            // Adds up the cost of the learned talents in this branch only.
            int spent = Tree.Talents.Where(t => t.Branch == branches[b].Id && _learned.Contains(t.Id)).Sum(t => t.Cost);
            DrawString(Ui.Caps, new Vector2(columnWidth * b, NodeRadius), branches[b].Name.ToUpperInvariant(),
                HorizontalAlignment.Center, columnWidth, 16, Ui.Gold);
            DrawString(font, new Vector2(columnWidth * b + 10, 46), branches[b].Description,
                HorizontalAlignment.Center, columnWidth - 20, 12, Ui.Muted);
            DrawString(font, new Vector2(columnWidth * b, 62), $"{spent} {_unit}",
                HorizontalAlignment.Center, columnWidth, 11, spent > 0 ? Ui.Gold : Ui.Muted);
        }

        // Links are drawn before the nodes so the diamonds cover the line ends; a link is skipped
        // unless both ends have positions.
        foreach (var t in Tree.Talents)
            foreach (string req in t.Requires)
                if (_pos.TryGetValue(req, out var from) && _pos.TryGetValue(t.Id, out var to))
                {
                    bool both = _learned.Contains(req) && _learned.Contains(t.Id);
                    bool open = _learned.Contains(req);   // its prerequisite is met
                    // A link is thick and bright red when both ends are learned and light when
                    // only the prerequisite is learned. It ends 2 pixels above the target diamond.
                    DrawLine(from + new Vector2(0, NodeRadius + LabelHeight), to - new Vector2(0, NodeRadius + 2),
                        both ? Ui.BloodBright : (open ? Ui.FrameLight : new Color(Ui.Frame, 0.8f)),
                        both ? 4 : 2, true);
                }

        foreach (var t in Tree.Talents)
        {
            if (!_pos.TryGetValue(t.Id, out var p)) continue;
            NodeState state = StateOf(t);
            // Hover and selection look the same, and either one enlarges the node by 8%.
            bool focus = _hover == t.Id || Selected == t.Id;
            float r = NodeRadius * (focus ? 1.08f : 1f);
            var diamond = new[]
            {
                p + new Vector2(0, -r), p + new Vector2(r, 0),
                p + new Vector2(0, r), p + new Vector2(-r, 0)
            };
            Color fill = state == NodeState.Learned ? Ui.Blood
                : state == NodeState.Available ? new Color(0.16f, 0.12f, 0.10f, 1f) : new Color(0.08f, 0.07f, 0.07f, 1f);
            Color ring = state == NodeState.Learned ? Ui.Gold
                : state == NodeState.Available ? (focus ? Ui.BloodBright : Ui.FrameLight) : Ui.Frame;
            // The glow is drawn first so the diamond fill sits on top of it.
            if (state == NodeState.Learned) DrawCircle(p, r * 1.25f, new Color(Ui.BloodBright, 0.18f));
            DrawColoredPolygon(diamond, fill);
            DrawPolyline(CastleDrawing.Closed(diamond), ring, focus ? 3 : 2, true);
            var inner = new[]
            {
                p + new Vector2(0, -r * 0.55f), p + new Vector2(r * 0.55f, 0),
                p + new Vector2(0, r * 0.55f), p + new Vector2(-r * 0.55f, 0)
            };
            DrawPolyline(CastleDrawing.Closed(inner), new Color(ring, 0.45f), 1f, true);
            // With an icon the cost moves to the node's lower-right corner; without one it is
            // centred in the node.
            if (Visuals.Icon("talents", t.Branch) is { } icon)
            {
                Visuals.DrawIcon(this, icon, new Rect2(p - new Vector2(r, r) * 0.5f, new Vector2(r, r)),
                    state == NodeState.Locked ? new Color(0.4f, 0.38f, 0.37f, 1f) : Colors.White);
                DrawString(font, p + new Vector2(r * 0.45f, r * 0.75f), t.Cost.ToString(),
                    HorizontalAlignment.Left, 30, 12, state == NodeState.Locked ? Ui.Muted : Ui.Gold);
            }
            else
            {
                DrawString(font, p + new Vector2(-20, 5), t.Cost.ToString(), HorizontalAlignment.Center, 40, 14,
                    state == NodeState.Locked ? Ui.Muted : Colors.White);
            }
            // The 140 fallback applies only if a talent has a position but no stored width.
            float lw = _labelWidth.TryGetValue(t.Id, out var w) ? w : 140f;
            DrawMultilineString(font, p + new Vector2(-lw / 2, r + 15), t.Name, HorizontalAlignment.Center, lw,
                12, 2, state == NodeState.Locked ? Ui.Muted : Ui.Text);
        }
    }

    /// <summary>
    /// The sum of horizontal and vertical distance matches the diamond shape. Example: a node at
    /// (400,200) and the mouse at (415,210) give 15 + 10 = 25, which is a hit. Returns null when no
    /// node matches.
    /// </summary>
    private string? HitTest(Vector2 p) => _pos.Where(kv => Mathf.Abs(kv.Value.X - p.X) + Mathf.Abs(kv.Value.Y - p.Y) <= 28.6f).Select(kv => kv.Key).FirstOrDefault();

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseMotion m)
        {
            string? previous = _hover;
            _hover = HitTest(m.Position);
            // Events and the redraw fire only when the hovered node changes, not on every motion
            // inside the same node.
            if (_hover != previous)
            {
                MouseDefaultCursorShape = _hover is null ? CursorShape.Arrow : CursorShape.PointingHand;
                HoverChanged?.Invoke(_hover);
                QueueRedraw();
            }
        }
        else if (e is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Left)
        {
            // Only a left-button press on a node raises NodeClicked and accepts the event.
            if (HitTest(b.Position) is { } id) { NodeClicked?.Invoke(id); AcceptEvent(); }
        }
    }
}
