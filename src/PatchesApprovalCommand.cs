/*
 * Applies patch approvals and declines on a WSUS server from a list sent in the command's
 * T_Config. The list comes either inline or as a gzip-compressed XML file named by a URL and
 * checked against a SHA1. Execute picks the path: an inline list goes through Execute_TConfigBased
 * in one loop, while a two-entry values array triggers DownloadAndGenrateTConfig, which downloads,
 * verifies and decompresses the file and then streams it through ParseXMLandGenerateTConfig. That
 * parser rebuilds one T_Config per Patch element and passes each to ExecuteSingle, which shares
 * one set of ApprovalStat counters and a running total across all patches. Each path ends by
 * logging per-action totals and reporting failed counts to WSUSServerErrors.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.UpdateServices.Administration;
using com.branovik.agent.framework.serverproxy;
using com.branovik.agent.framework;
using com.branovik.agent.framework.util;
using System.Security.Cryptography;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace WSUSManager
{
    /// <summary>
    /// Approve or decline patches according to the approval list provided by the server.
    /// </summary>
    internal class PatchesApprovalCommand : WsusCommand
    {
        /// <summary>
        /// Registers the command under the name "PatchesApproval"; the config and timeout go to
        /// WsusCommand unchanged.
        /// </summary>
        public PatchesApprovalCommand(T_Config config, int timeout) : base(config, "PatchesApproval", timeout)
        {
        }

        /// <summary>
        /// Lets a derived command reuse this approval logic under its own command name.
        /// </summary>
        protected PatchesApprovalCommand(T_Config config, string cmdName, int timeout) : base(config, cmdName, timeout)
        {
        }


        #region WsusCommand overrides
        /// <summary>
        /// Reports equal ordering against every other command, so this command adds no ordering
        /// preference of its own.
        /// </summary>
        public override int CompareTo(WsusCommand cmd)
        {
            return 0;
        }

        public override bool CanRun()
        {
            // The groupconfig must run first in order to configure the new groups in WSUS
            // Specific case when target has no groupconfiguration
            if (!base.CanRun())
            {
                return false;
            }

            //When a new group is created PatchApproval need to run again after GroupConfig is completed.
            GroupConfigCommand gc = WsusCommandsManager.Instance.GetCommandOfType<GroupConfigCommand>();
            // When no GroupConfigCommand is registered, this check is skipped and only the base
            // condition applies.
            if (gc != null)
            {
                // Holds the command back while the group command has never run or its most recent
                // run failed. Approvals find their target groups by name, and a group missing from
                // WsusTree would only be logged and skipped.
                if (gc.NrRuns == 0 || (gc.NrRuns > 0 && !gc.SuccessLastRun))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns false only for a missing config or a failed download. An empty list succeeds
        /// with a descriptive message. The inline path always reports success, because individual
        /// approval failures are counted and logged instead of failing the command.
        /// </summary>
        protected override bool Execute(out string errorMessage)
        {
            if (this.m_Config == null)
            {
                errorMessage = "Patch approval list is NULL";
                return false;
            }

            if ((this.m_Config.complexValues == null || this.m_Config.complexValues.Length == 0) && (this.m_Config.values == null || this.m_Config.values.Length == 0))
            {
                errorMessage = "Patch approval list is empty";
                return true;
            }

            errorMessage = "Success";

            // A values array of exactly two entries is read as a file URL plus its SHA1 checksum;
            // any other shape is treated as an inline list in complexValues. For example, values
            // {url, hash} starts a download, while a values array of length one or three takes the
            // inline path.
            if ((this.m_Config != null) && (this.m_Config.values != null) && (this.m_Config.values.Length == 2))
            {
                WsusCommandsManager.Logger.Debug("Launching DownloadAndGenrateTConfig....");
                return DownloadAndGenrateTConfig(out errorMessage);
            }
            else
            {
                WsusCommandsManager.Logger.Debug("Launching Execute_TConfigBased....");
                Execute_TConfigBased(out errorMessage);
                return true;
            }


        }

        /// <summary>
        /// Walks the inline list, where each complexValues entry is one patch. key1 holds the
        /// update GUID and values[0] may ask for a decline; otherwise the entry's own complexValues
        /// hold one approval rule per group. Per-action counts are gathered along the way and
        /// summarized at the end.
        /// </summary>
        private void Execute_TConfigBased(out string errorMessage)
        {
            errorMessage = "Success";

            // All four keys are created up front because the counters are later indexed by the
            // decline label and by UpdateApprovalAction names. The action mapping below can only
            // produce Install, Uninstall and NotApproved, so every lookup finds its entry.
            Dictionary<string, ApprovalStat> CountByApprovals = new Dictionary<string, ApprovalStat>();
            CountByApprovals["Declined"] = new ApprovalStat("Declined");
            CountByApprovals["Install"] = new ApprovalStat("Install");
            CountByApprovals["Uninstall"] = new ApprovalStat("Uninstall");
            CountByApprovals["NotApproved"] = new ApprovalStat("NotApproved");

            int TotalApprovals = 0;

            foreach (T_Config patchConfig in this.m_Config.complexValues)
            {
                // The GUID from key1 is paired with revision number 0 to look up the update.
                UpdateRevisionId updateId = new UpdateRevisionId(new Guid(patchConfig.key1), 0);
                IUpdate update = null;
                try
                {
                    // A lookup that fails with either of the two WSUS exceptions caught below
                    // leaves update null. The patch is then logged and skipped, and it does not
                    // count toward the total.
                    update = Wsus.Server.GetUpdate(updateId);
                }
                catch (WsusInvalidDataException)
                {
                    WsusCommandsManager.Logger.Debug("Unable to get update : " + patchConfig.key1);
                }
                catch (WsusObjectNotFoundException)
                {
                    WsusCommandsManager.Logger.Debug("Unable to find an update with the given id : " + patchConfig.key1);
                }

                if (update != null)
                {
                    // The total counts every update that was found, whatever then happens to its
                    // approvals, including an unrecognized action.
                    TotalApprovals++;
                    if (WsusCommandsManager.Logger.IsDebugEnabled)
                    {
                        WsusCommandsManager.Logger.DebugFormat("Update:{0} Id:{1} Processing", update.Title, updateId.UpdateId);
                    }

                    // A non-empty values array makes this a whole-update action, and the per-group
                    // list is ignored. Only "Declined", in any letter case, is acted on.
                    if (patchConfig.values != null && patchConfig.values.Length > 0)
                    {
                        if (patchConfig.values[0].Equals("Declined", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                // The applied count goes up before the call, so a decline that
                                // throws is counted both as applied and as failed. "Total" in the
                                // summary therefore means attempts.
                                CountByApprovals["Declined"].CountApplied++;
                                update.Decline();

                                if (WsusCommandsManager.Logger.IsDebugEnabled)
                                {
                                    WsusCommandsManager.Logger.DebugFormat("Update:{0} Id:{1} Declined", update.Title, updateId.UpdateId);
                                }
                            }
                            catch (Exception ex)
                            {
                                CountByApprovals["Declined"].CountFailed++;
                                WsusCommandsManager.Logger.DebugFormat("Cannot decline update {0}, exception : {1}", update.Title, ex.Message);
                            }
                        }
                        else
                        {
                            WsusCommandsManager.Logger.ErrorFormat("Not recognized action {0} for patch {1}", patchConfig.values[0], update.Title);
                        }
                    }
                    else
                    {
                        // Each entry here is one group rule: key1 and the optional key2 name the
                        // group, values[0] is the action and the optional values[1] is a deadline.
                        foreach (T_Config cgs in patchConfig.complexValues)
                        {
                            string groupName = cgs.key1;
                            if (string.IsNullOrEmpty(groupName))
                            {
                                WsusCommandsManager.Logger.ErrorFormat("Customer name is null or empty for patch {0}", update.Title);
                                continue;
                            }

                            // The two keys are joined with a percent sign to form the lookup name.
                            // For example, key1 "Alpha" and key2 "Lab" give "Alpha%Lab", while an
                            // empty key2 leaves just "Alpha".
                            if (!string.IsNullOrEmpty(cgs.key2))
                                groupName += "%" + cgs.key2;

                            WsusGroup group = (WsusGroup)WsusTree.Instance.GetGroup(groupName);
                            if (group == null)
                            {
                                WsusCommandsManager.Logger.InfoFormat("Group {0} doesn't exist", groupName);
                                continue;
                            }

                            if (cgs.values == null || cgs.values.Length == 0)
                            {
                                WsusCommandsManager.Logger.ErrorFormat("Patch {0} has no approval defined for group {1}", update.Title, groupName);
                                continue;
                            }

                            string action = cgs.values[0];
                            // Only the exact, case-sensitive strings "Install" and "Uninstall"
                            // select those actions. Anything else, including "install" or null,
                            // becomes NotApproved.
                            UpdateApprovalAction actionWsus = (action == "Install") ? UpdateApprovalAction.Install : ((action == "Uninstall") ? UpdateApprovalAction.Uninstall : UpdateApprovalAction.NotApproved);

                            // Parse deadline
                            DateTime deadline = DateTime.MinValue;
                            // DateTime.MinValue marks "no deadline". It stays in place when no
                            // second value is given or parsing fails, and the approval then goes
                            // ahead without a deadline.
                            if (cgs.values.Length >= 2)
                            {
                                try
                                {
                                    // The text must match the 24-hour pattern exactly, and the
                                    // null provider makes parsing use the current culture.
                                    deadline = DateTime.ParseExact(cgs.values[1], "yyyy-MM-dd HH:mm:ss", null);
                                }
                                catch (Exception exc)
                                {
                                    WsusCommandsManager.Logger.ErrorFormat("Cannot parse deadline {0} for update: {1}, group {2}, exception: {3}", cgs.values[1], update.Title, group.Name, exc.Message);
                                }
                            }

                            try
                            {
                                // The enum name of the chosen action is the dictionary key, which
                                // is why the dictionary holds Install, Uninstall and NotApproved
                                // entries.
                                CountByApprovals[actionWsus.ToString()].CountApplied++;
                                if (actionWsus == UpdateApprovalAction.Install)
                                {
                                    // For an Install approval, an update flagged as needing
                                    // license acceptance has its license accepted first; other
                                    // actions leave the license untouched.
                                    if (update.RequiresLicenseAgreementAcceptance)
                                    {
                                        update.AcceptLicenseAgreement();
                                    }
                                }
                                // Any successfully parsed deadline is later than MinValue, so this
                                // test separates a real deadline from the no-deadline marker.
                                if (deadline > DateTime.MinValue)
                                {
                                    update.Approve(actionWsus, group.IComputerTargetGroup, deadline);
                                }
                                else
                                {
                                    update.Approve(actionWsus, group.IComputerTargetGroup);
                                }
                                if (WsusCommandsManager.Logger.IsDebugEnabled)
                                {
                                    WsusCommandsManager.Logger.DebugFormat("---- Group:{0} Update:{1}", group.IComputerTargetGroup.Name, actionWsus.ToString());
                                }
                           }
                            catch (Exception ex)
                            {
                                // A failure in license acceptance or in the approval lands here.
                                // It counts against the chosen action, and processing moves on to
                                // the next group.
                                CountByApprovals[actionWsus.ToString()].CountFailed++;
                                WsusCommandsManager.Logger.DebugFormat("Cannot approve update: {0} on group: {1} for action: {2} exception : {3}", update.Title, group.Name, actionWsus.ToString(), ex.Message);
                            }
                        }
                    }
                }
            }

            # region Log Total Approvals completed
            {
                // Walks all four counters and sums their failures. Each non-zero failure count
                // goes to WSUSServerErrors between StartUpdating and StopUpdating, and
                // StopUpdating's argument says whether any failure was seen.
                int TotalFailed = 0;
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Total Approvals : " + TotalApprovals.ToString());
                WSUSServerErrors.Instance.StartUpdating();
                foreach (ApprovalStat approvalStat in CountByApprovals.Values)
                {
                    TotalFailed += approvalStat.CountFailed;
                    sb.AppendLine(approvalStat.ApprovalName + " Total = " + approvalStat.CountApplied.ToString() + " Failed = " + approvalStat.CountFailed.ToString());
                    if (approvalStat.CountFailed > 0)
                        WSUSServerErrors.Instance.SetFailedApprovals(approvalStat.ApprovalName, approvalStat.CountFailed);
                }
                WSUSServerErrors.Instance.StopUpdating((TotalFailed > 0));
                sb.AppendLine("Total failed approvals = " + TotalFailed.ToString());
                WsusCommandsManager.Logger.Info(sb.ToString());
            }
            #endregion
        }

        /// <summary>
        /// Handles one patch rebuilt from the XML file, using the same decline and per-group logic
        /// as the inline loop. The counters and TotalApprovals belong to the caller and keep
        /// growing across calls. Returns early, with nothing counted, when the update cannot be
        /// found.
        /// </summary>
        private void ExecuteSingle(out string errorMessage, T_Config SinglePatch, Dictionary<string, ApprovalStat> CountByApprovals, ref long TotalApprovals)
        {
            errorMessage = "Success";

            UpdateRevisionId updateId = new UpdateRevisionId(new Guid(SinglePatch.key1), 0);
            IUpdate update = null;
            try
            {
                update = Wsus.Server.GetUpdate(updateId);
            }
            catch (WsusInvalidDataException)
            {
                WsusCommandsManager.Logger.Info("Unable to get update : " + SinglePatch.key1);
            }
            catch (WsusObjectNotFoundException)
            {
                WsusCommandsManager.Logger.Info("Unable to find an update with the given id : " + SinglePatch.key1);
            }

            if (update == null)
            {
                return;
            }

            // Incremented through the ref parameter, so the caller's running total reflects every
            // update found so far.
            TotalApprovals++;
            if (WsusCommandsManager.Logger.IsDebugEnabled)
            {
                WsusCommandsManager.Logger.DebugFormat("Update:{0} Id:{1} Processing", update.Title, updateId.UpdateId);
            }

            if (SinglePatch.values != null && SinglePatch.values.Length > 0)
            {
                // The XML parser stores "declined" in lower case, which this case-insensitive
                // comparison accepts.
                if (SinglePatch.values[0].Equals("Declined", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        CountByApprovals["Declined"].CountApplied++;
                        update.Decline();

                        if (WsusCommandsManager.Logger.IsDebugEnabled)
                        {
                            WsusCommandsManager.Logger.DebugFormat("Update: {0}, Declined", update.Title);
                        }
                    }
                    catch (Exception ex)
                    {
                        CountByApprovals["Declined"].CountFailed++;
                        WsusCommandsManager.Logger.DebugFormat("Cannot decline update {0}, exception : {1}", update.Title, ex.Message);
                    }
                }
                else
                {
                    WsusCommandsManager.Logger.ErrorFormat("Not recognized action {0} for patch {1}", SinglePatch.values[0], update.Title);
                }
            }
            else
            {
                // When the Patch element had its decline flag set, this array is empty, so no
                // group is processed.
                foreach (T_Config cgs in SinglePatch.complexValues)
                {
                    string groupName = cgs.key1;
                    if (string.IsNullOrEmpty(groupName))
                    {
                        WsusCommandsManager.Logger.ErrorFormat("Customer name is null or empty for patch {0}", update.Title);
                        continue;
                    }

                    if (!string.IsNullOrEmpty(cgs.key2))
                        groupName += "%" + cgs.key2;

                    WsusGroup group = (WsusGroup)WsusTree.Instance.GetGroup(groupName);
                    if (group == null)
                    {
                        WsusCommandsManager.Logger.InfoFormat("Group {0} doesn't exist", groupName);
                        continue;
                    }

                    // A Group element always yields a two-slot array, so this check does not fire
                    // for XML input. A missing approval attribute instead leaves values[0] null,
                    // which maps to NotApproved below.
                    if (cgs.values == null || cgs.values.Length == 0)
                    {
                        WsusCommandsManager.Logger.ErrorFormat("Patch {0} has no approval defined for group {1}", update.Title, groupName);
                        continue;
                    }

                    string action = cgs.values[0];
                    UpdateApprovalAction actionWsus = (action == "Install") ? UpdateApprovalAction.Install : ((action == "Uninstall") ? UpdateApprovalAction.Uninstall : UpdateApprovalAction.NotApproved);

                    // Parse deadline
                    DateTime deadline = DateTime.MinValue;
                    // The null-or-empty check matters for XML input, where a Group without a
                    // deadline attribute still has a second slot holding null. Such a rule is
                    // approved with no deadline.
                    if (cgs.values.Length >= 2 && !string.IsNullOrEmpty(cgs.values[1]))
                    {
                        try
                        {
                            deadline = DateTime.ParseExact(cgs.values[1], "yyyy-MM-dd HH:mm:ss", null);
                        }
                        catch (Exception exc)
                        {
                            WsusCommandsManager.Logger.ErrorFormat("Cannot parse deadline {0} for update: {1}, group {2}, exception: {3}", cgs.values[1], update.Title, group.Name, exc.Message);
                        }
                    }

                    try
                    {
                        CountByApprovals[actionWsus.ToString()].CountApplied++;
                        if (actionWsus == UpdateApprovalAction.Install)
                        {
                            if (update.RequiresLicenseAgreementAcceptance)
                            {
                                update.AcceptLicenseAgreement();
                            }
                        }
                        if (deadline > DateTime.MinValue)
                        {
                            update.Approve(actionWsus, group.IComputerTargetGroup, deadline);
                        }
                        else
                        {
                            update.Approve(actionWsus, group.IComputerTargetGroup);
                        }
                        if (WsusCommandsManager.Logger.IsDebugEnabled)
                        {
                            WsusCommandsManager.Logger.DebugFormat("---- Group:{0} Update:{1}", group.IComputerTargetGroup.Name, actionWsus.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        CountByApprovals[actionWsus.ToString()].CountFailed++;
                        WsusCommandsManager.Logger.DebugFormat("Cannot approve update: {0} on group: {1} for action: {2} exception : {3}", update.Title, group.Name, actionWsus.ToString(), ex.Message);
                    }
                }
            }
            if (WsusCommandsManager.Logger.IsDebugEnabled)
            {
                WsusCommandsManager.Logger.DebugFormat("Update:{0} Id:{1} Completed", update.Title, updateId.UpdateId);
            }

            # region Log Total Approvals completed
            {
                // Because the counters are shared, this block reports cumulative totals after
                // every patch and refreshes WSUSServerErrors each time. The text goes only to the
                // debug log; the caller writes the final summary at Info level.
                int TotalFailed = 0;
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Total Approvals completed: " + TotalApprovals.ToString());
                WSUSServerErrors.Instance.StartUpdating();
                foreach (ApprovalStat approvalStat in CountByApprovals.Values)
                {
                    TotalFailed += approvalStat.CountFailed;
                    sb.AppendLine(approvalStat.ApprovalName + " Total = " + approvalStat.CountApplied.ToString() + " Failed = " + approvalStat.CountFailed.ToString());
                    if (approvalStat.CountFailed > 0)
                        WSUSServerErrors.Instance.SetFailedApprovals(approvalStat.ApprovalName, approvalStat.CountFailed);
                }
                WSUSServerErrors.Instance.StopUpdating((TotalFailed > 0));
                sb.AppendLine("Total failed approvals = " + TotalFailed.ToString());
                if (WsusCommandsManager.Logger.IsDebugEnabled)
                {
                    WsusCommandsManager.Logger.Debug(sb.ToString());
                }
            }
            #endregion
        }

        /// <summary>
        /// Adds nothing beyond the base behaviour.
        /// </summary>
        protected override void OnExecutionEnd()
        {
            base.OnExecutionEnd();
        }
        #endregion

        /// <summary>
        /// Reads the file location from values[0] and its expected SHA1 from values[1], and saves
        /// the file into the cache folder. It then parses the file and deletes both the compressed
        /// and the decompressed copies. Returns true once the download step succeeds, whatever the
        /// parse reports through errorMessage.
        /// </summary>
        private bool DownloadAndGenrateTConfig(out string errorMessage)
        {
            string FileURL = null;
            string SHA1Value = null;
            string DownloadTo = null;
            string DecompressedFilePath = null;

            errorMessage = "";
            DownloadTo = Utility.GetCacheFolder();

            FileURL = m_Config.values[0];
            // Keeps everything after the first slash as the local file name. For example,
            // "approvals/list.xml.gz" gives "list.xml.gz". A name with no slash is kept whole,
            // because IndexOf returns -1 and the start index becomes 0.
            string strFileNameToDown = FileURL.Substring(FileURL.IndexOf("/") + 1);
            SHA1Value = m_Config.values[1];

            // The local path is the cache folder, a backslash and that file name.
            DownloadTo = DownloadTo + "\\" + strFileNameToDown;

            WsusCommandsManager.Logger.DebugFormat("File {0} SHA1: {1} received for PatchApproval", FileURL, SHA1Value);

            if (DownloadTConfig(FileURL, SHA1Value, DownloadTo, out DecompressedFilePath))
            {
                // The finally block removes the temporary files even when parsing throws; the
                // exception itself still leaves the method.
                try
                {
                    ParseXMLandGenerateTConfig(DecompressedFilePath, out errorMessage);
                }
                finally
                {
                    DeleteTConfigFile(DownloadTo, DecompressedFilePath);
                }
                return true;
            }
            else
            {
                WsusCommandsManager.Logger.DebugFormat("DownloadAndGenrateTConfig: File {0} Download failed.", FileURL);
                errorMessage = "File Download failed.";
                return false;
            }
        }

        /// <summary>
        /// Makes up to three attempts. Each attempt downloads to DownloadTo, checks the file
        /// against the SHA1 and, on a match, decompresses it. The loop stops at the first
        /// successful decompression, and the method returns true only in that case, with
        /// DecompressedFilePath pointing at the output.
        /// </summary>
        private bool DownloadTConfig(string FileURL, string SHA1Value, string DownloadTo, out string DecompressedFilePath)
        {
            bool DownloadStatus = false;
            int ictr = 0;
            DecompressedFilePath = null;

            try
            {
                for (; ictr < 3; ictr++)
                {
                    try
                    {
                        FileDownloader.DownloadFromServer(FileURL, DownloadTo);
                        // A checksum mismatch is only logged, and the loop goes on to the next
                        // attempt, downloading again to the same path.
                        if (FileDownloader.CompareFile(DownloadTo, SHA1Value, 0))
                        {
                            WsusCommandsManager.Logger.DebugFormat("File {0} with SHA1: {1} for PatchApproval, Downloaded succesfuly as {2}", FileURL, SHA1Value, DownloadTo);
                            try
                            {
                                // Reset on each attempt so that a failed earlier decompression
                                // does not leave a stale path behind.
                                DecompressedFilePath = null;
                                DownloadStatus = DecompressGz(DownloadTo, out DecompressedFilePath);
                                if (DownloadStatus == true)
                                    break;
                            }
                            catch (Exception expE)
                            {
                                WsusCommandsManager.Logger.ErrorFormat("ExtractFiles: Extract files failed. Exception: {0}", expE);
                            }
                        }
                        else
                        {
                            WsusCommandsManager.Logger.DebugFormat("File {0} download. Checksum Mismatch", FileURL);
                        }
                    }


                    catch (Exception)
                    {
                        // Any exception during one attempt, including one from the download
                        // itself, is logged with the attempt index, and the next attempt follows.
                        WsusCommandsManager.Logger.DebugFormat("File {0} download failed. Retry in progress: {1}", FileURL, ictr);
                    }
                }
            }
            catch (Exception)
            {
                WsusCommandsManager.Logger.DebugFormat("File {0} download failed.", FileURL);
            }

            return DownloadStatus;
        }

        /// <summary>
        /// Streams the decompressed XML so that only one Patch element is held in memory at a time.
        /// Each Patch becomes a T_Config: the first attribute is the update id, and a second
        /// attribute equal to "true" marks a decline. Otherwise each child Group element supplies a
        /// group name, an optional second name, an approval and a deadline. Every patch is applied
        /// at once through ExecuteSingle with shared counters, and a final summary is logged at
        /// Info level.
        /// </summary>
        private void ParseXMLandGenerateTConfig(string DownloadedFilePath, out string errorMessage)
        {
            string PatchID = null;
            long TotalApprovals = 0;
            errorMessage = "Success";

            // Uses the same four keys as the inline path, because ExecuteSingle indexes the
            // counters by the decline label and by the approval enum names.
            Dictionary<string, ApprovalStat> CountByApprovals = new Dictionary<string, ApprovalStat>();
            CountByApprovals["Declined"] = new ApprovalStat("Declined");
            CountByApprovals["Install"] = new ApprovalStat("Install");
            CountByApprovals["Uninstall"] = new ApprovalStat("Uninstall");
            CountByApprovals["NotApproved"] = new ApprovalStat("NotApproved");
            
            using XmlReader reader = XmlReader.Create(DownloadedFilePath);
            bool NextNodeRead = false;

            // After ReadNode the reader already rests on the next node, so Read is skipped for one
            // pass. Calling it would step past that node and could miss a Patch that directly
            // follows another.
            while (NextNodeRead || reader.Read())
            {
                PatchID = null;
                NextNodeRead = false;

                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        // Search element
                        if (reader.Name.Equals("Patch", StringComparison.OrdinalIgnoreCase))
                        {
                            T_Config tSinglePatchConfig = new T_Config();
                            List<T_Config> tSinglePatchApprovalList = new List<T_Config>();

                            // Attributes are read by position, not by name, so the id must be the
                            // first attribute and the decline flag the second.
                            PatchID = reader.GetAttribute(0);
                            tSinglePatchConfig.key1 = PatchID;

                            if (reader.AttributeCount > 1
                                && reader.GetAttribute(1).Equals("true", StringComparison.OrdinalIgnoreCase))
                            {
                                // A declined patch is not consumed with ReadNode, so the reader
                                // later steps into its child elements. Those are not named Patch
                                // and are passed over by the outer switch.
                                tSinglePatchConfig.values = new String[] { "declined" };
                                WsusCommandsManager.Logger.Info(string.Format("PatchID:{0},Declined/n", PatchID));
                            }
                            else
                            {
                                if (WsusCommandsManager.Logger.IsDebugEnabled)
                                {
                                    WsusCommandsManager.Logger.DebugFormat("ParseXMLandGenerateTConfig: PatchID:{0}", PatchID);
                                }
                                XmlDocument doc = new XmlDocument();
                                XmlNode node = doc.ReadNode(reader);
                                NextNodeRead = true; // ReadNode leaves the reader on the node after </Patch>
                                foreach (XmlNode childNode in node.ChildNodes)
                                {
                                    switch (childNode.NodeType)
                                    {
                                        case XmlNodeType.Element:
                                            if (childNode.Name.Equals("Group", StringComparison.OrdinalIgnoreCase))
                                            {
                                                T_Config tMultiPatchConfig = new T_Config();
                                                // Both slots exist even when the matching attributes
                                                // are absent, so ExecuteSingle sees null for a
                                                // missing approval or deadline.
                                                String[] tKeyValues = new String[2];

                                                XmlAttributeCollection attribColl = childNode.Attributes;
                                                foreach (XmlAttribute attrb in attribColl)
                                                {
                                                    // Attribute names are lowered before matching, so
                                                    // "Approval" and "approval" are treated alike;
                                                    // unknown attributes are ignored.
                                                    switch (attrb.Name.ToLower())
                                                    {
                                                        case "name":
                                                            tMultiPatchConfig.key1 = attrb.Value;
                                                            break;
                                                        case "name2":
                                                            tMultiPatchConfig.key2 = attrb.Value;
                                                            break;
                                                        case "approval":
                                                            tKeyValues[0] = attrb.Value;
                                                            break;
                                                        case "deadline":
                                                            tKeyValues[1] = attrb.Value;
                                                            break;
                                                        default:
                                                            break;
                                                    }
                                                }
                                                tMultiPatchConfig.values = tKeyValues;
                                                tSinglePatchApprovalList.Add(tMultiPatchConfig);
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                }
                                node=null;
                                doc = null;
                            }
                            // A declined patch gets an empty array here, since no Group children
                            // were collected for it.
                            tSinglePatchConfig.complexValues = tSinglePatchApprovalList.ToArray();
                            // ExecuteSingle always sets errorMessage to "Success", so this method
                            // reports success whatever the individual outcomes are. Failures show
                            // up only in the counters and logs.
                            ExecuteSingle(out errorMessage, tSinglePatchConfig, CountByApprovals, ref TotalApprovals);
                            tSinglePatchApprovalList = null;

                            if (WsusCommandsManager.Logger.IsDebugEnabled)
                            {
                                WsusCommandsManager.Logger.DebugFormat("ParseXMLandGenerateTConfig: PatchID:{0} Processed Successfully", PatchID);
                            }
                        }
                        break;
                       
                    default:
                        break;
                }
            }
            reader.Close();

            #region Log Total Approvals completed
            {
                // This summary covers every patch in the file, since all ExecuteSingle calls
                // shared the same counters and total.
                int TotalFailed = 0;
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Total Approvals : " + TotalApprovals.ToString());
                WSUSServerErrors.Instance.StartUpdating();
                foreach (ApprovalStat approvalStat in CountByApprovals.Values)
                {
                    TotalFailed += approvalStat.CountFailed;
                    sb.AppendLine(approvalStat.ApprovalName + " Total = " + approvalStat.CountApplied.ToString() + " Failed = " + approvalStat.CountFailed.ToString());
                    if (approvalStat.CountFailed > 0)
                        WSUSServerErrors.Instance.SetFailedApprovals(approvalStat.ApprovalName, approvalStat.CountFailed);
                }
                WSUSServerErrors.Instance.StopUpdating((TotalFailed > 0));
                sb.AppendLine("Total failed approvals = " + TotalFailed.ToString());
                WsusCommandsManager.Logger.Info(sb.ToString());
            }
            #endregion
        }

        /// <summary>
        /// A delete failure is logged at Info level and not rethrown, so cleanup never changes the
        /// command's result.
        /// </summary>
        private void DeleteTConfigFile(string DownloadedFilePath, string DecompressedFilePath)
        {
            try
            {
                FileIOHelper.Delete(DownloadedFilePath);
                FileIOHelper.Delete(DecompressedFilePath);
            }
            catch (Exception expE)
            {
                WsusCommandsManager.Logger.InfoFormat("File {0} delete failed after generating the T_Config. Exception : {1}", DownloadedFilePath, expE);
            }
        }

        /// <summary>
        /// Decompresses a gzip file in 4 KB chunks into a path made by removing ".gz" from the
        /// input path. Returns true only after the whole stream has been copied and the output file
        /// closed. On any exception it logs and returns false, though DecompressedFilePath may
        /// already hold the output path.
        /// </summary>
        private bool DecompressGz(string DownloadedFilePath, out string DecompressedFilePath)
        {
            bool bRetValue = false;
            DecompressedFilePath = null;

            try
            {
                using (FileStream fileStream = new FileStream(DownloadedFilePath, FileMode.Open, FileAccess.Read))
                {
                    using (System.IO.Compression.GZipStream gzipStream = new System.IO.Compression.GZipStream(fileStream, System.IO.Compression.CompressionMode.Decompress))
                    {
                        // Every ".gz" in the path is removed; for example, "list.xml.gz" becomes
                        // "list.xml".
                        DecompressedFilePath = DownloadedFilePath.Replace(".gz", "");
                        using (FileStream decompressedFileStream = new FileStream(DecompressedFilePath, FileMode.Create, FileAccess.Write))
                        {
                            byte[] buffer = new byte[4096];
                            int bytesRead;
                            // GZipStream.Read returns 0 at the end of the compressed data, which
                            // ends the copy.
                            while ((bytesRead = gzipStream.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                decompressedFileStream.Write(buffer, 0, bytesRead);
                            }

                        }
                        // Set only after the inner using block has closed the output file, so a
                        // true result means the data was fully written.
                        bRetValue = true;
                    }
                }
            }
            catch (Exception expE)
            {
                WsusCommandsManager.Logger.ErrorFormat("File {0} decompress failed.Exception : {1}", DownloadedFilePath, expE);
            }
            return bRetValue;

        }
        /// <summary>
        /// Holds the attempt and failure counts for one action name. Instances start at zero and
        /// are incremented in place through the dictionary.
        /// </summary>
        class ApprovalStat
        {
            public string ApprovalName;
            /// <summary>
            /// Counts attempts, not successes: it rises before each WSUS call, whether or not that
            /// call then fails.
            /// </summary>
            public int CountApplied;
            public int CountFailed;

            public ApprovalStat(string name)
            {
                this.ApprovalName = name;
                this.CountApplied = 0;
                this.CountFailed = 0;
            }
        }
    }
}
