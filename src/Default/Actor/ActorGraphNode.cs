/*
 * Holds one node of a traced actor tree: its path, a link to its parent, and its children keyed by
 * child name. Name is taken from the path's last element, and Children is never null.
 */
using System.Collections.Generic;
using Akka.Actor;

namespace Petabridge.Cmd.Host.Default.Actor
{
    internal sealed class ActorGraphNode
    {
        public ActorGraphNode(ActorPath path, ActorGraphNode parent, Dictionary<string, ActorGraphNode> children = null)
        {
            Path = path;
            Parent = parent;
            Children = children ?? new Dictionary<string, ActorGraphNode>();
        }

        public ActorGraphNode Parent { get; }

        public ActorPath Path { get; }

        public string Name => Path.Name;

        /// <summary>
        /// Key is <see cref="ActorPath.Name"/>
        /// </summary>
        public Dictionary<string, ActorGraphNode> Children { get; }
    }
}
