// Stand-ins for Silverlight 5's IsolatedStorageSettings (kept in .NET's isolated storage, values with
// their types) and WebRequestCreator (the client HTTP stack is .NET's own HttpWebRequest).
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        const string FileName = "__ApplicationSettings.xml";
        static IsolatedStorageSettings application;
        static readonly Type[] types = { typeof(string), typeof(bool), typeof(int), typeof(uint), typeof(long), typeof(double) };
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static IsolatedStorageSettings ApplicationSettings { get { return application ?? (application = new IsolatedStorageSettings()); } }

        IsolatedStorageSettings()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication()) {
                if (!store.FileExists(FileName)) return;
                using (var stream = store.OpenFile(FileName, FileMode.Open)) {
                    foreach (var x in XElement.Load(stream).Elements("Setting")) {
                        var type = types.First(t => t.Name == (string)x.Attribute("Type"));
                        values[(string)x.Attribute("Key")] = Convert.ChangeType((string)x.Attribute("Value"), type, CultureInfo.InvariantCulture);
                    }
                }
            }
        }

        public object this[string key]
        {
            get { return values[key]; }
            set
            {
                // Only the six listed types are accepted and any other value throws, whereas
                // Silverlight's settings take any value its serializer can write.
                if (value != null && !types.Contains(value.GetType())) throw new ArgumentException("unsupported setting type " + value.GetType());
                values[key] = value;
            }
        }

        public void Save()
        {
            var x = new XElement("Settings", values.Where(kv => kv.Value != null).Select(kv => new XElement("Setting",
                new XAttribute("Key", kv.Key), new XAttribute("Type", kv.Value.GetType().Name),
                new XAttribute("Value", Convert.ToString(kv.Value, CultureInfo.InvariantCulture)))));
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var stream = new IsolatedStorageFileStream(FileName, FileMode.Create, store)) {
                x.Save(stream);
            }
        }
    }
}

namespace System.Net.Browser
{
    public static class WebRequestCreator
    {
        class ClientHttpCreator : IWebRequestCreate
        {
            public WebRequest Create(Uri uri) { return WebRequest.CreateHttp(uri); }
        }
        public static IWebRequestCreate ClientHttp { get; } = new ClientHttpCreator();
    }
}
