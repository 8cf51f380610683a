/*
 * Quadratic easing curves; InOutQuad speeds up until t = 0.5, where it gives 0.5, then slows down.
 */
namespace MailPlatformer.Util;

/// <summary>
/// Easing curves over 0..1.
/// </summary>
public static class Easing
{
    public static float InQuad(float t) => t * t;

    public static float InOutQuad(float t) => t < 0.5f ? 2 * t * t : 1 - (-2 * t + 2) * (-2 * t + 2) / 2;
}
