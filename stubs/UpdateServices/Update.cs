// Stand-in for the WSUS administration API: an update with its approvals, with only the members
// that WSUSManager calls. Every change is written back to the server's state file.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Microsoft.UpdateServices.Administration
{
    public class Update : IUpdate
    {
        public Guid UpdateId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public MsrcSeverity MsrcSeverity { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime ArrivalDate { get; set; }
        public string UpdateClassificationTitle { get; set; }
        public StringCollection AdditionalInformationUrls { get; set; } = new StringCollection();
        public StringCollection KnowledgebaseArticles { get; set; } = new StringCollection();
        public StringCollection ProductTitles { get; set; } = new StringCollection();
        public StringCollection Languages { get; set; } = new StringCollection();

        /// <summary>
        /// The ids of the updates this one supersedes.
        /// </summary>
        public List<Guid> Supersedes { get; set; } = new List<Guid>();
        public UninstallationBehavior UninstallationBehavior { get; set; } = new UninstallationBehavior();
        public InstallationBehavior InstallationBehavior { get; set; } = new InstallationBehavior();

        /// <summary>
        /// The licence text; null when the update has no licence agreement.
        /// </summary>
        public string LicenseText { get; set; }
        public bool RequiresLicenseAgreementAcceptance { get; set; }
        public bool Expired { get; set; }
        public bool Declined { get; set; }
        public List<Approval> Approvals { get; set; } = new List<Approval>();

        UpdateRevisionId IUpdate.Id
        {
            // The revision number is always 0 in this stub, whereas in WSUS the Id carries the
            // update's actual revision number alongside its UpdateId.
            get { return new UpdateRevisionId(UpdateId, 0); }
        }

        public bool IsSuperseded
        {
            get { return AdminProxy.Server.Updates.Exists(update => update.Supersedes.Contains(UpdateId)); }
        }

        public bool HasLicenseAgreement
        {
            get { return LicenseText != null; }
        }

        public UpdateCollection GetRelatedUpdates(UpdateRelationship relationship)
        {
            return new UpdateCollection(AdminProxy.Server.Updates.FindAll(other =>
                relationship == UpdateRelationship.UpdatesThatThisUpdateSupersedes
                    ? Supersedes.Contains(other.UpdateId)
                    : other.Supersedes.Contains(UpdateId)));
        }

        public StringCollection GetSupportedUpdateLanguages()
        {
            return Languages;
        }

        public LicenseAgreement GetLicenseAgreement()
        {
            return new LicenseAgreement { Text = LicenseText };
        }

        public void AcceptLicenseAgreement()
        {
            RequiresLicenseAgreementAcceptance = false;
            AdminProxy.Server.Save();
        }

        /// <summary>
        /// These Approve overloads return nothing in this stub, unlike the WSUS administration API,
        /// whose Approve returns the IUpdateApproval it creates for the group.
        /// </summary>
        public void Approve(UpdateApprovalAction action, IComputerTargetGroup targetGroup)
        {
            Approve(action, targetGroup, null);
        }

        public void Approve(UpdateApprovalAction action, IComputerTargetGroup targetGroup, DateTime deadline)
        {
            Approve(action, targetGroup, (DateTime?)deadline);
        }

        /// <summary>
        /// Replaces the group's approval; Install is refused while the licence needs accepting,
        /// Uninstall when the update can't be uninstalled.
        /// </summary>
        private void Approve(UpdateApprovalAction action, IComputerTargetGroup targetGroup, DateTime? deadline)
        {
            if (action == UpdateApprovalAction.Install && RequiresLicenseAgreementAcceptance)
                throw new InvalidOperationException("The licence agreement of " + Title + " must be accepted first");
            if (action == UpdateApprovalAction.Uninstall && !UninstallationBehavior.IsSupported)
                throw new InvalidOperationException(Title + " can't be uninstalled");
            Approvals.RemoveAll(approval => approval.Group == targetGroup.Name);
            Approvals.Add(new Approval { Group = targetGroup.Name, Action = action, Deadline = deadline });
            AdminProxy.Server.Save();
        }

        public void Decline()
        {
            Declined = true;
            AdminProxy.Server.Save();
        }
    }

    /// <summary>
    /// An update's approval for one group, with its deadline if any.
    /// </summary>
    public class Approval
    {
        public string Group;
        public UpdateApprovalAction Action;
        public DateTime? Deadline;
    }
}
