// Stand-in for the ink runtime, handing the work to inkjs: an error from the ink compiler or
// runtime, with inkjs's message.
using System;

namespace Ink.Runtime;

public class StoryException : Exception
{
    public StoryException(string message) : base(message)
    {
    }

    public StoryException(string message, Exception inner) : base(message, inner)
    {
    }
}
