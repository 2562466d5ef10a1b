/*
 * Defines the node types of a group and computer tree: a named node base, groups that list child
 * groups and computers, and leaf computers. Derived classes supply parents, children and removal;
 * the shared code here only walks those lists.
 */
using System;
using System.Collections.Generic;

namespace WSUSManager
{
    internal abstract class TreeNode
    {
        protected string m_Name;
        protected TreeNode(string Name)
        {
            m_Name = Name;
        }
        public String Name
        {
            get { return m_Name; }
        }

        public abstract IEnumerable<TreeNode> GetChildren();

        public abstract void Remove();
        
        public override string ToString()
        {
            return m_Name;
        }
    }

    internal abstract class GroupNode : TreeNode
    {
        protected GroupNode(string Name) 
            : base(Name) { }

        public abstract GroupNode GetParent();
        public abstract IEnumerable<GroupNode> GetChildGroups();
        public abstract IEnumerable<ComputerNode> GetChildComputers();

        /// <summary>
        /// Checks only direct child groups, by exact case-sensitive name; a nested group is not
        /// found.
        /// </summary>
        public virtual bool ContainsGroup(string groupName)
        {
            foreach (GroupNode child in GetChildGroups())
            {
                if (child.Name == groupName)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Uses the same direct-children, case-sensitive match as ContainsGroup, over child
        /// computers.
        /// </summary>
        public virtual bool ContainsComputer(string computerName)
        {
            foreach (ComputerNode child in GetChildComputers())
            {
                if (child.Name == computerName)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Yields all child groups first, then all child computers, reading both lazily from the
        /// abstract lists.
        /// </summary>
        public override IEnumerable<TreeNode> GetChildren()
        {
            foreach (GroupNode group in GetChildGroups())
                yield return group;
            foreach (ComputerNode computer in GetChildComputers())
                yield return computer;
        }
    }

    internal abstract class ComputerNode : TreeNode
    {
        protected ComputerNode(string Name)
            : base(Name) { }

        /// <summary>
        /// Computers are leaves, so this yields nothing.
        /// </summary>
        public override IEnumerable<TreeNode> GetChildren()
        {
            yield break;
        }
        public abstract void RemoveFromParent(GroupNode parent);
    }
}
