/*
 * Stand-in for the Godot engine (GodotSharp 4.4.1 API, plain behaviour): the node tree (Node,
 * CanvasItem, Node2D, Camera2D, CanvasLayer), the SceneTree with its frame step, and tweens. A
 * node entering the tree (parents first) gets _Ready (children first, once in its life); leaving
 * gives _ExitTree (children first). QueueFree frees at the end of the frame, after
 * which GodotObject.IsInstanceValid is false. Drawing calls are accepted and draw nothing;
 * QueueRedraw leads to _Draw at the end of the frame.
 */
using System.Reflection;

namespace Godot;

/// <summary>Nœud de l'arbre de scène.</summary>
public partial class Node : GodotObject
{
    public enum ProcessModeEnum : long { Inherit = 0, Always = 3 }
    public enum InternalMode : long { Disabled = 0 }

    public const long NotificationWMCloseRequest = 1006;
    public const long NotificationApplicationFocusIn = 2016;
    public const long NotificationApplicationFocusOut = 2017;

    internal readonly List<Node> Children = new();
    private Node? _parent;
    internal SceneTree? Tree;
    private bool _readyDone;
    private bool _readyNotified;
    private bool _queuedForFree;
    private bool? _processing;

    public delegate void ChildEnteredTreeEventHandler(Node node);

    /// <summary>Un enfant direct vient d'entrer dans l'arbre (après son _EnterTree).</summary>
    public event ChildEnteredTreeEventHandler? ChildEnteredTree;

    public ProcessModeEnum ProcessMode { get; set; }

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node is null || node.Freed || node == this || node._parent is not null)
        {
            GD.PushError("AddChild : nœud nul, libéré, lui-même ou déjà rattaché à un parent.");
            return;
        }
        node._parent = this;
        Children.Add(node);
        if (Tree is null) return;
        node.PropagateEnter(Tree);
        // Comme Godot : l'enfant d'un parent qui n'a pas encore commencé son _Ready attend celui-ci.
        if (_readyNotified) node.PropagateReady();
    }

    public void RemoveChild(Node node)
    {
        if (node is null || node._parent != this)
        {
            GD.PushError("RemoveChild : ce nœud n'est pas un enfant.");
            return;
        }
        if (Tree is not null) node.PropagateExit();
        Children.Remove(node);
        node._parent = null;
    }

    public Node GetChild(int idx, bool includeInternal = false) => Children[idx < 0 ? Children.Count + idx : idx];
    public Godot.Collections.Array<Node> GetChildren(bool includeInternal = false) => new(Children);
    public Node GetParent() => _parent!;
    public SceneTree GetTree() => Tree!;
    public bool IsInsideTree() => Tree is not null;

    public Viewport GetViewport()
    {
        Node? n = this;
        while (n is not null and not Viewport) n = n._parent;
        return (Viewport)n!;
    }

    /// <summary>Libère le nœud et ses enfants à la fin de l'image.</summary>
    public void QueueFree()
    {
        if (Freed || _queuedForFree) return;
        _queuedForFree = true;
        SceneTree.FreeQueue.Add(this);
    }

    public void SetProcess(bool enable) => _processing = enable;

    public bool IsProcessing() => _processing ?? Overrides(GetType(), nameof(_Process));

    public Tween CreateTween() => SceneTree.AddTween(new Tween(this));

    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _UnhandledKeyInput(InputEvent @event) { }

    internal Node? Parent => _parent;

    /// <summary>Accroche propre au type, à l'entrée dans l'arbre.</summary>
    internal virtual void OnEnterTree() { }

    /// <summary>Accroche propre au type, à la sortie de l'arbre (après _ExitTree).</summary>
    internal virtual void OnExitTree() { }

    /// <summary>Travail propre au type à chaque image (lissage de caméra, lecture audio…).</summary>
    internal virtual void InternalProcess(double delta) { }

    internal void PropagateEnter(SceneTree tree)
    {
        Tree = tree;
        OnEnterTree();
        _parent?.ChildEnteredTree?.Invoke(this);
        foreach (var child in Children.ToArray())
            if (child._parent == this && Tree is not null) child.PropagateEnter(tree);
    }

    internal void PropagateReady()
    {
        _readyNotified = true;
        foreach (var child in Children.ToArray())
            if (child._parent == this && child.Tree is not null) child.PropagateReady();
        if (_readyDone || Tree is null) return;
        _readyDone = true;
        _Ready();
    }

    internal void PropagateExit()
    {
        for (int i = Children.Count - 1; i >= 0; i--)
            if (i < Children.Count) Children[i].PropagateExit();
        _ExitTree();
        OnExitTree();
        Tree = null;
        _readyNotified = false;
    }

    /// <summary>Libère tout de suite : retire du parent, puis libère le sous-arbre.</summary>
    internal void FreeNow()
    {
        if (Freed) return;
        _parent?.RemoveChild(this);
        FreeSubtree();
    }

    private void FreeSubtree()
    {
        foreach (var child in Children.ToArray())
        {
            child._parent = null;
            child.FreeSubtree();
        }
        Children.Clear();
        Freed = true;
    }

    /// <summary>Le sous-arbre en ordre préfixe (parents avant enfants, dans l'ordre des enfants).</summary>
    internal void Collect(List<Node> into)
    {
        into.Add(this);
        foreach (var child in Children) child.Collect(into);
    }

    private static readonly Dictionary<(Type, string), bool> OverrideCache = new();

    /// <summary>Vrai quand le type (ou un parent hors de ce moteur) redéfinit la méthode virtuelle.</summary>
    internal static bool Overrides(Type type, string method)
    {
        if (OverrideCache.TryGetValue((type, method), out var known)) return known;
        var m = type.GetMethod(method, BindingFlags.Public | BindingFlags.Instance);
        return OverrideCache[(type, method)] = m is not null && m.DeclaringType!.Assembly != typeof(Node).Assembly;
    }
}

/// <summary>Élément du canevas : visibilité, redessin, appels de dessin (sans rendu).</summary>
public partial class CanvasItem : Node
{
    private bool _visible = true;
    private bool _redrawQueued;
    private Rid _canvasItem;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
                if (value) QueueRedraw();
        }
    }

    public Color Modulate { get; set; } = Colors.White;

    public bool IsVisibleInTree()
    {
        for (Node? n = this; n is not null; n = n.Parent)
            if (n is CanvasItem { Visible: false }) return false;
        return IsInsideTree();
    }

    /// <summary>Demande un _Draw à la fin de l'image.</summary>
    public void QueueRedraw()
    {
        if (_redrawQueued || Freed) return;
        _redrawQueued = true;
    }

    internal bool TakeRedraw()
    {
        if (!_redrawQueued || !IsVisibleInTree()) return false;
        _redrawQueued = false;
        return true;
    }

    internal override void OnEnterTree() => QueueRedraw();

    public virtual void _Draw() { }

    public Rid GetCanvasItem() => _canvasItem.IsValid ? _canvasItem : _canvasItem = Rid.Next();

    public Rect2 GetViewportRect() => GetViewport().GetVisibleRect();

    /// <summary>La couche de canevas qui porte cet élément, ou null pour le canevas de la fenêtre.</summary>
    internal CanvasLayer? Layer
    {
        get
        {
            for (Node? n = Parent; n is not null; n = n.Parent)
                if (n is CanvasLayer layer) return layer;
            return null;
        }
    }

    /// <summary>Transformation du canevas : la couche, ou la caméra courante de la fenêtre.</summary>
    public Transform2D GetCanvasTransform() => Layer is not null ? Transform2D.Identity : GetViewport().CanvasTransform;

    /// <summary>Position globale (dans le canevas) de l'origine de cet élément.</summary>
    internal virtual Vector2 GlobalOrigin => Parent is CanvasItem ci ? ci.GlobalOrigin : Vector2.Zero;

    public Vector2 GetGlobalMousePosition() => GetCanvasTransform().AffineInverse() * GetViewport().GetMousePosition();

    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawDashedLine(Vector2 from, Vector2 to, Color color, float width = -1f, float dash = 2f, bool aligned = true, bool antialiased = false) { }
    public void DrawPolyline(Vector2[] points, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawMultiline(Vector2[] points, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) { }
    public void DrawTextureRectRegion(Texture2D texture, Rect2 rect, Rect2 srcRect, Color? modulate = null, bool transpose = false, bool clipUV = true) { }
    public void DrawPrimitive(Vector2[] points, Color[] colors, Vector2[] uvs, Texture2D? texture = null) { }
    public void DrawPolygon(Vector2[] points, Color[] colors, Vector2[]? uvs = null, Texture2D? texture = null) { }
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[]? uvs = null, Texture2D? texture = null) { }
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, Color? modulate = null, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }
    public void DrawStringOutline(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, int size = 1, Color? modulate = null, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }
    public void DrawMultilineString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, int maxLines = -1, Color? modulate = null, TextServer.LineBreakFlag brkFlags = TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }
    public void DrawStyleBox(StyleBox styleBox, Rect2 rect) { }
    public void DrawSetTransform(Vector2 position, float rotation = 0f, Vector2? scale = null) { }
}

/// <summary>Élément 2D positionné.</summary>
public partial class Node2D : CanvasItem
{
    public Vector2 Position { get; set; }

    internal override Vector2 GlobalOrigin => base.GlobalOrigin + Position;
}

/// <summary>Caméra 2D : la courante centre la fenêtre sur sa position (lissée si demandé).</summary>
public partial class Camera2D : Node2D
{
    private Vector2 _smoothed;
    private bool _snap = true;

    public bool PositionSmoothingEnabled { get; set; }
    public float PositionSmoothingSpeed { get; set; } = 5f;

    public void MakeCurrent()
    {
        if (IsInsideTree()) GetViewport().CurrentCamera = this;
    }

    public bool IsCurrent() => IsInsideTree() && GetViewport().CurrentCamera == this;

    public void ResetSmoothing()
    {
        _smoothed = GlobalOrigin;
        _snap = false;
        Apply();
    }

    internal override void OnExitTree()
    {
        base.OnExitTree();
        var viewport = GetViewport();
        if (viewport.CurrentCamera != this) return;
        viewport.CurrentCamera = null;
        viewport.CanvasTransform = Transform2D.Identity;
    }

    internal override void InternalProcess(double delta)
    {
        var target = GlobalOrigin;
        if (_snap || !PositionSmoothingEnabled) _smoothed = target;
        else _smoothed += (target - _smoothed) * Math.Min(1f, PositionSmoothingSpeed * (float)delta);
        _snap = false;
        Apply();
    }

    private void Apply()
    {
        if (!IsCurrent()) return;
        var viewport = GetViewport();
        var half = viewport.GetVisibleRect().Size / 2;
        viewport.CanvasTransform = new Transform2D(new Vector2(1, 0), new Vector2(0, 1), half - _smoothed);
    }
}

/// <summary>Couche de canevas : ses éléments ignorent la caméra et passent devant la couche 0.</summary>
public partial class CanvasLayer : Node
{
    public int Layer { get; set; } = 1;
}

/// <summary>Boucle principale.</summary>
public partial class MainLoop : GodotObject
{
}

/// <summary>
/// L'arbre de scène et sa boucle. L'hôte crée l'arbre, ajoute la scène principale sous
/// <see cref="Root"/> et appelle <see cref="Step"/> à chaque image jusqu'à
/// <see cref="QuitRequested"/>, puis sort avec <see cref="ExitCode"/>.
/// </summary>
public partial class SceneTree : MainLoop
{
    internal static readonly List<Node> FreeQueue = new();
    private static readonly List<Tween> Tweens = new();
    private static readonly GodotSynchronizationContext Context = new();

    /// <summary>Un nouvel arbre est une nouvelle partie du moteur : files, tweens et entrées tenues repartent à vide.</summary>
    public SceneTree()
    {
        MainQueue.Clear();
        FreeQueue.Clear();
        Tweens.Clear();
        Input.Reset();
        AudioServer.Reset();
        Root = new Window();
        Root.PropagateEnter(this);
        Root.PropagateReady();
        SynchronizationContext.SetSynchronizationContext(Context);
    }

    public Window Root { get; }

    /// <summary>Demande la fin : l'hôte termine l'image en cours puis sort avec ce code.</summary>
    public void Quit(int exitCode = 0)
    {
        if (QuitRequested) return;
        QuitRequested = true;
        ExitCode = exitCode;
    }

    /// <summary>Vrai une fois Quit appelé (pour l'hôte).</summary>
    public bool QuitRequested { get; private set; }

    /// <summary>Le code passé à Quit (pour l'hôte).</summary>
    public int ExitCode { get; private set; }

    /// <summary>Nombre d'images déjà jouées.</summary>
    public long FrameCount { get; private set; }

    /// <summary>
    /// Une image : (1) les entrées en attente, (2) _Process et les tweens (aucune pause : ProcessMode
    /// n'y change rien), (3) les appels
    /// différés et les suites des tâches, (4) les nœuds à libérer, (5) la mise en page et les
    /// _Draw demandés.
    /// </summary>
    public void Step(double delta)
    {
        if (SynchronizationContext.Current != Context) SynchronizationContext.SetSynchronizationContext(Context);
        Root.UpdateLayout();
        Input.Flush(Root);
        foreach (var node in All())
        {
            if (node.Tree != this || node.Freed) continue;
            node.InternalProcess(delta);
            if (node.IsProcessing()) node._Process(delta);
        }
        foreach (var tween in Tweens.ToArray())
            if (!tween.Advance(delta)) Tweens.Remove(tween);
        MainQueue.Drain();
        foreach (var node in FreeQueue.ToArray()) node.FreeNow();
        FreeQueue.Clear();
        Root.UpdateLayout();
        foreach (var node in All())
            if (node is CanvasItem ci && ci.TakeRedraw()) ci._Draw();
        FrameCount++;
    }

    private List<Node> All()
    {
        var list = new List<Node>();
        Root.Collect(list);
        return list;
    }

    internal static Tween AddTween(Tween tween)
    {
        Tweens.Add(tween);
        return tween;
    }
}

/// <summary>Animation par étapes successives (méthode interpolée, rappel), avancée à chaque image.</summary>
public partial class Tween : RefCounted
{
    private readonly Node _owner;
    private readonly List<Tweener> _steps = new();
    private int _current;
    private bool _killed;

    internal Tween(Node owner) { _owner = owner; }

    public MethodTweener TweenMethod(Callable method, Variant from, Variant to, double duration) => Add(new MethodTweener(method, from, to, duration));
    public CallbackTweener TweenCallback(Callable callback) => Add(new CallbackTweener(callback));

    public void Kill() => _killed = true;

    private T Add<T>(T step) where T : Tweener
    {
        _steps.Add(step);
        return step;
    }

    /// <summary>Avance ; faux quand le tween est fini ou tué.</summary>
    internal bool Advance(double delta)
    {
        if (_killed || !IsInstanceValid(_owner)) return false;
        if (!_owner.IsInsideTree()) return true;
        while (_current < _steps.Count && !_killed)
        {
            delta = _steps[_current].Advance(delta);
            if (delta < 0) return true;
            _current++;
        }
        return false;
    }
}

/// <summary>Une étape de tween.</summary>
public abstract partial class Tweener : RefCounted
{
    /// <summary>Avance ; rend le temps restant une fois l'étape finie, négatif sinon.</summary>
    internal abstract double Advance(double delta);
}

/// <summary>Appelle une méthode avec une valeur interpolée linéairement (des flottants).</summary>
public partial class MethodTweener : Tweener
{
    private readonly Callable _method;
    private readonly float _from, _to;
    private readonly double _duration;
    private double _elapsed;

    internal MethodTweener(Callable method, Variant from, Variant to, double duration) { _method = method; _from = from.As<float>(); _to = to.As<float>(); _duration = duration; }

    internal override double Advance(double delta)
    {
        _elapsed += delta;
        double w = _duration <= 0 ? 1 : Math.Min(1, _elapsed / _duration);
        _method.Call(_from + (_to - _from) * (float)w);
        return w < 1 ? -1 : _elapsed - _duration;
    }
}

/// <summary>Appelle un rappel.</summary>
public partial class CallbackTweener : Tweener
{
    private readonly Callable _callback;

    internal CallbackTweener(Callable callback) { _callback = callback; }

    internal override double Advance(double delta)
    {
        _callback.Call();
        return delta;
    }
}
