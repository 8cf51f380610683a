using System.Collections.Generic;
using Godot;

namespace MailPlatformer.story;

/// <summary>
/// A passage of the story that types out character by character; each revealed character takes
/// the value its TextEffect gives it, frame by frame.
/// </summary>
public partial class StoryText : Label
{
    [Export] public TextEffect Effect;
    [Export] public float CharactersPerSecond = 60f;

    private readonly List<int> _revealFrames = new();
    private int _frame;

    /// <summary>
    /// The effect value of each revealed character, in text order.
    /// </summary>
    public List<float> CharacterEffects { get; } = new();

    public void SetStoryText(string text)
    {
        Text = text;
        VisibleCharacters = 0;
        _revealFrames.Clear();
        CharacterEffects.Clear();
    }

    /// <summary>
    /// Adds the typing-out to the tween, alongside whatever else runs in its current step.
    /// </summary>
    public void StartTypeout(Tween tween)
    {
        tween.TweenMethod(Callable.From<int>(RevealCharacters), 0, Text.Length, Text.Length / CharactersPerSecond);
    }

    private void RevealCharacters(int count)
    {
        VisibleCharacters = count;
        while (_revealFrames.Count < count)
        {
            _revealFrames.Add(_frame);
            CharacterEffects.Add(Effect?.GetEffect(_revealFrames.Count - 1, 0) ?? 0);
        }
    }

    public override void _Process(double delta)
    {
        _frame++;
        for (int i = 0; i < _revealFrames.Count; i++)
        {
            CharacterEffects[i] = Effect?.GetEffect(i, _frame - _revealFrames[i]) ?? 0;
        }
    }
}
