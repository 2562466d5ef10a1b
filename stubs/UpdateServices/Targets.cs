// Stand-in for the WSUS administration API: computer groups and computers, with only the members
// that WSUSManager calls. Every change is written back to the server's state file.
using System;
using System.Collections.Generic;

namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// A group, its parent's name (none for All Computers) and the ids of its member computers.
    /// </summary>
    public class ComputerTargetGroup : IComputerTargetGroup
    {
        public string Name { get; set; }
        public string Parent { get; set; }
        public List<string> ComputerIds { get; set; } = new List<string>();

        public ComputerTargetGroupCollection GetChildTargetGroups()
        {
            return new ComputerTargetGroupCollection(AdminProxy.Server.Groups.FindAll(group => group.Parent == Name));
        }

        public IComputerTargetGroup GetParentTargetGroup()
        {
            return AdminProxy.Server.Groups.Find(group => group.Name == Parent);
        }

        public ComputerTargetCollection GetComputerTargets()
        {
            return new ComputerTargetCollection(AdminProxy.Server.Computers.FindAll(computer => ComputerIds.Contains(computer.Id)));
        }

        public void AddComputerTarget(IComputerTarget computer)
        {
            if (!ComputerIds.Contains(computer.Id))
                ComputerIds.Add(computer.Id);
            AdminProxy.Server.Save();
        }

        public void RemoveComputerTarget(IComputerTarget computer)
        {
            ComputerIds.Remove(computer.Id);
            AdminProxy.Server.Save();
        }

        /// <summary>
        /// Deletes the group with its child groups; their computers stay registered.
        /// </summary>
        public void Delete()
        {
            foreach (IComputerTargetGroup child in GetChildTargetGroups())
                child.Delete();
            AdminProxy.Server.Groups.Remove(this);
            AdminProxy.Server.Save();
        }
    }

    /// <summary>
    /// A computer, when it last reported, and the installation state of each update on it.
    /// </summary>
    public class ComputerTarget : IComputerTarget
    {
        public string Id { get; set; }
        public string FullDomainName { get; set; }
        public DateTime LastReportedStatusTime { get; set; }
        public List<UpdateInstallationInfo> Updates { get; set; } = new List<UpdateInstallationInfo>();

        public void Delete()
        {
            AdminProxy.Server.Computers.Remove(this);
            foreach (ComputerTargetGroup group in AdminProxy.Server.Groups)
                group.ComputerIds.Remove(Id);
            AdminProxy.Server.Save();
        }

        public UpdateInstallationInfoCollection GetUpdateInstallationInfoPerUpdate()
        {
            return new UpdateInstallationInfoCollection(Updates);
        }
    }

    public class UpdateInstallationInfo : IUpdateInstallationInfo
    {
        public Guid UpdateId { get; set; }
        public UpdateInstallationState UpdateInstallationState { get; set; }
    }
}
