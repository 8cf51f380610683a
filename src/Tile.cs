/*
 * Holds one shared constant relating world units to pixels.
 */
namespace MailPlatformer.platformer;

public class Tile
{
    public const float PIXELS_PER_UNIT = 16f;
}
