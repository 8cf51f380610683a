using System.Collections.Generic;
using Godot;

namespace MailPlatformer;

public static class NodeExtensions
{
    /// <summary>
    /// Every descendant of the node that is a T, depth first in tree order.
    /// </summary>
    public static List<T> GetChildrenRecursive<T>(this Node node)
    {
        var found = new List<T>();
        foreach (Node child in node.GetChildren())
        {
            if (child is T match)
            {
                found.Add(match);
            }
            found.AddRange(child.GetChildrenRecursive<T>());
        }
        return found;
    }
}
