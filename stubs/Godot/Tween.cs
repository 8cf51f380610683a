// Stand-in for the Godot engine's C# API: tweens, stepped by the scene tree each frame.
// Values move linearly; the ease and transition are kept and ignored.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

/// <summary>
/// Tweeners added to a Tween are grouped into steps: each add opens a new step unless Parallel or
/// SetParallel joins it to the last one, and CustomStep runs the steps in order, starting a step's
/// tweeners when the step begins and applying its elapsed time to all of them.
/// </summary>
public abstract class Tweener : RefCounted
{
    internal double Duration;
    internal virtual void Start() { }
    internal abstract void Apply(double elapsed);
}

public class PropertyTweener : Tweener
{
    readonly GodotObject _target;
    readonly string _path;
    readonly object _final;
    object _initial;

    internal PropertyTweener(GodotObject target, string path, object final, double duration)
    {
        _target = target;
        _path = path;
        _final = final;
        Duration = duration;
    }

    /// <summary>
    /// Returns itself without storing the ease or transition, unlike Godot, where they change the
    /// curve the property follows between its start and final values.
    /// </summary>
    public PropertyTweener SetEase(Tween.EaseType ease) => this;
    public PropertyTweener SetTrans(Tween.TransitionType trans) => this;

    internal override void Start() => _initial = PropertyPath.Get(_target, _path);

    internal override void Apply(double elapsed)
    {
        float t = Duration <= 0 ? 1 : (float)Math.Min(1, elapsed / Duration);
        PropertyPath.Set(_target, _path, PropertyPath.Lerp(_initial, _final, t));
    }
}

public class MethodTweener : Tweener
{
    readonly Callable _method;
    readonly object _from;
    readonly object _to;

    internal MethodTweener(Callable method, object from, object to, double duration)
    {
        _method = method;
        _from = from;
        _to = to;
        Duration = duration;
    }

    /// <summary>
    /// Also returns itself without storing anything, unlike Godot, where the ease and transition
    /// shape the values passed to the method.
    /// </summary>
    public MethodTweener SetEase(Tween.EaseType ease) => this;
    public MethodTweener SetTrans(Tween.TransitionType trans) => this;

    internal override void Apply(double elapsed)
    {
        float t = Duration <= 0 ? 1 : (float)Math.Min(1, elapsed / Duration);
        _method.Invoke(PropertyPath.Lerp(_from, _to, t));
    }
}

public class IntervalTweener : Tweener
{
    internal IntervalTweener(double duration)
    {
        Duration = duration;
    }

    internal override void Apply(double elapsed) { }
}

public class CallbackTweener : Tweener
{
    readonly Callable _callback;
    bool _called;

    internal CallbackTweener(Callable callback)
    {
        _callback = callback;
    }

    internal override void Apply(double elapsed)
    {
        if (!_called)
        {
            _called = true;
            _callback.Invoke();
        }
    }
}

public class Tween : RefCounted
{
    public new class SignalName : RefCounted.SignalName
    {
        public static readonly StringName Finished = "finished";
    }

    public enum EaseType { In = 0, Out = 1, InOut = 2, OutIn = 3 }
    public enum TransitionType { Linear = 0, Sine = 1, Quint = 2, Quart = 3, Quad = 4, Expo = 5, Elastic = 6, Cubic = 7, Circ = 8, Bounce = 9, Back = 10, Spring = 11 }

    readonly Node _boundNode;
    readonly List<List<Tweener>> _steps = new();
    bool _parallelByDefault;
    bool _nextParallel;
    bool _nextChain;
    int _currentStep;
    double _stepElapsed;
    bool _stepStarted;
    bool _valid = true;

    internal bool IgnoresTimeScale { get; private set; }

    internal Tween(Node boundNode)
    {
        _boundNode = boundNode;
    }

    public event Action Finished
    {
        add => Connect(SignalName.Finished, Callable.From(value));
        remove => Disconnect(SignalName.Finished, Callable.From(value));
    }

    public bool IsValid() => _valid && !(_boundNode?.IsFreed ?? false);

    internal bool CanStep() => _boundNode == null || (_boundNode.IsInsideTree() && _boundNode.CanProcess());

    public Tween Parallel()
    {
        _nextParallel = true;
        return this;
    }

    public Tween Chain()
    {
        _nextChain = true;
        return this;
    }

    public Tween SetParallel(bool parallel = true)
    {
        _parallelByDefault = parallel;
        return this;
    }

    public Tween SetIgnoreTimeScale(bool ignore = true)
    {
        IgnoresTimeScale = ignore;
        return this;
    }

    public void Kill() => _valid = false;

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) =>
        Add(new PropertyTweener(@object, property.ToString(), finalVal.Obj, duration));

    public MethodTweener TweenMethod(Callable method, Variant from, Variant to, double duration) =>
        Add(new MethodTweener(method, from.Obj, to.Obj, duration));

    public IntervalTweener TweenInterval(double time) => Add(new IntervalTweener(time));

    public CallbackTweener TweenCallback(Callable callback) => Add(new CallbackTweener(callback));

    T Add<T>(T tweener) where T : Tweener
    {
        if (_steps.Count == 0 || _nextChain || !(_nextParallel || _parallelByDefault))
        {
            _steps.Add(new List<Tweener>());
        }
        _steps[^1].Add(tweener);
        _nextParallel = false;
        _nextChain = false;
        return tweener;
    }

    /// <summary>
    /// Runs the tween on by delta; a step's leftover time goes to the next step, so a large delta
    /// runs every remaining step and callback at once. Returns whether the tween still runs.
    /// </summary>
    public bool CustomStep(double delta)
    {
        while (_valid)
        {
            if (_currentStep >= _steps.Count)
            {
                _valid = false;
                Emit(SignalName.Finished);
                return false;
            }
            var step = _steps[_currentStep];
            if (!_stepStarted)
            {
                _stepStarted = true;
                foreach (var tweener in step)
                {
                    SceneTree.Guard(tweener.Start);
                }
            }
            _stepElapsed += delta;
            foreach (var tweener in step.ToArray())
            {
                SceneTree.Guard(() => tweener.Apply(_stepElapsed));
            }
            double length = step.Count == 0 ? 0 : step.Max(t => t.Duration);
            if (_stepElapsed < length)
            {
                return true;
            }
            delta = _stepElapsed - length;
            _stepElapsed = 0;
            _stepStarted = false;
            _currentStep++;
        }
        return false;
    }
}

/// <summary>
/// Reads and writes a property by its Godot path in snake_case ("global_position",
/// "self_modulate:a", "position:x", "material:shader_parameter/lod").
/// </summary>
static class PropertyPath
{
    public static object Get(object target, string path)
    {
        var parts = path.Split(':');
        object value = GetMember(target, parts[0]);
        return parts.Length > 1 ? GetSub(value, parts[1]) : value;
    }

    public static void Set(object target, string path, object value)
    {
        var parts = path.Split(':');
        if (parts.Length > 1)
        {
            var whole = GetMember(target, parts[0]);
            if (whole is ShaderMaterial material)
            {
                material.SetShaderParameter(parts[1]["shader_parameter/".Length..], Variant.From(value));
                return;
            }
            value = SetSub(whole, parts[1], Convert.ToSingle(value));
        }
        var property = target.GetType().GetProperty(Pascal(parts[0]));
        property.SetValue(target, Variant.Convert(value, property.PropertyType));
    }

    static object GetMember(object target, string name) => target.GetType().GetProperty(Pascal(name)).GetValue(target);

    static object GetSub(object value, string sub) => value switch
    {
        ShaderMaterial material => material.GetShaderParameter(sub["shader_parameter/".Length..]).Obj,
        Color c => sub switch { "r" => c.R, "g" => c.G, "b" => c.B, _ => c.A },
        Vector2 v => sub == "x" ? v.X : v.Y,
        _ => throw new ArgumentException($"Unknown sub-property {sub} of {value}")
    };

    static object SetSub(object whole, string sub, float value) => whole switch
    {
        Color c => sub switch
        {
            "r" => c with { R = value }, "g" => c with { G = value }, "b" => c with { B = value }, _ => c with { A = value }
        },
        Vector2 v => sub == "x" ? v with { X = value } : v with { Y = value },
        _ => throw new ArgumentException($"Unknown sub-property {sub} of {whole}")
    };

    static string Pascal(string snake) =>
        string.Concat(snake.Split('_').Select(w => w.Length == 0 ? w : char.ToUpper(w[0]) + w[1..]));

    public static object Lerp(object from, object to, float t) => to switch
    {
        Vector2 b => ((Vector2)from).Lerp(b, t),
        Color b => Color.Lerp((Color)from, b, t),
        _ => Convert.ToDouble(from ?? 0) + (Convert.ToDouble(to) - Convert.ToDouble(from ?? 0)) * t
    };
}
