// Stand-in for the monitoring agent's framework: its settings files, with only the members that
// WSUSManager calls.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace com.branovik.agent.framework.Configuration
{
    /// <summary>
    /// Names the file a ConfigurationFile class is kept in, and its folder relative to the
    /// program's base directory.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigurationFileAttribute : Attribute
    {
        public ConfigurationFileAttribute(string fileName, string folder)
        {
            FileName = fileName;
            Folder = folder;
        }

        public string FileName { get; private set; }
        public string Folder { get; private set; }
    }

    /// <summary>
    /// Marks a field that Save writes and Load reads.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ConfigurationItemAttribute : Attribute
    {
    }

    /// <summary>
    /// Settings kept in an XML file: one element a [ConfigurationItem] field, holding the field's
    /// value in XmlSerializer form.
    /// </summary>
    public abstract class ConfigurationFile
    {
        public void Save()
        {
            XElement file = new XElement(GetType().Name);
            foreach (FieldInfo field in GetItems())
            {
                XDocument value = new XDocument();
                using (System.Xml.XmlWriter writer = value.CreateWriter())
                {
                    new XmlSerializer(field.FieldType).Serialize(writer, field.GetValue(this));
                }
                file.Add(new XElement(field.Name, value.Root));
            }
            lock (this)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(GetPath()));
                file.Save(GetPath());
            }
        }

        public void Load()
        {
            if (!File.Exists(GetPath()))
                return;

            XElement file;
            lock (this)
            {
                file = XElement.Load(GetPath());
            }
            foreach (FieldInfo field in GetItems())
            {
                XElement item = file.Element(field.Name);
                if (item != null && item.HasElements)
                {
                    using (System.Xml.XmlReader reader = item.Elements().First().CreateReader())
                    {
                        field.SetValue(this, new XmlSerializer(field.FieldType).Deserialize(reader));
                    }
                }
            }
        }

        private FieldInfo[] GetItems()
        {
            return GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(field => field.IsDefined(typeof(ConfigurationItemAttribute), false)).ToArray();
        }

        private string GetPath()
        {
            ConfigurationFileAttribute attribute = GetType().GetCustomAttribute<ConfigurationFileAttribute>();
            return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, attribute.Folder, attribute.FileName));
        }
    }
}
