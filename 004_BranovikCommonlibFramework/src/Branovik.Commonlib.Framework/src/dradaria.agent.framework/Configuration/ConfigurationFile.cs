using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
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
        public ConfigurationItemAttribute()
        {
        }

        /// <summary>An item kept encrypted in the file (DPAPI with the entropy text, for the scope).</summary>
        public ConfigurationItemAttribute(bool encrypted, string entropy, DataProtectionScope scope)
        {
            Encrypted = encrypted;
            Entropy = entropy;
            Scope = scope;
        }

        public bool Encrypted { get; private set; }
        public string Entropy { get; private set; }
        public DataProtectionScope Scope { get; private set; }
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
                        field.SetValue(this, Read(field, node));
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
                    Write(field, field.GetValue(this), element);
                    root.AppendChild(element);
                }
                doc.Save(path);
            }
        }
    
        private static ConfigurationItemAttribute Item(FieldInfo field)
        {
            return (ConfigurationItemAttribute)Attribute.GetCustomAttribute(field, typeof(ConfigurationItemAttribute));
        }

        private static object Read(FieldInfo field, XmlNode node)
        {
            Type type = field.FieldType;
            if (typeof(IXmlSerializable).IsAssignableFrom(type))
            {
                if (node.FirstChild == null) return Activator.CreateInstance(type);
                using (var reader = new XmlNodeReader(node.FirstChild))
                    return new XmlSerializer(type).Deserialize(reader);
            }
            string text = node.InnerText;
            ConfigurationItemAttribute item = Item(field);
            if (item.Encrypted && text.Length > 0)
                text = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), Encoding.UTF8.GetBytes(item.Entropy ?? ""), item.Scope));
            if (type.IsEnum) return Enum.Parse(type, text);
            if (typeof(IConvertible).IsAssignableFrom(type)) return Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
            // other types (Version, Guid, TimeSpan) are written as their ToString(): read back with their Parse(string)
            return type.GetMethod("Parse", new[] { typeof(string) }).Invoke(null, new object[] { text });
        }

        private static void Write(FieldInfo field, object value, XmlElement element)
        {
            if (value is IXmlSerializable)
            {
                var nested = new XmlDocument();
                using (XmlWriter writer = nested.CreateNavigator().AppendChild())
                    new XmlSerializer(value.GetType()).Serialize(writer, value);
                element.AppendChild(element.OwnerDocument.ImportNode(nested.DocumentElement, true));
                return;
            }
            string text = value == null ? string.Empty : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            ConfigurationItemAttribute item = Item(field);
            if (item.Encrypted && text.Length > 0)
                text = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Encoding.UTF8.GetBytes(item.Entropy ?? ""), item.Scope));
            element.InnerText = text;
        }
    }
}
