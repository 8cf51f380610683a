// Stand-in for the Godot engine's C# API: input events and the action state.
// The host feeds events with Input.ParseInputEvent; the scene tree hands them out each frame.
using System.Collections.Generic;

namespace Godot;

public enum Key { None = 0, Up = 4194320, Down = 4194322, Quoteleft = 96 }
public enum MouseButton { None = 0, Left = 1 }

public class InputEvent : Resource
{
    internal bool Handled;

    /// <summary>
    /// Key, mouse and joypad events never match an action here, where Godot matches them through
    /// the input map.
    /// </summary>
    public virtual bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) => false;
    public virtual bool IsActionReleased(StringName action, bool exactMatch = false) => false;
}

public class InputEventAction : InputEvent
{
    public StringName Action { get; set; }
    public bool Pressed { get; set; }

    public override bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) => Pressed && Action == action;
    public override bool IsActionReleased(StringName action, bool exactMatch = false) => !Pressed && Action == action;
}

public class InputEventKey : InputEvent
{
    public Key Keycode { get; set; }
    public bool Pressed { get; set; }
}

public class InputEventMouseButton : InputEvent
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
}

public class InputEventJoypadButton : InputEvent
{
    public bool Pressed { get; set; }
}

public static class Input
{
    static readonly HashSet<string> _pressed = new();

    /// <summary>
    /// The event being handed out, which Control.AcceptEvent marks handled.
    /// </summary>
    internal static InputEvent Current;

    internal static void Reset() => _pressed.Clear();

    public static void ParseInputEvent(InputEvent @event) => SceneTree.Current.PushInput(@event);

    internal static void Apply(InputEvent @event)
    {
        Current = @event;
        if (@event is InputEventAction action)
        {
            if (action.Pressed)
            {
                _pressed.Add(action.Action);
            }
            else
            {
                _pressed.Remove(action.Action);
            }
        }
    }

    public static bool IsActionPressed(StringName action, bool exactMatch = false) => _pressed.Contains(action);

    /// <summary>
    /// Only -1, 0 or 1 can result, since actions have no strength here.
    /// </summary>
    public static float GetAxis(StringName negativeAction, StringName positiveAction) =>
        (IsActionPressed(positiveAction) ? 1 : 0) - (IsActionPressed(negativeAction) ? 1 : 0);
}
