using System;
using System.Linq;
using com.branovik.agent.framework;
using com.branovik.agent.framework.serverproxy;
using Microsoft.UpdateServices.Administration;
using Xunit;

namespace WSUSManager.Tests
{
    public class DiscoveryTests : WsusTestBase
    {
        [Fact]
        public void PatchDiscoverySendsTheFullTableThenOnlyNewArrivalsAndRunsEarlyAfterASync()
        {
            // With no last sync time recorded, the first run sends the whole table rather than a
            // delta.
            DiscoveryConfig.Instance.LastWSUSSyncTime = DateTime.MinValue;
            Update first = AddUpdate(1, new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            first.MsrcSeverity = MsrcSeverity.Critical;
            // The expected cell keeps only en and all, in that order, written as English and All;
            // de does not appear.
            first.Languages.AddRange(new[] { "en", "all", "de" });
            // Update 2 supersedes 1, so 1's row is marked superseded and names 2 as the update
            // superseding it.
            AddUpdate(2, new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc)).Supersedes.Add(Id(1));
            WsusCommand command = PatchDiscoCmdFactory.Instance.MakeCommand();

            Assert.True(command.Run(), command.LastError);

            T_CimData table = ReadTable("wsus_server_patch");
            Assert.False(table.delta);
            Assert.Equal(2, table.rows.Length);
            string[] row = table.rows.Single(r => Cell(table, r, "PatchGUID") == Id(1).ToString());
            Assert.Equal("Critical", Cell(table, row, "Severity"));
            Assert.Equal("English,All", Cell(table, row, "LanguagesSupported"));
            Assert.Equal("true", Cell(table, row, "Superseded"));
            Assert.Equal(Id(2).ToString(), Cell(table, row, "UpdatesSupersedingThisUpdate"));

            // Added after the first run and arriving now, so the second run sends only this
            // update, as a delta.
            AddUpdate(3, DateTime.UtcNow);
            Assert.True(command.Run(), command.LastError);

            table = ReadTable("wsus_server_patch");
            Assert.True(table.delta);
            Assert.Equal(new[] { Id(3).ToString() }, table.rows.Select(r => Cell(table, r, "PatchGUID")));

            Assert.False(command.CanRun());
            // Set one second ahead so the sync counts as later than the run just made. Once
            // SetLastWSUSSyncTime records it, the command is due early.
            Server.Subscription.LastSynchronization = DateTime.UtcNow.AddSeconds(1);
            Wsus.SetLastWSUSSyncTime();
            Assert.True(command.CanRun());
        }

        [Fact]
        public void PatchesNeededListsTheComputersOfTheTreeThatNeedEachUpdateAndHandsTheResultOverOnce()
        {
            AddUpdate(1, DateTime.UtcNow);
            AddUpdate(2, DateTime.UtcNow);
            AddUpdate(3, DateTime.UtcNow);
            // States are listed in update order 1, 2, 3. NotInstalled, Failed,
            // InstalledPendingReboot and Downloaded count as needing the update, so update 1 is
            // needed by pc1 and pc2, and updates 2 and 3 by pc2 only.
            AddComputer("pc1", UpdateInstallationState.NotInstalled, UpdateInstallationState.Installed, UpdateInstallationState.NotApplicable);
            AddComputer("pc2", UpdateInstallationState.Failed, UpdateInstallationState.InstalledPendingReboot, UpdateInstallationState.Downloaded);
            // This computer is left out of the group configuration, so it appears in no row even
            // though it lacks updates 1 and 2.
            AddComputer("outside-the-tree", UpdateInstallationState.NotInstalled, UpdateInstallationState.NotInstalled);
            Assert.True(SyncGroups(GroupConfig("pc1", "pc2")));

            Assert.True(PatchesNeededCmdFactory.Instance.MakeCommand().Run());

            T_CimData table = ReadTable("wsus_server_patch_devicesneeding");
            Assert.Equal(new[] { Id(1) + "=pc1,pc2", Id(2) + "=pc2", Id(3) + "=pc2" },
                table.rows.Select(row => row[0] + "=" + row[1]).OrderBy(text => text));
            // The collector hands its rows over once: the first call gets the three rows and the
            // second gets null.
            Assert.Equal(3, PatchesNeededCmdFactory.Instance.BuildAssetCollector().GetAssetDiscoData().cimData[0].rows.Length);
            Assert.Null(PatchesNeededCmdFactory.Instance.BuildAssetCollector().GetAssetDiscoData().cimData);
        }

        [Fact]
        public void CleanupDeclinesSupersededAndExpiredUpdates()
        {
            AddUpdate(1, DateTime.UtcNow);
            AddUpdate(2, DateTime.UtcNow).Supersedes.Add(Id(1));
            AddUpdate(3, DateTime.UtcNow).Expired = true;

            // Only the last two flags are set, asking for the superseded and expired declines.
            Assert.True(new CleanupCmdFactory(new ServerCleanupParams(false, false, false, false, true, true)).MakeCommand().Run());

            // Update 1 is superseded by 2 and update 3 has expired, so both are declined; update 2
            // is neither and stays.
            Assert.Equal(new[] { true, false, true }, Server.Updates.Select(update => update.Declined));
        }

        [Fact]
        public void QueueKeepsTheNewestGroupConfigurationAndCommandsThatDoNotCompareSideBySide()
        {
            // Both commands carry the same configuration and newer is made second. Resubmitting
            // older afterwards must not displace it, and only one group configuration stays
            // queued.
            GroupConfigCommand older = new GroupConfigCommand(GroupConfig()[0], 1000);
            GroupConfigCommand newer = new GroupConfigCommand(GroupConfig()[0], 1000);
            // Counted beforehand, so the check holds whatever approvals were already queued.
            int approvals = CountQueued<PatchesApprovalCommand>();

            WsusCommandsManager.Instance.SubmitCommand(older);
            WsusCommandsManager.Instance.SubmitCommand(newer);
            WsusCommandsManager.Instance.SubmitCommand(older);
            // Approval commands are not merged, so both identical submissions stay queued side by
            // side.
            WsusCommandsManager.Instance.SubmitCommand(new PatchesApprovalCommand(null, 1000));
            WsusCommandsManager.Instance.SubmitCommand(new PatchesApprovalCommand(null, 1000));

            Assert.Equal(1, CountQueued<GroupConfigCommand>());
            Assert.Same(newer, Queued<GroupConfigCommand>());
            Assert.Equal(approvals + 2, CountQueued<PatchesApprovalCommand>());
        }
    }
}
