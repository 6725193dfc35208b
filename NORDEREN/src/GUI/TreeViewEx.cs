/*
 * Queries web TreeView nodes: it collects checked nodes and finds a node by its Value. Both walk
 * the tree depth-first, so a parent always comes before its descendants.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;

namespace NORDEREN.GUI
{
    public static class TreeViewEx
    {
        /// <summary>
        /// With recursive false, only the top-level nodes are tested. For example, roots A
        /// (children B and C) and D, with B and D checked, give [B, D] recursively and [D]
        /// otherwise.
        /// </summary>
        public static List<TreeNode> CheckedNodes(this TreeView tv, bool recursive)
        {
            List<TreeNode> nodes = new List<TreeNode>();
            foreach (TreeNode tn in tv.Nodes)
            {
                if (tn.Checked)
                    nodes.Add(tn);
                if (recursive)
                    nodes.AddRange(tn.CheckedNodes(recursive));
            }
            return nodes;
        }
        public static List<TreeNode> CheckedNodes(this TreeNode tn, bool recursive)
        {
            List<TreeNode> nodes = new List<TreeNode>();
            foreach (TreeNode cn in tn.ChildNodes)
            {
                if (cn.Checked)
                    nodes.Add(cn);
                if (recursive)
                    nodes.AddRange(cn.CheckedNodes(recursive));
            }
            return nodes;
        }

        public static TreeNode Find(this TreeView tv, string Value)
        {
            return tv.Nodes.Find(Value);
        }
        public static TreeNode Find(this TreeNodeCollection Nodes, string Value)
        {
            foreach (TreeNode tn in Nodes)
            {
                TreeNode ret = tn.Find(Value);
                if (ret != null)
                    return ret;
            }
            return null;
        }
        public static TreeNode Find(this TreeNode Node, string Value)
        {
            // The Value comparison is exact and case-sensitive. The first match in preorder wins,
            // and null means no node matched.
            if (Node.Value.Equals(Value))
                return Node;
            else
                return Node.ChildNodes.Find(Value);
        }

    }
}
