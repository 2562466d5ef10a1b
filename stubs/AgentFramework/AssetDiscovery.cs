// Stand-in for the monitoring agent's framework: its asset discovery, with only the members that
// WSUSManager calls.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using com.branovik.agent.framework.serverproxy;

namespace com.branovik.agent.framework.AssetDiscovery
{
    public interface IAssetCollector
    {
        T_CimHolder GetAssetDiscoData();
        AssetDiscoFactory.AssetCollectorType CollectorType { get; }
    }

    public interface IAssetCollectorBuilder
    {
        IAssetCollector BuildAssetCollector();
        AssetDiscoFactory.AssetCollectorType CollectorType { get; }
    }

    /// <summary>
    /// Keeps the registered collector builders by their collector type.
    /// </summary>
    public class AssetDiscoFactory
    {
        public enum AssetCollectorType { PATCHHISTORY, PATCH_DISOCOVERY, PATCHNEEDED, DetectWSUSPatchesNeeded }

        private static readonly AssetDiscoFactory instance = new AssetDiscoFactory();
        private readonly Dictionary<AssetCollectorType, IAssetCollectorBuilder> m_Builders = new Dictionary<AssetCollectorType, IAssetCollectorBuilder>();

        public static AssetDiscoFactory Instance { get { return instance; } }

        public void RegisterAssetCollectorBuilder(IAssetCollectorBuilder builder)
        {
            lock (m_Builders)
            {
                m_Builders[builder.CollectorType] = builder;
            }
        }
    }

    public static class CimHelper
    {
        /// <summary>
        /// Appends one table whose rows are copied in field order while they are enumerated.
        /// </summary>
        public static void AddCimDataTable(List<T_CimData> cimData, string tableName, string[] fields, string[] keys,
                                           IEnumerable<Dictionary<string, string>> rows)
        {
            List<string[]> copies = new List<string[]>();
            foreach (Dictionary<string, string> row in rows)
            {
                string[] values = new string[fields.Length];
                for (int i = 0; i < fields.Length; i++)
                {
                    row.TryGetValue(fields[i], out values[i]);
                }
                copies.Add(values);
            }
            cimData.Add(new T_CimData { tableName = tableName, fields = fields, keys = keys, rows = copies.ToArray() });
        }

        /// <summary>
        /// Wraps the tables with the computer's name, this machine's when none is given.
        /// </summary>
        public static T_AssetData CreateLocalAssetData(T_CimData[] cimData, string computerName)
        {
            return new T_AssetData { computerName = computerName ?? Environment.MachineName, cimData = cimData };
        }

        /// <summary>
        /// This machine's first non-loopback IPv4 address, else loopback.
        /// </summary>
        public static IPAddress GetLocalPrimaryIPAddress()
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation address in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address.Address))
                        return address.Address;
                }
            }
            return IPAddress.Loopback;
        }
    }
}
