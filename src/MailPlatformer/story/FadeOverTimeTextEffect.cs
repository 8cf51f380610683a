/*
 * Gives each character an effect value that falls linearly from 1 to 0 as continuousIndex reaches
 * FadeOutTime times 60.
 */
using Godot;

namespace MailPlatformer.story;

[GlobalClass]
public partial class FadeOverTimeTextEffect : TextEffect
{
    [Export] public float FadeOutTime;

    public override float GetEffect(int characterIndex, int continuousIndex)
    {
        return 1.0f - Mathf.Min(1, continuousIndex / (FadeOutTime * 60));
    }
}
