// Stand-in for Windows Phone's System.IO.IsolatedStorage.IsolatedStorageSettings (one settings store for the app and
// its agent, saved with DataContractSerializer into the application's isolated store) and System.Net.HttpUtility.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        internal const string FileName = "__ApplicationSettings";
        static IsolatedStorageSettings current;
        static readonly object gate = new object();
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>Read from the isolated store on first use.</summary>
        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                lock (gate)
                    return current ?? (current = Load());
            }
        }

        /// <summary>Forget the in-memory store (the next use reads the file again).</summary>
        internal static void Reset()
        {
            lock (gate)
                current = null;
        }

        public bool Contains(string key)
        {
            lock (gate)
                return values.ContainsKey(key);
        }

        public object this[string key]
        {
            get { lock (gate) return values[key]; }
            set { lock (gate) values[key] = value; }
        }

        public void Add(string key, object value)
        {
            lock (gate)
                values.Add(key, value);
        }

        /// <summary>Each value is written with its type's name, so it is read back as the same type.</summary>
        public void Save()
        {
            lock (gate)
            {
                var root = new XElement("Settings");
                foreach (var kv in values)
                {
                    var e = new XElement("Setting", new XAttribute("Key", kv.Key));
                    if (kv.Value != null)
                    {
                        var type = kv.Value.GetType();
                        e.Add(new XAttribute("Type", type.AssemblyQualifiedName));
                        var doc = new XDocument();
                        using (var w = doc.CreateWriter())
                            new DataContractSerializer(type).WriteObject(w, kv.Value);
                        e.Add(doc.Root);
                    }
                    root.Add(e);
                }
                // Values reach the file only through this call; the platform's ApplicationSettings
                // is also saved when the application closes, which this stub never does.
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                using (var s = store.CreateFile(FileName))
                    root.Save(s);
            }
        }

        static IsolatedStorageSettings Load()
        {
            var settings = new IsolatedStorageSettings();
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(FileName))
                    return settings;
                XElement root;
                using (var s = store.OpenFile(FileName, FileMode.Open, FileAccess.Read))
                    root = XElement.Load(s);
                foreach (var e in root.Elements("Setting"))
                {
                    var type = (string)e.Attribute("Type");
                    object value = null;
                    if (type != null)
                        using (var r = e.Elements().Single().CreateReader())
                            value = new DataContractSerializer(Type.GetType(type, true)).ReadObject(r);
                    settings.values[(string)e.Attribute("Key")] = value;
                }
            }
            return settings;
        }
    }
}

namespace System.Net
{
    public static class HttpUtility
    {
        public static string UrlEncode(string url) { return WebUtility.UrlEncode(url); }
        public static string UrlDecode(string url) { return WebUtility.UrlDecode(url); }
    }
}
