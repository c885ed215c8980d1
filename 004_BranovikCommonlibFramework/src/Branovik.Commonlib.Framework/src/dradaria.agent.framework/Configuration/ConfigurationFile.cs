using System;
using System.IO;
using System.Reflection;
using System.Xml;
using dradaria.agent.framework.util;
using log4net;

namespace dradaria.agent.framework.Configuration
{
    /// <summary>Names the XML file of a ConfigurationFile class and its folder (relative to the bin folder).</summary>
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

    /// <summary>Marks a field that ConfigurationFile loads and saves (one element per field, named as the field).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ConfigurationItemAttribute : Attribute
    {
    }

    /// <summary>
    /// A settings class kept in an XML file: Load() reads the [ConfigurationItem] fields from the file named by the
    /// class's [ConfigurationFile], Save() writes them back. Fields missing from the file keep their defaults.
    /// </summary>
    public abstract class ConfigurationFile
    {
        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(ConfigurationFile)));
        private readonly object fileLock = new object();

        protected string FilePath
        {
            get
            {
                var attribute = (ConfigurationFileAttribute)Attribute.GetCustomAttribute(GetType(), typeof(ConfigurationFileAttribute));
                string fileName = attribute != null ? attribute.FileName : GetType().Name + ".xml";
                string folder = attribute != null ? attribute.Folder : "../config";
                return Path.GetFullPath(Path.Combine(Path.Combine(Utility.GetBinFolder(), folder.Replace('\\', '/')), fileName));
            }
        }

        private FieldInfo[] Items()
        {
            return Array.FindAll(GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                f => f.IsDefined(typeof(ConfigurationItemAttribute), false));
        }

        public void Load()
        {
            lock (fileLock)
            {
                string path = FilePath;
                if (!File.Exists(path)) return;
                var doc = new XmlDocument();
                doc.Load(path);
                foreach (FieldInfo field in Items())
                {
                    XmlNode node = doc.DocumentElement == null ? null : doc.DocumentElement.SelectSingleNode(field.Name);
                    if (node == null) continue;
                    try
                    {
                        Type type = field.FieldType;
                        object value = type.IsEnum ? Enum.Parse(type, node.InnerText) : Convert.ChangeType(node.InnerText, type, System.Globalization.CultureInfo.InvariantCulture);
                        field.SetValue(this, value);
                    }
                    catch (Exception e)
                    {
                        if (logger.IsWarnEnabled) logger.WarnFormat("{0}: ignoring {1}: {2}", path, field.Name, e.Message);
                    }
                }
            }
        }

        public void Save()
        {
            lock (fileLock)
            {
                string path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var doc = new XmlDocument();
                XmlElement root = doc.CreateElement(GetType().Name);
                doc.AppendChild(root);
                foreach (FieldInfo field in Items())
                {
                    XmlElement element = doc.CreateElement(field.Name);
                    object value = field.GetValue(this);
                    element.InnerText = value == null ? string.Empty : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                    root.AppendChild(element);
                }
                doc.Save(path);
            }
        }
    }
}
