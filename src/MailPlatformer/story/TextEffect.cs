using Godot;

namespace MailPlatformer.story;

/// <summary>
/// Gives each revealed character of a StoryText a value over time.
/// </summary>
[GlobalClass]
public abstract partial class TextEffect : Resource
{
    /// <param name="characterIndex">The character's index in the text.</param>
    /// <param name="continuousIndex">Frames since the character was revealed.</param>
    public abstract float GetEffect(int characterIndex, int continuousIndex);
}
