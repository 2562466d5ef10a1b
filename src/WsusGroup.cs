/*
 * Wraps a WSUS target group as a tree node named by the group's name, and answers structure
 * queries live from the server. Related groups and computers resolve to the shared nodes held by
 * WsusTree.Instance, looked up by name or Id, so no new wrappers are created here.
 */
using System.Collections.Generic;
using Microsoft.UpdateServices.Administration;

namespace WSUSManager
{
    class WsusGroup : GroupNode
    {
        private IComputerTargetGroup m_WsusGroup;

        public WsusGroup(IComputerTargetGroup wsusGroup)
            : base(wsusGroup.Name)
        {
            m_WsusGroup = wsusGroup;
        }

        public IComputerTargetGroup IComputerTargetGroup
        {
            get
            {
				return m_WsusGroup;
            }
        }

        public override GroupNode GetParent()
        {
            IComputerTargetGroup parent = m_WsusGroup.GetParentTargetGroup();
            return WsusTree.Instance.GetGroup(parent.Name);
        }

        /// <summary>
        /// Enumeration is deferred, so the server is queried only when the caller iterates.
        /// </summary>
        public override IEnumerable<GroupNode> GetChildGroups()
        {
            foreach (IComputerTargetGroup _group in m_WsusGroup.GetChildTargetGroups())
            {
                yield return WsusTree.Instance.GetGroup(_group.Name);
            }
        }

        public override IEnumerable<ComputerNode> GetChildComputers()
        {
            foreach (IComputerTarget _computer in m_WsusGroup.GetComputerTargets())
            {
                yield return WsusTree.Instance.GetComputer(_computer.Id);
            }
        }

        /// <summary>
        /// Ids are compared with ==, so the match is exact and case-sensitive; only direct members
        /// count, not computers in child groups.
        /// </summary>
        public override bool ContainsComputer(string computerName)
        {
            foreach (IComputerTarget _computer in m_WsusGroup.GetComputerTargets())
            {
                if (_computer.Id == computerName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only immediate child groups are checked, with an exact name match.
        /// </summary>
        public override bool ContainsGroup(string groupName)
        {
            foreach (IComputerTargetGroup _group in m_WsusGroup.GetChildTargetGroups())
            {
                if (_group.Name == groupName)
                {
                    return true;
                }
            }
            return false;
        }

        public override void Remove()
        {
            m_WsusGroup.Delete();
        }
    }
}
