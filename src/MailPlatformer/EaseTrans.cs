using Godot;

namespace MailPlatformer;

/// <summary>
/// The ease and transition a tween uses.
/// </summary>
public record struct EaseTrans(Tween.EaseType easing, Tween.TransitionType trans);
