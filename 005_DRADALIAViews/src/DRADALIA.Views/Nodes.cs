/*
 * Collects every node of type T in a Godot subtree, the root included, by a depth-first walk that
 * keeps pending nodes on an explicit stack instead of recursing.
 */
using System.Collections.Generic;
using Godot;

namespace DRADALIA.Views;

public static class Nodes
{
    /// <summary>Every <typeparamref name="T"/> under <paramref name="root"/>.</summary>
    public static List<T> FindAll<T>(Node root) where T : Node
    {
        List<T> found = new();
        Stack<Node> pending = new(new[] { root });
        while (pending.Count > 0)
        {
            Node node = pending.Pop();
            if (node is T match)
            {
                found.Add(match);
            }

            // Children are pushed in order and popped last first, so siblings are visited, and
            // added, in reverse of their order under their parent.
            foreach (Node child in node.GetChildren())
            {
                pending.Push(child);
            }
        }

        return found;
    }
}
