using System;
using Godot;

namespace MailPlatformer.story;

/// <summary>
/// One choice of the story as a button; pressing it raises OnChoiceChosen with the story's own
/// index of the choice, whatever its place on screen.
/// </summary>
public partial class StoryChoice : Button
{
    private int _choiceIndex;
    private int _position;

    public event Action<int> OnChoiceChosen;

    public void Initialize(string text, int choiceIndex, int position)
    {
        Text = text;
        _choiceIndex = choiceIndex;
        _position = position;
        Modulate = Modulate with { A = 0 };
        Pressed += () => OnChoiceChosen?.Invoke(_choiceIndex);
    }

    /// <summary>
    /// Fades the choice in, each one a little after the one above it.
    /// </summary>
    public void InitializeTween(Tween tween)
    {
        tween.TweenProperty(this, "modulate:a", 1f, 0.2f + 0.1f * _position);
    }
}
