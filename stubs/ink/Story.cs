// Stand-in for the ink runtime, handing the work to inkjs: the story is compiled and run by
// inkjs's Compiler and Story in a node process (bridge.js beside this file), one JSON object a
// line over its stdin and stdout. EXTERNAL function calls come back while ink runs and are
// answered before the request that caused them finishes.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ink.Runtime;

/// <summary>
/// Each public call becomes one JSON request to the node process, written and read under one lock,
/// so requests from different threads don't interleave. While a request waits, a reply carrying a
/// call runs the bound C# function and sends back its answer before reading on. A reply carrying
/// state refreshes canContinue, currentTags and currentChoices, so those properties change only
/// inside a request.
/// </summary>
public class Story
{
    private readonly Process _node;
    private readonly object _lock = new();
    private readonly Dictionary<string, Action<object[]>> _externals = new();
    private Exception _externalException;

    /// <summary>
    /// Compiles ink source text (not compiled JSON); a compile error throws a StoryException
    /// with the compiler's messages.
    /// </summary>
    public Story(string inkSource)
    {
        string bridge = Path.Combine(BridgeDirectory(), "bridge.js");
        if (!File.Exists(bridge))
            throw new StoryException($"The ink bridge is missing: {bridge}");

        var start = new ProcessStartInfo("node")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = new UTF8Encoding(false),
        };
        start.ArgumentList.Add(bridge);
        try
        {
            _node = Process.Start(start);
        }
        catch (Win32Exception e)
        {
            throw new StoryException($"The ink runtime needs node on PATH to run inkjs: {e.Message}", e);
        }

        variablesState = new VariablesState(this);
        try
        {
            Request(new JsonObject { ["cmd"] = "compile", ["source"] = inkSource });
        }
        catch
        {
            _node.StandardInput.Close();
            throw;
        }
    }

    public bool canContinue { get; private set; }
    public List<Choice> currentChoices { get; private set; } = [];
    public List<string> currentTags { get; private set; } = [];
    public VariablesState variablesState { get; }

    public string Continue() => Request(new JsonObject { ["cmd"] = "continue" }).GetString();

    public void ChooseChoiceIndex(int choiceIdx)
    {
        Request(new JsonObject { ["cmd"] = "choose", ["index"] = choiceIdx });
    }

    public void ChoosePathString(string path)
    {
        Request(new JsonObject { ["cmd"] = "choosePath", ["path"] = path });
    }

    public void BindExternalFunction(string funcName, Action act)
    {
        Bind(funcName, args => act());
    }

    /// <summary>
    /// Binds a function of one argument, which arrives as the ink value: a string, int, float or
    /// bool.
    /// </summary>
    public void BindExternalFunction(string funcName, Action<object> act)
    {
        Bind(funcName, args =>
        {
            if (args.Length != 1)
                throw new StoryException($"External function {funcName} expected 1 argument but got {args.Length}");
            act(args[0]);
        });
    }

    internal object GetVariable(string name)
    {
        return FromWire(Request(new JsonObject { ["cmd"] = "get", ["name"] = name }));
    }

    internal void SetVariable(string name, object value)
    {
        Request(new JsonObject { ["cmd"] = "set", ["name"] = name, ["value"] = ToWire(value) });
    }

    private void Bind(string funcName, Action<object[]> function)
    {
        Request(new JsonObject { ["cmd"] = "bind", ["name"] = funcName });
        _externals[funcName] = function;
    }

    private static string BridgeDirectory()
    {
        return typeof(Story).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "InkBridgeDirectory").Value;
    }

    /// <summary>
    /// Sends one request and serves the external calls that arrive before its answer. An
    /// exception thrown by a bound function is rethrown here, as ink would let it pass.
    /// </summary>
    private JsonElement Request(JsonObject request)
    {
        lock (_lock)
        {
            Send(request);
            while (true)
            {
                string line = _node.StandardOutput.ReadLine();
                if (line == null)
                    throw new StoryException("The ink bridge (node bridge.js) stopped; its errors are on stderr");

                using JsonDocument document = JsonDocument.Parse(line);
                JsonElement reply = document.RootElement;
                if (reply.TryGetProperty("call", out JsonElement call))
                {
                    Answer(call.GetString(), reply.GetProperty("args"));
                    continue;
                }
                if (reply.TryGetProperty("error", out JsonElement error))
                {
                    Exception external = _externalException;
                    _externalException = null;
                    if (external != null)
                        ExceptionDispatchInfo.Capture(external).Throw();
                    throw new StoryException(error.GetString());
                }
                if (reply.TryGetProperty("state", out JsonElement state))
                    ReadState(state);
                return reply.TryGetProperty("ok", out JsonElement ok) ? ok.Clone() : default;
            }
        }
    }

    private void Answer(string name, JsonElement args)
    {
        try
        {
            _externals[name](args.EnumerateArray().Select(FromWire).ToArray());
            Send(new JsonObject { ["return"] = null });
        }
        catch (Exception e)
        {
            _externalException ??= e;
            Send(new JsonObject { ["error"] = e.Message });
        }
    }

    private void Send(JsonObject message)
    {
        _node.StandardInput.Write(message.ToJsonString() + "\n");
        _node.StandardInput.Flush();
    }

    private void ReadState(JsonElement state)
    {
        canContinue = state.GetProperty("canContinue").GetBoolean();
        currentTags = state.GetProperty("tags").EnumerateArray().Select(t => t.GetString()).ToList();
        currentChoices = state.GetProperty("choices").EnumerateArray().Select(c => new Choice
        {
            text = c.GetProperty("text").GetString(),
            index = c.GetProperty("index").GetInt32(),
            sourcePath = c.GetProperty("sourcePath").GetString(),
            pathStringOnChoice = c.GetProperty("pathStringOnChoice").GetString(),
            tags = c.GetProperty("tags").EnumerateArray().Select(t => t.GetString()).ToList(),
        }).ToList();
    }

    /// <summary>
    /// Ink values on the wire: strings, ints and bools as JSON, floats as {"float": number}.
    /// </summary>
    private static object FromWire(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                return value.GetString();
            case JsonValueKind.Number:
                return value.TryGetInt32(out int i) ? i : (float)value.GetDouble();
            case JsonValueKind.True:
            case JsonValueKind.False:
                return value.GetBoolean();
            case JsonValueKind.Object:
                return (float)value.GetProperty("float").GetDouble();
            default:
                return null;
        }
    }

    private static JsonNode ToWire(object value)
    {
        switch (value)
        {
            case null:
                return null;
            case string s:
                return s;
            case bool b:
                return b;
            case int or long or short or byte:
                return Convert.ToInt32(value);
            case float or double:
                return new JsonObject { ["float"] = Convert.ToDouble(value) };
            // A list or divert target lands here and throws a StoryException, unlike ink's
            // VariablesState, which stores an InkList as a list value and a Path as a divert
            // target.
            default:
                throw new StoryException($"An ink variable can't hold a {value.GetType().Name}");
        }
    }
}
