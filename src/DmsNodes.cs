/*
 * Defines two in-memory tree nodes built on the framework's group and computer node types. The
 * group node keeps a parent, a group type and public lists of child groups and computers, and the
 * traversal overrides hand those lists back directly. The computer node keeps the same parent and
 * type. Removal on either node throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Xml.XPath;

using Microsoft.UpdateServices.Administration;

using com.branovik.agent.framework;
using com.branovik.agent.framework.serverproxy;
using com.branovik.agent.framework.AssetDiscovery;

namespace WSUSManager
{
	internal class DMSNode : GroupNode
	{
		/// <summary>
		/// Callers fill these public lists directly. GetChildGroups and GetChildComputers return
		/// these same list objects rather than copies, so an enumeration already handed out sees
		/// later additions, and adding while it is being enumerated throws.
		/// </summary>
		public List<GroupNode> children = new List<GroupNode>();
		public List<ComputerNode> devices = new List<ComputerNode>();
    
		private GroupNode parent;
		private SystemNode.GroupType type;
		
		public DMSNode(string name, SystemNode.GroupType type, GroupNode parent) : base(name)
		{
			this.parent = parent;
			this.type = type;
		}

		#region public methods
		public SystemNode.GroupType GetGroupType()
		{
			return type;
		}

		public override GroupNode GetParent()
		{
			return parent;
		}

		public override IEnumerable<GroupNode> GetChildGroups()
		{
			return (children);
		}
        
		public override IEnumerable<ComputerNode> GetChildComputers()
		{
			return (devices);
		}

		public override void Remove()
		{
			throw new Exception("The method or operation is not implemented.");
		}
        
		#endregion

	}

	internal class DeviceNode : ComputerNode
	{
		private GroupNode parent;
		private SystemNode.GroupType type;

		public DeviceNode(string name, SystemNode.GroupType type, GroupNode parent) : base(name)
		{
			this.parent = parent;
			this.type = type;
		}

		#region public methods

		public override void Remove()
		{
			throw new Exception("The method or operation is not implemented.");
		}
        
		public override void RemoveFromParent(GroupNode parent)
		{
			throw new Exception("The method or operation is not implemented.");
		}
		#endregion

	}
}
