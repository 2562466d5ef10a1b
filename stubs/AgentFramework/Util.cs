// Stand-in for the monitoring agent's framework: its command base, cache folder, downloads from
// the central server and serializable dictionary, with only the members that WSUSManager calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace com.branovik.agent.framework.util
{
    /// <summary>
    /// A command whose Run waits for Execute up to a timeout (0 or less: no limit).
    /// </summary>
    public abstract class SemiSynchCommand
    {
        protected DateTime m_CreationTime;
        protected bool m_Success;

        private readonly string m_Name;
        private readonly int m_Timeout;
        private int m_NrRuns;
        private bool m_SuccessLastRun;
        private string m_LastError;

        protected SemiSynchCommand(string name, int timeout)
        {
            m_Name = name;
            m_Timeout = timeout;
            m_CreationTime = DateTime.Now;
        }

        public string Name { get { return m_Name; } }
        public DateTime CreationTime { get { return m_CreationTime; } }
        public int NrRuns { get { return m_NrRuns; } }
        public bool SuccessLastRun { get { return m_SuccessLastRun; } }

        /// <summary>
        /// Execute's message of the last run, on success too; an exception's or a timeout's on
        /// failure.
        /// </summary>
        public string LastError { get { return m_LastError; } }

        protected abstract bool Execute(out string errorMessage);

        protected virtual void OnExecutionEnd()
        {
        }

        public bool Run()
        {
            bool success;
            string message;
            Task<Tuple<bool, string>> task = Task.Run(() =>
            {
                string text;
                bool result = Execute(out text);
                return Tuple.Create(result, text);
            });
            try
            {
                if (task.Wait(m_Timeout > 0 ? m_Timeout : Timeout.Infinite))
                {
                    success = task.Result.Item1;
                    message = task.Result.Item2;
                }
                else
                {
                    success = false;
                    message = m_Name + " timed out after " + m_Timeout + " ms";
                }
            }
            catch (AggregateException e)
            {
                success = false;
                message = e.InnerException.Message;
            }
            m_Success = success;
            m_SuccessLastRun = success;
            m_LastError = message;
            m_NrRuns++;
            OnExecutionEnd();
            return success;
        }
    }

    public static class Utility
    {
        /// <summary>
        /// The agent's ../cache beside the base directory, made when missing.
        /// </summary>
        public static string GetCacheFolder()
        {
            string folder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../cache"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// Downloads from the central server, whose store is the current directory.
    /// </summary>
    public static class FileDownloader
    {
        public static void DownloadFromServer(string url, string target)
        {
            File.Copy(url, target, true);
        }

        /// <summary>
        /// Compares the file's hash with the hex text, case-insensitively; the stand-in knows
        /// hash type 0, SHA-1, only.
        /// </summary>
        public static bool CompareFile(string path, string hash, int hashType)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return string.Equals(Convert.ToHexString(SHA1.HashData(stream)), hash, StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    public static class FileIOHelper
    {
        public static void Delete(string path)
        {
            if (File.Exists(path))
                File.Delete(path);
        }
    }

    /// <summary>
    /// A dictionary that XmlSerializer can write and read, as item elements of key and value.
    /// </summary>
    public class DictionarySerializable<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            XmlSerializer keys = new XmlSerializer(typeof(TKey));
            XmlSerializer values = new XmlSerializer(typeof(TValue));
            bool empty = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (empty)
                return;
            while (reader.MoveToContent() == XmlNodeType.Element)
            {
                reader.ReadStartElement("item");
                TKey key = (TKey)keys.Deserialize(reader);
                TValue value = (TValue)values.Deserialize(reader);
                reader.ReadEndElement();
                Add(key, value);
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer keys = new XmlSerializer(typeof(TKey));
            XmlSerializer values = new XmlSerializer(typeof(TValue));
            foreach (KeyValuePair<TKey, TValue> pair in this)
            {
                writer.WriteStartElement("item");
                keys.Serialize(writer, pair.Key);
                values.Serialize(writer, pair.Value);
                writer.WriteEndElement();
            }
        }
    }
}
