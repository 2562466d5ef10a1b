// Stand-in for the monitoring agent's framework: the logger, the agent's own settings and its
// status, with only the members that WSUSManager calls.
using System;
using log4net;
using com.branovik.agent.framework.Configuration;

namespace com.branovik.agent.framework
{
    /// <summary>
    /// The agent's logger: a thin wrapper over a log4net logger.
    /// </summary>
    public class AgentLog
    {
        private readonly ILog m_Log;

        public AgentLog(ILog log)
        {
            m_Log = log;
        }

        public bool IsDebugEnabled { get { return m_Log.IsDebugEnabled; } }
        public bool IsWarnEnabled { get { return m_Log.IsWarnEnabled; } }
        public bool IsErrorEnabled { get { return m_Log.IsErrorEnabled; } }

        public void Debug(object message) { m_Log.Debug(message); }
        public void Info(object message) { m_Log.Info(message); }
        public void Warn(object message) { m_Log.Warn(message); }
        public void Error(object message) { m_Log.Error(message); }

        public void DebugFormat(string format, params object[] args) { m_Log.DebugFormat(format, args); }
        public void InfoFormat(string format, params object[] args) { m_Log.InfoFormat(format, args); }
        public void WarnFormat(string format, params object[] args) { m_Log.WarnFormat(format, args); }
        public void ErrorFormat(string format, params object[] args) { m_Log.ErrorFormat(format, args); }
    }

    public enum AgentStatus { Normal, NetworkError }

    /// <summary>
    /// The agent's state; the stand-in agent is always Normal.
    /// </summary>
    public class StatusMachine
    {
        private static readonly StatusMachine instance = new StatusMachine();

        public static StatusMachine Instance { get { return instance; } }

        public AgentStatus Status = AgentStatus.Normal;
    }

    /// <summary>
    /// The agent's appliance settings, loaded from ../config when first used.
    /// </summary>
    [ConfigurationFile("ApplianceConfig.xml", "../config")]
    public class ApplianceConfig : ConfigurationFile
    {
        private static readonly ApplianceConfig instance = new ApplianceConfig();

        private ApplianceConfig()
        {
            Load();
        }

        public static ApplianceConfig Instance { get { return instance; } }

        [ConfigurationItem]
        public DateTime LastPatchDiscoveryDate;

        /// <summary>
        /// Hours between security and critical re-approvals; 0 turns them off.
        /// </summary>
        [ConfigurationItem]
        public double WSUS_Critical_Tamper_Proofing_Frequency;

        /// <summary>
        /// Hours between full re-approvals; 0 turns them off.
        /// </summary>
        [ConfigurationItem]
        public double WSUS_NonCritical_Tamper_Proofing_Frequency;
    }

    /// <summary>
    /// The agent's discovery settings, loaded from ../config when first used.
    /// </summary>
    [ConfigurationFile("DiscoveryConfig.xml", "../config")]
    public class DiscoveryConfig : ConfigurationFile
    {
        private static readonly DiscoveryConfig instance = new DiscoveryConfig();

        private DiscoveryConfig()
        {
            Load();
        }

        public static DiscoveryConfig Instance { get { return instance; } }

        [ConfigurationItem]
        public DateTime LastWSUSSyncTime;
    }
}
