/*
 * Two thin nodes hand their drawing to an EditorCanvas, passing themselves as the surface to draw
 * on. With the parameterless constructor the canvas stays null, and the ?. call then draws
 * nothing.
 */
using Godot;

namespace Forteresse.Client;

// The editor canvas's hover marks, drawn by the canvas itself. The layer ignores the mouse so
// clicks still reach the canvas.
public partial class HoverLayer : Control
{
    private readonly EditorCanvas _canvas;

    public HoverLayer()
    {
    }

    public HoverLayer(EditorCanvas canvas)
    {
        _canvas = canvas;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw() => _canvas?.DrawHover(this);
}

// The editor canvas's scene, drawn by the canvas itself.
public partial class SceneLayer : Node2D
{
    private readonly EditorCanvas _canvas;

    public SceneLayer()
    {
    }

    public SceneLayer(EditorCanvas canvas)
    {
        _canvas = canvas;
    }

    public override void _Draw() => _canvas?.DrawScene(this);
}
