/*
 * Wraps a WSUS computer target as a tree node named by the target's Id, and removes it either from
 * the server or from one group.
 */
using Microsoft.UpdateServices.Administration;

namespace WSUSManager
{
    class WsusComputer : ComputerNode
    {
        private IComputerTarget m_Computer;
        public WsusComputer(IComputerTarget computer)
            : base(computer.Id)
        {
            m_Computer = computer;
        }

        public IComputerTarget IComputerTarget
        {
            get
            {
                return m_Computer;
            }
        }

        public override void Remove()
        {
            m_Computer.Delete();
        }

        /// <summary>
        /// The parent must be a WsusGroup, or the cast throws.
        /// </summary>
        public override void RemoveFromParent(GroupNode parent)
        {
            ((WsusGroup)parent).IComputerTargetGroup.RemoveComputerTarget(m_Computer);
        }
    }
}
