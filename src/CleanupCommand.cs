using Microsoft.UpdateServices.Administration;

namespace WSUSManager
{
    /// <summary>
    /// Server cleanup params
    /// </summary>
    public struct ServerCleanupParams
    {
        public bool CleanupObsoleteComputers;
        public bool CleanupObsoleteUpdates;
        public bool CleanupContentFiles;
        public bool CompressUpdates;
        public bool DeclineExpiredUpdates;
        public bool DeclineSupersededUpdates;

        /// <summary>
        /// Each flag maps one-to-one onto the matching CleanupScope property in CleanupCommand.
        /// </summary>
        public ServerCleanupParams(bool cleanObsoleteComputers, bool cleanObsoleteUpdates, bool cleanContentFiles,
                                    bool compressUpdates, bool declineExpiredUpdates, bool declineSupersededUpdates)
        {
            CleanupObsoleteComputers = cleanObsoleteComputers;
            CleanupObsoleteUpdates = cleanObsoleteUpdates;
            CleanupContentFiles = cleanContentFiles;
            CompressUpdates = compressUpdates;
            DeclineExpiredUpdates = declineExpiredUpdates;
            DeclineSupersededUpdates = declineSupersededUpdates;
        }
    }

    /// <summary>
    /// Periodic server cleanup command
    /// </summary>
    class CleanupCommand : WsusCommand
    {
        private CleanupScope _Scope;

        #region Ctor
        /// <summary>
        /// Ctor
        /// </summary>
        public CleanupCommand(ServerCleanupParams cleanupParams, int timeout)
            : base(null, "ServerCleanup", timeout)
        {
            _Scope = new CleanupScope();
            _Scope.CleanupObsoleteComputers = cleanupParams.CleanupObsoleteComputers;
            _Scope.CleanupObsoleteUpdates = cleanupParams.CleanupObsoleteUpdates;
            _Scope.CleanupUnneededContentFiles = cleanupParams.CleanupContentFiles;
            _Scope.CompressUpdates = cleanupParams.CompressUpdates;
            _Scope.DeclineExpiredUpdates = cleanupParams.DeclineExpiredUpdates;
            _Scope.DeclineSupersededUpdates = cleanupParams.DeclineSupersededUpdates;
        }
        #endregion
    
        #region WsusCommand override

        /// <summary>
        /// Implementation of abstract method CompareTo
        /// It needs to be implemented for manager to handle queue
        /// </summary>
        /// <param name="cmd">command</param>
        /// <returns>0</returns>
        public override int CompareTo(WsusCommand cmd)
        {
            // All cleanup commands compare as equal to everything, so queue ordering does not
            // prefer them.
            if (!(cmd is CleanupCommand))
                return 0;

            return 0;
        }

        /// <summary>
        /// Execute periodic server cleanup
        /// </summary>
        /// <param name="errorMessage">error message if fail</param>
        /// <returns>true if success, false if error</returns>
        protected override bool Execute(out string errorMessage)
        {
            errorMessage = "Success";
            // Wsus.Server may be null when no connection could be made; this call would then throw
            // rather than reach the null check.
            ICleanupManager mgr = Wsus.Server.GetCleanupManager();
            if (null == mgr)
            {
                errorMessage = "Cannot get cleanup manager reference";
                return false;
            }
            // Runs synchronously and can take long; the 2-hour timeout is set by the factory.
            mgr.PerformCleanup(_Scope);
            return true;
        }

        /// <summary>
        /// override to handle error, in case of error, cleanup command will be resubmitted
        /// </summary>
        protected override void OnExecutionEnd()
        {
            // A failed cleanup is requeued as the same instance, with no delay set here.
            if (!m_Success)
                WsusCommandsManager.Instance.SubmitCommand(this);
        }
        #endregion
    }
}
