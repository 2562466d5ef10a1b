/*
 * Wraps a group configuration in a command that makes the WSUS group tree match it. The
 * configuration is turned into a DMS tree once, at construction. Each run loads the WSUS tree from
 * the server and synchronizes it against that DMS tree. After each run the command resubmits
 * itself, so it keeps recurring until a newer group command replaces it.
 */
using System;
using com.branovik.agent.framework.serverproxy;

namespace WSUSManager
{
    internal class GroupConfigCommand : WsusCommand
    {
        public GroupConfigCommand(T_Config config, int timeout)
            : base(config, "GroupConfiguration", timeout)
        {
            try
            {
                _DmsTree = DmsTree.MakeDmsTree(this.m_Config);
            }
            catch (Exception ex)
            {
                // The new exception keeps only the inner exception's message; the inner exception
                // itself is not attached.
                throw new Exception("Cannot build DMS Tree : " + ex.Message);
            }
        }

        private DmsTree _DmsTree;

        public override int CompareTo(WsusCommand cmd)
        {
            // Other command types compare as 0, so both stay queued; between two group commands
            // the later creation time returns 1, and the queue then drops the older one.
            if (!(cmd is GroupConfigCommand)) return 0;
            if (this.CreationTime > cmd.CreationTime)
                return 1;
            else
                return -1;
        }

        protected override bool Execute(out string errorMessage)
        {
            bool retVal = true;
            errorMessage = "Success";
            try
            {
                WsusTree.LoadFromServer();
                retVal = WsusTree.Instance.Synchronize(_DmsTree, ref errorMessage);
            }
            catch (Exception ex)
            {
                WsusCommandsManager.Logger.Error(ex.StackTrace);
                retVal = false;
                errorMessage = ex.Message;
            }
            return retVal;
        }

        protected override void OnExecutionEnd()
        {
            // A failure is retried after 5 minutes and a success repeats after 6 hours; the
            // resubmit is needed because the runner took the command out of the queue before
            // running it.
            if (!m_Success)
            {
                this.m_TimeToExecute = DateTime.Now.AddMinutes(5);
            }
            else
            {
                this.m_TimeToExecute = DateTime.Now.AddHours(6);
            }
            WsusCommandsManager.Instance.SubmitCommand(this);
        }
    }
}
