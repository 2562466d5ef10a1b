/*
 * Re-fetches the patch approval configuration on two schedules and hands it to the inherited
 * Execute. One mode covers all updates; the other covers only security and critical updates.
 * CanRun picks the mode from two hour frequencies and two last-run times. Execute downloads the
 * matching configuration into m_Config. OnExecutionEnd advances the timers and resubmits the
 * command, so CanRun must be called before Execute in each cycle.
 */
using System;
using com.branovik.agent.framework.serverproxy;
using com.branovik.agent.framework;
using com.branovik.agent.framework.rpc;

namespace WSUSManager
{
    internal class PatchesApprovalTamperProofCmd : PatchesApprovalCommand
    {
        public PatchesApprovalTamperProofCmd(int timeout)
            : base(null, "PatchesApprovalTamperProof", timeout)
        {
            _LastRunCriticalUpdates = DateTime.Now;
            // Backdated so the first full pass is due one hour after start: with a frequency of 24
            // the last run is set 23 hours back, and 23 hours back plus 24 is one hour ahead.
            _LastRunNonCriticalUpdates = DateTime.Now.AddHours(1 - ApplianceConfig.Instance.WSUS_NonCritical_Tamper_Proofing_Frequency);
        }

        public override int CompareTo(WsusCommand cmd)
        {
            // Returning 0 means submitting this command never drops a queued command and is never
            // blocked by one.
            return 0;
        }

        private DateTime _LastRunCriticalUpdates;
        private DateTime _LastRunNonCriticalUpdates;
        private bool _RunFullUpdates;

        public override bool CanRun()
        {
            bool retVal = true;
            double freq = ApplianceConfig.Instance.WSUS_NonCritical_Tamper_Proofing_Frequency;
            // A full pass wins when both modes are due; a frequency of 0 or less turns its mode
            // off, and when neither is due the command is rotated back into the queue.
            if (freq > 0  && _LastRunNonCriticalUpdates.AddHours(freq) <= DateTime.Now)
            {
                _RunFullUpdates = true;
            }
            else
            {
                freq = ApplianceConfig.Instance.WSUS_Critical_Tamper_Proofing_Frequency;
                if (freq > 0 && _LastRunCriticalUpdates.AddHours(freq) <= DateTime.Now)
                {
                    _RunFullUpdates = false;
                }
                else
                {
                    retVal = false;
                }
            }
            return retVal;
        }

        protected override bool Execute(out string errorMessage)
        {
            this.DownloadTConfig();
            return base.Execute(out errorMessage);
        }

        protected override void OnExecutionEnd()
        {
            // A full pass restarts both timers, a classification pass only the critical one;
            // neither depends on whether the run succeeded.
            if (_RunFullUpdates)
            {
                _LastRunCriticalUpdates = DateTime.Now;
                _LastRunNonCriticalUpdates = DateTime.Now;
            }
            else
            {
                _LastRunCriticalUpdates = DateTime.Now;
            }
            WsusCommandsManager.Instance.SubmitCommand(this);
        }

        /// <summary>
        /// This function retrieve the patch approval configuration from Fault Manager
        /// Config Template Name WSUSPatchApproval
        /// </summary>
        private void DownloadTConfig()
        {
            T_Config cfg = new T_Config();
            if (_RunFullUpdates)
            {
                cfg.key1 = "Full";
            }
            else
            {
                cfg.key1 = "Classification";
                cfg.values = new string[2]{"Security Updates", "Critical Updates"};
            }
            // A null or empty answer sets m_Config to null before the base Execute runs.
            T_Config[] WsusConfigTemplates = ServerProxy.Instance.GetConfig(new string[]{"WSUSPatchApproval"}, new T_Config[]{cfg});
            if (WsusConfigTemplates != null && WsusConfigTemplates.Length > 0)
                m_Config = WsusConfigTemplates[0];
            else
                m_Config = null;
        }
    }
}
