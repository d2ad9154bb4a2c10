using System.Collections.Generic;

namespace LordaBex.ViewModels;

/// <summary>
/// A node of a record's tree, holding only its child nodes.
/// </summary>
public class TreeNode
{
    public List<TreeNode> Children { get; set; }
}
