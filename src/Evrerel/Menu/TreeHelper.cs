using System.Text.Json;

namespace Evrerel.Menu
{
    /// <summary>
    /// A row that knows its own id and its parent's.
    /// </summary>
    public interface ITreeNode
    {
        string NodeId { get; }
        string ParentNodeId { get; }
        List<object> Children { get; }
    }

    public static class TreeHelper<T> where T : class, ITreeNode
    {
        /// <summary>
        /// Nests flat rows under their parents, keeping their order, and returns the roots: the rows
        /// whose parent is not among them. A row that is not a T is copied into one by its
        /// property names.
        /// </summary>
        public static List<T> Format(IEnumerable<object> items)
        {
            var nodes = items.Select(item => item as T ?? JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(item))).ToList();
            var byId = new Dictionary<string, T>();
            foreach (var node in nodes.Where(n => n.NodeId != null))
            {
                byId.TryAdd(node.NodeId, node);
            }
            var roots = new List<T>();
            foreach (var node in nodes)
            {
                if (node.ParentNodeId != null && byId.TryGetValue(node.ParentNodeId, out var parent) && parent != node)
                {
                    parent.Children.Add(node);
                }
                else
                {
                    roots.Add(node);
                }
            }
            return roots;
        }
    }
}
