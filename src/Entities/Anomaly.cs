/*
 * Moves the node along a looping list of path points using chained tweens. LevelLoaded stores the
 * node's start point as entry 0 and lets firstPath append the rest. PlayerEnteredLevel snaps back
 * to entry 0 and starts the chain, and PlayerExitedLevel kills the tween and stops processing.
 */
using Godot;
using System.Collections.Generic;
using MailPlatformer;
using MailPlatformer.platformer.Ldtk;

namespace MailPlatformer.platformer.Entities;

public partial class Anomaly : Node2D, ILevelActivated
{
  public PathMarker firstPath;
  public ReferenceToAnEntityInstance firstPathRef;
  public float firstPathTravelTime;
  public float firstPathDelay;
  public EaseTrans easing;
  
  public struct PathElement {
    public Node node;
    public Vector2 pos;
    public float travelTime;
    public float delay;
    public int next;
  }
  private readonly List<PathElement> _path = new();
  private Tween _tween;

  private NLdtkLevel _level;
  private int _currentPathIndex = 0;

  public void LevelLoaded(NLdtkLevel level) {
    _level = level;

    if (firstPath != null) {
      // Entry 0 is the node's own start position, and a next of -1 means it continues to the
      // following entry.
      _path.Add(new PathElement { node = this, pos = GlobalPosition, travelTime = firstPathTravelTime, delay = firstPathDelay, next = -1});
      firstPath.ResolvePath(_path);
    }

    ProcessMode = ProcessModeEnum.Disabled; // Stop all processing
  }

  public void PlayerEnteredLevel(PlayerController player) {
    if (_path.Count > 0) {
      ProcessMode = ProcessModeEnum.Inherit;
      GlobalPosition = _path[0].pos;
      _currentPathIndex = 0;
      TweenToNext();
    }
  }

  public void PlayerExitedLevel() {
    _tween?.Kill();
    ProcessMode = ProcessModeEnum.Disabled;
  }

  private void TweenToNext() {
    _tween = CreateTween();
    PathElement current = _path[_currentPathIndex];
    // A negative next falls through to the following entry and wraps around: with 3 entries, index
    // 2 goes to (2+1)%3 = 0.
    int nextIndex = current.next >= 0 ? current.next : (_currentPathIndex + 1) % _path.Count;
    PathElement next = _path[nextIndex];
    
    // The travel time and delay come from the destination entry.
    _tween.TweenProperty(this, "global_position", next.pos, next.travelTime).SetEase(easing.easing).SetTrans(easing.trans);
    _tween.TweenInterval(next.delay);
    _currentPathIndex = nextIndex;
    // Re-entering on Finished starts the next leg, so the motion loops until the tween is killed.
    _tween.Finished += TweenToNext;
  }
}
