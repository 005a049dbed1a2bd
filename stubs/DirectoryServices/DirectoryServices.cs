// Stand-in for the IIS metabase behind System.DirectoryServices: there is no IIS here, and Mono's
// System.DirectoryServices speaks LDAP only. It holds only what MyInstaller.CreateVirtualDir calls.
// The entries under IIS://HOST/W3SVC/1/ROOT (the first site's root) are kept in one XML file: the
// file that the environment variable IIS_METABASE names, else ~/.iis-metabase.xml.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.DirectoryServices
{
    public class DirectoryEntry
    {
        internal string host, name;
        private PropertyCollection properties = new PropertyCollection();

        public DirectoryEntry(string path)
        {
            // Only the path of the first site's root is accepted, with case ignored, and any other
            // path throws ArgumentException at once; System.DirectoryServices binds lazily and
            // reports a bad path only on first use.
            Match m = Regex.Match(path, "^IIS://([^/]+)/W3SVC/1/ROOT$", RegexOptions.IgnoreCase);
            if (!m.Success)
                throw new ArgumentException("No such metabase path: " + path);
            host = m.Groups[1].Value;
        }

        internal DirectoryEntry(string host, string name)
        {
            this.host = host;
            this.name = name;
        }

        public string SchemaClassName
        {
            get { return "IIsWebVirtualDir"; }
        }

        public DirectoryEntries Children
        {
            get { return new DirectoryEntries(host); }
        }

        public PropertyCollection Properties
        {
            // Properties start empty, even for an entry returned by Find, because values saved by
            // CommitChanges are never read back; the real entry shows what the directory holds.
            get { return properties; }
        }

        // AppCreate makes the virtual directory an application rooted at itself.
        public object Invoke(string methodName, params object[] args)
        {
            // Any method but AppCreate throws NotSupportedException, and the arguments to
            // AppCreate are ignored, whereas the real Invoke calls whatever ADSI method the object
            // offers.
            if (methodName != "AppCreate")
                throw new NotSupportedException(methodName);
            properties["AppRoot"][0] = "/LM/W3SVC/1/ROOT/" + name;
            return null;
        }

        // Writes a virtual directory with its properties; the root has nothing of its own to write.
        public void CommitChanges()
        {
            if (name == null)
                return;
            XmlDocument doc = Metabase.Load();
            XmlNode old = Metabase.Find(doc, host, name);
            if (old != null)
                doc.DocumentElement.RemoveChild(old);
            XmlElement e = doc.CreateElement(SchemaClassName);
            e.SetAttribute("host", host);
            e.SetAttribute("name", name);
            foreach (KeyValuePair<string, PropertyValueCollection> p in properties.All)
                e.AppendChild(doc.CreateElement(p.Key)).InnerText = Convert.ToString(p.Value[0]);
            doc.DocumentElement.AppendChild(e);
            doc.Save(Metabase.File);
        }
    }

    public class DirectoryEntries
    {
        private string host;

        internal DirectoryEntries(string host)
        {
            this.host = host;
        }

        // Like the IIS provider, this throws COMException (path not found) when there is no such entry.
        public DirectoryEntry Find(string name, string schemaClassName)
        {
            if (Metabase.Find(Metabase.Load(), host, name) == null)
                throw new Runtime.InteropServices.COMException("The system cannot find the path specified.", unchecked((int)0x80070003));
            return new DirectoryEntry(host, name);
        }

        public DirectoryEntry Add(string name, string schemaClassName)
        {
            return new DirectoryEntry(host, name);
        }

        public void Remove(DirectoryEntry entry)
        {
            XmlDocument doc = Metabase.Load();
            XmlNode old = Metabase.Find(doc, host, entry.name);
            if (old != null)
                doc.DocumentElement.RemoveChild(old);
            doc.Save(Metabase.File);
        }
    }

    public class PropertyCollection
    {
        internal Dictionary<string, PropertyValueCollection> All = new Dictionary<string, PropertyValueCollection>();

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                if (!All.ContainsKey(propertyName))
                    All[propertyName] = new PropertyValueCollection();
                return All[propertyName];
            }
        }
    }

    public class PropertyValueCollection
    {
        private List<object> values = new List<object>();

        public object this[int index]
        {
            get { return values[index]; }
            set
            {
                if (index == values.Count)
                    values.Add(value);
                else
                    values[index] = value;
            }
        }
    }

    static class Metabase
    {
        internal static string File
        {
            get
            {
                return Environment.GetEnvironmentVariable("IIS_METABASE")
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".iis-metabase.xml");
            }
        }

        internal static XmlDocument Load()
        {
            XmlDocument doc = new XmlDocument();
            if (System.IO.File.Exists(File))
                doc.Load(File);
            else
                doc.AppendChild(doc.CreateElement("ROOT"));
            return doc;
        }

        internal static XmlNode Find(XmlDocument doc, string host, string name)
        {
            foreach (XmlElement e in doc.DocumentElement.ChildNodes)
                if (string.Equals(e.GetAttribute("host"), host, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(e.GetAttribute("name"), name, StringComparison.OrdinalIgnoreCase))
                    return e;
            return null;
        }
    }
}
