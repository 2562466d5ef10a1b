// Stand-in for the WSUS administration API: the interfaces that WSUSManager names, with only the
// members it calls. WSUS is a server that commands other machines, so it is not rebuilt: one small
// class stands behind each interface (UpdateServer.cs, Targets.cs, Update.cs), over a state file.
using System;
using System.Collections.Specialized;

namespace Microsoft.UpdateServices.Administration
{
    public interface IUpdateServer
    {
        ComputerTargetGroupCollection GetComputerTargetGroups();
        IComputerTargetGroup CreateComputerTargetGroup(string name, IComputerTargetGroup parentGroup);
        IComputerTarget GetComputerTarget(string id);
        ComputerTargetCollection GetComputerTargets();
        IComputerTarget RegisterComputer(string fullDomainName);
        UpdateCollection GetUpdates();
        UpdateCollection GetUpdates(UpdateScope searchScope);
        IUpdate GetUpdate(UpdateRevisionId id);
        UpdateCategoryCollection GetUpdateCategories();
        IUpdateCategory GetUpdateCategory(Guid id);
        UpdateClassificationCollection GetUpdateClassifications();
        IUpdateClassification GetUpdateClassification(Guid id);
        IUpdateServerConfiguration GetConfiguration();
        ISubscription GetSubscription();
        ICleanupManager GetCleanupManager();
    }

    public interface IUpdateServerConfiguration
    {
        bool HostBinariesOnMicrosoftUpdate { get; set; }
        bool GetContentFromMU { get; set; }
        bool DownloadExpressPackages { get; set; }
        bool DownloadUpdateBinariesAsNeeded { get; set; }
        TargetingMode TargetingMode { get; set; }
        bool AllUpdateLanguagesEnabled { get; set; }
        StringCollection GetEnabledUpdateLanguages();
        void SetEnabledUpdateLanguages(StringCollection languages);
        UpdateServerConfigurationState GetUpdateServerConfigurationState();
        void Save();
    }

    public interface ISubscription
    {
        bool SynchronizeAutomatically { get; set; }
        TimeSpan SynchronizeAutomaticallyTimeOfDay { get; set; }
        int NumberOfSynchronizationsPerDay { get; set; }
        UpdateCategoryCollection GetUpdateCategories();
        void SetUpdateCategories(UpdateCategoryCollection categories);
        UpdateClassificationCollection GetUpdateClassifications();
        void SetUpdateClassifications(UpdateClassificationCollection classifications);
        ISynchronizationInfo GetLastSynchronizationInfo();
        void Save();
    }

    public interface ISynchronizationInfo
    {
        DateTime EndTime { get; }
    }

    public interface ICleanupManager
    {
        /// <summary>
        /// PerformCleanup returns nothing in this stub. The real ICleanupManager.PerformCleanup
        /// returns a CleanupResults that counts what it declined and removed.
        /// </summary>
        void PerformCleanup(CleanupScope scope);
    }

    public interface IUpdateCategory
    {
        Guid Id { get; }
    }

    public interface IUpdateClassification
    {
        Guid Id { get; }
    }

    public interface IComputerTargetGroup
    {
        string Name { get; }
        ComputerTargetGroupCollection GetChildTargetGroups();
        IComputerTargetGroup GetParentTargetGroup();
        ComputerTargetCollection GetComputerTargets();
        void AddComputerTarget(IComputerTarget computer);
        void RemoveComputerTarget(IComputerTarget computer);
        void Delete();
    }

    public interface IComputerTarget
    {
        string Id { get; }
        string FullDomainName { get; }
        void Delete();
        UpdateInstallationInfoCollection GetUpdateInstallationInfoPerUpdate();
    }

    public interface IUpdateInstallationInfo
    {
        Guid UpdateId { get; }
        UpdateInstallationState UpdateInstallationState { get; }
    }

    public interface IUpdate
    {
        UpdateRevisionId Id { get; }
        string Title { get; }
        string Description { get; }
        MsrcSeverity MsrcSeverity { get; }
        DateTime CreationDate { get; }
        string UpdateClassificationTitle { get; }
        StringCollection AdditionalInformationUrls { get; }
        StringCollection KnowledgebaseArticles { get; }
        StringCollection ProductTitles { get; }
        bool IsSuperseded { get; }
        UpdateCollection GetRelatedUpdates(UpdateRelationship relationship);
        StringCollection GetSupportedUpdateLanguages();
        UninstallationBehavior UninstallationBehavior { get; }
        InstallationBehavior InstallationBehavior { get; }
        bool HasLicenseAgreement { get; }
        LicenseAgreement GetLicenseAgreement();
        bool RequiresLicenseAgreementAcceptance { get; }
        void AcceptLicenseAgreement();
        /// <summary>
        /// Both Approve overloads return nothing here. The real IUpdate.Approve returns the
        /// IUpdateApproval it created.
        /// </summary>
        void Approve(UpdateApprovalAction action, IComputerTargetGroup targetGroup);
        void Approve(UpdateApprovalAction action, IComputerTargetGroup targetGroup, DateTime deadline);
        void Decline();
    }
}
