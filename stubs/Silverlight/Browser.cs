// Stand-in for Silverlight 5's HTML bridge (System.Windows.Browser): the hosting page is not run; the
// host prints what the application asks of it (navigation, script calls, submit, elements) and hands it
// page messages from its input. Out of browser it is not available, as in Silverlight.
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace System.Windows.Browser
{
    public class ScriptObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();
        public object GetProperty(string name) { object v; Properties.TryGetValue(name, out v); return v; }
        /// <summary>
        /// Only prints the call and returns null here, unlike Silverlight, which calls the script
        /// member and returns its result.
        /// </summary>
        public virtual object Invoke(string name, params object[] args)
        {
            Host.Current.Print("[script] " + name + "(" + string.Join(", ", args.Select(a => a is string ? "\"" + a + "\"" : Convert.ToString(a))) + ")");
            return null;
        }
    }

    public class HtmlEventArgs : EventArgs
    {
        internal HtmlEventArgs(ScriptObject eventObject) { EventObject = eventObject; }
        public ScriptObject EventObject { get; private set; }
    }

    public class HtmlWindow : ScriptObject
    {
        readonly Dictionary<string, EventHandler<HtmlEventArgs>> events = new Dictionary<string, EventHandler<HtmlEventArgs>>();
        public void Navigate(Uri navigateToUri) { Host.Current.Print("[navigate] " + navigateToUri); }
        /// <summary>
        /// Prints the code and returns null without running it, unlike Silverlight, which evaluates
        /// the JavaScript in the page.
        /// </summary>
        public object Eval(string code) { Host.Current.Print("[script] eval: " + code); return null; }
        public bool AttachEvent(string eventName, EventHandler<HtmlEventArgs> handler)
        {
            EventHandler<HtmlEventArgs> h;
            events.TryGetValue(eventName, out h);
            events[eventName] = h + handler;
            return true;
        }
        internal void Raise(string eventName, ScriptObject eventObject)
        {
            EventHandler<HtmlEventArgs> h;
            if (events.TryGetValue(eventName, out h) && h != null) h(this, new HtmlEventArgs(eventObject));
        }
    }

    public class HtmlElement : ScriptObject
    {
        internal HtmlElement(string tagName) { TagName = tagName; }
        public string TagName { get; private set; }
        string Id { get { return Convert.ToString(GetProperty("id")); } }
        public void SetAttribute(string name, string value) { Properties[name] = value; Host.Current.Print("[page] <" + TagName + " " + Id + "> " + name + "=" + value); }
        public void SetStyleAttribute(string name, string value) { Properties["style:" + name] = value; Host.Current.Print("[page] <" + TagName + " " + Id + "> style " + name + ": " + value); }
        /// <summary>
        /// The child is only printed and is not added to this element, unlike Silverlight, which
        /// inserts it into the page's DOM.
        /// </summary>
        public void AppendChild(HtmlElement element) { Host.Current.Print("[page] <" + element.TagName + " " + element.Id + "> added to <" + TagName + ">"); }
    }

    public class HtmlDocument : ScriptObject
    {
        public HtmlElement Body { get; } = new HtmlElement("body");
        public HtmlElement CreateElement(string tagName) { return new HtmlElement(tagName); }
        public void Submit() { Host.Current.Print("[page] submit"); }
    }

    public class BrowserInformation
    {
        public string Name { get { return "Launcher"; } }
        public Version BrowserVersion { get { return new Version(1, 0); } }
        public string Platform { get { return Environment.OSVersion.Platform.ToString(); } }
    }

    public static class HtmlPage
    {
        static readonly HtmlWindow window = new HtmlWindow();
        static readonly HtmlDocument document = new HtmlDocument();
        public static bool IsEnabled { get { return !Host.Current.OutOfBrowser; } }
        public static HtmlWindow Window { get { return Check(window); } }
        public static HtmlDocument Document { get { return Check(document); } }
        public static BrowserInformation BrowserInformation { get { return Check(new BrowserInformation()); } }
        static T Check<T>(T part) { if (!IsEnabled) throw new InvalidOperationException("The HTML bridge is not available out of browser."); return part; }
    }

    public static class HttpUtility
    {
        public static string UrlDecode(string s) { return WebUtility.UrlDecode(s); }
    }
}
