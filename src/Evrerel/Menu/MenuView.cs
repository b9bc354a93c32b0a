namespace Evrerel.Menu
{
    /// <summary>
    /// A menu row of a permission tree: the menu, its parent, its place and whether it is assigned.
    /// </summary>
    public class MenuView : ITreeNode
    {
        public string Id { get; set; }
        public string MenuId { get; set; }
        public string MenuParentId { get; set; }
        public int PageIndex { get; set; }
        public bool? IsAssigned { get; set; }
        public List<object> Children { get; set; } = new();

        string ITreeNode.NodeId => MenuId;

        string ITreeNode.ParentNodeId => MenuParentId;
    }

    /// <summary>
    /// A node of a title tree.
    /// </summary>
    public class TreeViewModel : ITreeNode
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string ParentMenuId { get; set; }
        public bool? IsAssigned { get; set; }
        public List<object> Children { get; set; } = new();

        string ITreeNode.NodeId => Id;

        string ITreeNode.ParentNodeId => ParentMenuId;
    }
}
