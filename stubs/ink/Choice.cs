// Stand-in for the ink runtime, handing the work to inkjs: a choice as the story offers it.
using System.Collections.Generic;

namespace Ink.Runtime;

public class Choice
{
    public string text;
    public string pathStringOnChoice;
    public string sourcePath;
    public int index;
    public List<string> tags;
}
