// Stand-in for the Godot engine's C# API: objects, signals, variants, resources, files and globals.
// It lets the game's code run without the engine; it is no engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Godot;

public enum Error { Ok = 0 }
public enum PropertyHint { None = 0, Range = 1 }

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class ExportAttribute : Attribute
{
    /// <summary>
    /// The hint and hint string are dropped here; in Godot they shape the editor's inspector field.
    /// </summary>
    public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") { }
}
[AttributeUsage(AttributeTargets.Class)]
public class GlobalClassAttribute : Attribute { }
[AttributeUsage(AttributeTargets.Class)]
public class ToolAttribute : Attribute { }
[AttributeUsage(AttributeTargets.Class)]
public class ScriptPathAttribute : Attribute
{
    public ScriptPathAttribute(string path) { }
}

public class GodotObject : IDisposable
{
    public class SignalName { }

    readonly Dictionary<string, List<Callable>> _signals = new();

    public bool IsFreed { get; internal set; }

    public Error Connect(StringName signal, Callable callable, uint flags = 0)
    {
        if (!_signals.TryGetValue(signal, out var list))
        {
            _signals[signal] = list = new();
        }
        // The same callable can be added twice and then runs twice per emission, where Godot
        // refuses a duplicate connection with an error.
        list.Add(callable);
        return Error.Ok;
    }

    public void Disconnect(StringName signal, Callable callable)
    {
        if (_signals.TryGetValue(signal, out var list))
        {
            list.Remove(callable);
        }
    }

    public Error EmitSignal(StringName signal, params Variant[] args) =>
        Emit(signal, args.Select(a => a.Obj).ToArray());

    internal Error Emit(string signal, params object[] args)
    {
        if (_signals.TryGetValue(signal, out var list))
        {
            foreach (var callable in list.ToArray())
            {
                SceneTree.Guard(() => callable.Invoke(args));
            }
        }
        return Error.Ok;
    }

    public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new(source, signal);

    public void Dispose() => Dispose(true);

    protected virtual void Dispose(bool disposing) { }
}

public class RefCounted : GodotObject { }

public class Resource : RefCounted
{
    public string ResourcePath { get; set; } = "";
    public string ResourceName { get; set; } = "";

    public string GetName() => ResourceName;

    /// <summary>
    /// Puts this resource in the loader's cache under the path, as Godot does; the host registers
    /// its scenes and resources this way.
    /// </summary>
    public void TakeOverPath(string path)
    {
        ResourcePath = path;
        ResourceLoader.Cache[path] = this;
    }
}

public sealed class StringName : IEquatable<StringName>
{
    readonly string _name;

    public StringName(string name)
    {
        _name = name ?? "";
    }

    public static implicit operator StringName(string name) => new(name);
    public static implicit operator string(StringName name) => name?._name;
    public static bool operator ==(StringName a, StringName b) => (a?._name ?? "") == (b?._name ?? "");
    public static bool operator !=(StringName a, StringName b) => !(a == b);

    public bool Equals(StringName other) => this == other;
    public override bool Equals(object obj) => obj is StringName other && Equals(other);
    public override int GetHashCode() => _name.GetHashCode();
    public override string ToString() => _name;
}

public sealed class NodePath
{
    readonly string _path;

    public NodePath(string path)
    {
        _path = path ?? "";
    }

    public static implicit operator NodePath(string path) => new(path);
    public override string ToString() => _path;
}

public readonly struct Variant
{
    public readonly object Obj;

    Variant(object obj)
    {
        Obj = obj;
    }

    public static Variant From(object obj) => new(obj);

    public static implicit operator Variant(bool v) => new(v);
    public static implicit operator Variant(int v) => new(v);
    public static implicit operator Variant(float v) => new(v);
    public static implicit operator Variant(string v) => new(v);
    public static implicit operator Variant(Vector2 v) => new(v);
    public static implicit operator Variant(GodotObject v) => new(v);

    public T As<T>() => (T)Convert(Obj, typeof(T));
    public string AsString() => Obj?.ToString() ?? "";

    internal static object Convert(object value, Type type)
    {
        if (value is Variant variant)
        {
            value = variant.Obj;
        }
        if (type == typeof(Variant))
        {
            return new Variant(value);
        }
        if (value == null || type.IsInstanceOfType(value))
        {
            return value ?? (type.IsValueType ? Activator.CreateInstance(type) : null);
        }
        if (type == typeof(string))
        {
            return value.ToString();
        }
        if (type == typeof(StringName))
        {
            return new StringName(value.ToString());
        }
        return System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
    }

    public override string ToString() => AsString();
}

public readonly struct Callable : IEquatable<Callable>
{
    readonly Delegate _delegate;

    Callable(Delegate d)
    {
        _delegate = d;
    }

    public static Callable From(Action action) => new(action);
    public static Callable From<T>(Action<T> action) => new(action);
    public static Callable From<T0, T1, T2, T3>(Action<T0, T1, T2, T3> action) => new(action);

    /// <summary>
    /// Calls the delegate with the arguments converted to its parameter types; extra arguments
    /// are dropped, as a signal may carry more than a handler takes.
    /// </summary>
    public object Invoke(params object[] args)
    {
        var parameters = _delegate.Method.GetParameters();
        var converted = new object[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
        {
            // A handler with more parameters than the emission supplies gets null or the type's
            // default for the rest, where Godot reports an argument-count error.
            converted[i] = Variant.Convert(i < args.Length ? args[i] : null, parameters[i].ParameterType);
        }
        try
        {
            return _delegate.DynamicInvoke(converted);
        }
        catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
    }

    public void Call(params Variant[] args) => Invoke(args.Select(a => a.Obj).ToArray());

    public void CallDeferred(params Variant[] args)
    {
        var self = this;
        var values = args.Select(a => a.Obj).ToArray();
        SceneTree.Current.Defer(() => self.Invoke(values));
    }

    public bool Equals(Callable other) => Equals(_delegate, other._delegate);
    public override bool Equals(object obj) => obj is Callable other && Equals(other);
    public override int GetHashCode() => _delegate?.GetHashCode() ?? 0;
}

public interface IAwaiter<out TResult> : INotifyCompletion
{
    bool IsCompleted { get; }
    TResult GetResult();
}

/// <summary>
/// Completes on the next emission of the signal; the continuation runs right there, on the main
/// loop, as under Godot.
/// </summary>
public class SignalAwaiter : IAwaiter<Variant[]>
{
    Action _continuation;
    Variant[] _result;

    public SignalAwaiter(GodotObject source, StringName signal)
    {
        Callable callable = default;
        callable = Callable.From<Variant>(_ =>
        {
            source.Disconnect(signal, callable);
            IsCompleted = true;
            // The signal's arguments are discarded, so awaiting always yields an empty array,
            // where Godot's awaiter returns the emitted arguments.
            _result = [];
            _continuation?.Invoke();
        });
        source.Connect(signal, callable);
    }

    public bool IsCompleted { get; private set; }
    public Variant[] GetResult() => _result;
    public void OnCompleted(Action continuation) => _continuation = continuation;
    public IAwaiter<Variant[]> GetAwaiter() => this;
}

public static class GD
{
    public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);
    public static void Print(string what) => Console.WriteLine(what);
    public static void PrintErr(string what) => Console.Error.WriteLine(what);
    public static void PushError(string what) => Console.Error.WriteLine("ERROR: " + what);
}

public static class Engine
{
    public static double TimeScale { get; set; } = 1;
    public static int PhysicsTicksPerSecond { get; set; } = 60;
}

public static class OS
{
    /// <summary>
    /// The features the host turns on; none by default.
    /// </summary>
    public static readonly HashSet<string> EnabledFeatures = new();

    public static bool HasFeature(string tagName) => EnabledFeatures.Contains(tagName);

    public static Error ShellOpen(string uri)
    {
        // Nothing is opened; the URI is only printed, where Godot hands it to the operating
        // system.
        Console.WriteLine("[OS] Opening " + uri);
        return Error.Ok;
    }
}

public static class ProjectSettings
{
    /// <summary>
    /// The folders res:// and user:// stand for; the host sets them.
    /// </summary>
    public static string ResourceRoot { get; set; } = Directory.GetCurrentDirectory();
    public static string UserRoot { get; set; } = Path.Combine(Path.GetTempPath(), "godot-user");

    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://"))
        {
            return Path.Combine(ResourceRoot, path[6..]);
        }
        if (path.StartsWith("user://"))
        {
            return Path.Combine(UserRoot, path[7..]);
        }
        return path;
    }
}

public class FileAccess : RefCounted
{
    public enum ModeFlags { Read = 1, Write = 2, ReadWrite = 3, WriteRead = 7 }

    readonly FileStream _stream;

    FileAccess(FileStream stream)
    {
        _stream = stream;
    }

    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

    /// <summary>
    /// Returns null when the file cannot be opened, as Godot does.
    /// </summary>
    public static FileAccess Open(string path, ModeFlags flags)
    {
        string file = ProjectSettings.GlobalizePath(path);
        try
        {
            // Every mode other than Read creates or truncates the file, so ReadWrite loses
            // existing content, where Godot's ReadWrite opens the file as it is and fails if it is
            // missing.
            if (flags == ModeFlags.Read)
            {
                return new FileAccess(new FileStream(file, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            return new FileAccess(new FileStream(file, FileMode.Create, System.IO.FileAccess.ReadWrite));
        }
        catch (IOException)
        {
            return null;
        }
    }

    public ulong GetLength() => (ulong)_stream.Length;
    public ulong GetPosition() => (ulong)_stream.Position;
    public void Seek(ulong position) => _stream.Position = (long)position;

    public byte[] GetBuffer(long length)
    {
        var buffer = new byte[Math.Min(length, _stream.Length - _stream.Position)];
        int read = _stream.Read(buffer, 0, buffer.Length);
        return read == buffer.Length ? buffer : buffer[..read];
    }

    public string GetLine()
    {
        var bytes = new List<byte>();
        int b;
        while ((b = _stream.ReadByte()) >= 0 && b != '\n')
        {
            bytes.Add((byte)b);
        }
        return System.Text.Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
    }

    public bool StoreLine(string line)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(line + "\n");
        _stream.Write(bytes, 0, bytes.Length);
        return true;
    }

    public void Close() => _stream.Dispose();

    protected override void Dispose(bool disposing) => Close();
}

public static class ResourceLoader
{
    public enum CacheMode { Ignore = 0, Reuse = 1, Replace = 2 }

    internal static readonly Dictionary<string, Resource> Cache = new();

    /// <summary>
    /// Returns what the host registered under the path; otherwise a blank placeholder of the
    /// type, the same one for the same path.
    /// </summary>
    public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class
    {
        // The type hint and cache mode are ignored, so Replace and Ignore still hand back the
        // cached entry.
        if (!Cache.TryGetValue(path, out var resource))
        {
            var type = typeof(T) == typeof(Texture2D) ? typeof(PlaceholderTexture2D) : typeof(T);
            resource = (Resource)Activator.CreateInstance(type, true);
            resource.TakeOverPath(path);
        }
        return resource as T;
    }
}

public class PackedScene : Resource
{
    public enum GenEditState { Disabled = 0 }

    readonly Func<Node> _factory;

    /// <summary>
    /// The stand-in's scenes are built by the host's factory.
    /// </summary>
    public PackedScene(Func<Node> factory)
    {
        _factory = factory;
    }

    public PackedScene() : this(() => new Node()) { }

    public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class
    {
        var root = _factory();
        SetOwner(root, root);
        return (T)(object)root;
    }

    static void SetOwner(Node node, Node owner)
    {
        foreach (var child in node.GetChildren(true))
        {
            if (child.Owner == null)
            {
                child.Owner = owner;
                SetOwner(child, owner);
            }
        }
    }
}

public static class StringExtensions
{
    public static string StripEdges(this string instance, bool left = true, bool right = true) =>
        left && right ? instance.Trim() : left ? instance.TrimStart() : right ? instance.TrimEnd() : instance;
}
