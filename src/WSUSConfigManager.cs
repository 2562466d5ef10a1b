/*
 * Receives configuration arrays for group layout, WSUS server settings and patch approvals, and
 * turns each into a command factory submitted to the WSUS command queue. Only the first array
 * element is read, and its shape decides whether anything is submitted. A failure while submitting
 * is logged, not thrown.
 */
using System;
using log4net;
using com.branovik.agent.framework;
using com.branovik.agent.framework.serverproxy;
using com.branovik.agent.framework.rpc;



namespace WSUSManager
{
    public class WSUSConfigManager
    {
        private static AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(WSUSConfigManager)));

        public static void GenerateWSUSGrpConfig(T_Config[] tConfig)
        {   
            // tConfig[0] is read outside the try, so a null or empty array throws to the caller; a
            // first element without complex values is ignored without a log line.
            if (tConfig[0].complexValues != null)
            {
                logger.Info("WsusGroupConfigReceived");

                try
                {
                    WsusCommandsManager.Instance.SubmitCommand(new GroupConfigCmdFactory(tConfig[0]));
                }
                catch (Exception ex)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("WsusGroupConfigReceived - Error occured while processing the configuration. Exception: {0}", ex);
                    }
                }

                // Logged after the try, so this line appears even when the submission failed.
                logger.Info("WsusGroupConfigReceived and send to the Group Manager");
            }
        }

        public static void GenerateWSUSServerConfig(T_Config[] tConfig)
        {   
            if (tConfig[0].complexValues != null)
            {
                logger.Info("WSUSServerConfigReceived");

                try
                {
                    // The settings are stored first and Enabled is read afterwards; when it is
                    // false the settings are kept but no command is queued.
                    WSUSServerConfigData.Instance.SetWSUSServerConfig(tConfig);
                    if (WSUSServerConfigData.Instance.Enabled)
                    {
                        WsusCommandsManager.Instance.SubmitCommand(new ServerConfigCmdFactory(tConfig[0]));
                    }
                }
                catch (Exception ex)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("WSUSServerConfigReceived - Error occured while processing the configuration. Exception: {0}", ex);
                    }
                }

                logger.Info("WSUSServerConfigReceived and send to the ServerConfig Manager");
            }
        }

        public static void SubmitPatchApprovals(T_Config[] tConfig)
        {
            // Accepts nested values or exactly two plain values; any other count with no nested
            // values is ignored.
            if (tConfig[0].complexValues != null || 
                (tConfig[0].values != null && tConfig[0].values.Length == 2))
            {
                logger.Info("PatchApprovalsReceived");

                try
                {
                    WsusCommandsManager.Instance.SubmitCommand(new PatchesApprovalCmdFactory(tConfig[0]));
                }
                catch (Exception ex)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("WsusGroupConfigReceived - Error occured while processing the configuration. Exception: {0}", ex);
                    }
                }

                logger.Info("PatchApprovals Submitted");
            }
        }
    }
}
