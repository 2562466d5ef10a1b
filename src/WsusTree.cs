/*
 * Mirrors an image PatchTree onto the WSUS server, under a "System" group below "All Computers". A
 * single lazily created instance loads that root, and the base tree fills its group and computer
 * maps, keyed by group name and computer Id, through PopulateGroups and PopulateComputers.
 * Synchronize snapshots the server's computers, removes local memberships missing from the image,
 * then creates image groups and computers missing locally.
 */
using System;
using System.Collections.Generic;
using Microsoft.UpdateServices.Administration;

namespace WSUSManager
{
    class WsusTree : PatchTree
    {
        private static readonly object _syncRoot = new object();

        private const string GroupNameAlreadyExistsError = "A group with that name already exists";

        private static WsusTree _Instance;
        /// <summary>
        /// This is shared by all callers because it is static. GetAllComputers refreshes it at the
        /// start of each Synchronize, and GetFullComputerName reads it.
        /// </summary>
        private static ComputerTargetCollection AvailableComputers = null;

        /// <summary>
        /// It is reset to true on each Synchronize and set false only when adding a group fails.
        /// Once it is false, AdditionSweep stops descending.
        /// </summary>
        private bool _currentSynchResult = true;

        private WsusTree(WsusGroup root)
            : base(root)
        {
        }


        /// <summary>
        /// The outer null test skips the lock once the tree is loaded; the inner test stops two
        /// threads that both saw null from loading twice. LoadFromServer assigns _Instance itself,
        /// so if it throws, _Instance stays null and the next access retries.
        /// </summary>
        public static WsusTree Instance
        {
            get
            {
                

                if (_Instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_Instance == null)
                        {
                            WsusTree.LoadFromServer();
                        }
                    }
                }
                return _Instance;
            }
        }

        /// <summary>
        /// Finds "All Computers" and its child "System", creating System when absent. A newly
        /// created System gets every server update marked NotApproved; a failure on one update is
        /// swallowed so the rest still get marked.
        /// </summary>
        public static void LoadFromServer()
        {
            IComputerTargetGroup root = null;
            foreach (IComputerTargetGroup group in Wsus.Server.GetComputerTargetGroups())
            {
                if (group.Name == "All Computers")
                {
                    root = group;
                    break;
                }
            }
            if (root == null)
            {
                throw new Exception("All Computers group not found : ");
            }

            IComputerTargetGroup sysGroup = null;
            foreach (IComputerTargetGroup group in root.GetChildTargetGroups())
            {
                if (group.Name == "System")
                {
                    sysGroup = group;
                    break;
                }
            }

            if (sysGroup == null)
            {
                sysGroup = Wsus.Server.CreateComputerTargetGroup("System", root);
                UpdateCollection updates = Wsus.Server.GetUpdates();
                foreach (IUpdate update in updates)
                {
                    try
                    {
                        update.Approve(UpdateApprovalAction.NotApproved, sysGroup);
                    }
                    catch
                    {
                    }
                }
            }    
                
            _Instance = new WsusTree(new WsusGroup(sysGroup));
        }

        /// <summary>
        /// Asks the server rather than the local maps, and returns false when the lookup returns
        /// null or throws.
        /// </summary>
        public bool TreeContainsComputer(string Id)
        {
            bool rtnVal = true;

            try
            {
                IComputerTarget comp = Wsus.Server.GetComputerTarget(Id);
                if (comp == null)
                {
                    rtnVal = false;
                }
            }
            catch (Exception)
            {
                rtnVal = false;
            }

            return rtnVal;
        }

        /// <summary>
        /// The snapshot must exist before AdditionSweep resolves full names, and deletions run
        /// before additions. errorMsg keeps the last failure, but only group failures make the
        /// result false.
        /// </summary>
        public bool Synchronize(PatchTree imageTree, ref string errorMsg)
        {
            //reset the current synch result for this run
            _currentSynchResult = true;
            GetAllComputers();
            DeletionSweep(m_Root, imageTree);
            AdditionSweep(imageTree.Root, ref errorMsg);
            // A stored group configuration error is cleared only when this run left no message, or
            // "Success" in any letter case.
            if (string.IsNullOrEmpty(errorMsg) ||
                string.Equals(errorMsg, "Success", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrEmpty(WSUSServerErrors.Instance.GroupConfigError))
                {
                    WSUSServerErrors.Instance.GroupConfigError = null;
                }
            }
            return _currentSynchResult;
        }

        /// <summary>
        /// A group whose name is missing from the image is emptied without further recursion.
        /// Otherwise each computer absent from the image group is taken out of this group, but not
        /// deleted from the server.
        /// </summary>
        private void DeletionSweep(GroupNode currentLocalNode, PatchTree imageTree)
        {
            GroupNode currentImageGroup = imageTree.GetGroup(currentLocalNode.Name);
            if (currentImageGroup == null) // If we can't find the group in the image,
                // delete it and everything it contains, e.g. don't recurse
            {
                DeleteGroupOverride(currentLocalNode);
            }
            else
            {
                foreach (ComputerNode computer in currentLocalNode.GetChildComputers())
                {
                    if (!currentImageGroup.ContainsComputer(computer.Name))
                    {
                        computer.RemoveFromParent(currentLocalNode);
                        if (WsusCommandsManager.Logger.IsDebugEnabled)
                        {
                            WsusCommandsManager.Logger.DebugFormat("Computer {0} was deleted", computer.Name);
                        }
                    }
                }
                // Child groups absent from the image are emptied; those present are swept
                // recursively, so the walk covers only the part shared with the image.
                foreach (GroupNode group in currentLocalNode.GetChildGroups())
                {
                    if (!currentImageGroup.ContainsGroup(group.Name)) // Group not in image
                    {
                        DeleteGroupOverride(group);
                    }
                    else
                    {
                        DeletionSweep(group, imageTree);
                    }
                }
            }
        }

        /// <summary>
        /// Recursively takes every computer out of this group and its descendants, but deletes no
        /// group on the server. It then counts the remaining child groups and logs a warning only
        /// when there are none.
        /// </summary>
        private void DeleteGroupOverride(GroupNode currentLocalNode)
        {
            foreach (var computer in currentLocalNode.GetChildComputers())
            {
                computer.RemoveFromParent(currentLocalNode);
                if (WsusCommandsManager.Logger.IsDebugEnabled)
                {
                    WsusCommandsManager.Logger.DebugFormat("DeleteGroupOverride: Computer {0} was deleted", computer.Name);
                }
            }
            foreach (var group in currentLocalNode.GetChildGroups())
            {
                DeleteGroupOverride(group);
            }
            int hasChild = 0;
            foreach (var group in currentLocalNode.GetChildGroups())
            {
                hasChild++;
            }
            if (hasChild == 0 && WsusCommandsManager.Logger.IsWarnEnabled)
            {
                WsusCommandsManager.Logger.WarnFormat("DeleteGroupOverride: Group {0} delete skip due to microsoft issue", currentLocalNode.Name);
            }
        }

        /// <summary>
        /// Finds the local group with the image group's name and adds image computers it lacks that
        /// the server knows. It then creates missing child groups and recurses into each; a child
        /// is reached only after AddGroup has put it in m_Groups.
        /// </summary>
        private void AdditionSweep(GroupNode currentImageGroup, ref string errorMsg)
        {
            WsusGroup localGroup = (WsusGroup)GetGroup(currentImageGroup.Name);
            foreach (var computer in currentImageGroup.GetChildComputers())
            {
                // If a new computer is assigned to a group thats not in the tree, it won't be added.
                // The next heart beat will cause the group to be added, the second synch cycle will then add the computer
                if (!localGroup.ContainsComputer(computer.Name) && TreeContainsComputer(computer.Name))
                {
                    try
                    {
                        AddComputer(computer.Name, localGroup);
                        if (WsusCommandsManager.Logger.IsDebugEnabled)
                        {
                            WsusCommandsManager.Logger.DebugFormat("Computer {0} added to group {1}",
                                               computer.Name, localGroup.Name);
                        }
                    }
                    catch (Exception e)
                    {
                        // A computer failure records the message but leaves _currentSynchResult
                        // true, so the sweep goes on and a later failure can overwrite this
                        // message.
                        errorMsg =
                            String.Format(
                                "Computer {0} cannot be added to group {1} - exception : {2}",
                                computer.Name, localGroup.Name, e.Message);
                    }
                }
            }

            foreach (GroupNode group in currentImageGroup.GetChildGroups())
            {
                if (!localGroup.ContainsGroup(group.Name))
                {
                    try
                    {
                        AddGroup(group.Name, localGroup);
                        if (WsusCommandsManager.Logger.IsDebugEnabled)
                        {
                            WsusCommandsManager.Logger.DebugFormat("Group {0} added to group {1}",
                                               group.Name, localGroup.Name);
                        }
                    }
                    catch (Exception e)
                    {
                        // After this, the check below skips recursion for this child and every
                        // later one.
                        _currentSynchResult = false;
                        errorMsg =
                                String.Format("Group {0} cannot be added to group {1} - exception : {2}",
                                              group.Name, localGroup.Name, e.Message);
                        // Only a duplicate-name failure is stored as the group configuration
                        // error.
                        if (!string.IsNullOrEmpty(errorMsg) && errorMsg.IndexOf(GroupNameAlreadyExistsError) > -1)
                        {
                            WSUSServerErrors.Instance.GroupConfigError = errorMsg;
                        }
                    }
                }

                if (_currentSynchResult)
                {
                    AdditionSweep(group, ref errorMsg);
                }
            }
        }

        /// <summary>
        /// Every descendant of System is collected and wrapped, and the root is added separately as
        /// "System" because the recursion starts at its children. A name used by two groups makes
        /// Dictionary.Add throw.
        /// </summary>
        protected override Dictionary<string, GroupNode> PopulateGroups()
        {
            var groups = new Dictionary<string, IComputerTargetGroup>();
            // Have to enumerate the groups manually, because Microsoft decided that
            // the computer target groups in the UpdateServer object shouldn't be
            // able to use LINQ and can't be assigned to a dictionary

            // For every group that's not the root.
            PopulateChildGroups(((WsusGroup)m_Root).IComputerTargetGroup, groups);

            // Now, create a local WsusGroup object for each of the IComputerTargetGroup objects we just discovered
            var localGroups = new Dictionary<string, GroupNode>();
            foreach (string key in groups.Keys)
            {
                localGroups.Add(key, new WsusGroup(groups[key]));
            }
            // The local root gets added separately
            localGroups.Add("System", m_Root);
            return localGroups;
        }

        private void PopulateChildGroups(IComputerTargetGroup parent, Dictionary<string, IComputerTargetGroup> children)
        {
            // Have to enumerate the groups manually, because Microsoft decided that
            // the computer target groups in the UpdateServer object shouldn't be
            // able to use LINQ and can't be assigned to a dictionary
            ComputerTargetGroupCollection groups = parent.GetChildTargetGroups();
            foreach (IComputerTargetGroup child in groups)
            {
                children.Add(child.Name, child);
                PopulateChildGroups(child, children);
            }
        }

        /// <summary>
        /// This visits m_Groups, so it must run after the group map is filled. A computer in
        /// several groups gets a single node, from the first group seen.
        /// </summary>
        protected override Dictionary<string, ComputerNode> PopulateComputers()
        {
            var computers = new Dictionary<string, ComputerNode>();

            // Have to enumerate the computers manually, because Microsoft decided that
            // the computer target groups in the UpdateServer object shouldn't be
            // able to use LINQ and can't be assigned to a dictionary
            foreach (var group in m_Groups.Values)
            {
                var array = ((WsusGroup) group).IComputerTargetGroup.GetComputerTargets();

                foreach (IComputerTarget computer in array)
                {
                    if (!computers.ContainsKey(computer.Id))
                    {
                        computers.Add(computer.Id, new WsusComputer(computer));
                    }
                }
            }

            return computers;
        }

        protected void GetAllComputers()
        {
            AvailableComputers = Wsus.Server.GetComputerTargets();
        }

        /// <summary>
        /// Matches the Id case-insensitively and returns that target's FullDomainName. With no
        /// snapshot or no match, the Id comes back unchanged, so "pc01" stays "pc01".
        /// </summary>
        private string GetFullComputerName(string computerID)
        {
            if (AvailableComputers != null)
            {
                foreach (IComputerTarget computer in AvailableComputers)
                {

                    if (computer.Id.Equals(computerID, StringComparison.OrdinalIgnoreCase))
                    {
                        return computer.FullDomainName;
                    }
                }
            }

            return computerID;

        }

        /// <summary>
        /// An unknown Id is registered under its full domain name and cached under the original Id,
        /// while a cached Id reuses its target. Either way the target then joins the parent group.
        /// </summary>
        protected void AddComputer(string computerName, WsusGroup parent)
        {
            IComputerTarget computer = null;
            if (!m_Computers.ContainsKey(computerName))
            {
                var id = computerName;
                computerName = GetFullComputerName(computerName);
                try
                {
                    computer = Wsus.Server.RegisterComputer(computerName);
                }
                catch (WsusObjectAlreadyExistsException )
                {
                    computer = Wsus.Server.GetComputerTarget(id);
                }
                catch (Exception)
                {
                    throw;
                }
                m_Computers.Add(id, new WsusComputer(computer));
            }
            else
            {
                computer = ((WsusComputer) m_Computers[computerName]).IComputerTarget;
            }

            parent.IComputerTargetGroup.AddComputerTarget(computer);
        }

        /// <summary>
        /// Any group with this name is deleted from the server and the map before a fresh one is
        /// created under parent, so the name moves rather than appearing twice.
        /// </summary>
        protected void AddGroup(string groupName, WsusGroup parent)
        {
            WsusGroup exists = (WsusGroup) GetGroup(groupName);
            if (exists != null)
            {
                exists.Remove();
                m_Groups.Remove(groupName);
            }
            IComputerTargetGroup newGroup = Wsus.Server.CreateComputerTargetGroup(groupName,
                                                                                  parent.IComputerTargetGroup);
            m_Groups.Add(groupName, new WsusGroup(newGroup));
        }
    }
}
