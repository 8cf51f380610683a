// Stand-in for the Godot engine's C# API: 2D nodes, controls, sprites, audio and resources.
// Nothing is drawn or heard: positions, colours, sizes and the like are plain values.
using System;
using System.Collections.Generic;

namespace Godot;

public class CanvasItem : Node
{
    public bool Visible { get; set; } = true;
    public Color Modulate { get; set; } = new(1, 1, 1, 1);
    public Color SelfModulate { get; set; } = new(1, 1, 1, 1);
    public Material Material { get; set; }

    public bool IsVisibleInTree()
    {
        for (Node node = this; node != null; node = node.GetParent())
        {
            if (node is CanvasItem { Visible: false })
            {
                return false;
            }
        }
        return IsInsideTree();
    }

    public Rect2 GetViewportRect() => new(Vector2.Zero, GetTree()?.ViewSize ?? Vector2.Zero);

    public World2D GetWorld2D() => new(GetTree());
}

public class Node2D : CanvasItem
{
    public Vector2 Position { get; set; }
    public float Rotation { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;

    /// <summary>
    /// Translations only: the parents' rotation and scale are not applied.
    /// </summary>
    public Vector2 GlobalPosition
    {
        get => (GetParent() is Node2D parent ? parent.GlobalPosition : Vector2.Zero) + Position;
        set => Position = value - (GetParent() is Node2D parent ? parent.GlobalPosition : Vector2.Zero);
    }

    public Transform2D GlobalTransform => new(0, GlobalPosition);

    public Vector2 ToLocal(Vector2 globalPoint) => globalPoint - GlobalPosition;
}

public class Marker2D : Node2D { }

public class Camera2D : Node2D
{
    public Vector2 Zoom { get; set; } = Vector2.One;
}

public class Sprite2D : Node2D
{
    public Texture2D Texture { get; set; }
}

public class AnimatedSprite2D : Node2D
{
    public new class SignalName : Node2D.SignalName
    {
        public static readonly StringName FrameChanged = "frame_changed";
    }

    bool _playing;
    double _frameTime;

    public SpriteFrames SpriteFrames { get; set; }
    public StringName Animation { get; set; } = "default";
    public int Frame { get; set; }
    public bool FlipH { get; set; }

    public event Action FrameChanged
    {
        add => Connect(SignalName.FrameChanged, Callable.From(value));
        remove => Disconnect(SignalName.FrameChanged, Callable.From(value));
    }

    public bool IsPlaying() => _playing;

    public void Play(StringName name = null, float customSpeed = 1, bool fromEnd = false)
    {
        if (name != null && name != Animation)
        {
            Animation = name;
            Frame = 0;
            _frameTime = 0;
        }
        _playing = true;
    }

    /// <summary>
    /// Moves the frame on at the animation's speed; a non-looping animation stops on its last
    /// frame.
    /// </summary>
    internal void Advance(double delta)
    {
        if (!_playing)
        {
            return;
        }
        double speed = SpriteFrames?.GetAnimationSpeed(Animation) ?? 5;
        int count = SpriteFrames?.GetFrameCount(Animation) ?? 1;
        bool loop = SpriteFrames?.GetAnimationLoop(Animation) ?? true;
        _frameTime += delta * speed;
        while (_frameTime >= 1 && _playing)
        {
            _frameTime -= 1;
            if (Frame + 1 < count)
            {
                Frame++;
            }
            else if (loop)
            {
                Frame = 0;
            }
            else
            {
                _playing = false;
                break;
            }
            Emit(SignalName.FrameChanged);
        }
    }
}

public class Control : CanvasItem
{
    public enum MouseFilterEnum { Stop = 0, Pass = 1, Ignore = 2 }

    readonly Dictionary<string, int> _themeConstants = new();

    public Vector2 Position { get; set; }
    public Vector2 Size { get; set; }
    public Vector2 CustomMinimumSize { get; set; }
    public bool ClipContents { get; set; }
    public MouseFilterEnum MouseFilter { get; set; }

    public Vector2 GlobalPosition
    {
        get => (GetParent() is Control parent ? parent.GlobalPosition : Vector2.Zero) + Position;
        set => Position = value - (GetParent() is Control parent ? parent.GlobalPosition : Vector2.Zero);
    }

    public virtual void _GuiInput(InputEvent @event) { }

    public void AcceptEvent()
    {
        if (Input.Current != null)
        {
            Input.Current.Handled = true;
        }
    }

    public void GrabFocus() => GetTree().Root.FocusOwner = this;

    public void AddThemeConstantOverride(StringName name, int constant) => _themeConstants[name] = constant;
    public int GetThemeConstant(StringName name, StringName themeType = null) => _themeConstants.GetValueOrDefault(name);
}

public class Label : Control
{
    public string Text { get; set; } = "";
    public int VisibleCharacters { get; set; } = -1;
}

public class Button : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName Pressed = "pressed";
    }

    public string Text { get; set; } = "";

    public event Action Pressed
    {
        add => Connect(SignalName.Pressed, Callable.From(value));
        remove => Disconnect(SignalName.Pressed, Callable.From(value));
    }
}

public class LineEdit : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName TextSubmitted = "text_submitted";
    }

    public delegate void TextSubmittedEventHandler(string newText);

    public string Text { get; set; } = "";

    public event TextSubmittedEventHandler TextSubmitted
    {
        add => Connect(SignalName.TextSubmitted, Callable.From<string>(value.Invoke));
        remove => Disconnect(SignalName.TextSubmitted, Callable.From<string>(value.Invoke));
    }

    public void Edit() => GrabFocus();
}

public class Container : Control { }
public class ScrollContainer : Container
{
    public int ScrollVertical { get; set; }
}
public class MarginContainer : Container { }
public class VBoxContainer : Container { }

public class AudioStreamPlayer : Node
{
    public bool Playing { get; private set; }
    public float PitchScale { get; set; } = 1;

    public void Play(float fromPosition = 0) => Playing = true;
    public void Stop() => Playing = false;
}

public class Material : Resource { }

public class ShaderMaterial : Material
{
    readonly Dictionary<string, Variant> _parameters = new();

    public void SetShaderParameter(StringName param, Variant value) => _parameters[param] = value;
    public Variant GetShaderParameter(StringName param) => _parameters.GetValueOrDefault(param);
}

public class Texture2D : Resource
{
    public virtual Vector2 GetSize() => Vector2.Zero;
}

/// <summary>
/// A blank texture of a given size: the stand-in for art.
/// </summary>
public class PlaceholderTexture2D : Texture2D
{
    public Vector2 Size { get; set; } = new(16, 16);

    public override Vector2 GetSize() => Size;
}

public class SpriteFrames : Resource
{
    readonly Dictionary<string, (int frames, double speed, bool loop)> _animations = new();

    public void AddAnimation(StringName anim) => _animations[anim] = (0, 5, true);
    public void AddFrame(StringName anim, Texture2D texture) =>
        _animations[anim] = _animations[anim] with { frames = _animations[anim].frames + 1 };
    public void SetAnimationSpeed(StringName anim, double fps) => _animations[anim] = _animations[anim] with { speed = fps };
    public void SetAnimationLoop(StringName anim, bool loop) => _animations[anim] = _animations[anim] with { loop = loop };
    public int GetFrameCount(StringName anim) => _animations.TryGetValue(anim, out var a) ? a.frames : 1;
    public double GetAnimationSpeed(StringName anim) => _animations.TryGetValue(anim, out var a) ? a.speed : 5;
    public bool GetAnimationLoop(StringName anim) => !_animations.TryGetValue(anim, out var a) || a.loop;
}

public class Curve : Resource
{
    readonly List<Vector2> _points = new();

    public float MinDomain { get; set; }
    public float MaxDomain { get; set; } = 1;

    public int AddPoint(Vector2 position)
    {
        _points.Add(position);
        _points.Sort((a, b) => a.X.CompareTo(b.X));
        return _points.IndexOf(position);
    }

    /// <summary>
    /// Linear between the points; flat before the first and after the last.
    /// </summary>
    public float Sample(float offset)
    {
        if (_points.Count == 0)
        {
            return 0;
        }
        if (offset <= _points[0].X)
        {
            return _points[0].Y;
        }
        for (int i = 1; i < _points.Count; i++)
        {
            if (offset <= _points[i].X)
            {
                var a = _points[i - 1];
                var b = _points[i];
                return Mathf.Lerp(a.Y, b.Y, (offset - a.X) / (b.X - a.X));
            }
        }
        return _points[^1].Y;
    }
}
