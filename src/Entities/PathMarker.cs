using System.Collections.Generic;
using Godot;
using MailPlatformer.platformer.Ldtk;

namespace MailPlatformer.platformer.Entities;

public partial class PathMarker : Node2D
{
    public PathMarker next;
    public Anomaly nextAnomaly;
    public ReferenceToAnEntityInstance nextRef;
    public float travelTime;
    public float delay;

    /// <summary>
    /// Appends this marker and its successors in visiting order; every element's next stays -1
    /// except the last element of a loop.
    /// </summary>
    public void ResolvePath(List<Anomaly.PathElement> path)
    {
        // Check if the path already contains this marker.
        int existingIndex = path.FindIndex(p => p.node == this);
        // A repeat visit means a loop: no duplicate is added, and the last element points back to
        // the first occurrence, e.g. A, B, C, then B again gives C.next = 1.
        if (existingIndex >= 0)
        {
            // This marker already exists in the path which means there's a circular case, make the last element point back to the existing index
            var last = path[^1];
            last.next = existingIndex;
            // Writes the changed element back; if PathElement is a value type, editing last alone
            // would leave the list unchanged.
            path[^1] = last;
           return;
        }

        // Add a step for this marker.
        path.Add(new Anomaly.PathElement
        {
            node = this,
            pos = GlobalPosition,
            delay = delay,
            travelTime = travelTime,
            next = -1
        });

        // Continue to the next marker, if one exists.
        next?.ResolvePath(path);
        
        // Appended after everything the next chain added, even after a loop, using the anomaly's
        // own first-path delay and travel time.
        if (nextAnomaly != null)
        {
            path.Add(new Anomaly.PathElement
            {
                node = nextAnomaly,
                pos = nextAnomaly.GlobalPosition,
                delay = nextAnomaly.firstPathDelay,
                travelTime = nextAnomaly.firstPathTravelTime,
                next = -1
            });   
        }
    }
}
