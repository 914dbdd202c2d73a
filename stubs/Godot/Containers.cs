/*
 * Stand-in for the Godot engine (GodotSharp 4.4.1 API, plain behaviour): the containers, which
 * place their visible Control children by minimum size, theme separation and size flags the way
 * Godot's do (box, grid, flow, center, panel, scroll). The ScrollContainer clips its content,
 * scrolls it with the mouse wheel (an eighth of its size per notch) and lets wheel events reach it
 * through the controls above.
 */
namespace Godot;

/// <summary>Conteneur : place ses enfants lui-même.</summary>
public partial class Container : Control
{
    public Container() { MouseFilter = MouseFilterEnum.Pass; }

    /// <summary>Place les enfants (passe de mise en page).</summary>
    internal virtual void SortChildren() { }

    internal IEnumerable<Control> VisibleChildren() => Children.OfType<Control>().Where(c => c.Visible);

    /// <summary>La plus grande taille minimale de ses enfants visibles, sur chaque axe.</summary>
    internal Vector2 ChildrenMinimumSize() => VisibleChildren().Select(c => c.GetCombinedMinimumSize()).Aggregate(Vector2.Zero, Max);

    /// <summary>Pose l'enfant dans le rectangle, réduit à sa taille minimale sur un axe sans Fill.</summary>
    public void FitChildInRect(Control child, Rect2 rect)
    {
        var min = child.GetCombinedMinimumSize();
        var r = rect;
        if ((child.SizeFlagsHorizontal & SizeFlags.Fill) == 0)
        {
            r.Size.X = min.X;
            if ((child.SizeFlagsHorizontal & SizeFlags.ShrinkEnd) != 0) r.Position.X += rect.Size.X - min.X;
            else if ((child.SizeFlagsHorizontal & SizeFlags.ShrinkCenter) != 0) r.Position.X += MathF.Floor((rect.Size.X - min.X) / 2);
        }
        if ((child.SizeFlagsVertical & SizeFlags.Fill) == 0)
        {
            r.Size.Y = min.Y;
            if ((child.SizeFlagsVertical & SizeFlags.ShrinkEnd) != 0) r.Position.Y += rect.Size.Y - min.Y;
            else if ((child.SizeFlagsVertical & SizeFlags.ShrinkCenter) != 0) r.Position.Y += MathF.Floor((rect.Size.Y - min.Y) / 2);
        }
        child.SetRect(r.Position, Max(r.Size, min));
    }

    /// <summary>
    /// Partage la place entre des tailles minimales : les parts qui s'étendent se partagent le
    /// reste à parts égales, celles dont la part serait sous leur minimum le gardent.
    /// </summary>
    internal static float[] Distribute(float[] mins, bool[] expand, float available)
    {
        // Every expanding part here counts with a ratio of one, so expanding parts share the spare
        // room equally, whereas Godot weights each one by its size_flags_stretch_ratio. Worked
        // example: minimums 10 and 30, both expanding, 60 available; the even share of 30 is below
        // nothing, so both get 30; with 30 available the share 15 is under 30, so that part keeps
        // 30 and the other gets the remaining 0 plus its 10.
        var final = (float[])mins.Clone();
        var stretching = (bool[])expand.Clone();
        float total = mins.Sum(), ratioTotal = 0, avail = Math.Max(0, available - total);
        for (int i = 0; i < mins.Length; i++)
            if (stretching[i]) { avail += mins[i]; ratioTotal++; }
        bool refit = true;
        while (refit && ratioTotal > 0)
        {
            refit = false;
            for (int i = 0; i < mins.Length; i++)
            {
                if (!stretching[i]) continue;
                float share = avail / ratioTotal;
                if (share < mins[i])
                {
                    stretching[i] = false;
                    ratioTotal--;
                    avail -= mins[i];
                    final[i] = mins[i];
                    refit = true;
                    break;
                }
                final[i] = share;
            }
        }
        return final;
    }
}

/// <summary>Rangée (ou colonne) d'enfants séparés par « separation » (4 par défaut).</summary>
public partial class BoxContainer : Container
{
    public enum AlignmentMode : long { Begin = 0, Center = 1, End = 2 }

    public AlignmentMode Alignment { get; set; }
    public bool Vertical { get; set; }

    private float Along(Vector2 v) => Vertical ? v.Y : v.X;
    private float Across(Vector2 v) => Vertical ? v.X : v.Y;

    internal override Vector2 BuiltinMinimumSize()
    {
        var children = VisibleChildren().ToList();
        float along = 0, across = 0;
        foreach (var c in children)
        {
            var m = c.GetCombinedMinimumSize();
            along += Along(m);
            across = Math.Max(across, Across(m));
        }
        along += Math.Max(0, children.Count - 1) * ThemeConstant("separation", 4);
        return Vertical ? new Vector2(across, along) : new Vector2(along, across);
    }

    internal override void SortChildren()
    {
        var children = VisibleChildren().ToList();
        if (children.Count == 0) return;
        int sep = ThemeConstant("separation", 4);
        var mins = children.Select(c => Along(c.GetCombinedMinimumSize())).ToArray();
        var expand = children.Select(c => ((Vertical ? c.SizeFlagsVertical : c.SizeFlagsHorizontal) & SizeFlags.Expand) != 0).ToArray();
        float length = Along(Size) - (children.Count - 1) * sep;
        var sizes = Distribute(mins, expand, length);
        float ofs = 0;
        if (!expand.Any(e => e))
        {
            float spare = Math.Max(0, length - mins.Sum());
            ofs = Alignment switch { AlignmentMode.Center => MathF.Floor(spare / 2), AlignmentMode.End => spare, _ => 0 };
        }
        for (int i = 0; i < children.Count; i++)
        {
            if (i > 0) ofs += sep;
            var rect = Vertical ? new Rect2(0, ofs, Size.X, sizes[i]) : new Rect2(ofs, 0, sizes[i], Size.Y);
            FitChildInRect(children[i], rect);
            ofs += sizes[i];
        }
    }
}

public partial class HBoxContainer : BoxContainer
{
}

public partial class VBoxContainer : BoxContainer
{
    public VBoxContainer() { Vertical = true; }
}

/// <summary>Grille de « Columns » colonnes ; « h_separation » et « v_separation » entre les cases.</summary>
public partial class GridContainer : Container
{
    public int Columns { get; set; } = 1;

    private (float[] Widths, float[] Heights, bool[] ExpandW, bool[] ExpandH) Measure(List<Control> children)
    {
        int cols = Math.Max(1, Columns), rows = (children.Count + cols - 1) / cols;
        var widths = new float[Math.Min(cols, children.Count)];
        var heights = new float[rows];
        var expandW = new bool[widths.Length];
        var expandH = new bool[rows];
        for (int i = 0; i < children.Count; i++)
        {
            var m = children[i].GetCombinedMinimumSize();
            int c = i % cols, r = i / cols;
            widths[c] = Math.Max(widths[c], m.X);
            heights[r] = Math.Max(heights[r], m.Y);
            expandW[c] |= (children[i].SizeFlagsHorizontal & SizeFlags.Expand) != 0;
            expandH[r] |= (children[i].SizeFlagsVertical & SizeFlags.Expand) != 0;
        }
        return (widths, heights, expandW, expandH);
    }

    internal override Vector2 BuiltinMinimumSize()
    {
        var children = VisibleChildren().ToList();
        var (w, h, _, _) = Measure(children);
        return new Vector2(w.Sum() + Math.Max(0, w.Length - 1) * ThemeConstant("h_separation", 4),
            h.Sum() + Math.Max(0, h.Length - 1) * ThemeConstant("v_separation", 4));
    }

    internal override void SortChildren()
    {
        var children = VisibleChildren().ToList();
        if (children.Count == 0) return;
        int hs = ThemeConstant("h_separation", 4), vs = ThemeConstant("v_separation", 4);
        var (w, h, ew, eh) = Measure(children);
        var widths = Distribute(w, ew, Size.X - (w.Length - 1) * hs);
        var heights = Distribute(h, eh, Size.Y - (h.Length - 1) * vs);
        int cols = Math.Max(1, Columns);
        for (int i = 0; i < children.Count; i++)
        {
            int c = i % cols, r = i / cols;
            float x = widths.Take(c).Sum() + c * hs, y = heights.Take(r).Sum() + r * vs;
            FitChildInRect(children[i], new Rect2(x, y, widths[c], heights[r]));
        }
    }
}

/// <summary>Enfants en lignes qui passent à la ligne quand la largeur manque.</summary>
public partial class FlowContainer : Container
{
    private float _height;

    internal FlowContainer() { }

    internal override Vector2 BuiltinMinimumSize()
    {
        float width = VisibleChildren().Select(c => c.GetCombinedMinimumSize().X).DefaultIfEmpty(0).Max();
        return new Vector2(width, _height);
    }

    internal override void SortChildren()
    {
        int hs = ThemeConstant("h_separation", 4), vs = ThemeConstant("v_separation", 4);
        var lines = new List<List<Control>>();
        float used = 0;
        foreach (var c in VisibleChildren())
        {
            float w = c.GetCombinedMinimumSize().X;
            if (lines.Count == 0 || (used + hs + w > Size.X && lines[^1].Count > 0)) { lines.Add(new List<Control>()); used = -hs; }
            lines[^1].Add(c);
            used += hs + w;
        }
        float y = 0;
        foreach (var line in lines)
        {
            var mins = line.Select(c => c.GetCombinedMinimumSize()).ToList();
            float lineHeight = mins.Max(m => m.Y);
            var widths = Distribute(mins.Select(m => m.X).ToArray(),
                line.Select(c => (c.SizeFlagsHorizontal & SizeFlags.Expand) != 0).ToArray(), Size.X - (line.Count - 1) * hs);
            float x = 0;
            for (int i = 0; i < line.Count; i++)
            {
                FitChildInRect(line[i], new Rect2(x, y, widths[i], lineHeight));
                x += widths[i] + hs;
            }
            y += lineHeight + vs;
        }
        _height = Math.Max(0, y - vs);
    }
}

public partial class HFlowContainer : FlowContainer
{
    public HFlowContainer() { }
}

/// <summary>Centre ses enfants à leur taille minimale.</summary>
public partial class CenterContainer : Container
{
    internal override Vector2 BuiltinMinimumSize() => ChildrenMinimumSize();

    internal override void SortChildren()
    {
        foreach (var c in VisibleChildren())
        {
            var min = c.GetCombinedMinimumSize();
            var pos = new Vector2(MathF.Floor((Size.X - min.X) / 2), MathF.Floor((Size.Y - min.Y) / 2));
            FitChildInRect(c, new Rect2(pos, min));
        }
    }
}

/// <summary>Panneau : ses enfants remplissent son intérieur, marges de la boîte « panel » ôtées.</summary>
public partial class PanelContainer : Container
{
    public PanelContainer() { MouseFilter = MouseFilterEnum.Stop; }

    private StyleBox Panel => ThemeStylebox("panel") ?? StyleBox.Empty;

    internal override Vector2 BuiltinMinimumSize() => ChildrenMinimumSize() + Panel.MarginSize;

    internal override void SortChildren()
    {
        var style = Panel;
        var topLeft = new Vector2(style.Margin(0), style.Margin(1));
        foreach (var c in VisibleChildren()) FitChildInRect(c, new Rect2(topLeft, Size - style.MarginSize));
    }
}

/// <summary>Marges autour de ses enfants (« margin_left », « margin_top », « margin_right », « margin_bottom »).</summary>
public partial class MarginContainer : Container
{
    private Vector2 TopLeft => new(ThemeConstant("margin_left", 0), ThemeConstant("margin_top", 0));
    private Vector2 Margins => TopLeft + new Vector2(ThemeConstant("margin_right", 0), ThemeConstant("margin_bottom", 0));

    internal override Vector2 BuiltinMinimumSize() => ChildrenMinimumSize() + Margins;

    internal override void SortChildren()
    {
        foreach (var c in VisibleChildren()) FitChildInRect(c, new Rect2(TopLeft, Size - Margins));
    }
}

/// <summary>Zone défilante : l'enfant garde au moins sa taille minimale et défile à la molette.</summary>
public partial class ScrollContainer : Container
{
    /// <summary>
    /// Only two scroll modes exist here; Godot's ScrollMode also has ShowAlways, ShowNever and
    /// Reserve.
    /// </summary>
    public enum ScrollMode : long { Disabled = 0, Auto = 1 }

    private Vector2 _content;

    public ScrollContainer() { ClipContents = true; }

    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
    public ScrollMode VerticalScrollMode { get; set; } = ScrollMode.Auto;
    public int ScrollHorizontal { get; set; }
    public int ScrollVertical { get; set; }

    internal override Vector2 BuiltinMinimumSize()
    {
        var child = ChildrenMinimumSize();
        return new Vector2(HorizontalScrollMode == ScrollMode.Disabled ? child.X : 0, VerticalScrollMode == ScrollMode.Disabled ? child.Y : 0);
    }

    /// <summary>
    /// No scroll bars exist in this stub, so the children are laid out over the container's whole
    /// size; Godot's ScrollContainer shows its bars when the content overflows, and a shown bar
    /// takes room away from the content.
    /// </summary>
    internal override void SortChildren()
    {
        var sizes = VisibleChildren().Select(c =>
        {
            var size = c.GetCombinedMinimumSize();
            if (HorizontalScrollMode == ScrollMode.Disabled || (c.SizeFlagsHorizontal & SizeFlags.Expand) != 0) size.X = Math.Max(Size.X, size.X);
            if (VerticalScrollMode == ScrollMode.Disabled || (c.SizeFlagsVertical & SizeFlags.Expand) != 0) size.Y = Math.Max(Size.Y, size.Y);
            return (Child: c, Size: size);
        }).ToList();
        _content = sizes.Select(s => s.Size).Aggregate(Vector2.Zero, Max);
        ScrollHorizontal = (int)Math.Clamp(ScrollHorizontal, 0, Math.Max(0, _content.X - Size.X));
        ScrollVertical = (int)Math.Clamp(ScrollVertical, 0, Math.Max(0, _content.Y - Size.Y));
        foreach (var (c, size) in sizes) FitChildInRect(c, new Rect2(new Vector2(-ScrollHorizontal, -ScrollVertical), size));
    }

    internal override void BuiltinGuiInput(InputEvent e)
    {
        if (e is not InputEventMouseButton { Pressed: true, IsWheel: true } b) return;
        // As in Godot: Shift, or no vertical bar shown, turns the wheel sideways.
        bool horizontal = b.ButtonIndex is MouseButton.WheelLeft or MouseButton.WheelRight || (b.ShiftPressed && HorizontalScrollMode != ScrollMode.Disabled) || VerticalScrollMode == ScrollMode.Disabled
            || _content.Y <= Size.Y;
        int sign = b.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelLeft ? -1 : 1;
        if (horizontal && HorizontalScrollMode == ScrollMode.Disabled) return;
        float limit = horizontal ? _content.X - Size.X : _content.Y - Size.Y;
        if (limit <= 0) return;
        float step = (horizontal ? Size.X : Size.Y) / 8 * sign;
        if (horizontal) ScrollHorizontal = (int)Math.Clamp(ScrollHorizontal + step, 0, limit);
        else ScrollVertical = (int)Math.Clamp(ScrollVertical + step, 0, limit);
        SortChildren();
        AcceptEvent();
    }
}
