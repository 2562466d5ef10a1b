/*
 * Collects WSUS updates and submits them as one CIM table of patch rows, either the full set or
 * only the updates that arrived since the last saved discovery date. DoAssetDiscovery picks full
 * or incremental mode, queries the WSUS server, turns each update into a row through
 * Build_CimTable and its string helpers, and submits the table. The saved date moves forward only
 * after a successful submission. Updates whose fields could not be read wait in _FailedPatches for
 * the next run. OnExecutionEnd reschedules the command, and CanRun can start it early after a
 * newer WSUS sync.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Collections;
using Microsoft.UpdateServices.Administration;
using com.branovik.agent.framework.AssetDiscovery;
using com.branovik.agent.framework.serverproxy;
using com.branovik.agent.framework;
using com.branovik.agent.framework.rpc;

namespace WSUSManager
{
    /// <summary>
    /// Command for patch discovery.
    /// </summary>
    internal class PatchDiscoveryCommand : WsusAssetDiscoCommand
    {
        /// <summary>
        /// Column names and the key of the patch table; each constant is both a column name and a
        /// dictionary key in the rows that Build_CimTable yields.
        /// </summary>
        private static class WSUSPatches
        {
            public const string TABLE_NAME = "wsus_server_patch";
            public const string FIELD_GUID = "PatchGUID";
            public const string TITLE = "Title";
            public const string DESCRIPTION = "Description";
            public const string SEVERITY = "Severity";
            public const string CREATION_DATE = "CreationDate";
            public const string CLASSIFICATION = "Classification";
            public const string INFO_URLS = "InfoUrls";
            public const string KBNUMBERS = "KBNumbers";
            public const string UNINSTALL_SUPPORTED = "UninstallSupported";
            public const string EULA = "EULA";
            public const string DEADLINE_SUPPORTED = "InstallationDeadlineSupported";
            public const string PRODUCTS = "Products";
            public const string SUPERSEDED = "Superseded";
            public const string REMOVABLE = "Removable";
            public const string RESTART_BEHAVIOR = "RestartBehavior";
            public const string MAY_REQUEST_USER_INPUT = "MayRequestUserInput";
            public const string MUST_BE_INSTALLED_EXCLUSIVELY = "MustBeInstalledExclusively";
            public const string UPDATES_SUPERSEDING_THIS_UPDATE = "UpdatesSupersedingThisUpdate";
            public const string UPDATES_SUPERSEDED_BY_THIS_UPDATE = "UpdatesSupersededByThisUpdate";
            public const string LANGUAGES_SUPPORTED = "LanguagesSupported";

            /// <summary>
            /// These are the column names of the patch table. Build_CimTable fills its rows under
            /// the same names.
            /// </summary>
            public static readonly string[] WSUS_PATCHES_FIELDS = new string[] { FIELD_GUID, TITLE, DESCRIPTION, SEVERITY,
                CREATION_DATE, CLASSIFICATION, INFO_URLS, KBNUMBERS, UNINSTALL_SUPPORTED, EULA, DEADLINE_SUPPORTED, PRODUCTS,
                SUPERSEDED, REMOVABLE, RESTART_BEHAVIOR, MAY_REQUEST_USER_INPUT, MUST_BE_INSTALLED_EXCLUSIVELY,
                UPDATES_SUPERSEDING_THIS_UPDATE, UPDATES_SUPERSEDED_BY_THIS_UPDATE, LANGUAGES_SUPPORTED };

            /// <summary>
            /// Only the update GUID is the key column.
            /// </summary>
            public static readonly string[] WSUS_PATCHES_KEYS = new string[] { FIELD_GUID };
        }

        /// <summary>
        /// Holds updates whose row could not be built in one run; the next successful query adds
        /// them back to its collection so they are tried again.
        /// </summary>
        private List<IUpdate> _FailedPatches;
        /// <summary>
        /// Maps lower-cased culture names to English names; it is built once in the constructor and
        /// read by BuildLanguagesSupported.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> LangColl = new System.Collections.Generic.Dictionary<string, string>();
        public PatchDiscoveryCommand()
            : base(AssetDiscoFactory.AssetCollectorType.PATCH_DISOCOVERY, "PatchDiscovery", 3600000)               
        {
            _FailedPatches = new List<Microsoft.UpdateServices.Administration.IUpdate>();
            BuildLanguageMaping();
        }
        /// <summary>
        /// Fills LangColl from every culture the runtime knows. Names are lower-cased, and the
        /// ContainsKey check keeps the first culture for a name, so Add never throws on a duplicate
        /// key.
        /// </summary>
        private void BuildLanguageMaping()
        {
            CultureInfo[] LanguageStrings = System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.AllCultures);
            foreach (System.Globalization.CultureInfo ci in LanguageStrings)
            {
                if (!LangColl.ContainsKey(ci.Name.ToLower()))
                    LangColl.Add(ci.Name.ToLower(), ci.EnglishName);
            }
        }
        /// <summary>
        /// Returns false if the WSUS query or the submission fails, with errorMessage saying which;
        /// otherwise it returns true and errorMessage stays Success. cimData is set to null on
        /// every path, since the rows are submitted here rather than returned.
        /// </summary>
        protected override bool DoAssetDiscovery(out T_CimData[] cimData, out string errorMessage)
        {
            errorMessage = "Success";
         
            DateTime LastPatchDiscoveryTime =ApplianceConfig.Instance.LastPatchDiscoveryDate;
            DateTime SyncTime;
            SyncTime = DateTime.Now;

            WsusCommandsManager.Logger.Info("Patch discovery started. Previous discovery was on: " + LastPatchDiscoveryTime.ToString());

            // The first run of this command is always full; later runs go full only when the
            // server proxy asks for it for this machine's primary IP and the patch table.
            bool DoFullPatchSubmission = false;
            if (base.NrRuns != 0)
            {
                string IP = CimHelper.GetLocalPrimaryIPAddress().ToString();

                if (ServerProxy.Instance.IsFullAssetDiscoRequired(IP, WSUSPatches.TABLE_NAME))
                {
                    DoFullPatchSubmission = true;
                }
            }
            else
            {
                DoFullPatchSubmission = true;
            }

            UpdateCollection UpdatesCollection = null;
            bool GetUpdatesSucceed = true;
            try
            {
                // SyncTime is taken just before the query so it can be both the upper bound of the
                // incremental window and the next saved discovery date.
                SyncTime = DateTime.Now;
                if (DoFullPatchSubmission)
                {
                    UpdatesCollection = Wsus.Server.GetUpdates();
                }
                else
                {
                    // Incremental mode asks only for updates that arrived between the last saved
                    // discovery date and now.
                    UpdateScope UpdScope = new UpdateScope();

                    UpdScope.FromArrivalDate = LastPatchDiscoveryTime;
                    UpdScope.ToArrivalDate = SyncTime;
                    UpdatesCollection = Wsus.Server.GetUpdates(UpdScope);
                }
            }
            catch (Exception ex)
            {
                // A failed query leaves the saved date and _FailedPatches untouched, so the next
                // run starts again from the same saved date.
                errorMessage = "Wsus server GetUpdates failed : " + ex.Message;
                GetUpdatesSucceed = false;
            }
            if (GetUpdatesSucceed)
            {

                // Re-adding last run's failed updates retries them even in incremental mode, where
                // their arrival date may fall outside the new window; an update that cannot be
                // added is dropped.
                foreach (Microsoft.UpdateServices.Administration.IUpdate fp in _FailedPatches)
                {
                    try
                    {
                        UpdatesCollection.Add(fp);
                    }
                    catch { }
                    
                }
                // Cleared before Build_CimTable is enumerated, so only the updates that fail in
                // this run are kept for the next one.
                _FailedPatches.Clear();

                List<T_CimData> cimList = new List<T_CimData>();
                CimHelper.AddCimDataTable(cimList, WSUSPatches.TABLE_NAME,
                    WSUSPatches.WSUS_PATCHES_FIELDS, WSUSPatches.WSUS_PATCHES_KEYS, Build_CimTable(UpdatesCollection));

                // Only an incremental run marks the first CIM table as a delta.
                if (!DoFullPatchSubmission)
                {
                    cimList[0].delta = true;
                }

                /// make cim
                cimData = cimList.ToArray();

                // The count includes re-added failed updates and updates that fail to convert, so
                // it can exceed the number of rows submitted.
                WsusCommandsManager.Logger.InfoFormat("Patch discovery: New Patches = {0}, Delta = {1}",
                    UpdatesCollection.Count, (DoFullPatchSubmission ? "false" : "true"));

                // The discovery date is saved only after a successful submission; after a failure
                // the next incremental run starts from the old date, so arrivals in between are
                // not skipped.
                if (!SubmitAssetData(cimData, "SubmitWSUSPatchList"))
                {
                    cimData = null;
                    GetUpdatesSucceed = false;
                    errorMessage = "SubmitWSUSPatchList Failed";
                }
                else
                {
                    cimData = null;
                    ApplianceConfig.Instance.LastPatchDiscoveryDate = SyncTime;
                    ApplianceConfig.Instance.Save();
                }
            }
            else
            {
                cimData = null;
            }
            return GetUpdatesSucceed;
        }

        /// <summary>
        /// Yields one row for each update whose fields were all read, and runs lazily, only as the
        /// caller enumerates it. An exception while reading an update skips that row, logs it at
        /// debug level and queues the update in _FailedPatches.
        /// </summary>
        private IEnumerable<Dictionary<string, string>> Build_CimTable(UpdateCollection updatesCollection)
        {
            Dictionary<string, string> patchTable = new Dictionary<string, string>();
            foreach (Microsoft.UpdateServices.Administration.IUpdate PatchUpdate in updatesCollection)
            {
                bool AllFieldAdded = true;
                try
                {
                    patchTable[WSUSPatches.FIELD_GUID] = PatchUpdate.Id.UpdateId.ToString();
                    patchTable[WSUSPatches.TITLE] = PatchUpdate.Title;
                    patchTable[WSUSPatches.DESCRIPTION] = PatchUpdate.Description;
                    // Enum.GetName on the value's own type gives the name of the severity member
                    // as text.
                    patchTable[WSUSPatches.SEVERITY] = Enum.GetName((PatchUpdate.MsrcSeverity).GetType(), PatchUpdate.MsrcSeverity);
                    // Written as year-month-day hour:minute:second.milliseconds, followed by the
                    // fixed suffix +0000.
                    patchTable[WSUSPatches.CREATION_DATE] = PatchUpdate.CreationDate.ToString("yyyy-MM-dd HH:mm:ss.fff") + " +0000";
                    patchTable[WSUSPatches.CLASSIFICATION] = PatchUpdate.UpdateClassificationTitle;
                    patchTable[WSUSPatches.INFO_URLS] = MakeString(PatchUpdate.AdditionalInformationUrls);
                    patchTable[WSUSPatches.KBNUMBERS] = MakeString(PatchUpdate.KnowledgebaseArticles);
                    patchTable[WSUSPatches.UNINSTALL_SUPPORTED] = (PatchUpdate.UninstallationBehavior.IsSupported) ? "true" : "false";
                    // The license text is fetched only when the update has a license agreement;
                    // otherwise the column is null.
                    patchTable[WSUSPatches.EULA] = (PatchUpdate.HasLicenseAgreement)
                        ? PatchUpdate.GetLicenseAgreement().Text
                        : null;
                    // Derived as the inverse of CanRequestUserInput: an update that can ask for
                    // user input gets false here and true in MAY_REQUEST_USER_INPUT.
                    patchTable[WSUSPatches.DEADLINE_SUPPORTED] = (PatchUpdate.InstallationBehavior.CanRequestUserInput) ? "false" : "true";
                    patchTable[WSUSPatches.PRODUCTS] = MakeString(PatchUpdate.ProductTitles);
                    patchTable[WSUSPatches.SUPERSEDED] = (PatchUpdate.IsSuperseded) ? "true" : "false";
                    // Reads the same uninstall flag as UNINSTALL_SUPPORTED, so the two columns
                    // always match.
                    patchTable[WSUSPatches.REMOVABLE] = (PatchUpdate.UninstallationBehavior.IsSupported) ? "true" : "false";
                    patchTable[WSUSPatches.RESTART_BEHAVIOR] = (PatchUpdate.InstallationBehavior.RebootBehavior).ToString();
                    patchTable[WSUSPatches.MAY_REQUEST_USER_INPUT] = (PatchUpdate.InstallationBehavior.CanRequestUserInput) ? "true" : "false";
                    patchTable[WSUSPatches.MUST_BE_INSTALLED_EXCLUSIVELY] = (PatchUpdate.InstallationBehavior.Impact == InstallationImpact.RequiresExclusiveHandling)
                        ? "true" : "false";
                    // Related updates become comma-separated GUID lists; an update with none gets
                    // an empty string.
                    patchTable[WSUSPatches.UPDATES_SUPERSEDED_BY_THIS_UPDATE] = GetUpdateIdsFromCollection(
                        PatchUpdate.GetRelatedUpdates(UpdateRelationship.UpdatesThatThisUpdateSupersedes));
                    patchTable[WSUSPatches.UPDATES_SUPERSEDING_THIS_UPDATE] = GetUpdateIdsFromCollection(
                        PatchUpdate.GetRelatedUpdates(UpdateRelationship.UpdatesThatSupersedeThisUpdate));
                    patchTable[WSUSPatches.LANGUAGES_SUPPORTED] = BuildLanguagesSupported(PatchUpdate.GetSupportedUpdateLanguages());

                }
                catch (Exception ex)
                {
                    /// put the update in failed patches, so that it is checked in next round again
                    _FailedPatches.Add(PatchUpdate);
                    AllFieldAdded = false;
                    WsusCommandsManager.Logger.DebugFormat("Patch : {0} failed : {1}", PatchUpdate.Title, ex.Message);

                }
                if (AllFieldAdded)
                {
                    yield return patchTable;
                }
            }
        }

        /// <summary>
        /// Joins the GUIDs of every update in the collection with commas, so two updates give
        /// guidA,guidB.
        /// </summary>
        private string GetUpdateIdsFromCollection(UpdateCollection _UpdateCollection)
        {
            String updatesListInString = "";
            System.Collections.Specialized.StringCollection updateIDs = new StringCollection();
            foreach (IUpdate _Update in _UpdateCollection)
            {
                updateIDs.Add(_Update.Id.UpdateId.ToString());
            }
            updatesListInString = MakeString(updateIDs);
            updateIDs.Clear();

            return updatesListInString;
        }

        /// <summary>
        /// Maps WSUS language codes to English names by exact lookup in LangColl, whose keys are
        /// lower-case, so an unknown or differently cased code is skipped. A code equal to all, in
        /// any case, adds All and stops while keeping the names already added: fr, ALL, de gives
        /// French,All.
        /// </summary>
        private string BuildLanguagesSupported(StringCollection _LanguageCollection)
        {
            StringCollection LanguageStrings = new StringCollection();
            String languageCollectionInString = "";
            foreach (String language in _LanguageCollection)
            {
                if (String.Equals("all", language, StringComparison.OrdinalIgnoreCase))
                {
                    LanguageStrings.Add("All");
                    break;
                }
                else if (LangColl.ContainsKey(language))
                    LanguageStrings.Add(LangColl[language]);
            }
            languageCollectionInString = MakeString(LanguageStrings);
            LanguageStrings.Clear();
            return languageCollectionInString;
        }

        /// <summary>
        /// Schedules the next run 22 hours out after success or 2 hours out after failure, then
        /// resubmits this same instance to the command manager so the command keeps repeating.
        /// </summary>
        protected override void OnExecutionEnd()
        {
            if (m_Success)
            {
                m_TimeToExecute = DateTime.Now.AddHours(22);
                WsusCommandsManager.Logger.DebugFormat("WSUS Patch Discovery Completed, Next discovery will be at {0}", m_TimeToExecute.ToString());
            }
            else
            {
                /// if it failed.. retry discovery after 2 hours.
                m_TimeToExecute = DateTime.Now.AddHours(2);
                WsusCommandsManager.Logger.WarnFormat("WSUS Patch Discovery failed, it will be resume by {0}", m_TimeToExecute.ToString());
            }

            WsusCommandsManager.Instance.SubmitCommand(this);
        }
        /// <summary>
        /// Runs when the scheduled time has come. It also runs earlier when the last WSUS sync is
        /// at or after the last patch discovery date and the agent status is Normal or
        /// NetworkError, so a sync after the last discovery lets it start before its 22-hour delay
        /// ends.
        /// </summary>
        public override bool CanRun()
        {
            if (m_TimeToExecute <= DateTime.Now)
            {
                WsusCommandsManager.Logger.Warn("WSUS Patch Discovery is set to run. Condition matched by TimeToExecute");
                return true;
            }
            DateTime LastSyncTime, LastDiscoveryTime;
            LastSyncTime = DiscoveryConfig.Instance.LastWSUSSyncTime;
            LastDiscoveryTime = ApplianceConfig.Instance.LastPatchDiscoveryDate;

            if (LastSyncTime >= LastDiscoveryTime)
            {
                if (StatusMachine.Instance.Status == AgentStatus.Normal || StatusMachine.Instance.Status == AgentStatus.NetworkError)
                {
                    WsusCommandsManager.Logger.WarnFormat("WSUS Patch Discovery is set to run. Condition matched by LastWSUSSyncTime WSUSServerConfigData.Instance.LastWSUSSyncTime: {0} >= ApplianceConfig.Instance.LastPatchDiscoveryDate{1}",
                        LastSyncTime, LastDiscoveryTime);
                    return true;
                }
                else
                {
                    /// Agent is either offline or being configure or doing some other task.
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Among patch discovery commands the newer one compares as smaller (-1), and an equal or
        /// older creation time gives 1, so two such commands never compare equal. Any other command
        /// type gives 0.
        /// </summary>
        public override int CompareTo(WsusCommand cmd)
        {
            if (cmd is PatchDiscoveryCommand)
            {
                if (base.CreationTime > cmd.CreationTime)
                    return -1;
                return 1;
            }
            return 0;
        }
    }
}
