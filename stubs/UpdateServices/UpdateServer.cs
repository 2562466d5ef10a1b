// Stand-in for the WSUS administration API: the server, its configuration, subscription and
// cleanup, with only the members that WSUSManager calls. One server per process, whatever name and
// port are asked for; its state is read from wsus.xml in the current directory when it is first
// connected and written back there after every change.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Microsoft.UpdateServices.Administration
{
    public static class AdminProxy
    {
        private static readonly Lazy<UpdateServer> s_Server = new Lazy<UpdateServer>(UpdateServer.Load);

        internal static UpdateServer Server { get { return s_Server.Value; } }

        public static IUpdateServer GetUpdateServer()
        {
            return Server;
        }

        public static IUpdateServer GetUpdateServer(string serverName, bool useSecureConnection, int portNumber)
        {
            return Server;
        }
    }

    /// <summary>
    /// The server's whole state, as XmlSerializer keeps it in wsus.xml.
    /// </summary>
    [XmlRoot("Wsus")]
    public class UpdateServer : IUpdateServer
    {
        private const string StateFile = "wsus.xml";
        private static readonly XmlSerializer s_Serializer = new XmlSerializer(typeof(UpdateServer));
        private string m_Path;

        public List<ComputerTargetGroup> Groups = new List<ComputerTargetGroup>();
        public List<ComputerTarget> Computers = new List<ComputerTarget>();
        public List<Update> Updates = new List<Update>();
        public List<CatalogEntry> Products = new List<CatalogEntry>();
        public List<CatalogEntry> Classifications = new List<CatalogEntry>();
        public UpdateServerConfiguration Configuration = new UpdateServerConfiguration();
        public Subscription Subscription = new Subscription();

        internal static UpdateServer Load()
        {
            string path = Path.GetFullPath(StateFile);
            UpdateServer server;
            if (File.Exists(path))
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    server = (UpdateServer)s_Serializer.Deserialize(stream);
                }
            }
            else
            {
                server = new UpdateServer();
                server.Groups.Add(new ComputerTargetGroup { Name = "All Computers" });
                server.Groups.Add(new ComputerTargetGroup { Name = "Unassigned Computers", Parent = "All Computers" });
            }
            server.m_Path = path;
            return server;
        }

        internal void Save()
        {
            lock (this)
            {
                using (FileStream stream = File.Create(m_Path))
                {
                    s_Serializer.Serialize(stream, this);
                }
            }
        }

        #region IUpdateServer

        public ComputerTargetGroupCollection GetComputerTargetGroups()
        {
            return new ComputerTargetGroupCollection(Groups);
        }

        public IComputerTargetGroup CreateComputerTargetGroup(string name, IComputerTargetGroup parentGroup)
        {
            if (Groups.Exists(group => group.Name == name))
                throw new WsusObjectAlreadyExistsException("A group with that name already exists: " + name);
            ComputerTargetGroup created = new ComputerTargetGroup { Name = name, Parent = parentGroup.Name };
            Groups.Add(created);
            Save();
            return created;
        }

        public IComputerTarget GetComputerTarget(string id)
        {
            return Find(Computers, computer => computer.Id == id, id);
        }

        public ComputerTargetCollection GetComputerTargets()
        {
            return new ComputerTargetCollection(Computers);
        }

        public IComputerTarget RegisterComputer(string fullDomainName)
        {
            if (Computers.Exists(computer => computer.FullDomainName == fullDomainName))
                throw new WsusObjectAlreadyExistsException("A computer with that name already exists: " + fullDomainName);
            ComputerTarget registered = new ComputerTarget
            {
                Id = Guid.NewGuid().ToString(),
                FullDomainName = fullDomainName,
                LastReportedStatusTime = DateTime.UtcNow
            };
            Computers.Add(registered);
            Save();
            return registered;
        }

        public UpdateCollection GetUpdates()
        {
            return GetUpdates(new UpdateScope());
        }

        public UpdateCollection GetUpdates(UpdateScope searchScope)
        {
            DateTime from = searchScope.FromArrivalDate.ToUniversalTime();
            DateTime to = searchScope.ToArrivalDate.ToUniversalTime();
            return new UpdateCollection(Updates.FindAll(update => update.ArrivalDate.ToUniversalTime() >= from
                                                                  && update.ArrivalDate.ToUniversalTime() <= to));
        }

        public IUpdate GetUpdate(UpdateRevisionId id)
        {
            return Find(Updates, update => update.UpdateId == id.UpdateId, id.UpdateId);
        }

        public UpdateCategoryCollection GetUpdateCategories()
        {
            return new UpdateCategoryCollection(Products);
        }

        public IUpdateCategory GetUpdateCategory(Guid id)
        {
            return Find(Products, product => product.Id == id, id);
        }

        public UpdateClassificationCollection GetUpdateClassifications()
        {
            return new UpdateClassificationCollection(Classifications);
        }

        public IUpdateClassification GetUpdateClassification(Guid id)
        {
            return Find(Classifications, classification => classification.Id == id, id);
        }

        public IUpdateServerConfiguration GetConfiguration()
        {
            return Configuration.Copy();
        }

        public ISubscription GetSubscription()
        {
            return Subscription.Copy();
        }

        public ICleanupManager GetCleanupManager()
        {
            return new CleanupManager();
        }

        #endregion

        private static T Find<T>(List<T> items, Predicate<T> match, object id)
        {
            T found = items.Find(match);
            if (found == null)
                throw new WsusObjectNotFoundException(typeof(T).Name + " not found: " + id);
            return found;
        }
    }

    /// <summary>
    /// A product or a classification of the catalogue. The server hands out these very objects, so
    /// that Remove on a collection finds them.
    /// </summary>
    public class CatalogEntry : IUpdateCategory, IUpdateClassification
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
    }

    /// <summary>
    /// A copy of the server's configuration that only Save writes back.
    /// </summary>
    public class UpdateServerConfiguration : IUpdateServerConfiguration
    {
        public bool HostBinariesOnMicrosoftUpdate { get; set; }
        public bool GetContentFromMU { get; set; }
        public bool DownloadExpressPackages { get; set; }
        public bool DownloadUpdateBinariesAsNeeded { get; set; }
        public TargetingMode TargetingMode { get; set; }
        public bool AllUpdateLanguagesEnabled { get; set; }
        public StringCollection EnabledUpdateLanguages { get; set; } = new StringCollection();
        public UpdateServerConfigurationState State { get; set; }

        public StringCollection GetEnabledUpdateLanguages()
        {
            return Copy(EnabledUpdateLanguages);
        }

        public void SetEnabledUpdateLanguages(StringCollection languages)
        {
            EnabledUpdateLanguages = Copy(languages);
        }

        public UpdateServerConfigurationState GetUpdateServerConfigurationState()
        {
            return State;
        }

        public void Save()
        {
            AdminProxy.Server.Configuration = Copy();
            AdminProxy.Server.Save();
        }

        internal UpdateServerConfiguration Copy()
        {
            UpdateServerConfiguration copy = (UpdateServerConfiguration)MemberwiseClone();
            copy.EnabledUpdateLanguages = Copy(EnabledUpdateLanguages);
            return copy;
        }

        private static StringCollection Copy(StringCollection languages)
        {
            StringCollection copy = new StringCollection();
            foreach (string language in languages)
                copy.Add(language);
            return copy;
        }
    }

    /// <summary>
    /// A copy of the server's subscription that only Save writes back.
    /// </summary>
    public class Subscription : ISubscription
    {
        public bool SynchronizeAutomatically { get; set; }

        [XmlIgnore]
        public TimeSpan SynchronizeAutomaticallyTimeOfDay { get; set; }

        [XmlElement("SynchronizeAutomaticallyTimeOfDay")]
        public string TimeOfDay
        {
            get { return SynchronizeAutomaticallyTimeOfDay.ToString(); }
            set { SynchronizeAutomaticallyTimeOfDay = TimeSpan.Parse(value); }
        }

        public int NumberOfSynchronizationsPerDay { get; set; }
        public List<Guid> Products { get; set; } = new List<Guid>();
        public List<Guid> Classifications { get; set; } = new List<Guid>();

        /// <summary>
        /// When the last synchronisation ended (UTC); null while the server has never synchronised.
        /// </summary>
        public DateTime? LastSynchronization { get; set; }

        public UpdateCategoryCollection GetUpdateCategories()
        {
            return new UpdateCategoryCollection(AdminProxy.Server.Products.FindAll(product => Products.Contains(product.Id)));
        }

        public void SetUpdateCategories(UpdateCategoryCollection categories)
        {
            Products = categories.Select(category => category.Id).ToList();
        }

        public UpdateClassificationCollection GetUpdateClassifications()
        {
            return new UpdateClassificationCollection(AdminProxy.Server.Classifications.FindAll(classification => Classifications.Contains(classification.Id)));
        }

        public void SetUpdateClassifications(UpdateClassificationCollection classifications)
        {
            Classifications = classifications.Select(classification => classification.Id).ToList();
        }

        public ISynchronizationInfo GetLastSynchronizationInfo()
        {
            if (LastSynchronization == null)
                throw new InvalidOperationException("The server has never synchronised");
            return new SynchronizationInfo { EndTime = LastSynchronization.Value };
        }

        public void Save()
        {
            AdminProxy.Server.Subscription = Copy();
            AdminProxy.Server.Save();
        }

        internal Subscription Copy()
        {
            Subscription copy = (Subscription)MemberwiseClone();
            copy.Products = new List<Guid>(Products);
            copy.Classifications = new List<Guid>(Classifications);
            return copy;
        }
    }

    /// <summary>
    /// Cleans what the stand-in keeps: superseded updates with no Install approval and expired ones
    /// are declined, computers that have not reported for 30 days deleted. The other flags find
    /// nothing to clean here.
    /// </summary>
    public class CleanupManager : ICleanupManager
    {
        /// <summary>
        /// The stub returns nothing. WSUS's PerformCleanup returns a CleanupResults that counts
        /// what each kind of cleanup removed or declined.
        /// </summary>
        public void PerformCleanup(CleanupScope scope)
        {
            UpdateServer server = AdminProxy.Server;
            foreach (Update update in server.Updates)
            {
                if (scope.DeclineSupersededUpdates && update.IsSuperseded
                    && !update.Approvals.Exists(approval => approval.Action == UpdateApprovalAction.Install))
                    update.Declined = true;
                if (scope.DeclineExpiredUpdates && update.Expired)
                    update.Declined = true;
            }
            if (scope.CleanupObsoleteComputers)
            {
                foreach (ComputerTarget computer in server.Computers.FindAll(computer => computer.LastReportedStatusTime < DateTime.UtcNow.AddDays(-30)))
                    computer.Delete();
            }
            server.Save();
        }
    }
}
