/*
 * Node whose position and zoom a CameraZone hands to the camera.
 */
using Godot;

namespace MailPlatformer.platformer.Entities;

public partial class CameraZoneTarget : Node2D
{
    public float zoom;
}
