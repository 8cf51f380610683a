using MailPlatformer.platformer;
using MailPlatformer.platformer.Ldtk;

namespace MailPlatformer;

/// <summary>
/// A node in a level that is told when the level is loaded and when the player enters or leaves it.
/// </summary>
public interface ILevelActivated
{
    void LevelLoaded(NLdtkLevel level);
    void PlayerEnteredLevel(PlayerController player);
    void PlayerExitedLevel();
}
