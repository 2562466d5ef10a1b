using System;
using com.branovik.agent.framework.serverproxy;


namespace WSUSManager
{
    /// <summary>
    /// WSUS Server configuration command
    /// </summary>
    class WSUSServerConfigCommand : WsusCommand
    {        
        #region WsusCommand override

        /// <summary>
        /// Implementation of abstract method CompareTo
        /// It needs to be implemented for manager to handle queue
        /// </summary>
        /// <param name="cmd">command</param>
        /// <returns>1</returns>
        public override int CompareTo(WsusCommand cmd)
        {
            if (!(cmd is WSUSServerConfigCommand))
                return 0;

            // Returns 1 against another config command and 0 against any other kind.
            return 1;
        }

        #endregion

        #region Ctor

        /// <summary>
        /// Ctor taking T_Config
        /// </summary>
        /// <param name="config">config to apply</param>
        public WSUSServerConfigCommand(T_Config config, int timeout)
            : base(config, "ServerConfiguration",timeout)
        {
        }
        #endregion

        #region WsusCommand override

        protected override bool Execute(out string errorMessage)
        {
            errorMessage = WSUSServerConfigApply.Instance.ApplyServerConfig();

            // Success is signalled by the exact string "Success", and any other text counts as
            // failure.
            if (errorMessage != "Success")            
                return false;     

            return true;
        }

        /// <summary>
        /// override to handle error, in case of error, config command will be resubmitted in five minutes
        /// at success the repetitive command will be resubmitted in 24 hours
        /// </summary>
        protected override void OnExecutionEnd()
        {
            if (!m_Success)
            {
                // A failure retries after 5 minutes; a success reschedules after 24 hours. Either
                // way the same instance is resubmitted, so the command repeats forever.
                m_TimeToExecute = DateTime.Now.AddMinutes(5);
            }
            else
            {
                m_TimeToExecute = DateTime.Now.AddHours(24); // resubmit it to update last run
            }

            WsusCommandsManager.Instance.SubmitCommand(this);
        }
        #endregion

    }
}
