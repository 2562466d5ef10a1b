/*
 * Holds a tree of group and computer nodes with name indexes: the constructor stores the root and
 * then asks the derived class to build the group and computer dictionaries that the lookup methods
 * read.
 */
using System.Collections.Generic;

namespace WSUSManager
{
    /// <summary>
    /// This is supposed to help some day when we will allow config to be chanced dynamically.
    /// </summary>
    internal abstract class PatchTree
    {
        protected Dictionary<string, GroupNode> m_Groups;
        protected Dictionary<string, ComputerNode> m_Computers;
        protected GroupNode m_Root;

        /// <summary>
        /// m_Root is set first so the overrides can read it; they run before any derived
        /// constructor body, so they cannot rely on fields that body sets.
        /// </summary>
        protected PatchTree(GroupNode root)
        {
            m_Root = root;
            m_Groups = PopulateGroups();
            m_Computers = PopulateComputers();
        }

        protected abstract Dictionary<string, GroupNode> PopulateGroups();
        protected abstract Dictionary<string, ComputerNode> PopulateComputers();

        public GroupNode Root
        {
            get { return m_Root; }
        }

        /// <summary>
        /// Returns null for an unknown name instead of throwing.
        /// </summary>
        public GroupNode GetGroup(string groupName)
        {
            if (!m_Groups.ContainsKey(groupName))
            {
                return null;
            }
            return m_Groups[groupName];
        }
        public ComputerNode GetComputer(string computerName)
        {
            if (!m_Computers.ContainsKey(computerName))
            {
                return null;
            }
            return m_Computers[computerName];
        }
        public IEnumerable<ComputerNode> GetComputers()
        {
            foreach (ComputerNode computer in m_Computers.Values)
                yield return computer;
        }
    }
}
