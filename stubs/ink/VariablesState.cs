// Stand-in for the ink runtime, handing the work to inkjs: the story's global variables, read
// and written as ink values (string, int, float or bool).
namespace Ink.Runtime;

public class VariablesState
{
    private readonly Story _story;

    internal VariablesState(Story story)
    {
        _story = story;
    }

    public object this[string variableName]
    {
        get => _story.GetVariable(variableName);
        set => _story.SetVariable(variableName, value);
    }
}
