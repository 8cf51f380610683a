using GodotInk;
using System;

namespace MailPlatformer.ink;

public static class InkStoryExtensions
{
    /// <summary>
    /// Binds an external function of one argument; the ink value is converted to T (a number to
    /// a string, say) before the action gets it.
    /// </summary>
    public static void BindExternalFunction<T>(this InkStory story, string name, Action<T> action)
    {
        story.BindExternalFunction(name, (object value) => action(InkStory.ConvertInkValue<T>(value)));
    }
}
