// Plays the monitoring agent that hosts WSUSManager, and does its part only: it hands the central
// server's WSUS templates to the module, runs a server cleanup when asked, lets the queued commands
// run on the module's timer until Enter is pressed, then prints what the agent would report.
using System;
using System.IO;
using com.branovik.agent.framework.serverproxy;
using log4net;
using log4net.Config;

namespace WSUSManager.Example
{
    public static class Program
    {
        /// <summary>
        /// args[0]: the folder holding the central server's and the WSUS stand-in's files;
        /// args[1], optional: "cleanup".
        /// </summary>
        public static void Main(string[] args)
        {
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Program).Assembly));
            Directory.SetCurrentDirectory(args[0]);

            HandOver("WSUSServerConfig", WSUSConfigManager.GenerateWSUSServerConfig);
            HandOver("WSUSGroupConfig", WSUSConfigManager.GenerateWSUSGrpConfig);
            HandOver("WSUSPatchApproval", WSUSConfigManager.SubmitPatchApprovals);

            if (args.Length > 1 && args[1] == "cleanup")
            {
                WsusCommand cleanup = new CleanupCmdFactory(new ServerCleanupParams(true, true, true, true, true, true)).MakeCommand();
                bool success = cleanup.Run();
                Console.WriteLine("Server cleanup {0}: {1}", success ? "succeeded" : "failed", cleanup.LastError);
            }

            Console.WriteLine("The WSUS commands run on a one-minute timer; press Enter to stop.");
            Console.ReadLine();

            WSUSServerErrors errors = WSUSServerErrors.Instance;
            if (errors.HasChangedReset)
            {
                Console.WriteLine("Group configuration error: {0}", errors.GroupConfigError);
                Console.WriteLine("Failed approvals: Install {0}, Uninstall {1}, NotApproved {2}, Declined {3}",
                    errors.ApprovalForInstallFailed, errors.ApprovalForUnInstallFailed, errors.NotApprovedFailed, errors.DeclinedFailed);
            }
            T_CimHolder needed = PatchesNeededCmdFactory.Instance.BuildAssetCollector().GetAssetDiscoData();
            Console.WriteLine("Patches needed rows handed over: {0}", needed.cimData == null ? 0 : needed.cimData[0].rows.Length);
        }

        /// <summary>
        /// Asks the central server for a template, as the agent gets its configuration, and hands
        /// what comes back to the module.
        /// </summary>
        private static void HandOver(string templateName, Action<T_Config[]> receive)
        {
            T_Config[] templates = ServerProxy.Instance.GetConfig(new string[] { templateName }, new T_Config[0]);
            if (templates != null)
                receive(templates);
        }
    }
}
