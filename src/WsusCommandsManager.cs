/*
 * Runs WSUS commands from a single process-wide queue on a one-shot timer. EnqueueCommand uses
 * each new command's CompareTo to replace or reject queued ones. On each tick RunCommands checks
 * the WSUS server first. It then keeps taking the first command whose CanRun is true and running
 * it until none is ready, and rearms the timer. Start and Stop only flip a flag that the next tick
 * reads. m_Commands is locked around each queue access, and _notReentrant keeps ticks from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using com.branovik.agent.framework.rpc;
using com.branovik.agent.framework;
using com.branovik.agent.framework.serverproxy;
using log4net;
using System.Timers;


namespace WSUSManager
{
    internal class WsusCommandsManager
    {
        public static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(WsusCommandsManager)));

        public enum CommandType {GroupConfiguration, ServerConfiguration, PatchApproval };
        /// <summary>
        /// 60,000 ms, one minute between ticks while the server is ready.
        /// </summary>
        private const int m_DefaultTimerInterval = 1 * 60 * 1000;

        private System.Timers.Timer m_Timer;
        private int m_TimerInterval = m_DefaultTimerInterval;
        private Queue<WsusCommand> m_Commands;
        Object _notReentrant = new Object();

        private static readonly WsusCommandsManager _Instance = new WsusCommandsManager();
        public static WsusCommandsManager Instance { get => _Instance; }

        private WsusCommandsManager()
        {
            m_Commands = new Queue<WsusCommand>();
            // Initialize runs before the timer exists, which works because submitting touches only
            // the queue and nothing runs until Start.
            Initialize();

            // Set-up patch discovery timer
            m_Timer = new System.Timers.Timer();
            // With AutoReset off each tick fires once; RunCommands rearms the timer in its
            // finally, so the next interval counts from the end of a run.
            m_Timer.AutoReset = false;
            m_Timer.Enabled = false;
            m_Timer.Interval = m_DefaultTimerInterval;
            m_Timer.Elapsed += new System.Timers.ElapsedEventHandler(this.RunCommands);
        }

        private void Initialize()
        {
            // Submit commands
            try
            {
                SubmitCommand(PatchDiscoCmdFactory.Instance);
                SubmitCommand(PatchesNeededCmdFactory.Instance);
                // Built here directly rather than through a factory, with a timeout argument of 5
                // × 24 × 60 × 60 × 1000 = 432,000,000.
                SubmitCommand(new PatchesApprovalTamperProofCmd(5 * 24*60*60*1000));
            }
            catch (Exception e) // Should not happen
            {
                WsusCommandsManager.Logger.Error("CommandManager Initialization failed : " 
                                                 + e.Message); 
            }
        }


        #region Enable and stop
        internal void Start()
        {
            if (!_doCommands)
            {
                WsusCommandsManager.Logger.Info("WSUS monitoring is being enabled");
            }

            this._doCommands = true;
            // Start puts the interval back to one minute, which undoes a 20-minute busy back-off
            // still set on the timer.
            this.m_Timer.Interval = m_DefaultTimerInterval;
            if(!this.m_Timer.Enabled)
                this.m_Timer.Start();
        }

        internal void Stop()
        {
            if (_doCommands)
            {
                WsusCommandsManager.Logger.Info("WSUS monitoring is being disabled");
            }

            // The timer keeps counting; the next tick sees the flag, disables the timer and
            // returns before the try, so it is not rearmed.
            this._doCommands = false;
        }

        bool _doCommands = false;
        public bool IsEnabled{ get => _doCommands; }
        #endregion

        private void RunCommands(object sender, ElapsedEventArgs args)
        {
            if (!_doCommands)
            {
                this.m_Timer.Enabled = false;
                return;
            }

            // A tick that finds a run in progress returns before the try and does not rearm the
            // timer; the run in progress rearms it in its finally.
            if(!Monitor.TryEnter(_notReentrant))
                return;

            try
            {
                if (!Wsus.UpdateServer() || Wsus.IsBusy())
                {
                    WsusCommandsManager.Logger.Warn("Wsus server is busy");
                    // Returning here still passes through finally, so the next attempt comes after
                    // 20 minutes (1,200,000 ms) instead of one.
                    m_TimerInterval = 20 * 60 * 1000;
                    return;
                }
                Wsus.SetLastWSUSSyncTime();
                m_TimerInterval = m_DefaultTimerInterval;
                while (true)
                {
                    WsusCommand cmd = null;
                    Monitor.Enter(m_Commands);
                    int size = m_Commands.Count;
                    // Each pass visits every queued command at most once and moves the ones that
                    // cannot run to the back; the first runnable one is taken out and not put
                    // back, so a command that should recur must resubmit itself.
                    while (size-- > 0)
                    {
                        cmd = m_Commands.Dequeue();
                        if (cmd.CanRun())
                        {
                            break;
                        }
                        m_Commands.Enqueue(cmd);
                        cmd = null;
                    }
                    // The queue lock is released before Run so other threads can submit commands
                    // while this one executes.
                    Monitor.Exit(m_Commands);
                    // The outer loop ends only after a full pass finds nothing runnable.
                    if (cmd == null)
                        break;
                    WsusCommandsManager.Logger.WarnFormat("=============== START Wsus command : {0}", cmd.Name);   
                    bool success = cmd.Run();
                    if (!success)
                    {
                        WsusCommandsManager.Logger.WarnFormat("=============== END   Wsus command : {0}  FAILED with error : {1}", cmd.Name, cmd.LastError);
                    }
                    else
                    {
                        WsusCommandsManager.Logger.WarnFormat("=============== END   Wsus command : {0}, completed with Result: {1}", cmd.Name, cmd.LastError);
                    }
                }
            }
            finally
            {
                m_Timer.Interval = m_TimerInterval;
                Monitor.Exit(_notReentrant);
                m_Timer.Start();
            }
        }

        internal T GetCommandOfType<T>() where T: WsusCommand
        {
            T retVal = default(T);
            Monitor.Enter(m_Commands);
            // Rotates the whole queue so its order is unchanged; only an exact type match counts,
            // a subclass does not, the last match is returned and stays queued, and null comes
            // back when nothing matches.
            int size = m_Commands.Count;
            while (size-- > 0)
            {
                WsusCommand cmd = m_Commands.Dequeue();
                if (typeof(T) == cmd.GetType())
                {
                    retVal = (T) cmd;
                }  
                m_Commands.Enqueue(cmd);
            }
            Monitor.Exit(m_Commands);
            return retVal;
        }

        internal void SubmitCommand(ICommandFactory<WsusCommand> cmdFactory)
        {
            // A null result from MakeCommand is ignored by EnqueueCommand.
            SubmitCommand(cmdFactory.MakeCommand());
        }

        internal void SubmitCommand(WsusCommand cmd)
        {
            EnqueueCommand(cmd);
        }


        /// <summary>
        /// Manage a global and unique queue for the schedulers. 
        /// A newer command replaces the queued commands it compares to.
        /// An older command is not added while a newer one is queued.
        /// Commands that do not compare to each other are kept side by side.
        /// </summary>
        /// <param name="cmd"></param>
        private void EnqueueCommand(WsusCommand cmd)
        {
            if (cmd == null) return;

            Monitor.Enter(m_Commands);
            int size = m_Commands.Count;
            bool addCmd = true;
            // The whole queue is scanned, so every queued command that the new one is newer than
            // is dropped, not only the first; for example, a group command arriving while an
            // earlier-created one is queued gets 1, drops it and is added, while an
            // earlier-created newcomer gets -1 and is not added.
            while (size-- > 0)
            {
                WsusCommand queuedCmd = m_Commands.Dequeue();
                int cmpVal = cmd.CompareTo(queuedCmd);

                if (cmpVal == 0)
                {
                    m_Commands.Enqueue(queuedCmd);
                }
                else if (cmpVal == 1)
                {
                    //cmd is newer than queuedCmd
                    //queuedCmd is dropped, cmd is added
                }
                else if (cmpVal == -1)
                {
                    //cmd is older - queuedCmd is still valid
                    m_Commands.Enqueue(queuedCmd);
                    addCmd = false;
                }
            }

            if (addCmd)
            {
                //we send it back in the job queue
                m_Commands.Enqueue(cmd);
            }
            Monitor.Exit(m_Commands);
        }
    }
}
