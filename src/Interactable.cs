/*
 * Shows the shared interact prompt from GameManager at this node's PromptMarker child while
 * hovered and hides it afterwards, passing each hover change to a virtual hook that subclasses
 * override. Interaction is an awaitable hook that finishes at once by default.
 */
using System.Threading.Tasks;
using Godot;

namespace MailPlatformer.platformer;

public partial class Interactable : Node2D
{
    Marker2D _promptMarker;

    /// <summary>
    /// Sealed, so subclasses set up in InteractableReady, which runs only after the marker that
    /// OnStartHover reads has been fetched.
    /// </summary>
    public sealed override void _Ready()
    {
        _promptMarker = GetNode<Marker2D>("PromptMarker");
        InteractableReady();
    }

    protected virtual void InteractableReady() { }

    public void OnStartHover(PlayerInteractor player)
    {
        GameManager.Instance.InteractPrompt.GlobalPosition = _promptMarker.GlobalPosition;
        GameManager.Instance.InteractPrompt.Visible = true;
        OnInteractableStartHover(player);
    }
    public void OnStopHover(PlayerInteractor player)
    {
        // Hides the shared prompt whichever interactable showed it.
        GameManager.Instance.InteractPrompt.Visible = false;
        OnInteractableStopHover(player);
    }
    protected virtual void OnInteractableStartHover(PlayerInteractor player) { }
    protected virtual void OnInteractableStopHover(PlayerInteractor player) { }

    public virtual Task OnInteract(PlayerInteractor player) => Task.CompletedTask;
}
