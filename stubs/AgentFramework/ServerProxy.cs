// Stand-in for the monitoring agent's framework: its connection to the central server, with only
// the members that WSUSManager calls. The central server commands other machines, so it is not
// rebuilt: its store is the current directory.
using System.IO;
using System.Xml.Serialization;

namespace com.branovik.agent.framework.serverproxy
{
    /// <summary>
    /// A configuration template entry: keys, values and nested entries.
    /// </summary>
    public class T_Config
    {
        public string key1;
        public string key2;
        public string[] values;
        public T_Config[] complexValues;
    }

    /// <summary>
    /// One table of asset data: its fields, key fields and rows, whole or a delta.
    /// </summary>
    public class T_CimData
    {
        public string tableName;
        public string[] fields;
        public string[] keys;
        public string[][] rows;
        public bool delta;
    }

    /// <summary>
    /// The asset data of one computer.
    /// </summary>
    public class T_AssetData
    {
        public string computerName;
        public T_CimData[] cimData;
    }

    /// <summary>
    /// What a collector hands to the agent.
    /// </summary>
    public class T_CimHolder
    {
        public readonly T_CimData[] cimData;

        public T_CimHolder(T_CimData[] cimData)
        {
            this.cimData = cimData;
        }
    }

    public class ServerProxy
    {
        private static readonly ServerProxy instance = new ServerProxy();

        public static ServerProxy Instance { get { return instance; } }

        /// <summary>
        /// The T_Config[] kept in &lt;first template name&gt;.xml, null when there is no such file.
        /// </summary>
        public T_Config[] GetConfig(string[] templateNames, T_Config[] configs)
        {
            string file = templateNames[0] + ".xml";
            if (!File.Exists(file))
                return null;
            using (FileStream stream = File.OpenRead(file))
            {
                return (T_Config[])new XmlSerializer(typeof(T_Config[])).Deserialize(stream);
            }
        }

        /// <summary>
        /// Writes each submitted table to &lt;tableName&gt;.xml; returns no invalid ids.
        /// </summary>
        public int[] submitAssetDiscoTask(T_AssetData[] assetData, int store, int requestId, bool complete, string taskName,
                                          bool scheduled, string schedulerKey, ref bool wasStored)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T_CimData));
            foreach (T_AssetData asset in assetData)
            {
                foreach (T_CimData table in asset.cimData)
                {
                    using (FileStream stream = File.Create(table.tableName + ".xml"))
                    {
                        serializer.Serialize(stream, table);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A full table is wanted while the server holds none.
        /// </summary>
        public bool IsFullAssetDiscoRequired(string ip, string tableName)
        {
            return !File.Exists(tableName + ".xml");
        }
    }
}

namespace com.branovik.agent.framework.rpc
{
    public static class Keys
    {
        public const string SCHEDULER_INTERVAL_BASED = "SCHEDULER_INTERVAL_BASED";
    }
}
