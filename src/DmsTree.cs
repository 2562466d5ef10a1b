using System.Collections.Generic;
using com.branovik.agent.framework.serverproxy;

namespace WSUSManager
{
    /// <summary>
    /// DMS implementation of PatchTree
    /// </summary>
    class DmsTree : PatchTree
    {
        /// <summary>
        /// Create a tree from root node
        /// </summary>
        /// <param name="root">root node</param>
        public DmsTree(GroupNode root)
            : base(root)
        {
            // The root is registered before recursion. Children whose names are already present
            // are skipped, so the first node seen with a given name wins.
            m_Groups.Add(root.Name, root);
            this.Populate(root);
        }

        /// <summary>
        /// Returns an empty dictionary because computers are loaded at the construction time
        /// </summary>
        /// <returns>empty list</returns>
        protected override Dictionary<string, ComputerNode> PopulateComputers()
        {
            Dictionary<string, ComputerNode> computers = new Dictionary<string, ComputerNode>();
            return computers;
        }

        /// <summary>
        /// Returns an empty dictionary because groups are loaded at the construction time
        /// </summary>
        /// <returns>empty list</returns>
        protected override Dictionary<string, GroupNode> PopulateGroups()
        {
            Dictionary<string, GroupNode> groups = new Dictionary<string, GroupNode>();
            return groups;
        }

        /// <summary>
        /// Populate the tree from the root node
        /// </summary>
        /// <param name="node">root node</param>
        private void Populate(GroupNode node)
        {
            // node is a group node and has been allocated, use its inner dictionaries
            foreach (ComputerNode c in node.GetChildComputers())
                if (!m_Computers.ContainsKey(c.Name))
                    m_Computers.Add(c.Name, c);

            foreach (GroupNode g in node.GetChildGroups())
            {
                if (!m_Groups.ContainsKey(g.Name))
                    m_Groups.Add(g.Name, g);

                this.Populate(g);
            }
        }

        /// <summary>
        /// Make the dms tree
        /// </summary>
        /// <returns></returns>
        public static DmsTree MakeDmsTree(T_Config config)
        {
            // The whole tree is built from the console config by SystemNode, and "System" is the
            // root's name.
            SystemNode root = new SystemNode("System", config);
            return new DmsTree(root);
        }
    }
}
