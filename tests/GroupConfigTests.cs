/*
 * Checks how a nested T_Config tree becomes WSUS target groups. Most tests build the tree with
 * GroupConfig, pass it through SyncGroups, and then inspect the server's groups and computers and
 * the GroupConfigCommand that was queued again. Folder groups are named customer%folder. A clean
 * run pushes the next run more than five hours out, while a failed run brings it back within five
 * minutes. The constructor puts pc1 and pc2 on the server before every test, which leaves
 * "not-on-wsus" as the one configured id with no computer behind it. The last two tests cover
 * DmsTree, built from SystemNode's sample configuration, and the lookups of TestTree.
 */
using System;
using System.Linq;
using com.branovik.agent.framework.serverproxy;
using log4net;
using log4net.Appender;
using log4net.Config;
using Microsoft.UpdateServices.Administration;
using WSUSManager.TESTS;
using Xunit;

namespace WSUSManager.Tests
{
    public class GroupConfigTests : WsusTestBase
    {
        public GroupConfigTests()
        {
            AddComputer("pc1");
            AddComputer("pc2");
        }

        [Fact]
        public void GroupSyncMakesTheTreeAddsKnownComputersAndUnassignsRemovedOnes()
        {
            // "not-on-wsus" has no ComputerTarget, so it is skipped: Acme%Accounting gets only pc1
            // and pc2, and no third computer is created.
            Assert.True(SyncGroups(GroupConfig("pc1", "pc2", "not-on-wsus")));

            Assert.Equal("All Computers", GetGroup("System").Parent);
            Assert.Equal("System", GetGroup("So1").Parent);
            Assert.Equal("System", GetGroup("So2").Parent);
            Assert.Equal("So1", GetGroup("Acme").Parent);
            Assert.Equal("Acme", GetGroup("Acme%Sales").Parent);
            Assert.Equal("Acme", GetGroup("Acme%Accounting").Parent);
            Assert.Equal(new[] { "pc1", "pc2" }, GetGroup("Acme%Accounting").ComputerIds);
            Assert.Equal(2, Server.Computers.Count);
            Assert.True(Queued<GroupConfigCommand>().ScheduledExecutionTime > DateTime.Now.AddHours(5));

            // pc2 is dropped from the configuration, so it leaves the group but is still on the
            // server; removing a computer only unassigns it.
            Assert.True(SyncGroups(GroupConfig("pc1")));

            Assert.Equal(new[] { "pc1" }, GetGroup("Acme%Accounting").ComputerIds);
            Assert.NotNull(Server.GetComputerTarget("pc2"));
        }

        [Fact]
        public void CustomerMovedToAnotherSoIsMadeAgainThereWithItsFoldersAndComputers()
        {
            SyncGroups(GroupConfig("pc1"));
            T_Config accounting = Entry("computergroup_FOLDER", "Accounting", Entry("computer", "pc1"));
            T_Config acme = Entry("computergroup_CUSTOMER", "Acme", accounting);

            // Acme now sits under So2 and has no Sales folder, so the sync rebuilds it there,
            // drops Acme%Sales and keeps pc1 in Acme%Accounting.
            Assert.True(SyncGroups(new[] { Entry("SYSTEM", "System", Entry("computergroup_SO", "So1"), Entry("computergroup_SO", "So2", acme)) }));

            Assert.Equal("So2", GetGroup("Acme").Parent);
            Assert.Null(GetGroup("Acme%Sales"));
            Assert.Equal(new[] { "pc1" }, GetGroup("Acme%Accounting").ComputerIds);
        }

        [Fact]
        public void GroupNameTakenOutsideSystemIsReportedAndStopsTheDescent()
        {
            // A group named Acme directly under All Computers, outside the System subtree,
            // collides with the customer group the configuration asks for.
            Server.Groups.Add(new ComputerTargetGroup { Name = "Acme", Parent = "All Computers" });

            // The clash fails the run: the error text is stored, the change flag is raised and the
            // existing Acme is left where it is. Nothing is made below Acme, yet its sibling So2
            // is still created, so only that branch stops. The command is queued to run again
            // within five minutes.
            Assert.False(SyncGroups(GroupConfig("pc1")));

            Assert.Contains("A group with that name already exists", WSUSServerErrors.Instance.GroupConfigError);
            Assert.True(WSUSServerErrors.Instance.HasChangedReset);
            Assert.Equal("All Computers", GetGroup("Acme").Parent);
            Assert.Null(GetGroup("Acme%Accounting"));
            Assert.NotNull(GetGroup("So2"));
            Assert.True(Queued<GroupConfigCommand>().ScheduledExecutionTime <= DateTime.Now.AddMinutes(5));
        }

        [Fact]
        public void DebugTreeOfTheSampleConfigurationIsBuiltAndLogged()
        {
            DmsTree tree = DmsTree.MakeDmsTree(SystemNode.getFakeTConfig());

            Assert.Equal(new[] { "So1", "So2" }, tree.Root.GetChildGroups().Select(group => group.Name));
            Assert.Empty(tree.GetGroup("So2").GetChildren());
            Assert.Equal(new[] { "Customer1" }, tree.GetGroup("So1").GetChildGroups().Select(group => group.Name));
            Assert.Equal(new[] { "Customer1%folder1", "Customer1%Folder2", "Debug XP Zero" },
                tree.GetGroup("Customer1").GetChildren().Select(node => node.Name));
            Assert.Equal(new[] { "Customer1%subFolder1" }, tree.GetGroup("Customer1%Folder2").GetChildGroups().Select(group => group.Name));
            // The grandparent of subFolder1 is Customer1, so a nested folder's name carries the
            // customer prefix and not the name of its parent folder.
            Assert.Equal("Customer1", tree.GetGroup("Customer1%subFolder1").GetParent().GetParent().Name);
            Assert.NotNull(tree.GetComputer("Debug XP Zero"));

            // The MemoryAppender is attached to the repository of SystemNode's assembly so it
            // catches what MyMain logs. The finally block resets that repository so the appender
            // does not stay attached for later tests.
            MemoryAppender log = new MemoryAppender();
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(SystemNode).Assembly), log);
            try
            {
                SystemNode.MyMain(new string[0]);
            }
            finally
            {
                LogManager.GetRepository(typeof(SystemNode).Assembly).ResetConfiguration();
            }
            Assert.Contains(log.GetEvents(), entry => entry.RenderedMessage.Contains("Computer Added : Debug XP Zero parent=Customer1"));
        }

        [Fact]
        public void PatchTreeAndGroupNodeLookups()
        {
            TestTree tree = new TestTree();

            // Unknown names give null instead of throwing.
            Assert.Null(tree.GetGroup("G99"));
            Assert.Null(tree.GetComputer("C99"));
            GroupNode g2 = tree.GetGroup("G2");
            Assert.Equal(new[] { "Group3", "G4", "C6" }, g2.GetChildren().Select(node => node.Name));
            Assert.True(g2.ContainsGroup("G4"));
            // G1 reports false for G4 even though G4 exists in the tree under G2.
            Assert.False(tree.GetGroup("G1").ContainsGroup("G4"));
            Assert.True(g2.ContainsComputer("C6"));
            Assert.False(g2.ContainsComputer("C4"));
        }
    }
}
