using com.branovik.agent.framework.serverproxy;

namespace WSUSManager
{
    /// <summary>
    /// patches approval cmd factory
    /// </summary>
    public class PatchesApprovalCmdFactory : WsusCommandFactory
    {
        #region Constructor
        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="config">T_Config</param>
        public PatchesApprovalCmdFactory(T_Config config)
            : base(config)
        {
        }
        #endregion

        #region ICommandFactory Members

        /// <summary>
        /// Override - Make a Patches Approval Command
        /// </summary>
        /// <returns></returns>
        public override WsusCommand MakeCommand()
        {
            // 7 * 24 * 60 * 60 * 1000 = 604,800,000 ms, which is 7 days and still fits in an int.
            return new PatchesApprovalCommand(_TConfig, 7 * 24 * 60 * 60 * 1000);
        }
        
        #endregion
    }
}
