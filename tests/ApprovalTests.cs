using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using com.branovik.agent.framework;
using com.branovik.agent.framework.serverproxy;
using com.branovik.agent.framework.util;
using Microsoft.UpdateServices.Administration;
using Xunit;

namespace WSUSManager.Tests
{
    public class ApprovalTests : WsusTestBase
    {
        private const string ApprovalFile = "approvals.xml.gz";

        /// <summary>
        /// Three updates arrive now, and pc1 is placed by a group configuration that must sync
        /// first, because approvals are held until a group configuration has succeeded.
        /// </summary>
        public ApprovalTests()
        {
            for (int n = 1; n <= 3; n++)
                AddUpdate(n, DateTime.UtcNow);
            AddComputer("pc1");
            Assert.True(SyncGroups(GroupConfig("pc1")));
        }

        /// <summary>
        /// One patch entry: key1 holds the update's id as text and complexValues holds its
        /// approvals, one per group.
        /// </summary>
        private static T_Config Patch(int n, params T_Config[] groups)
        {
            return new T_Config { key1 = Id(n).ToString(), complexValues = groups };
        }

        /// <summary>
        /// key1 is the customer and key2 the folder; values holds the action and then, optionally,
        /// a deadline. The tests read the result back under the group "Acme%Accounting", or under
        /// "Acme" alone when the folder is null.
        /// </summary>
        private static T_Config Group(string customer, string folder, params string[] approval)
        {
            return new T_Config { key1 = customer, key2 = folder, values = approval };
        }

        /// <summary>
        /// Returning the command lets the caller inspect SuccessLastRun and LastError after this
        /// single run.
        /// </summary>
        private static PatchesApprovalCommand Submit(T_Config approvals)
        {
            WSUSConfigManager.SubmitPatchApprovals(new T_Config[] { approvals });
            PatchesApprovalCommand command = Queued<PatchesApprovalCommand>();
            Assert.True(command.CanRun());
            command.Run();
            return command;
        }

        /// <summary>
        /// Gives null when the update has no approval for that group.
        /// </summary>
        private static Approval ApprovalOf(int n, string group)
        {
            return GetUpdate(n).Approvals.SingleOrDefault(approval => approval.Group == group);
        }

        /// <summary>
        /// Writes, as gzipped XML in the working directory, the same decline and approvals that the
        /// inline test sends. It returns the SHA-1 of the compressed file as uppercase hex.
        /// </summary>
        private static string WriteApprovalFile()
        {
            // Patch 1 is declined. Patch 2 gets Install for Acme with name2 as the folder, so the
            // approval lands on Acme%Accounting with a deadline. Patch 3 gets Install for Acme
            // alone.
            string xml = "<Approvals><Patch id=\"" + Id(1) + "\" declined=\"true\"/><Patch id=\"" + Id(2) + "\">"
                         + "<Group name=\"Acme\" name2=\"Accounting\" approval=\"Install\" deadline=\"2027-01-15 18:00:00\"/>"
                         + "</Patch><Patch id=\"" + Id(3) + "\"><Group name=\"Acme\" approval=\"Install\"/></Patch></Approvals>";
            using (FileStream file = File.Create(ApprovalFile))
            using (GZipStream zip = new GZipStream(file, CompressionMode.Compress))
            {
                zip.Write(Encoding.UTF8.GetBytes(xml));
            }
            // The hash is taken only after the using block, because GZipStream writes its last
            // block and trailer when disposed; reading the file earlier would hash an incomplete
            // archive.
            return Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(ApprovalFile)));
        }

        [Fact]
        public void ApprovalListDeclinesApprovesWithDeadlineAndAcceptsTheLicenceFirst()
        {
            // Update 3 now needs its licence accepted, and the test expects the command to have
            // accepted it, so RequiresLicenseAgreementAcceptance ends false.
            GetUpdate(3).LicenseText = "Terms";
            GetUpdate(3).RequiresLicenseAgreementAcceptance = true;
            T_Config approvals = new T_Config
            {
                complexValues = new T_Config[]
                {
                    Entry(Id(1).ToString(), "Declined"),
                    Patch(2, Group("Acme", "Accounting", "Install", "2027-01-15 18:00:00")),
                    Patch(3, Group("Acme", null, "Install"))
                }
            };

            Assert.True(Submit(approvals).SuccessLastRun);

            Assert.True(GetUpdate(1).Declined);
            Assert.Equal(UpdateApprovalAction.Install, ApprovalOf(2, "Acme%Accounting").Action);
            // DateTime equality compares ticks only, so this passes whatever Kind the parsed
            // deadline carries.
            Assert.Equal(new DateTime(2027, 1, 15, 18, 0, 0), ApprovalOf(2, "Acme%Accounting").Deadline);
            Assert.Equal(UpdateApprovalAction.Install, ApprovalOf(3, "Acme").Action);
            Assert.False(GetUpdate(3).RequiresLicenseAgreementAcceptance);
        }

        [Fact]
        public void UnknownUpdateEmptyCustomerUnknownGroupAndBadDeadlineAreSkipped()
        {
            // Four entries should be skipped: an update id the server does not have, a group with
            // an empty customer, a customer named in no group configuration, and a deadline in a
            // format that is not accepted.
            T_Config approvals = new T_Config
            {
                complexValues = new T_Config[]
                {
                    Entry(Id(99).ToString(), "Declined"),
                    Patch(1, Group("", "Accounting", "Install"), Group("Nobody", null, "Install")),
                    Patch(2, Group("Acme", null, "NotApproved", "15/01/2027"))
                }
            };

            // Skipped entries do not make the run fail.
            Assert.True(Submit(approvals).SuccessLastRun);

            // Update 1 ends with only its System approval, so neither the empty-customer group nor
            // Nobody added one.
            Assert.Equal(new[] { "System" }, GetUpdate(1).Approvals.Select(approval => approval.Group));
            Assert.Equal(UpdateApprovalAction.NotApproved, ApprovalOf(2, "Acme").Action);
            // The bad deadline is dropped, but the NotApproved action is still applied, with no
            // deadline.
            Assert.Null(ApprovalOf(2, "Acme").Deadline);
        }

        [Fact]
        public void ApprovalFileIsDownloadedCheckedAppliedAndDeleted()
        {
            string sha1 = WriteApprovalFile();

            // values holds the file name and its SHA-1. The assertions below show that the command
            // fetches the file into the cache folder, applies it and removes both the .gz and the
            // unzipped copy.
            PatchesApprovalCommand command = Submit(new T_Config { values = new[] { ApprovalFile, sha1 } });

            Assert.True(command.SuccessLastRun, command.LastError);
            Assert.True(GetUpdate(1).Declined);
            Assert.Equal(new DateTime(2027, 1, 15, 18, 0, 0), ApprovalOf(2, "Acme%Accounting").Deadline);
            Assert.Equal(UpdateApprovalAction.Install, ApprovalOf(3, "Acme").Action);
            string downloaded = Utility.GetCacheFolder() + "\\" + ApprovalFile;
            Assert.False(File.Exists(downloaded));
            Assert.False(File.Exists(downloaded.Replace(".gz", "")));
        }

        [Fact]
        public void ApprovalFileWithWrongSha1IsNotApplied()
        {
            WriteApprovalFile();

            // Forty zeros is a digest of the right length that does not match the file, so the
            // download is rejected and nothing is applied.
            PatchesApprovalCommand command = Submit(new T_Config { values = new[] { ApprovalFile, new string('0', 40) } });

            Assert.False(command.SuccessLastRun);
            Assert.Equal("File Download failed.", command.LastError);
            Assert.False(GetUpdate(1).Declined);
        }

        [Fact]
        public void ApprovalsWaitForASuccessfulGroupConfiguration()
        {
            // Queues a fresh group configuration, which the approvals queued next have to wait
            // for.
            WSUSConfigManager.GenerateWSUSGrpConfig(GroupConfig("pc1"));
            WSUSConfigManager.SubmitPatchApprovals(new T_Config[] { new T_Config { complexValues = new[] { Entry(Id(1).ToString(), "Declined") } } });
            PatchesApprovalCommand approvals = Queued<PatchesApprovalCommand>();

            Assert.False(approvals.CanRun());
            // Moving Acme%Sales out from under Acme makes the group configuration run fail, and a
            // failed run does not release the approvals; restoring the parent lets the next run
            // succeed.
            GetGroup("Acme%Sales").Parent = "All Computers";
            Assert.False(Queued<GroupConfigCommand>().Run());
            Assert.False(approvals.CanRun());
            GetGroup("Acme%Sales").Parent = "Acme";
            Assert.True(Queued<GroupConfigCommand>().Run());
            Assert.True(approvals.CanRun());
        }

        [Fact]
        public void TamperProofingFetchesTheApprovalsWhenTheCriticalTierIsDue()
        {
            T_Config[] template = { new T_Config { complexValues = new[] { Entry(Id(1).ToString(), "Declined") } } };
            // The tamper-proof command reads its approvals from WSUSPatchApproval.xml in the
            // working directory, serialised as a T_Config array.
            using (FileStream file = File.Create("WSUSPatchApproval.xml"))
            {
                new XmlSerializer(typeof(T_Config[])).Serialize(file, template);
            }
            PatchesApprovalTamperProofCmd command = Queued<PatchesApprovalTamperProofCmd>();
            try
            {
                Assert.False(command.CanRun());
                // A tiny frequency makes the critical tier due at once; after a run, a frequency
                // of 1 is not yet due again.
                ApplianceConfig.Instance.WSUS_Critical_Tamper_Proofing_Frequency = 1e-9;
                Assert.True(command.CanRun());

                Assert.True(command.Run());

                Assert.True(GetUpdate(1).Declined);
                ApplianceConfig.Instance.WSUS_Critical_Tamper_Proofing_Frequency = 1;
                Assert.False(command.CanRun());
            }
            finally
            {
                // ApplianceConfig.Instance is shared across tests, so the frequency is put back to
                // 0 even when an assertion fails.
                ApplianceConfig.Instance.WSUS_Critical_Tamper_Proofing_Frequency = 0;
            }
        }

        [Fact]
        public void FailedApprovalCountIsSavedAndReportedOnce()
        {
            // The Uninstall approval for Acme is expected to fail and be counted in
            // ApprovalForUnInstallFailed.
            Submit(new T_Config { complexValues = new[] { Patch(1, Group("Acme", null, "Uninstall")) } });

            Assert.Equal(1, WSUSServerErrors.Instance.ApprovalForUnInstallFailed);
            // A second instance made through the non-public constructor has to bring the count
            // back from storage, which shows it was saved and not only held in memory.
            WSUSServerErrors saved = (WSUSServerErrors)Activator.CreateInstance(typeof(WSUSServerErrors), true);
            Assert.Equal(1, saved.ApprovalForUnInstallFailed);
            // HasChangedReset reports the change and clears it, so the second read is false and
            // the failure is reported only once.
            Assert.True(WSUSServerErrors.Instance.HasChangedReset);
            Assert.False(WSUSServerErrors.Instance.HasChangedReset);
        }
    }
}
