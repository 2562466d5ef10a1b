/*
 * Holds the process-wide connection to the WSUS server and helpers that query it. The reference
 * sits in a static field that UpdateServer fills: it tries the local default server first, then
 * the address and port from WSUSServerConfigData. Server and IsBusy retry the connection while the
 * field is null. SetLastWSUSSyncTime opens its own connection from the configured address and
 * stores the end time of the last synchronization.
 */
using System;

using Microsoft.UpdateServices.Administration;
using WSUSManager;
using com.branovik.agent.framework;

namespace WSUSManager
{
    /// <summary>
    /// main interface with Wsus
    /// </summary>
    internal static class Wsus
    {
        static IUpdateServer _Server;       
        static readonly object m_lock = new object();
  

        /// <summary>
        /// Wsus server instance
        /// </summary>
        static public bool UpdateServer()
        {
            try
            {
                _Server = AdminProxy.GetUpdateServer();
            }
            catch (Exception e)
            {
                WsusCommandsManager.Logger.Error("Cannot get reference to Wsus Server, will try with entries from config file, exception = " 
                                                    + e.Message);
                try
                {
                    // The fallback uses the configured IP and Port without a secure connection. If
                    // it also fails, the failure is only logged and the field stays null.
                    _Server = AdminProxy.GetUpdateServer(WSUSServerConfigData.Instance.IP, false, WSUSServerConfigData.Instance.Port);
                }
                catch (Exception er)
                {
                    WsusCommandsManager.Logger.Error("Cannot get reference to Wsus Server,retry with entries from config file failed, exception = " 
                                                        + er.Message);
                }
            }

            return !(null == _Server);

        }

        static public IUpdateServer Server
        {
            get
            {
                if (null == _Server)
                {
                    UpdateServer();
                }

                return _Server;
            }
        }

        /// <summary>
        /// Returns true when no server reference can be obtained, when reading the configuration
        /// throws, or when the state is anything other than Ready.
        /// </summary>
        static public bool IsBusy()
        {
            if (null == _Server)
            {
                UpdateServer();
                if (null == _Server)
                    return true;
            }
            
            bool isBusy = false;

            try
            {
                IUpdateServerConfiguration config = _Server.GetConfiguration();

                UpdateServerConfigurationState state = config.GetUpdateServerConfigurationState();

                isBusy = (state != UpdateServerConfigurationState.Ready);
            }
            catch (Exception)
            {
                isBusy = true;
            }
            return isBusy;

        }
        
		public static void SetLastWSUSSyncTime()
		{
			try
			{


				// Always connects through the configured address rather than reusing the cached
				// server reference.
				IUpdateServer server = AdminProxy.GetUpdateServer(WSUSServerConfigData.Instance.IP, false, WSUSServerConfigData.Instance.Port);

				ISubscription subscription = null;

				subscription =  server.GetSubscription();
				ISynchronizationInfo syncInfo = subscription.GetLastSynchronizationInfo();

				// The lock serializes writing and saving DiscoveryConfig among callers of this
				// method; any exception in the whole method is logged as a warning and not
				// rethrown.
				lock (m_lock)
				{
					DiscoveryConfig.Instance.LastWSUSSyncTime = syncInfo.EndTime.ToLocalTime();
					DiscoveryConfig.Instance.Save();
				}

			}
			catch ( Exception e)
			{
				WsusCommandsManager.Logger.WarnFormat("SetLastWSUSSyncTime failed. Exception: {0}", e);
			}
							
		}
    }
}
