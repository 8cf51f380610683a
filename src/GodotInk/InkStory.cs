using Godot;
using Ink.Runtime;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GodotInk;

/// <summary>
/// An ink story loaded as a resource. The .ink source at ResourcePath is read and compiled on
/// first use.
/// </summary>
[Tool, GlobalClass]
public partial class InkStory : Resource
{
    private Story _runtimeStory;

    public bool CanContinue => RuntimeStory.canContinue;
    public IReadOnlyList<string> CurrentTags => RuntimeStory.currentTags;
    public IReadOnlyList<InkChoice> CurrentChoices => RuntimeStory.currentChoices.Select(c => new InkChoice(c)).ToList();

    private Story RuntimeStory => _runtimeStory ??= new Story(System.IO.File.ReadAllText(ProjectSettings.GlobalizePath(ResourcePath)));

    public string Continue() => RuntimeStory.Continue();

    public void ChooseChoiceIndex(int choiceIdx) => RuntimeStory.ChooseChoiceIndex(choiceIdx);

    public void ChoosePathString(string path) => RuntimeStory.ChoosePathString(path);

    public T FetchVariable<T>(string variableName) => ConvertInkValue<T>(RuntimeStory.variablesState[variableName]);

    /// <summary>
    /// The value must be one ink can hold: a string, int, float or bool.
    /// </summary>
    public void StoreVariable(string variableName, object value)
    {
        RuntimeStory.variablesState[variableName] = value;
    }

    public void BindExternalFunction(string functionName, Action action)
    {
        RuntimeStory.BindExternalFunction(functionName, action);
    }

    /// <summary>
    /// Binds a function of one argument, handed over as the ink value (string, int, float or
    /// bool); the typed binding is the BindExternalFunction&lt;T&gt; extension.
    /// </summary>
    internal void BindExternalFunction(string functionName, Action<object> action)
    {
        RuntimeStory.BindExternalFunction(functionName, action);
    }

    internal static T ConvertInkValue<T>(object value)
    {
        if (value == null)
            return default;
        if (value is T typed)
            return typed;
        return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }
}
