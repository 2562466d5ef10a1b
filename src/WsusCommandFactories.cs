using System;
using com.branovik.agent.framework.serverproxy;
using com.branovik.agent.framework.util;

namespace WSUSManager
{
    /// <summary>
    /// Base class for wsus command
    /// </summary>
    public abstract class WsusCommandFactory : ICommandFactory<WsusCommand>
    {
        /// <summary>
        /// May be null when the parameterless constructor is used. Subclasses must check it before
        /// use.
        /// </summary>
        protected T_Config _TConfig;

        #region ICommandFactory Members

        /// <summary>
        /// pure Virtual Factory method to create a command
        /// </summary>
        /// <returns>Command Object</returns>
        public abstract WsusCommand MakeCommand();
        
        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        protected WsusCommandFactory()
            : this(null)
        { }

        protected WsusCommandFactory(T_Config config)
        {
            _TConfig = config;
        }

        #endregion
    }

    /// <summary>
    /// GroupConfigCommand Factory object
    /// </summary>
    public class GroupConfigCmdFactory : WsusCommandFactory
    {
        #region Constructor
        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="config">T_Config</param>
        public GroupConfigCmdFactory(T_Config config)
            : base(config)
        {
        }
        #endregion

        #region ICommandFactory Members

        /// <summary>
        /// Override - Make a Wsus Group config Command
        /// </summary>
        /// <returns></returns>
        public override WsusCommand MakeCommand()
        {
            WsusCommand cmd = null;

            // Returns null instead of a command, so callers must handle null.
            if (_TConfig == null || _TConfig.complexValues == null || _TConfig.complexValues.Length == 0)
            {
                WsusCommandsManager.Logger.Error("Wsus Group Configuration will not be instantiated : T_Config.complexValues are null or empty");
            }
            else
            {
                try
                {
                    // The timeout is 1,200,000 ms, which is 20 minutes.
                    cmd = new GroupConfigCommand(_TConfig, 1200000);
                }
                catch (Exception e)
                {
                    WsusCommandsManager.Logger.Error("Wsus Group Configuration will not be instantiated - " + e.Message);
                }
            }

            return cmd;
        }

        #endregion
    }

    /// <summary>
    /// WSUSServerConfigCommand Factory object
    /// </summary>
    public class ServerConfigCmdFactory : WsusCommandFactory
    {
        #region Constructor
        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="config">T_Config</param>
        public ServerConfigCmdFactory(T_Config config)
            : base(config)
        { }
        #endregion

        #region ICommandFactory Members

        /// <summary>
        /// Override - Make a WSUS server config Command
        /// </summary>
        /// <returns>WsusCommand</returns>
        public override WsusCommand MakeCommand()
        {
            // -1 is passed as the timeout. Its meaning is set by the WsusCommand base.
            return new WSUSServerConfigCommand(_TConfig, -1);
        }

        #endregion
    }

    /// <summary>
    /// Cleanup cmd factory
    /// </summary>
    public class CleanupCmdFactory : ICommandFactory<WsusCommand>
    {
        private ServerCleanupParams _CleanupParams;

        public CleanupCmdFactory(ServerCleanupParams cleanupParams)
        {
            _CleanupParams = cleanupParams;
        }

        #region ICommandFactory Members

        /// <summary>
        /// Make a cleaup command
        /// </summary>
        /// <returns>cleanup command</returns>
        public WsusCommand MakeCommand()
        {
            // 120 * 60 * 1000 = 7,200,000 ms, which is 2 hours.
            return new CleanupCommand(_CleanupParams, 120 * 60 * 1000);
        }

        #endregion

    }

}
