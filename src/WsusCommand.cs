/*
 * Provides the base classes for scheduled WSUS commands. WsusCommand adds a due time that starts
 * at creation, plus a helper that wraps CIM tables into one asset record and submits it through
 * the server proxy. WsusAssetDiscoCommand runs a derived DoAssetDiscovery, keeps its last
 * successful result in a field swapped atomically, and hands it out once through
 * GetAssetDiscoData. It also joins string lists with commas for table cells.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using com.branovik.agent.framework.util;
using log4net;
using com.branovik.agent.framework;
using com.branovik.agent.framework.AssetDiscovery;
using com.branovik.agent.framework.serverproxy;
using com.branovik.agent.framework.rpc;

namespace WSUSManager
{
    /// <summary>
    /// base command for wsus commands.
    /// </summary>
    public abstract class WsusCommand : SemiSynchCommand, IComparable<WsusCommand>
    {
        protected T_Config m_Config;
        protected DateTime m_TimeToExecute;

        public abstract int CompareTo(WsusCommand cmd);  

        protected WsusCommand(T_Config config, string CommandName, int timeout)
            : base(CommandName, timeout)
        {
            // Starting at the creation time makes a new command due at once under the default
            // CanRun.
            m_TimeToExecute = m_CreationTime;
            m_Config = config;
        }

        public T_Config TConfig
        {
            get { return m_Config; }
        }

        public DateTime ScheduledExecutionTime
        {
            get { return m_TimeToExecute; }
        }

        public virtual bool CanRun()
        {
            return m_TimeToExecute <= DateTime.Now;
        }

        /// <summary>
        /// Submit the data.
        /// </summary>
        public virtual bool SubmitAssetData(T_CimData[] cimData, string SubmissionType)
        {
            // Wraps the tables in a single asset record and reports success only when the proxy
            // neither stored the data nor returned any IDs; any exception is logged and gives
            // false.
            try
            {
                T_AssetData assetData = CimHelper.CreateLocalAssetData(cimData, null);
                T_AssetData[] assetDatas = new T_AssetData[] { assetData };

                int[] RT;
                int rtid = -1;
                int store = 0;
                bool WasStored = false;

                RT = ServerProxy.Instance.submitAssetDiscoTask(assetDatas, store, rtid, true, string.Empty, true, Keys.SCHEDULER_INTERVAL_BASED, ref WasStored);

                /// store == 0, WasStored == false , RT == null
                if ((WasStored) || (RT != null && RT.Length > 0))
                {
                    WsusCommandsManager.Logger.WarnFormat("{0} returned invalid IDs OR DataSubmission Failed.", SubmissionType);
                    return false;
                }
                else
                {
                    WsusCommandsManager.Logger.InfoFormat("{0}: submitted.", SubmissionType);
                    return true;
                }
            }
            catch (Exception ex)
            {
                WsusCommandsManager.Logger.ErrorFormat("{0} failed. Exception : {1}", SubmissionType, ex);
                return false;
            }
        }
    }

    /// <summary>
    /// base command for asset discovery purpose.
    /// </summary>
    internal abstract class WsusAssetDiscoCommand : WsusCommand, IAssetCollector
    {
        private AssetDiscoFactory.AssetCollectorType _CollectorType;
        /// <summary>
        /// This contains the data from the last successfull discovery.
        /// </summary>
        protected T_CimData[] _lastDiscovery;

        protected abstract bool DoAssetDiscovery(out T_CimData[] cimData, out string errorMessage);

        /// <summary>
        /// Asset discovery commands pass no config to the base.
        /// </summary>
        protected WsusAssetDiscoCommand(AssetDiscoFactory.AssetCollectorType aType, string cmdName, int timeout)
            : base(null, cmdName, timeout)
        {
            _CollectorType = aType;
        }
        public AssetDiscoFactory.AssetCollectorType CollectorType
        {
            get { return _CollectorType; }
        }

        /// <summary>
        /// Implements the interface IAssetCollector member.
        /// </summary>
        /// <returns>the last asset discovery data.</returns>
        public T_CimHolder GetAssetDiscoData()
        {
            // Takes the stored result and leaves null behind in one atomic step, so each result is
            // handed out at most once and a second call gets a holder of null.
            return new T_CimHolder(Interlocked.Exchange(ref _lastDiscovery, null));
        }

        /// <summary>
        /// Execute the command.
        /// </summary>
        /// <param name="errorMessage">the errors to preserve if failed execution.</param>
        /// <returns>returns true if command was successfully executed. False otherwise.</returns>
        protected override bool Execute(out string errorMessage)
        {
            // Only a successful discovery replaces _lastDiscovery; a failed one keeps the previous
            // result for GetAssetDiscoData.
            T_CimData[] cimData = null;
            if (DoAssetDiscovery(out cimData, out errorMessage))
            {
                Interlocked.Exchange<T_CimData[]>(ref _lastDiscovery, cimData);
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Copies the collection to an array and joins it like the array overload.
        /// </summary>
        protected string MakeString(System.Collections.Specialized.StringCollection sc)
        {
            string[] updateIDs = new string[sc.Count];
            sc.CopyTo(updateIDs, 0);

            return MakeString(updateIDs);
        }

        /// <summary>
        /// Joins with commas and no spaces: a, b, c gives a,b,c, and an empty array gives an empty
        /// string.
        /// </summary>
        protected string MakeString(string[] strArray)
        {
            StringBuilder resultString = new StringBuilder();
            for (int i = 0; i < strArray.Length; i++)
            {
                resultString.Append(strArray[i]);
                if (i < (strArray.Length - 1))
                {
                    resultString.Append(',');
                }
            }
            return resultString.ToString();
        }
    }
}
