/*
 * Base class shared by the module tests. Its constructor resets both the working folder and the
 * in-memory update server before every test. Its helpers fill the server with updates and
 * computers, the computers carrying per-update install states, and build T_Config trees for the
 * group and settings paths. Others read state back: groups, queued commands and XML tables written
 * to the working folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using com.branovik.agent.framework.serverproxy;
using Microsoft.UpdateServices.Administration;
using Xunit;

// The module keeps its state in process-wide singletons and files: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WSUSManager.Tests
{
    /// <summary>
    /// Gives each test an empty WSUS (All Computers only) and an empty central-server folder, the
    /// current directory, where both stand-ins keep their files.
    /// </summary>
    public abstract class WsusTestBase
    {
        /// <summary>
        /// One fixed folder under the temp path is shared by all tests, which is one reason tests
        /// must not run in parallel.
        /// </summary>
        protected static readonly string Folder = Path.Combine(Path.GetTempPath(), "wsusmanager-tests");

        protected WsusTestBase()
        {
            Directory.CreateDirectory(Folder);
            // Relative file names, such as the tableName.xml files that ReadTable opens, resolve
            // against this folder. Files left by an earlier test are deleted next.
            Directory.SetCurrentDirectory(Folder);
            foreach (string file in Directory.GetFiles(Folder))
                File.Delete(file);
            UpdateServer server = Server;
            server.Groups.Clear();
            // All Computers is the only group left; the group sync hangs System under it.
            server.Groups.Add(new ComputerTargetGroup { Name = "All Computers" });
            server.Computers.Clear();
            server.Updates.Clear();
            server.Products.Clear();
            server.Classifications.Clear();
            // Fresh configuration and subscription objects drop whatever settings an earlier test
            // applied.
            server.Configuration = new UpdateServerConfiguration();
            server.Subscription = new Subscription();
            // The value is thrown away; the property is read only for the effect of reading it, so
            // a change flag raised by an earlier test does not carry into the next one.
            bool discarded = WSUSServerErrors.Instance.HasChangedReset;
        }

        internal static UpdateServer Server
        {
            get { return (UpdateServer)AdminProxy.GetUpdateServer(); }
        }

        internal static Guid Id(int n)
        {
            // Only the first field depends on n, so the same n always gives the same Guid and
            // different n give different ones.
            return new Guid(n, 0, 0, new byte[8]);
        }

        internal static Update AddUpdate(int n, DateTime arrival)
        {
            Update update = new Update { UpdateId = Id(n), Title = "Update " + n, ArrivalDate = arrival };
            Server.Updates.Add(update);
            return update;
        }

        internal static Update GetUpdate(int n)
        {
            // Single throws when the update is missing or present twice.
            return Server.Updates.Single(update => update.UpdateId == Id(n));
        }

        internal static ComputerTarget AddComputer(string id, params UpdateInstallationState[] statesOfUpdates)
        {
            ComputerTarget computer = new ComputerTarget { Id = id, FullDomainName = id + ".example.local" };
            // The state at position i belongs to update Id(i + 1), so the states line up with
            // AddUpdate(1), AddUpdate(2) and so on; with no states the computer gets no update
            // entries.
            for (int n = 0; n < statesOfUpdates.Length; n++)
                computer.Updates.Add(new UpdateInstallationInfo { UpdateId = Id(n + 1), UpdateInstallationState = statesOfUpdates[n] });
            Server.Computers.Add(computer);
            return computer;
        }

        internal static ComputerTargetGroup GetGroup(string name)
        {
            // Returns null when the group is missing, which the Assert.Null checks rely on, and
            // throws if two groups share the name.
            return Server.Groups.SingleOrDefault(group => group.Name == name);
        }

        internal static T Queued<T>() where T : WsusCommand
        {
            return WsusCommandsManager.Instance.GetCommandOfType<T>();
        }

        internal static int CountQueued<T>()
        {
            // Reads the manager's private m_Commands queue by reflection so that duplicate
            // commands of type T are counted, which a lookup returning one command would not show.
            // Renaming that field or changing its type breaks this helper.
            FieldInfo queue = typeof(WsusCommandsManager).GetField("m_Commands", BindingFlags.NonPublic | BindingFlags.Instance);
            return ((Queue<WsusCommand>)queue.GetValue(WsusCommandsManager.Instance)).Count(command => command is T);
        }

        internal static T_Config Entry(string key, string value, params T_Config[] children)
        {
            // The key goes in key1, the single value in values, and the children become
            // complexValues.
            return new T_Config { key1 = key, values = new string[] { value }, complexValues = children };
        }

        /// <summary>
        /// System > (So1 > Acme > (Acme%Accounting with the computers, Acme%Sales), So2).
        /// </summary>
        internal static T_Config[] GroupConfig(params string[] accountingComputers)
        {
            T_Config accounting = Entry("computergroup_FOLDER", "Accounting",
                accountingComputers.Select(id => Entry("computer", id)).ToArray());
            T_Config acme = Entry("computergroup_CUSTOMER", "Acme", accounting, Entry("computergroup_FOLDER", "Sales"));
            return new T_Config[] { Entry("SYSTEM", "System", Entry("computergroup_SO", "So1", acme), Entry("computergroup_SO", "So2")) };
        }

        /// <summary>
        /// Hands the group configuration to the module and runs the command it queues.
        /// </summary>
        internal static bool SyncGroups(T_Config[] config)
        {
            WSUSConfigManager.GenerateWSUSGrpConfig(config);
            // Runs the command that GenerateWSUSGrpConfig queued, synchronously, and returns its
            // result.
            return Queued<GroupConfigCommand>().Run();
        }

        internal static T_Config[] Settings(params string[] keysAndValues)
        {
            List<T_Config> settings = new List<T_Config>();
            // Arguments are read in key, value pairs. A value is split on ';' into several values,
            // so "P1,on;P2,off" becomes two. An odd number of arguments makes the last read go out
            // of range.
            for (int i = 0; i < keysAndValues.Length; i += 2)
                settings.Add(new T_Config { key1 = keysAndValues[i], values = keysAndValues[i + 1].Split(';') });
            // All pairs are wrapped in one outer entry with no key.
            return new T_Config[] { new T_Config { complexValues = settings.ToArray() } };
        }

        internal static T_CimData ReadTable(string tableName)
        {
            using (FileStream stream = File.OpenRead(tableName + ".xml"))
            {
                // Deserializes tableName.xml from the current folder, which the constructor set to
                // Folder.
                return (T_CimData)new XmlSerializer(typeof(T_CimData)).Deserialize(stream);
            }
        }

        internal static string Cell(T_CimData table, string[] row, string field)
        {
            // Looks up the column position of field in table.fields and returns that cell; an
            // unknown field gives index -1, and reading that index throws.
            return row[Array.IndexOf(table.fields, field)];
        }
    }
}
