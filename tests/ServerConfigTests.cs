/*
 * Tests the server-settings path. Key/value T_Config entries are stored in the
 * WSUSServerConfigData singleton, ServerConfigCmdFactory makes a WSUSServerConfigCommand from
 * them, and Run writes them into the server's configuration and subscription. The constructor sets
 * up a known starting point: two products and two classifications in the catalog, a subscription
 * to P2 only, binaries hosted on Microsoft Update and English enabled. Each test can then see
 * exactly what a run changed. Further tests cover starting and stopping the command manager, the
 * retry when the server is busy, which error wins when several steps fail, and how URL, port and
 * mixed-case keys are parsed.
 */
using System;
using System.Linq;
using Microsoft.UpdateServices.Administration;
using Xunit;

namespace WSUSManager.Tests
{
    public class ServerConfigTests : WsusTestBase
    {
        /// <summary>
        /// These are kept as strings so they can be joined straight into setting values such as
        /// "guid,on;guid,off".
        /// </summary>
        private static readonly string P1 = Id(0xA1).ToString(), P2 = Id(0xA2).ToString();
        private static readonly string C1 = Id(0xC1).ToString(), C2 = Id(0xC2).ToString();

        public ServerConfigTests()
        {
            foreach (string product in new[] { P1, P2 })
                Server.Products.Add(new CatalogEntry { Id = new Guid(product), Title = "Product " + product });
            foreach (string classification in new[] { C1, C2 })
                Server.Classifications.Add(new CatalogEntry { Id = new Guid(classification), Title = "Classification " + classification });
            Server.Subscription.Products.Add(new Guid(P2));
            Server.Configuration.HostBinariesOnMicrosoftUpdate = true;
            Server.Configuration.EnabledUpdateLanguages.Add("en");
        }

        /// <summary>
        /// Stores the settings and then runs a fresh command from the factory directly, not through
        /// the queue, so a test can read SuccessLastRun, LastError and ScheduledExecutionTime right
        /// after the run.
        /// </summary>
        private static WSUSServerConfigCommand Apply(params string[] settings)
        {
            WSUSServerConfigData.Instance.SetWSUSServerConfig(Settings(settings));
            WSUSServerConfigCommand command = (WSUSServerConfigCommand)new ServerConfigCmdFactory(null).MakeCommand();
            command.Run();
            return command;
        }

        [Fact]
        public void EnabledSettingsAreStoredStartTheManagerAndQueueTheCommand_DisabledStopIt()
        {
            try
            {
                // With enabled set to true, the command manager starts and a config command is
                // queued. A second instance made through the non-public constructor still sees
                // Enabled and port 8531, so the settings outlast the singleton that received them.
                WSUSConfigManager.GenerateWSUSServerConfig(Settings("enabled", "true", "port", "8531"));
                Assert.True(WsusCommandsManager.Instance.IsEnabled);
                WSUSServerConfigCommand queued = Queued<WSUSServerConfigCommand>();
                Assert.NotNull(queued);
                WSUSServerConfigData stored = (WSUSServerConfigData)Activator.CreateInstance(typeof(WSUSServerConfigData), true);
                Assert.True(stored.Enabled);
                Assert.Equal(8531, stored.Port);

                // Disabling stops the manager but leaves the same queued command in place.
                WSUSConfigManager.GenerateWSUSServerConfig(Settings("enabled", "false"));
                Assert.False(WsusCommandsManager.Instance.IsEnabled);
                Assert.Same(queued, Queued<WSUSServerConfigCommand>());
            }
            finally
            {
                // The manager is stopped even when an assertion fails, so it does not keep running
                // into later tests.
                WsusCommandsManager.Instance.Stop();
            }
        }

        [Fact]
        public void CommandAppliesStorageTargetingProductsLanguagesClassificationsAndSchedule()
        {
            // downloadfrommicrosoftupdate=false clears HostBinariesOnMicrosoftUpdate and sets
            // GetContentFromMU. downloadapprovedonwsus maps to DownloadUpdateBinariesAsNeeded.
            // Products marked off and classifications marked indeterminate are left out of the
            // subscription. New languages are added to the ones already enabled.
            WSUSServerConfigCommand command = Apply("downloadfrommicrosoftupdate", "false", "downloadexpresspackages", "true",
                "downloadapprovedonwsus", "true", "supportedproducts", P1 + ",on;" + P2 + ",off", "updatelanguages", "de,on",
                "updateclassifications", C1 + ",on;" + C2 + ",indeterminate", "firstsyncstarttime", "03:00:00", "noofsynsperday", "2");

            Assert.True(command.SuccessLastRun, command.LastError);
            UpdateServerConfiguration configuration = Server.Configuration;
            Assert.False(configuration.HostBinariesOnMicrosoftUpdate);
            Assert.True(configuration.GetContentFromMU);
            Assert.True(configuration.DownloadExpressPackages);
            Assert.True(configuration.DownloadUpdateBinariesAsNeeded);
            Assert.Equal(TargetingMode.Server, configuration.TargetingMode);
            Assert.Equal(new[] { "en", "de" }, configuration.EnabledUpdateLanguages.Cast<string>());
            Subscription subscription = Server.Subscription;
            Assert.Equal(new[] { new Guid(P1) }, subscription.Products);
            Assert.Equal(new[] { new Guid(C1) }, subscription.Classifications);
            Assert.True(subscription.SynchronizeAutomatically);
            // The start time is read as local time and stored as a UTC time of day; for example,
            // on a machine at UTC+2, 03:00:00 is stored as 01:00.
            Assert.Equal(DateTime.Today.AddHours(3).ToUniversalTime().TimeOfDay, subscription.SynchronizeAutomaticallyTimeOfDay);
            Assert.Equal(2, subscription.NumberOfSynchronizationsPerDay);
            // A successful run pushes the next execution more than 23 hours ahead.
            Assert.True(command.ScheduledExecutionTime > DateTime.Now.AddHours(23));

            // Enabling de a second time leaves the list as en, de, with no duplicate.
            Assert.True(Apply("updatelanguages", "de,on").SuccessLastRun);
            Assert.Equal(new[] { "en", "de" }, Server.Configuration.EnabledUpdateLanguages.Cast<string>());
        }

        [Fact]
        public void AllSelectsEveryProductLanguageAndClassification()
        {
            // "all,on" takes the whole catalog in catalog order. For languages it sets
            // AllUpdateLanguagesEnabled instead of listing them.
            WSUSServerConfigCommand command = Apply("supportedproducts", "all,on", "updatelanguages", "all,on", "updateclassifications", "all,on");

            Assert.True(command.SuccessLastRun, command.LastError);
            Assert.Equal(new[] { new Guid(P1), new Guid(P2) }, Server.Subscription.Products);
            Assert.Equal(new[] { new Guid(C1), new Guid(C2) }, Server.Subscription.Classifications);
            Assert.True(Server.Configuration.AllUpdateLanguagesEnabled);
        }

        [Fact]
        public void BusyServerSavesNothingAndTheCommandIsRetriedInFiveMinutes()
        {
            // While the configuration is in the Processing state, nothing is saved: TargetingMode
            // keeps its Client default and the subscription still holds only P2.
            Server.Configuration.State = UpdateServerConfigurationState.Processing;

            WSUSServerConfigCommand command = Apply("supportedproducts", P1 + ",on", "updatelanguages", "de,on");

            Assert.Equal("Server Busy", command.LastError);
            Assert.Equal(TargetingMode.Client, Server.Configuration.TargetingMode);
            Assert.Equal(new[] { new Guid(P2) }, Server.Subscription.Products);
            Assert.True(command.ScheduledExecutionTime <= DateTime.Now.AddMinutes(5));
        }

        [Fact]
        public void FailedProductStepIsNotHiddenByLaterSteps()
        {
            // The bad guid fails the product step, but the classification step still runs and
            // saves C1. LastError still names the products and SuccessLastRun stays false.
            WSUSServerConfigCommand command = Apply("supportedproducts", "not-a-guid,on", "updatelanguages", "de,on",
                "updateclassifications", C1 + ",on");

            Assert.False(command.SuccessLastRun);
            Assert.Equal("Products config failed", command.LastError);
            Assert.Equal(new[] { new Guid(C1) }, Server.Subscription.Classifications);
        }

        [Fact]
        public void SettingsParserReadsHostFromUrlKeepsPortOnBadNumberAndKeysInAnyCase()
        {
            WSUSServerConfigData settings = WSUSServerConfigData.Instance;
            // Keys are matched in any case. The host is taken from the URL, lowercased, and
            // stripped of its scheme, port and path.
            settings.SetWSUSServerConfig(Settings("URL", "http://Wsus.Example.Local:8530/ApiRemoting30", "Port", "8530",
                "DownloadFromMicrosoftUpdate", "true"));
            // "eighty" is not a number, so the port keeps 8530, while an empty value resets
            // DownloadFromMicrosoftUpdate to null.
            settings.SetWSUSServerConfig(Settings("port", "eighty", "downloadfrommicrosoftupdate", ""));

            Assert.Equal("wsus.example.local", settings.IP);
            Assert.Equal(8530, settings.Port);
            Assert.Null(settings.DownloadFromMicrosoftUpdate);

            settings.SetWSUSServerConfig(Settings("url", "https://secure.example.local:8531/"));
            Assert.Equal("secure.example.local", settings.IP);
        }
    }
}
