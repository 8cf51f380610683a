// Stand-in for the Godot engine's C# API: the node and the scene tree with its frame loop.
// It lets the game's code run without the engine; it is no engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Godot.Collections
{
    public class Array<T> : List<T>
    {
        public Array() { }
        public Array(IEnumerable<T> items) : base(items) { }
    }
}

namespace Godot
{
    public partial class Node : GodotObject
    {
        public enum InternalMode { Disabled = 0, Front = 1, Back = 2 }
        public enum ProcessModeEnum { Inherit = 0, Pausable = 1, WhenPaused = 2, Always = 3, Disabled = 4 }

        readonly List<Node> _children = new();
        Node _parent;
        SceneTree _tree;
        bool _readied;

        public StringName Name { get; set; } = "";
        public Node Owner { get; set; }
        public ProcessModeEnum ProcessMode { get; set; }

        public virtual void _EnterTree() { }
        public virtual void _ExitTree() { }
        public virtual void _Ready() { }
        public virtual void _Process(double delta) { }
        public virtual void _PhysicsProcess(double delta) { }
        public virtual void _Input(InputEvent @event) { }

        public SceneTree GetTree() => _tree;
        public bool IsInsideTree() => _tree != null;
        public Node GetParent() => _parent;
        public T GetParent<T>() where T : class => _parent as T;
        /// <summary>
        /// includeInternal is ignored, as is AddChild's internal mode, so internal children are
        /// counted and listed like any other.
        /// </summary>
        public int GetChildCount(bool includeInternal = false) => _children.Count;
        public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(_children);
        public double GetProcessDeltaTime() => _tree?.ProcessDelta ?? 0;

        public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
        {
            if (node._parent != null)
            {
                // Godot prints an error and leaves the node where it is; this stub throws instead.
                throw new InvalidOperationException($"{node} already has a parent");
            }
            node._parent = this;
            _children.Add(node);
            if (_tree != null)
            {
                node.Enter(_tree);
                node.ReadyTree();
            }
        }

        public void RemoveChild(Node node)
        {
            if (_children.Remove(node))
            {
                if (_tree != null)
                {
                    node.Exit();
                }
                node._parent = null;
            }
        }

        public void MoveChild(Node child, int toIndex)
        {
            _children.Remove(child);
            // A negative index is clamped to the front, where Godot counts it from the end; a node
            // that is not yet a child is inserted rather than rejected.
            _children.Insert(Math.Clamp(toIndex, 0, _children.Count), child);
        }

        /// <summary>
        /// Outside a tree this does nothing, while Godot still frees the node at the end of the
        /// frame.
        /// </summary>
        public void QueueFree() => _tree?.QueueDelete(this);

        public Node GetNode(NodePath path) =>
            GetNodeOrNull(path) ?? throw new InvalidOperationException($"Node not found: \"{path}\" (relative to \"{Name}\")");

        public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);

        public Node GetNodeOrNull(NodePath path)
        {
            Node node = this;
            // A leading slash only yields an empty first part, which is skipped, so an absolute
            // path like /root/x resolves relative to this node rather than from the root as in
            // Godot.
            foreach (var part in path.ToString().Split('/'))
            {
                if (node == null)
                {
                    return null;
                }
                if (part == "..")
                {
                    node = node._parent;
                }
                else if (part.StartsWith('%'))
                {
                    // Among the nodes this node owns (a scene's root), then among its owner's.
                    node = node.FindOwned(part[1..], node) ?? node.Owner?.FindOwned(part[1..], node.Owner);
                }
                else if (part != "." && part != "")
                {
                    node = node._children.FirstOrDefault(c => c.Name == part);
                }
            }
            return node;
        }

        Node FindOwned(string name, Node owner)
        {
            foreach (var child in _children)
            {
                if (child.Owner == owner && child.Name == name)
                {
                    return child;
                }
                var found = child.FindOwned(name, owner);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public Tween CreateTween() => _tree.AddTween(new Tween(this));

        /// <summary>
        /// Disabled stops the node and the children that inherit it.
        /// </summary>
        public bool CanProcess()
        {
            for (var node = this; node != null; node = node._parent)
            {
                if (node.ProcessMode == ProcessModeEnum.Disabled)
                {
                    return false;
                }
                // Pausable, WhenPaused and Always all count as processing, as the tree has no
                // pause state; in Godot, WhenPaused nodes only run while paused.
                if (node.ProcessMode != ProcessModeEnum.Inherit)
                {
                    return true;
                }
            }
            return true;
        }

        void Enter(SceneTree tree)
        {
            _tree = tree;
            tree.NodeEntered(this);
            SceneTree.Guard(_EnterTree);
            foreach (var child in _children.ToArray())
            {
                child.Enter(tree);
            }
        }

        void ReadyTree()
        {
            foreach (var child in _children.ToArray())
            {
                child.ReadyTree();
            }
            if (!_readied && _tree != null)
            {
                _readied = true;
                SceneTree.Guard(_Ready);
            }
        }

        void Exit()
        {
            foreach (var child in _children.ToArray())
            {
                child.Exit();
            }
            SceneTree.Guard(_ExitTree);
            _tree.NodeExited(this);
            _tree = null;
        }

        internal void AttachAsRoot(SceneTree tree)
        {
            Enter(tree);
            ReadyTree();
        }

        internal void CollectTree(List<Node> into)
        {
            into.Add(this);
            foreach (var child in _children)
            {
                child.CollectTree(into);
            }
        }

        public override string ToString() => $"{Name}:<{GetType().Name}>";
    }

    /// <summary>
    /// Runs posted continuations on the main loop, so `await` resumes there.
    /// </summary>
    public class MainLoopSynchronizationContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => SceneTree.Current?.Defer(() => d(state));
        public override void Send(SendOrPostCallback d, object state) => d(state);
    }

    public class Viewport : Node
    {
        internal Control FocusOwner;

        public Control GuiGetFocusOwner() => FocusOwner;
    }

    public class SceneTreeTimer : RefCounted
    {
        public new class SignalName : GodotObject.SignalName
        {
            public static readonly StringName Timeout = "timeout";
        }

        internal bool IgnoreTimeScale;

        public double TimeLeft { get; set; }

        public event Action Timeout
        {
            add => Connect(SignalName.Timeout, Callable.From(value));
            remove => Disconnect(SignalName.Timeout, Callable.From(value));
        }
    }

    public class SceneTree : GodotObject
    {
        public new class SignalName : GodotObject.SignalName
        {
            public static readonly StringName ProcessFrame = "process_frame";
        }

        public static SceneTree Current { get; private set; }

        readonly List<Tween> _tweens = new();
        readonly List<SceneTreeTimer> _timers = new();
        readonly System.Collections.Concurrent.ConcurrentQueue<Action> _deferred = new();
        readonly List<Node> _toFree = new();
        readonly Queue<InputEvent> _inputs = new();
        readonly HashSet<Node> _nodes = new();

        public Viewport Root { get; }
        public Vector2 ViewSize { get; set; } = new(640, 360);
        public double ProcessDelta { get; private set; }
        public double PhysicsDelta { get; private set; }
        internal IEnumerable<Node> Nodes => _nodes;

        public SceneTree()
        {
            Current = this;
            Engine.TimeScale = 1;
            Input.Reset();
            Root = new Viewport { Name = "root" };
            Root.AttachAsRoot(this);
        }

        internal void NodeEntered(Node node)
        {
            _nodes.Add(node);
        }

        internal void NodeExited(Node node)
        {
            _nodes.Remove(node);
        }

        /// <summary>
        /// processAlways and processInPhysics are ignored; every timer counts down once per Step,
        /// after the process pass.
        /// </summary>
        public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
        {
            var timer = new SceneTreeTimer { TimeLeft = timeSec, IgnoreTimeScale = ignoreTimeScale };
            _timers.Add(timer);
            return timer;
        }

        internal Tween AddTween(Tween tween)
        {
            _tweens.Add(tween);
            return tween;
        }

        internal void Defer(Action action) => _deferred.Enqueue(action);
        internal void QueueDelete(Node node) => _toFree.Add(node);
        internal void PushInput(InputEvent ev) => _inputs.Enqueue(ev);

        /// <summary>
        /// Prints an exception from a callback to stderr and lets the frame go on, as Godot does.
        /// </summary>
        internal static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("ERROR: " + ex);
            }
        }

        List<Node> TreeOrder()
        {
            var list = new List<Node>();
            Root.CollectTree(list);
            return list;
        }

        /// <summary>
        /// One frame of 1/60 s: input, physics, process, tweens and timers, then deferred calls
        /// and frees.
        /// </summary>
        public void Step()
        {
            double realDelta = 1.0 / Engine.PhysicsTicksPerSecond;
            // Physics and process get this same fixed delta, one physics pass per frame, unlike
            // Godot, whose process delta follows real frame time.
            double delta = realDelta * Engine.TimeScale;

            while (_inputs.Count > 0)
            {
                DispatchInput(_inputs.Dequeue());
            }

            PhysicsDelta = delta;
            foreach (var node in TreeOrder())
            {
                if (node.IsInsideTree() && node.CanProcess())
                {
                    Guard(() => node._PhysicsProcess(delta));
                }
            }
            Physics.Step(this);

            ProcessDelta = delta;
            Emit(SignalName.ProcessFrame);
            foreach (var node in TreeOrder())
            {
                if (node.IsInsideTree() && node.CanProcess())
                {
                    Guard(() => node._Process(delta));
                    if (node is AnimatedSprite2D sprite)
                    {
                        sprite.Advance(delta);
                    }
                }
            }

            foreach (var tween in _tweens.ToArray())
            {
                if (!tween.IsValid())
                {
                    _tweens.Remove(tween);
                }
                else if (tween.CanStep())
                {
                    tween.CustomStep(tween.IgnoresTimeScale ? realDelta : delta);
                }
            }
            foreach (var timer in _timers.ToArray())
            {
                timer.TimeLeft -= timer.IgnoreTimeScale ? realDelta : delta;
                if (timer.TimeLeft <= 0)
                {
                    _timers.Remove(timer);
                    timer.Emit(SceneTreeTimer.SignalName.Timeout);
                }
            }

            FlushDeferred();
        }

        internal void FlushDeferred()
        {
            while (_deferred.TryDequeue(out var action))
            {
                Guard(action);
            }
            foreach (var node in _toFree.ToArray())
            {
                node.GetParent()?.RemoveChild(node);
                // Only the queued node is marked freed; its children leave the tree with it but
                // keep IsFreed false, whereas Godot frees the whole subtree.
                node.IsFreed = true;
            }
            _toFree.Clear();
        }

        void DispatchInput(InputEvent ev)
        {
            Input.Apply(ev);
            var order = TreeOrder();
            order.Reverse();
            foreach (var node in order)
            {
                if (node.IsInsideTree() && node.CanProcess())
                {
                    Guard(() => node._Input(ev));
                    if (ev.Handled)
                    {
                        return;
                    }
                }
            }
            if (ev is InputEventMouseButton)
            {
                foreach (var control in order.OfType<Control>())
                {
                    if (control.IsVisibleInTree() && control.CanProcess())
                    {
                        Guard(() => control._GuiInput(ev));
                        if (ev.Handled)
                        {
                            return;
                        }
                    }
                }
            }
        }
    }
}
