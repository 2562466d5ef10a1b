// Stand-in for the WSUS administration API: its value types, collections, enums and exceptions,
// with only the members and values that WSUSManager and the state file need.
using System;
using System.Collections.Generic;

namespace Microsoft.UpdateServices.Administration
{
    public class UpdateCollection : List<IUpdate>
    {
        public UpdateCollection(IEnumerable<IUpdate> updates) : base(updates) { }
    }

    public class ComputerTargetCollection : List<IComputerTarget>
    {
        public ComputerTargetCollection(IEnumerable<IComputerTarget> computers) : base(computers) { }
    }

    public class ComputerTargetGroupCollection : List<IComputerTargetGroup>
    {
        public ComputerTargetGroupCollection(IEnumerable<IComputerTargetGroup> groups) : base(groups) { }
    }

    public class UpdateCategoryCollection : List<IUpdateCategory>
    {
        public UpdateCategoryCollection(IEnumerable<IUpdateCategory> categories) : base(categories) { }
    }

    public class UpdateClassificationCollection : List<IUpdateClassification>
    {
        public UpdateClassificationCollection(IEnumerable<IUpdateClassification> classifications) : base(classifications) { }
    }

    public class UpdateInstallationInfoCollection : List<IUpdateInstallationInfo>
    {
        public UpdateInstallationInfoCollection(IEnumerable<IUpdateInstallationInfo> infos) : base(infos) { }
    }

    /// <summary>
    /// Names an update; the stand-in keeps no revisions, so the revision number is not kept.
    /// </summary>
    public class UpdateRevisionId
    {
        /// <summary>
        /// The stub keeps only the update id and ignores the revision number, unlike WSUS, whose
        /// UpdateRevisionId also keeps it as RevisionNumber. So every revision of an update names
        /// the same update here.
        /// </summary>
        public UpdateRevisionId(Guid updateId, int revisionNumber)
        {
            UpdateId = updateId;
        }

        public Guid UpdateId { get; private set; }
    }

    /// <summary>
    /// Which updates GetUpdates gives: those that arrived in [FromArrivalDate, ToArrivalDate].
    /// </summary>
    public class UpdateScope
    {
        public DateTime FromArrivalDate { get; set; } = DateTime.MinValue;
        public DateTime ToArrivalDate { get; set; } = DateTime.MaxValue;
    }

    public class CleanupScope
    {
        public bool CleanupObsoleteComputers { get; set; }
        public bool CleanupObsoleteUpdates { get; set; }
        public bool CleanupUnneededContentFiles { get; set; }
        public bool CompressUpdates { get; set; }
        public bool DeclineExpiredUpdates { get; set; }
        public bool DeclineSupersededUpdates { get; set; }
    }

    public class UninstallationBehavior
    {
        public bool IsSupported { get; set; }
    }

    public class InstallationBehavior
    {
        public bool CanRequestUserInput { get; set; }
        public RebootBehavior RebootBehavior { get; set; }
        public InstallationImpact Impact { get; set; }
    }

    public class LicenseAgreement
    {
        public string Text { get; set; }
    }

    public class SynchronizationInfo : ISynchronizationInfo
    {
        public DateTime EndTime { get; set; }
    }

    public enum UpdateApprovalAction { Install, Uninstall, NotApproved }

    public enum UpdateInstallationState { Unknown, NotApplicable, NotInstalled, Downloaded, Installed, Failed, InstalledPendingReboot }

    public enum TargetingMode { Client, Server }

    public enum InstallationImpact { Normal, Minor, RequiresExclusiveHandling }

    public enum RebootBehavior { NeverReboots, AlwaysRequiresReboot, CanRequestReboot }

    public enum UpdateRelationship { UpdatesThatSupersedeThisUpdate, UpdatesThatThisUpdateSupersedes }

    public enum MsrcSeverity { Unspecified, Low, Moderate, Important, Critical }

    /// <summary>
    /// Ready and Idle are one value here: the server is processing nothing.
    /// </summary>
    public enum UpdateServerConfigurationState { Ready, Idle = Ready, Processing }

    public class WsusObjectAlreadyExistsException : Exception
    {
        public WsusObjectAlreadyExistsException(string message) : base(message) { }
    }

    public class WsusObjectNotFoundException : Exception
    {
        public WsusObjectNotFoundException(string message) : base(message) { }
    }

    public class WsusInvalidDataException : Exception
    {
        public WsusInvalidDataException(string message) : base(message) { }
    }
}
