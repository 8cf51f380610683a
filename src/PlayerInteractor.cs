/*
 * Tracks the nearest interactable within range and starts an interaction with it when the interact
 * action is pressed. _Input only latches the press, and _Process consumes it once per frame before
 * refreshing the hover target. A press during an ongoing interaction is dropped, and the
 * interaction clears only when the awaited OnInteract completes.
 */
using System;
using Godot;

namespace MailPlatformer.platformer;

public partial class PlayerInteractor : Node2D
{
    private const float INTERACTION_RANGE = 24f;
    
    public Interactable CurrentlyHovered { get; private set; }
    public Interactable CurrentlyInteractingWith { get; private set; }
    
    private bool _interactPressed;
    
    public override void _Input(InputEvent ev)
    {
        if (ev.IsActionPressed("interact"))
        {
            _interactPressed = true;
        }
    }

    public override void _Process(double delta)
    {
        if (_interactPressed)
        {
            if (CurrentlyInteractingWith == null && CurrentlyHovered != null)
            {
                InteractWith(CurrentlyHovered);
            }
            _interactPressed = false;
        }

        UpdateNearestInteractable();
    }

    private async void InteractWith(Interactable interactable)
    {
        CurrentlyInteractingWith = interactable;
        await CurrentlyInteractingWith.OnInteract(this);
        CurrentlyInteractingWith = null;
    }
    
    private void UpdateNearestInteractable()
    {
        Interactable nearest = null;
        float nearestDist = 0;
        // With no current level the list is empty, so any existing hover is cleared.
        var interactables = GameManager.Instance.CurrentLevel?.Interactables ?? [];
        foreach (var interactable in interactables)
        {
            var distSqrd = interactable.GlobalPosition.DistanceSquaredTo(GlobalPosition);
            // Squared distances avoid a square root: with range 24 the cutoff is 576, so something
            // exactly 24 units away still counts.
            if (distSqrd > Mathf.Pow(INTERACTION_RANGE, 2))
            {
                continue;
            }

            if (nearest == null || distSqrd < nearestDist)
            {
                nearest = interactable;
                nearestDist = distSqrd;
            }
        }
        
        // Hover callbacks fire only on a change, stopping the old target before starting the new
        // one, and either may be null.
        if (CurrentlyHovered != nearest)
        {
            CurrentlyHovered?.OnStopHover(this);
            CurrentlyHovered = nearest;
            CurrentlyHovered?.OnStartHover(this);
        }
    }
}
